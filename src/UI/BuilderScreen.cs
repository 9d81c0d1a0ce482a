/*
 * Builds a structure-builder panel in code and passes each button press to the BuilderController
 * given to the constructor. Every action returns a message string, which is shown in a status
 * label and printed to the Godot log. Open reloads the selection summary and the template list
 * from the controller, then shows the panel. RefreshSelection and RefreshLibrary return early
 * until _Ready has created their controls. Import and export use a new FileDialog for each use.
 * Closing only raises Closed, because nothing in this class ever sets Visible back to false.
 */
using Godot;
using System;
using QubeQraft.Tools;

namespace QubeQraft.UI
{
    /// <summary>Panel kreatora struktur: zaznaczenie Z/X, zrzut do szablonu,
    /// lista szablonów, import/eksport .json przez FileDialog.</summary>
    public sealed partial class BuilderScreen : Control
    {
        /// <summary>
        /// All selection data, the template store and every action come from this controller, so
        /// the screen holds no template state of its own and only mirrors what the controller
        /// reports.
        /// </summary>
        private readonly BuilderController _controller;

        /// <summary>
        /// These fields are marked non-null with null!, but they stay null until _Ready runs, which
        /// is why Open and both refresh methods guard against null.
        /// </summary>
        private LineEdit _nameEdit = null!;
        private CheckBox _moduleCheck = null!, _emptyCheck = null!;
        private LineEdit _tileSetEdit = null!;
        private Label _selInfo = null!, _status = null!;
        private VBoxContainer _listBox = null!;

        public event Action? Closed;

        public BuilderScreen(BuilderController controller) { _controller = controller; }

        public bool IsOpen => Visible;

        public override void _Ready()
        {
            // Stop lets this full-rect control take mouse events itself instead of letting them
            // pass to the parent.
            MouseFilter = MouseFilterEnum.Stop;
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            Theme = UiTheme.Get();

            // Both horizontal anchors sit at the right edge and OffsetLeft is -360, so the panel
            // is a 360-pixel column pinned to the right for the full height.
            var panel = new PanelContainer
            {
                AnchorLeft = 1, AnchorTop = 0, AnchorRight = 1, AnchorBottom = 1,
                OffsetLeft = -360, OffsetTop = 0, OffsetRight = 0, OffsetBottom = 0
            };
            panel.AddThemeStyleboxOverride("panel",
                UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
            AddChild(panel);

            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", 22); margin.AddThemeConstantOverride("margin_right", 22);
            margin.AddThemeConstantOverride("margin_top", 18); margin.AddThemeConstantOverride("margin_bottom", 18);
            panel.AddChild(margin);

            var root = new VBoxContainer();
            root.AddThemeConstantOverride("separation", 8);
            margin.AddChild(root);

            var title = new Label { Text = "Kreator struktur", HorizontalAlignment = HorizontalAlignment.Center };
            title.AddThemeFontSizeOverride("font_size", 22);
            title.AddThemeColorOverride("font_color", UiTheme.Gold);
            root.AddChild(title);
            var hint = new Label
            {
                Text = "Z = róg A · X = róg B · F10 = panel · B = paleta bloków",
                HorizontalAlignment = HorizontalAlignment.Center
            };
            hint.AddThemeColorOverride("font_color", UiTheme.ParchmentDim);
            hint.AddThemeFontSizeOverride("font_size", 13);
            root.AddChild(hint);

            var blocks = new Button { Text = "🧱 Wszystkie bloki (B)", CustomMinimumSize = new Vector2(0, 34) };
            blocks.Pressed += () => _controller.OpenPalette();
            root.AddChild(blocks);

            _selInfo = new Label { HorizontalAlignment = HorizontalAlignment.Center };
            root.AddChild(_selInfo);
            root.AddChild(new HSeparator());

            _nameEdit = new LineEdit { PlaceholderText = "nazwa szablonu" };
            root.AddChild(_nameEdit);

            var opts = new HBoxContainer();
            opts.AddThemeConstantOverride("separation", 8);
            _moduleCheck = new CheckBox { Text = "Moduł WFC (kwadrat)" };
            opts.AddChild(_moduleCheck);
            _emptyCheck = new CheckBox { Text = "Pusty kafel", ButtonPressed = true,
                TooltipText = "WFC może zostawić luki (powietrze). Wyłącz, by mały samo-kaflujący zestaw wypełnił każdą komórkę." };
            opts.AddChild(_emptyCheck);
            root.AddChild(opts);

            _tileSetEdit = new LineEdit { PlaceholderText = "tileSet (dla modułów)" };
            root.AddChild(_tileSetEdit);

            var actions = new HBoxContainer();
            actions.AddThemeConstantOverride("separation", 8);
            var save = new Button { Text = "Zrzuć → zapisz", SizeFlagsHorizontal = SizeFlags.ExpandFill };
            // The name, module flag and tileSet are read when the button is pressed, not when it
            // is built, so edits made after _Ready are used.
            save.Pressed += () => Report(_controller.CaptureSelection(_nameEdit.Text, _moduleCheck.ButtonPressed,
                _tileSetEdit.Text));
            actions.AddChild(save);
            var asm = new Button { Text = "Złóż WFC", SizeFlagsHorizontal = SizeFlags.ExpandFill };
            // Empty tile being checked is passed straight to AssembleWfc; per its tooltip,
            // unchecking it asks WFC to fill every cell.
            asm.Pressed += () => Report(_controller.AssembleWfc(_tileSetEdit.Text, _emptyCheck.ButtonPressed));
            actions.AddChild(asm);
            root.AddChild(actions);

            _status = new Label
            {
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(316, 0)
            };
            _status.AddThemeColorOverride("font_color", UiTheme.Parchment);
            _status.AddThemeFontSizeOverride("font_size", 13);
            root.AddChild(_status);
            root.AddChild(new HSeparator());

            var libHead = new HBoxContainer();
            libHead.AddThemeConstantOverride("separation", 8);
            var libTitle = new Label { Text = "Biblioteka", SizeFlagsHorizontal = SizeFlags.ExpandFill };
            libTitle.AddThemeColorOverride("font_color", UiTheme.Gold);
            libHead.AddChild(libTitle);
            // The chosen path goes to ImportTemplate only after the dialog reports a file;
            // cancelling calls nothing.
            var import = new Button { Text = "⇪ Importuj", TooltipText = "Wczytaj szablon z pliku .json" };
            import.Pressed += () => ShowOpenDialog(path =>
                Report(_controller.ImportTemplate(path)));
            libHead.AddChild(import);
            root.AddChild(libHead);

            var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
            // With horizontal scrolling off, rows are limited to the panel width, and their labels
            // clip long text instead of widening the list.
            scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
            root.AddChild(scroll);
            _listBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            _listBox.AddThemeConstantOverride("separation", 4);
            scroll.AddChild(_listBox);

            var close = new Button { Text = "Zamknij (Esc)", CustomMinimumSize = new Vector2(0, 38) };
            // Pressing the button only raises the event; whether the panel hides depends on the
            // subscriber.
            close.Pressed += () => Closed?.Invoke();
            root.AddChild(close);
        }

        public void Open()
        {
            RefreshSelection();
            RefreshLibrary();
            Visible = true;
            // The null-conditional call covers Open being called before _Ready has created the
            // field.
            _nameEdit?.GrabFocus();
        }

        public void RefreshSelection()
        {
            if (_selInfo == null) return;
            // The summary is built from SelMin and SelSize. For example, min (10, 64, -3) and size
            // 4, 2, 5 give "Zaznaczenie: 4×2×5  @ (10, 64, -3)".
            if (_controller.HasSelection)
            {
                var min = _controller.SelMin;
                var size = _controller.SelSize;
                _selInfo.Text = $"Zaznaczenie: {size.X}×{size.Y}×{size.Z}  @ ({min.X}, {min.Y}, {min.Z})";
                // The colour is set again on every refresh because the same label switches between
                // the bright and dim states.
                _selInfo.AddThemeColorOverride("font_color", UiTheme.Parchment);
            }
            else
            {
                _selInfo.Text = "Brak zaznaczenia — użyj Z i X.";
                _selInfo.AddThemeColorOverride("font_color", UiTheme.ParchmentDim);
            }
        }

        public void RefreshLibrary()
        {
            if (_listBox == null) return;
            // QueueFree removes old rows at the end of the frame rather than at once, so new rows
            // are appended after them in the meantime.
            foreach (var child in _listBox.GetChildren()) child.QueueFree();
            var all = _controller.Store.All();
            if (all.Count == 0)
            {
                var empty = new Label { Text = "(pusto — zrzuć pierwszą strukturę)" };
                empty.AddThemeColorOverride("font_color", UiTheme.ParchmentDim);
                empty.AddThemeFontSizeOverride("font_size", 13);
                _listBox.AddChild(empty);
                return;
            }
            foreach (var tpl in all)
            {
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 6);
                // A module with TileSet "castle" gets the tag " ⬡:castle", a module with an empty
                // TileSet gets " ⬡", and any other template gets an empty tag.
                string tag = tpl.IsModule ? " ⬡" + (string.IsNullOrEmpty(tpl.TileSet) ? "" : ":" + tpl.TileSet) : "";
                var lbl = new Label
                {
                    Text = $"{tpl.Key}  {tpl.Size.X}×{tpl.Size.Y}×{tpl.Size.Z}{tag}",
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.Off, ClipText = true
                };
                lbl.AddThemeFontSizeOverride("font_size", 13);
                row.AddChild(lbl);
                var paste = new Button { Text = "Wklej" };
                // Each lambda captures that iteration's own tpl, so every row's buttons act on the
                // template shown in that row.
                paste.Pressed += () => Report(_controller.Paste(tpl));
                row.AddChild(paste);
                var export = new Button { Text = "⤓", TooltipText = "Eksportuj do pliku .json" };
                // The save dialog's suggested file name is the template key plus ".json".
                export.Pressed += () => ShowSaveDialog(tpl.Key + ".json",
                    path => Report(_controller.ExportTemplate(tpl, path)));
                row.AddChild(export);
                var promote = new Button { Text = "★", TooltipText = "Dodaj do gry (res://data/templates — tylko z edytora Godota)" };
                promote.Pressed += () => Report(_controller.PromoteTemplate(tpl));
                row.AddChild(promote);
                var del = new Button { Text = "Usuń" };
                // The template is deleted by key, and the controller's message is shown.
                del.Pressed += () => Report(_controller.DeleteTemplate(tpl.Key));
                row.AddChild(del);
                _listBox.AddChild(row);
            }
        }

        /// <summary>
        /// Every controller action reports through this one method, so the status label always
        /// shows the latest result; the null check covers calls made before _Ready.
        /// </summary>
        private void Report(string message)
        {
            if (_status != null) _status.Text = message;
            GD.Print("[Builder] " + message);
        }

        /// <summary>
        /// A new dialog is created on each call and added as a child of this screen; it is freed
        /// after a file is picked or the dialog is cancelled, so no dialog is reused.
        /// </summary>
        private void ShowSaveDialog(string defaultName, Action<string> onPick)
        {
            var dlg = MakeFileDialog(FileDialog.FileModeEnum.SaveFile, "Eksportuj szablon");
            dlg.CurrentFile = defaultName;
            // onPick runs before QueueFree, so the callback can still use the path while the
            // dialog node exists.
            dlg.FileSelected += path => { onPick(path); dlg.QueueFree(); };
            dlg.Canceled += dlg.QueueFree;
            AddChild(dlg);
            dlg.PopupCentered(new Vector2I(760, 500));
        }

        /// <summary>
        /// This mirrors ShowSaveDialog but opens an existing file and has no default name.
        /// </summary>
        private void ShowOpenDialog(Action<string> onPick)
        {
            var dlg = MakeFileDialog(FileDialog.FileModeEnum.OpenFile, "Importuj szablon");
            dlg.FileSelected += path => { onPick(path); dlg.QueueFree(); };
            dlg.Canceled += dlg.QueueFree;
            AddChild(dlg);
            dlg.PopupCentered(new Vector2I(760, 500));
        }

        private static FileDialog MakeFileDialog(FileDialog.FileModeEnum mode, string title)
        {
            var dlg = new FileDialog();
            dlg.FileMode = mode;
            dlg.Access = FileDialog.AccessEnum.Filesystem;
            dlg.Title = title;
            dlg.Theme = UiTheme.Get();
            // Godot filter strings take the form "pattern ; description", so only .json files are
            // listed.
            dlg.Filters = new[] { "*.json ; Szablon struktury (JSON)" };
            return dlg;
        }

        public override void _UnhandledInput(InputEvent e)
        {
            // Input is ignored while the panel is hidden, so ui_cancel reaches other handlers
            // then.
            if (!Visible) return;
            if (e.IsActionPressed("ui_cancel"))
            {
                Closed?.Invoke();
                // Accepting the event marks it handled, so ui_cancel does not also reach other
                // unhandled-input handlers after the close.
                AcceptEvent();
            }
        }
    }
}
