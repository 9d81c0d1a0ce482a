/*
 * Shows a modal NPC dialogue panel with the NPC's name, one line of speech, and buttons. The
 * constructor replaces a missing name, missing lines and missing actions with defaults, and _Ready
 * builds the panel from them. There is one button per action, an optional button that cycles
 * through the lines, and a farewell button. Every way of closing, including ui_cancel, only raises
 * Closed. The screen never hides or frees itself, so whatever subscribes to Closed must remove it.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace QubeQraft.UI
{
    /// <summary>Prosty ekran dialogu z opcjami — odpowiedzią na kliknięcie postaci NPC.</summary>
    public partial class DialogueScreen : Control
    {
        private readonly string _name;
        private readonly string[] _lines;
        /// <summary>
        /// The buttons are created in list order, above the talk and farewell buttons.
        /// </summary>
        private readonly List<(string Label, Action Run)> _actions;
        private Label _line;
        /// <summary>
        /// Index into _lines of the line being shown. It starts at the first line.
        /// </summary>
        private int _idx;

        public event Action Closed;

        public DialogueScreen(string npcName, string[] lines, List<(string, Action)> actions)
        {
            _name = string.IsNullOrEmpty(npcName) ? "Nieznajomy" : npcName;
            // A null or empty array is replaced by a single default greeting, so _lines[0] in
            // _Ready is always valid.
            _lines = lines != null && lines.Length > 0 ? lines : new[] { "Witaj, podróżniku." };
            _actions = actions ?? new List<(string, Action)>();
        }

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Stop;
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            Theme = UiTheme.Get();

            var veil = new ColorRect { Color = new Color(0.03f, 0.03f, 0.05f, 0.6f), MouseFilter = MouseFilterEnum.Stop };
            veil.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            AddChild(veil);

            var panel = new PanelContainer
            {
                AnchorLeft = 0.5f, AnchorTop = 0.5f, AnchorRight = 0.5f, AnchorBottom = 0.5f,
                OffsetLeft = -260f, OffsetTop = -170f, OffsetRight = 260f, OffsetBottom = 170f,
            };
            UiTheme.ClampToViewport(panel, 10); // na niskiej rozdzielczości mieści się bez przyklejenia do krawędzi
            panel.AddThemeStyleboxOverride("panel", UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
            AddChild(panel);
            UiTheme.ClampModal(panel, 520f, 340f, 28f);

            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", 26);
            margin.AddThemeConstantOverride("margin_right", 26);
            margin.AddThemeConstantOverride("margin_top", 20);
            margin.AddThemeConstantOverride("margin_bottom", 20);
            panel.AddChild(margin);

            var vb = new VBoxContainer();
            vb.AddThemeConstantOverride("separation", 12);
            margin.AddChild(vb);

            var nameLabel = new Label { Text = _name, HorizontalAlignment = HorizontalAlignment.Center };
            nameLabel.AddThemeFontSizeOverride("font_size", 24);
            nameLabel.AddThemeColorOverride("font_color", UiTheme.Gold);
            vb.AddChild(nameLabel);
            vb.AddChild(new HSeparator());

            _line = new Label
            {
                Text = _lines[0],
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                HorizontalAlignment = HorizontalAlignment.Center,
                CustomMinimumSize = new Vector2(460, 60),
            };
            _line.AddThemeColorOverride("font_color", UiTheme.Parchment);
            vb.AddChild(_line);
            // This spacer expands to fill free height, pushing the buttons to the bottom of the
            // panel.
            vb.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });

            foreach (var (label, run) in _actions)
            {
                var b = new Button { Text = label, CustomMinimumSize = new Vector2(0, 44) };
                var cb = run;
                // Closed is raised before the action runs, so Closed listeners act before the
                // action does anything.
                b.Pressed += () => { Close(); cb?.Invoke(); };
                vb.AddChild(b);
            }
            // A talk button is added only when there is more than one line. It wraps around, so
            // with 3 lines, index 2 goes back to 0.
            if (_lines.Length > 1)
            {
                var talk = new Button { Text = "Porozmawiaj", CustomMinimumSize = new Vector2(0, 40) };
                talk.Pressed += () => { _idx = (_idx + 1) % _lines.Length; _line.Text = _lines[_idx]; };
                vb.AddChild(talk);
            }
            var bye = new Button { Text = "Żegnaj", CustomMinimumSize = new Vector2(0, 40) };
            bye.Pressed += Close;
            vb.AddChild(bye);
            // Gives keyboard and gamepad focus to the first focusable control.
            UiNav.FocusFirst(this);
        }

        public override void _UnhandledInput(InputEvent e)
        {
            // ui_cancel always closes the dialogue and consumes the event, because this screen
            // does not check its own visibility.
            if (e.IsActionPressed("ui_cancel"))
            {
                Close();
                AcceptEvent();
                return;
            }
            if (e.IsActionPressed("ui_accept") && UiNav.TryAccept(GetViewport(), e))
                AcceptEvent();
        }

        /// <summary>
        /// Does nothing if nobody subscribes to Closed.
        /// </summary>
        private void Close() => Closed?.Invoke();
    }
}
