/*
 * Builds a full-screen death overlay that stays hidden until ShowDeath is called, since ShowDeath
 * fills the labels that _Ready creates. ShowDeath writes the cause, the experience loss and up to
 * six dropped items, keeps the respawn callback, then shows the screen and focuses the button.
 * Pressing the button hides the screen and then runs the stored callback. The panel frame is
 * rebuilt whenever the static UiTheme.FrameChanged event fires, and the handler is removed when
 * the node leaves the tree. While the screen is visible, accept input is passed through UiNav.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using QubeQraft.Core;

namespace QubeQraft.UI
{
    /// <summary>
    /// Ekran śmierci — przyciemnia świat i pokazuje przyczynę oraz to, co przepadło.
    /// Dostępny z klawiatury/gamepada.
    /// </summary>
    public partial class DeathScreen : Control
    {
        private static readonly Color DeathRed = new(0.86f, 0.3f, 0.28f);
        /// <summary>
        /// Callback passed to the latest ShowDeath call. Each call replaces the one before.
        /// </summary>
        private Action _onRespawn;
        private Button _respawnBtn;
        private Label _causeLabel;
        private Label _lossLabel;
        private Label _lossItemsLabel;
        private CenterContainer _lossItemsCenter;

        public override void _Ready()
        {
            SetAnchorsPreset(LayoutPreset.FullRect);
            MouseFilter = MouseFilterEnum.Stop;
            Theme = UiTheme.Get();
            // Starts hidden. Only ShowDeath makes the screen visible.
            Visible = false;

            var veil = new ColorRect { Color = new Color(0.1f, 0.01f, 0.01f, 0.78f) };
            veil.SetAnchorsPreset(LayoutPreset.FullRect);
            // The veil stops mouse events, so clicks cannot reach the world behind the dead
            // player.
            veil.MouseFilter = MouseFilterEnum.Stop;
            AddChild(veil);

            var center = new CenterContainer();
            center.SetAnchorsPreset(LayoutPreset.FullRect);
            AddChild(center);

            var panel = new PanelContainer();
            panel.AddThemeStyleboxOverride("panel", UiTheme.Panel(UiTheme.WoodPanel, DeathRed, 3, 8));
            // zmiana ramy przez ustawienia przerysowuje też ekran śmierci (stylebox jest snapshotem)
            Action refreshFrame = () =>
            {
                Theme = UiTheme.Get();
                panel.AddThemeStyleboxOverride("panel", UiTheme.Panel(UiTheme.WoodPanel, DeathRed, 3, 8));
            };
            // The stylebox is built once, so without this handler a frame change from the settings
            // would leave the old frame on this panel.
            UiTheme.FrameChanged += refreshFrame;
            // Removes the handler from the static event, which would otherwise still call into
            // this node after it leaves the tree.
            TreeExiting += () => UiTheme.FrameChanged -= refreshFrame;
            center.AddChild(panel);

            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", 34);
            margin.AddThemeConstantOverride("margin_right", 34);
            margin.AddThemeConstantOverride("margin_top", 26);
            margin.AddThemeConstantOverride("margin_bottom", 26);
            panel.AddChild(margin);

            var vbox = new VBoxContainer();
            vbox.AddThemeConstantOverride("separation", 14);
            margin.AddChild(vbox);

            var title = new Label { Text = "Zginąłeś", HorizontalAlignment = HorizontalAlignment.Center };
            title.AddThemeFontSizeOverride("font_size", 52);
            title.AddThemeColorOverride("font_color", DeathRed);
            vbox.AddChild(title);

            var sep = new HSeparator();
            sep.AddThemeConstantOverride("separation", 2);
            vbox.AddChild(sep);

            _causeLabel = new Label { HorizontalAlignment = HorizontalAlignment.Center };
            _causeLabel.AddThemeFontSizeOverride("font_size", 20);
            _causeLabel.AddThemeColorOverride("font_color", UiTheme.Parchment);
            vbox.AddChild(_causeLabel);

            _lossLabel = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(420, 0),
            };
            _lossLabel.AddThemeFontSizeOverride("font_size", 16);
            _lossLabel.AddThemeColorOverride("font_color", UiTheme.ParchmentDim);
            vbox.AddChild(_lossLabel);

            // przedmioty, które wypadły — każdy na osobnej linii
            _lossItemsLabel = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(420, 0),
            };
            _lossItemsLabel.AddThemeFontSizeOverride("font_size", 16);
            _lossItemsLabel.AddThemeColorOverride("font_color", UiTheme.ParchmentDim);
            // Hidden by default. ShowDeath shows it only when the item list text is not empty.
            _lossItemsCenter = new CenterContainer { Visible = false };
            _lossItemsCenter.AddChild(_lossItemsLabel);
            vbox.AddChild(_lossItemsCenter);

            _respawnBtn = new Button { Text = "Odrodź się", CustomMinimumSize = new Vector2(200, 50) };
            _respawnBtn.AddThemeFontSizeOverride("font_size", 20);
            _respawnBtn.Pressed += () =>
            {
                // The screen is hidden before the callback runs, so a callback that calls
                // ShowDeath again is not undone by this line.
                Visible = false;
                _onRespawn?.Invoke();
            };
            var centerBtn = new CenterContainer();
            centerBtn.AddChild(_respawnBtn);
            vbox.AddChild(centerBtn);
        }

        /// <summary>
        /// Needs _Ready to have run first, because the labels and the button are created there.
        /// </summary>
        public void ShowDeath(string cause, IReadOnlyList<string> lostItems, long expLost, Action onRespawn)
        {
            _onRespawn = onRespawn;
            // A literal Replace of the placeholder is used, so braces inside the cause text cannot
            // make formatting throw.
            _causeLabel.Text = Loc.T("Przyczyna: {0}").Replace("{0}", cause);
            BuildLossText(lostItems, expLost, out var head, out var items);
            _lossLabel.Text = head;
            _lossItemsLabel.Text = items;
            // An empty item string, meaning a null or empty list, hides the whole centred item
            // block.
            _lossItemsCenter.Visible = items.Length > 0;
            Visible = true;
            // przy każdym pokazaniu ekran wraca do pełnej wielkości
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            UiNav.Focus(_respawnBtn);
        }

        public override void _UnhandledInput(InputEvent e)
        {
            // A hidden screen ignores input, so accept actions still reach other handlers.
            if (!Visible)
                return;
            // The event is consumed only when UiNav reports that it handled the accept.
            if (e.IsActionPressed("ui_accept") && UiNav.TryAccept(GetViewport(), e))
                AcceptEvent();
        }

        /// <summary>Tekst strat przy zgonie: nagłówek strat (PD, informacja o przedmiotach) i osobno lista
        /// tych przedmiotów — każdy na osobnej linii.</summary>
        private static void BuildLossText(IReadOnlyList<string> lostItems, long expLost, out string head, out string items)
        {
            var lines = new List<string>();
            // Zero or negative experience is not reported.
            if (expLost > 0)
                lines.Add(Loc.T("Stracone PD: {0}").Replace("{0}", expLost.ToString()));
            items = "";
            if (lostItems != null && lostItems.Count > 0)
            {
                // At most six items are listed. For example, 9 items give six bullet lines and
                // then one more line reporting the remaining 3.
                int shown = Math.Min(lostItems.Count, 6);
                lines.Add(Loc.T("Wypadło z ciebie (leży tam, gdzie zginąłeś):"));
                var sb = new StringBuilder();
                for (int i = 0; i < shown; i++)
                {
                    // Puts a newline only between entries, so the text has no leading or trailing
                    // blank line.
                    if (i > 0) sb.Append('\n');
                    sb.Append($"• {lostItems[i]}");
                }
                if (lostItems.Count > 6)
                    sb.Append("\n" + Loc.T("…i jeszcze {0}").Replace("{0}", (lostItems.Count - 6).ToString()));
                items = sb.ToString();
            }
            // When there is no experience loss and no item, the heading shows the no-loss message
            // instead. If the list is null, items stays empty.
            head = lines.Count == 0 ? Loc.T("Tym razem bez strat.") : string.Join("\n", lines);
        }
    }
}
