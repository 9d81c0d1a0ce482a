using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using QubeQraft.Data;
using QubeQraft.UI;

namespace QubeQraft.Tools;

/// <summary>
/// Data editor working live on the res://data JSON files. In editor builds res:// is
/// writable, so every "Save" writes the JSON tree back to disk and hot-reloads all
/// content registries, which pushes changes to the running game instantly. The schema
/// is generic: every property round-trips, whatever fields the entry carries.
/// </summary>
public partial class DataEditorScreen : Control
{
    /// <summary>
    /// Root for all scanning, loading and saving. Category names are its direct subfolders, and
    /// file paths are built as DataRoot/category/file.
    /// </summary>
    private const string DataRoot = "res://data";

    /// <summary>
    /// Used by every JsonNode.Parse call here: files, the raw editor, templates and reference
    /// scans. Because comments are skipped rather than kept in the tree, a saved file is written
    /// without them.
    /// </summary>
    private static readonly JsonDocumentOptions DocOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip, // data files carry header comments
        AllowTrailingCommas = true,
    };

    /// <summary>
    /// Indented output is used both for the saved file and for the text shown in raw mode.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Enum-ish string fields, keyed by lower-cased field name. A field in here gets a
    /// closed dropdown instead of free text, and Validate flags values outside the list.
    /// Keep these in sync with the enums.
    /// </summary>
    private static readonly Dictionary<string, string[]> EnumFields = new()
    {
        ["damagetype"] = new[] { "physical", "magic" },
        ["target"] = new[] { "enemy", "self" },
        ["scaling"] = new[] { "", "magicPower", "attack", "healingPower" },
        ["behavior"] = new[] { "hostile", "passive" },
        ["equipslot"] = new[] { "None", "MainHand", "OffHand", "Head", "Chest", "Legs", "Feet", "Hands", "Amulet", "Ring" },
        ["rarity"] = new[] { "Common", "Uncommon", "Rare", "Epic", "Legendary", "Mythic" },
    };

    /// <summary>
    /// Color arrays (["rgb"], block "color") — edited with the engine's color picker
    /// instead of three raw components.
    /// </summary>
    private static readonly HashSet<string> ColorFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "rgb",
        "color",
    };

    /// <summary>
    /// Minimal JSON templates per category, used for the first entry of an empty file.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryTemplates = new()
    {
        ["spells"] = "{ \"key\": \"\", \"name\": \"\", \"description\": \"\", \"classKey\": \"\", \"requiredLevel\": 1, \"manaCost\": 0, \"cooldown\": 1.0, \"target\": \"enemy\", \"damageType\": \"magic\", \"power\": 0, \"scaling\": \"magicPower\", \"scaleFactor\": 1.0, \"range\": 24, \"rgb\": [0.6, 0.4, 0.9], \"tag\": \"\" }",
        ["monsters"] = "{ \"key\": \"\", \"displayName\": \"\", \"behavior\": \"hostile\", \"maxHealth\": 10, \"armor\": 0, \"contactDamage\": 1, \"moveSpeed\": 3.0, \"expReward\": 1, \"level\": 1, \"spawnWeight\": 1.0, \"color\": [0.5, 0.5, 0.5], \"size\": [0.8, 1.0, 0.8], \"loot\": [] }",
        ["classes"] = "{ \"key\": \"\", \"displayName\": \"\", \"role\": \"\", \"baseStats\": {}, \"growthPerLevel\": {} }",
        ["rulesets"] = "{ \"key\": \"\", \"displayName\": \"\", \"pvpEnabled\": false, \"friendlyFire\": false, \"itemLossOnDeath\": false, \"pvpExp\": false, \"houseProtection\": true, \"mobGriefProtection\": true }",
    };

    // ---------------------------------------------------------------- state
    private readonly List<string> _categories = new();
    /// <summary>
    /// File names, not paths, of the current category, sorted so that each index matches the same
    /// item index in _filePick.
    /// </summary>
    private readonly List<string> _files = new();
    private readonly List<JsonNode> _entries = new(); // every entry node of the current file
    private readonly List<int> _visibleEntries = new(); // _entries indices passing the search filter
    /// <summary>
    /// Index into _entries, not into the list rows. -1 means no entry is selected, and
    /// BuildFieldEditor then leaves the form empty.
    /// </summary>
    private int _entryIndex = -1;

    // JSON scanned from the rest of data/ (with cross-references: item ids, class keys),
    // re-read on every LoadReferences().
    private readonly List<(long Id, string Name)> _itemRefs = new();
    /// <summary>
    /// Keys of every classes object, in scan order. They become the classKey dropdown options after
    /// an empty first option.
    /// </summary>
    private readonly List<string> _classKeys = new();

    // Widgets.
    private OptionButton _categoryPick, _filePick;
    private LineEdit _searchEdit;
    private ItemList _entryList;
    private VBoxContainer _fieldHost;
    private Label _status;
    private Button _saveButton;

    // Current selection.
    private string _category, _filePath;
    private JsonNode _root; // the whole parsed file
    /// <summary>
    /// True only when the parsed root is a JsonArray. RequireArray uses it to allow adding,
    /// duplicating and deleting entries only for array files.
    /// </summary>
    private bool _rootIsArray;
    /// <summary>
    /// When set, BuildFieldEditor shows the selected entry as one editable JSON text instead of
    /// per-field widgets.
    /// </summary>
    private bool _rawMode;
    /// <summary>
    /// Set by every edit and cleared by a load or a successful save. It only drives the asterisk on
    /// the save button.
    /// </summary>
    private bool _dirty;

    // ---------------------------------------------------------------- build
    public override void _Ready()
    {
        Theme = UiTheme.Get();
        // Always-process keeps the screen working while the scene tree is paused. The Stop mouse
        // filter keeps clicks from reaching controls behind the overlay.
        ProcessMode = ProcessModeEnum.Always;
        SetAnchorsPreset(LayoutPreset.FullRect);
        Size = GetViewportRect().Size;
        MouseFilter = MouseFilterEnum.Stop;

        // Dim backdrop + centered panel.
        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.7f) };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(dim);
        var center = new CenterContainer();
        center.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(center);
        var panel = new PanelContainer();
        center.AddChild(panel);
        var margin = new MarginContainer();
        foreach (var e in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
            margin.AddThemeConstantOverride(e, 16);
        panel.AddChild(margin);
        // This minimum size is what sets the panel's size inside the centering container.
        var root = new VBoxContainer { CustomMinimumSize = new Vector2(900, 600) };
        root.AddThemeConstantOverride("separation", 10);
        margin.AddChild(root);

        var title = new Label { Text = "Edytor zawartości (F9) — edytuj res://data, Zapisz przeładowuje na żywo", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 26);
        root.AddChild(title);

        // File pickers.
        var fileRow = new HBoxContainer();
        fileRow.AddThemeConstantOverride("separation", 8);
        root.AddChild(fileRow);
        fileRow.AddChild(new Label { Text = "Kategoria:" });
        _categoryPick = new OptionButton { CustomMinimumSize = new Vector2(160, 0) };
        // Choosing a category rescans its files, which in turn loads the first file of that
        // category.
        _categoryPick.ItemSelected += OnCategorySelected;
        fileRow.AddChild(_categoryPick);
        fileRow.AddChild(new Label { Text = "Plik:" });
        _filePick = new OptionButton { CustomMinimumSize = new Vector2(200, 0) };
        _filePick.ItemSelected += OnFileSelected;
        fileRow.AddChild(_filePick);
        var scanBtn = new Button { Text = "Odśwież listę" };
        scanBtn.Pressed += ScanCategories;
        fileRow.AddChild(scanBtn);
        var newFileBtn = new Button { Text = "+ plik" };
        newFileBtn.Pressed += PromptNewFile;
        fileRow.AddChild(newFileBtn);
        var skillBtn = new Button { Text = "Drzewka skilli" };
        skillBtn.Pressed += OpenSkillTreeEditor;
        fileRow.AddChild(skillBtn);

        // Entry list (left) + field editor (right).
        var split = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        split.AddThemeConstantOverride("separation", 12);
        root.AddChild(split);

        var left = new VBoxContainer { CustomMinimumSize = new Vector2(240, 0) };
        split.AddChild(left);
        left.AddChild(new Label { Text = "Wpisy:" });
        _searchEdit = new LineEdit { PlaceholderText = "Szukaj…", ClearButtonEnabled = true };
        // Filtering rebuilds only the list rows. The form keeps showing the current entry even if
        // the filter hides it.
        _searchEdit.TextChanged += _ => RefreshEntryList();
        left.AddChild(_searchEdit);
        _entryList = new ItemList { SizeFlagsVertical = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(240, 340) };
        _entryList.ItemSelected += OnEntrySelected;
        left.AddChild(_entryList);
        var entryButtons = new HBoxContainer();
        entryButtons.AddThemeConstantOverride("separation", 6);
        left.AddChild(entryButtons);
        AddButton(entryButtons, "Nowy", AddEntry);
        AddButton(entryButtons, "Duplikuj", DuplicateEntry);
        AddButton(entryButtons, "Usuń", DeleteEntry);

        var right = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        split.AddChild(right);
        var editHeader = new HBoxContainer();
        right.AddChild(editHeader);
        editHeader.AddChild(new Label { Text = "Pola:", SizeFlagsHorizontal = SizeFlags.ExpandFill });
        var rawToggle = new CheckButton { Text = "Tryb tekstowy (raw JSON)" };
        // The form is rebuilt for the same entry in the other mode.
        rawToggle.Toggled += on => { _rawMode = on; BuildFieldEditor(); };
        editHeader.AddChild(rawToggle);
        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        scroll.CustomMinimumSize = new Vector2(560, 360);
        right.AddChild(scroll);
        _fieldHost = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _fieldHost.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_fieldHost);

        _status = new Label { Text = "", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        root.AddChild(_status);

        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        root.AddChild(actions);
        // The save button is kept so UpdateSaveButton can add or drop the dirty marker on its
        // text.
        _saveButton = AddButton(actions, "Zapisz plik", SaveFile);
        AddButton(actions, "Przeładuj plik", ReloadFile);
        AddButton(actions, "Sprawdź", Validate);
        actions.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        var hint = new Label { Text = "F9 — zamknij", VerticalAlignment = VerticalAlignment.Center };
        actions.AddChild(hint);

        // References are loaded before the first file is opened, so item and class pickers are
        // filled when the first entry's form is built. The screen then stays hidden until Toggle.
        LoadReferences();
        ScanCategories();
        Visible = false;
    }

    public bool IsOpen => Visible;
    /// <summary>
    /// Opening the screen rereads items and classes for the pickers. The open file and its unsaved
    /// edits stay as they are.
    /// </summary>
    public void Toggle() { Visible = !Visible; if (Visible) LoadReferences(); }

    /// <summary>
    /// Opens the skill tree editor on top of this screen; closing it frees it and
    /// reloads the cross-references.
    /// </summary>
    private void OpenSkillTreeEditor()
    {
        // Added as a child so it draws over this screen.
        var editor = new SkillTreeEditor();
        editor.Closed += () =>
        {
            editor.QueueFree();
            // The current form is not rebuilt here, so pickers already on screen keep their old
            // options until an entry is selected again.
            LoadReferences();
        };
        AddChild(editor);
    }

    // ---------------------------------------------------------------- files
    private void ScanCategories()
    {
        // The category list is rebuilt from scratch and reselects the first category. A refresh
        // therefore reloads the first file and drops any unsaved in-memory edits.
        _categories.Clear();
        _categoryPick.Clear();
        using (var dir = DirAccess.Open(DataRoot))
        {
            if (dir != null)
            {
                dir.ListDirBegin();
                var name = dir.GetNext();
                // GetNext returns an empty string once the listing is exhausted.
                while (name != "")
                {
                    // Only folders become categories, and names starting with a dot are skipped.
                    if (dir.CurrentIsDir() && !name.StartsWith(".")) _categories.Add(name);
                    name = dir.GetNext();
                }
                dir.ListDirEnd();
            }

            // Sorting happens before items are added, so the list index passed to
            // OnCategorySelected points at the same name in _categories.
            _categories.Sort();
            foreach (var c in _categories) _categoryPick.AddItem(c);
            if (_categories.Count > 0)
            {
                _categoryPick.Selected = 0;
                // Setting Selected from code does not emit ItemSelected, so the handler is called
                // directly.
                OnCategorySelected(0);
            }
            else
            {
                SetStatus("Brak kategorii w res://data.");
            }
        }
    }

    private void OnCategorySelected(long idx)
    {
        // Guards against the -1 or out-of-range index an empty or rebuilt picker can report.
        if (idx < 0 || idx >= _categories.Count) return;
        _category = _categories[(int)idx];
        ScanFiles();
    }

    private void ScanFiles()
    {
        _files.Clear();
        _filePick.Clear();
        var dirPath = DataRoot + "/" + _category;
        using (var dir = DirAccess.Open(dirPath))
        {
            if (dir != null)
            {
                dir.ListDirBegin();
                var name = dir.GetNext();
                while (name != "")
                {
                    // Only regular files ending in .json are listed. For example, weapons.json.bak
                    // written by WriteBackup is left out.
                    if (!dir.CurrentIsDir() && name.EndsWith(".json")) _files.Add(name);
                    name = dir.GetNext();
                }
                dir.ListDirEnd();
            }

            _files.Sort();
            foreach (var f in _files) _filePick.AddItem(f);
            if (_files.Count > 0)
            {
                _filePick.Selected = 0;
                OnFileSelected(0);
            }
            else
            {
                // With no files in the category, the previous file's entries, rows and form are
                // cleared so they are not shown under the new category.
                _entries.Clear();
                _entryList.Clear();
                ClearChildren(_fieldHost);
                SetStatus("Brak plików .json w " + dirPath + ".");
            }
        }
    }

    private void OnFileSelected(long idx)
    {
        if (idx < 0 || idx >= _files.Count) return;
        _filePath = $"{DataRoot}/{_category}/{_files[(int)idx]}";
        LoadFile();
    }

    private void LoadFile()
    {
        // State is reset before opening the file. If the open or the parse fails, _root stays
        // null, and SaveFile then does nothing.
        _root = null;
        _entries.Clear();
        _entryIndex = -1;
        _dirty = false;
        using var file = FileAccess.Open(_filePath, FileAccess.ModeFlags.Read);
        if (file == null)
        {
            SetStatus($"Nie można otworzyć {_filePath}: {FileAccess.GetOpenError()}");
            return;
        }

        var text = file.GetAsText();
        try
        {
            // Any parse exception is reported in the status line and ends the load with no
            // entries.
            _root = JsonNode.Parse(text, documentOptions: DocOptions);
        }
        catch (Exception ex)
        {
            SetStatus("Błąd parsowania " + _filePath + ": " + ex.Message);
            return;
        }

        // Array roots give one entry per element. An object root is a single entry. A scalar root
        // gives none.
        _rootIsArray = _root is JsonArray;
        if (_root is JsonArray arr)
            foreach (var item in arr) _entries.Add(item);
        else if (_root is JsonObject) _entries.Add(_root); // single-object file: edit it as one entry
        RefreshEntryList();
        // The first entry that passes the current search filter is opened. If none passes, the
        // form is cleared.
        if (_visibleEntries.Count > 0) SelectEntry(_visibleEntries[0]);
        else { _entryIndex = -1; ClearChildren(_fieldHost); }

        SetStatus($"Wczytano {_filePath} ({_entries.Count} wpis(ów)).");
    }

    private void RefreshEntryList()
    {
        // Matching is a case-insensitive substring test on the label, so filter "fire" keeps the
        // label "Fireball".
        var filter = _searchEdit?.Text?.Trim().ToLowerInvariant() ?? "";
        _entryList.Clear();
        _visibleEntries.Clear();
        for (var i = 0; i < _entries.Count; i++)
        {
            var label = EntryLabel(_entries[i], i);
            if (filter.Length > 0 && !label.ToLowerInvariant().Contains(filter)) continue;
            _entryList.AddItem(label);
            _visibleEntries.Add(i);
        }
    }

    /// <summary>
    /// Takes the first of key, id, name and displayName that is present and not JSON null, and
    /// renders it as text. For example, an entry with only "id": 12 shows as 12. An entry with none
    /// of these at index 3 shows as [3].
    /// </summary>
    private static string EntryLabel(JsonNode node, int index)
    {
        if (node is JsonObject obj)
            foreach (var key in new[] { "key", "id", "name", "displayName" })
                if (obj.TryGetPropertyValue(key, out var v) && v != null)
                    return v.ToString();
        return $"[{index}]";
    }

    private void OnEntrySelected(long row)
    {
        // The row is a position in the filtered list and is turned into an entry index. Example:
        // if the filter shows entries 2 and 5, row 1 selects entry 5.
        if (row < 0 || row >= _visibleEntries.Count) return;
        _entryIndex = _visibleEntries[(int)row];
        BuildFieldEditor();
    }

    private void SelectEntry(int entryIndex)
    {
        // An entry hidden by the filter is still opened in the form, but no row is highlighted.
        var row = _visibleEntries.IndexOf(entryIndex);
        if (row >= 0)
        {
            _entryList.Select(row);
            OnEntrySelected(row);
        }
        else
        {
            _entryIndex = entryIndex;
            BuildFieldEditor();
        }
    }

    private void BuildFieldEditor()
    {
        // Old widgets are removed first, so each rebuild starts from an empty host.
        ClearChildren(_fieldHost);
        if (_entryIndex < 0 || _entryIndex >= _entries.Count) return;
        var entry = _entries[_entryIndex];
        if (_rawMode)
        {
            BuildRawEditor(entry);
            return;
        }

        // Every entry is an object in practice; edit its properties as fields. (Rarely
        // an array or scalar sits at the top level — the recursive editor handles those.)
        _fieldHost.AddChild(BuildValueEditor(entry, n => ReplaceEntry(n), 0));
    }

    private void BuildRawEditor(JsonNode entry)
    {
        // The text is a snapshot of the entry. Changes count only when the apply button parses it.
        var edit = new TextEdit
        {
            Text = entry.ToJsonString(WriteOptions),
            CustomMinimumSize = new Vector2(540, 320),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _fieldHost.AddChild(edit);
        var apply = new Button { Text = "Zastosuj JSON" };
        apply.Pressed += () =>
        {
            try
            {
                // Any JSON value is accepted, including a scalar, and it replaces the whole entry.
                // On a parse error the entry is left unchanged.
                var node = JsonNode.Parse(edit.Text, documentOptions: DocOptions);
                ReplaceEntry(node);
                // The list is refreshed because the label may have changed. SelectEntry then
                // rebuilds the form from the new node.
                RefreshEntryList();
                SelectEntry(_entryIndex);
                SetStatus("Zastosowano JSON wpisu.");
            }
            catch (Exception ex)
            {
                SetStatus("Niepoprawny JSON: " + ex.Message);
            }
        };
        _fieldHost.AddChild(apply);
    }

    private void ReplaceEntry(JsonNode node)
    {
        if (_rootIsArray && _root is JsonArray arr)
        {
            // The array slot is replaced, and the node is read back so _entries holds the same
            // node the array owns.
            arr[_entryIndex] = node;
            _entries[_entryIndex] = arr[_entryIndex];
        }
        else
        {
            // For a single-object file, the entry is the root, so the root itself is replaced.
            _root = node;
            _entries[_entryIndex] = _root;
        }

        MarkDirty();
    }

    // ---------------------------------------------------------------- generic editor
    /// The recursive value editor: scalars get a widget, objects/arrays expand into
    /// nested editors. [fieldName] selects typed widgets (enum dropdowns, item pickers,
    /// color pickers); array elements get no field name.
    private Control BuildValueEditor(JsonNode node, Action<JsonNode> replace, int depth, string fieldName = null)
    {
        // The case order matters because the color case must be tried before the general array
        // case. "rgb": [0.6, 0.4, 0.9] gets a color picker. "size": [0.8, 1.0, 0.8] gets the array
        // editor because its name is not a color field. "color": [1, 2] gets the array editor
        // because it has only two components.
        switch (node)
        {
            case JsonObject obj:
                return BuildObjectEditor(obj, depth);
            case JsonArray arr when fieldName != null && ColorFields.Contains(fieldName) && IsColorArray(arr):
                return BuildColorEditor(arr);
            case JsonArray arr:
                return BuildArrayEditor(arr, depth);
            default:
                return BuildScalarEditor(node, replace, fieldName);
        }
    }

    private Control BuildScalarEditor(JsonNode node, Action<JsonNode> replace, string fieldName = null)
    {
        // A JSON null arrives as a null node and is treated as kind Null.
        var kind = node?.GetValueKind() ?? JsonValueKind.Null;
        var lower = fieldName?.ToLowerInvariant();

        // Known content references: close the dropdown over the real content.
        if (lower == "itemid" && kind == JsonValueKind.Number && _itemRefs.Count > 0)
            return BuildItemPicker((long)node.Deserialize<double>(), replace);
        if (lower == "classkey" && (kind == JsonValueKind.String || kind == JsonValueKind.Null) && _classKeys.Count > 0)
        {
            // The empty first option lets a classKey be cleared. A null value shows as empty, and
            // picking an option writes a string, never null.
            var opts = new List<string> { "" };
            opts.AddRange(_classKeys);
            return BuildEnumEditor(kind == JsonValueKind.Null ? "" : node.GetValue<string>(), opts.ToArray(), replace);
        }

        // Enum-ish strings: a dropdown instead of free text.
        if ((kind == JsonValueKind.String || kind == JsonValueKind.Null)
            && lower != null && EnumFields.TryGetValue(lower, out var enumOpts))
            return BuildEnumEditor(kind == JsonValueKind.Null ? "" : node.GetValue<string>(), enumOpts, replace);

        if (kind == JsonValueKind.True || kind == JsonValueKind.False)
        {
            var check = new CheckBox { ButtonPressed = node.GetValue<bool>() };
            // A check box writes its new boolean as soon as it is toggled.
            check.Toggled += on => { replace(JsonValue.Create(on)); MarkDirty(); };
            return check;
        }

        if (kind == JsonValueKind.Number)
        {
            // Numbers are shown in invariant culture, so 1.5 appears with a dot whatever the
            // system locale.
            var le = new LineEdit { Text = node.GetValue<double>().ToString(CultureInfo.InvariantCulture), CustomMinimumSize = new Vector2(180, 0) };
            Action commit = () =>
            {
                // A comma is turned into a dot first, so "1,5" is stored as 1.5. Every committed
                // number is stored as a double.
                if (double.TryParse(le.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
                {
                    replace(JsonValue.Create(d));
                    MarkDirty();
                }
                else
                {
                    SetStatus($"„{le.Text}” nie jest liczbą.");
                }
            };
            // Commits on Enter and again on focus loss, so the same value may be written twice.
            le.TextSubmitted += _ => commit();
            le.FocusExited += () => commit();
            return le;
        }

        // Strings and nulls are edited as text. Committing a null field writes an empty string in
        // its place.
        var se = new LineEdit { Text = kind == JsonValueKind.Null ? "" : node.GetValue<string>(), PlaceholderText = kind == JsonValueKind.Null ? "(null)" : "", SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(280, 0) };
        Action commitStr = () => { replace(JsonValue.Create(se.Text)); MarkDirty(); };
        se.TextSubmitted += _ => commitStr();
        se.FocusExited += () => commitStr();
        return se;
    }

    /// <summary>
    /// Closed set of string values — a dropdown instead of free text. Values missing
    /// from the option list (legacy data) get appended as an extra entry rather than
    /// being silently rewritten.
    /// </summary>
    private Control BuildEnumEditor(string current, string[] options, Action<JsonNode> replace)
    {
        var pick = new OptionButton { CustomMinimumSize = new Vector2(200, 0) };
        var values = new List<string>(options);
        // Example: a rarity "Legend" that is not in the list is added as a seventh option and
        // selected. An empty value is shown as "(puste)".
        if (!values.Contains(current)) values.Add(current);
        for (var i = 0; i < values.Count; i++)
        {
            pick.AddItem(values[i].Length == 0 ? "(puste)" : values[i]);
            if (values[i] == current) pick.Selected = i;
        }

        pick.ItemSelected += idx =>
        {
            // The chosen option text is written as a string. The values list is captured so each
            // index maps back to its value.
            replace(JsonValue.Create(values[(int)idx]));
            MarkDirty();
        };
        return pick;
    }

    /// <summary>
    /// Item-ID field rendered as a dropdown of content items (id: Name), with the
    /// current value appended if it doesn't match any known item.
    /// </summary>
    private Control BuildItemPicker(long current, Action<JsonNode> replace)
    {
        var pick = new OptionButton { CustomMinimumSize = new Vector2(220, 0) };
        var ids = new List<long>();
        var hit = false;
        // _itemRefs is sorted by id, so the dropdown lists items in ascending id order. If an id
        // appears twice, the last match is the one selected.
        for (var i = 0; i < _itemRefs.Count; i++)
        {
            pick.AddItem($"{_itemRefs[i].Id} — {_itemRefs[i].Name}");
            ids.Add(_itemRefs[i].Id);
            if (_itemRefs[i].Id == current) { pick.Selected = i; hit = true; }
        }

        if (!hit)
        {
            // Example: itemId 999 with no matching item gets an extra option, which is selected so
            // the value is kept.
            pick.AddItem($"{current} (brak w itemach)");
            ids.Add(current);
            pick.Selected = ids.Count - 1;
        }

        pick.ItemSelected += idx =>
        {
            // The chosen id is written back as an integer.
            replace(JsonValue.Create(ids[(int)idx]));
            MarkDirty();
        };
        return pick;
    }

    private static bool IsColorArray(JsonArray arr)
    {
        var n = arr.Count;
        // Only arrays of three or four numbers count as colors. A JSON null among them rules the
        // array out.
        if (n is < 3 or > 4) return false;
        foreach (var item in arr)
            if (item == null || item.GetValueKind() != JsonValueKind.Number) return false;
        return true;
    }

    /// <summary>
    /// [r, g, b] / [r, g, b, a] edited with the engine's color picker. Components are
    /// written back rounded to 3 decimals.
    /// </summary>
    private Control BuildColorEditor(JsonArray arr)
    {
        var hasAlpha = arr.Count == 4;
        var picker = new ColorPickerButton
        {
            Color = new Color((float)arr[0].GetValue<double>(), (float)arr[1].GetValue<double>(),
                (float)arr[2].GetValue<double>(), hasAlpha ? (float)arr[3].GetValue<double>() : 1f),
            CustomMinimumSize = new Vector2(120, 0),
            EditAlpha = hasAlpha,
        };
        picker.ColorChanged += c =>
        {
            // Components are written into the array in place, so no replace callback is needed.
            // Example: a channel of 0.60000002 is stored as 0.6. The event fires on each change
            // while dragging, and each change marks the file dirty.
            var comps = hasAlpha ? new[] { c.R, c.G, c.B, c.A } : new[] { c.R, c.G, c.B };
            for (var i = 0; i < comps.Length; i++)
            {
                var value = Math.Round((double)comps[i], 3);
                arr[i] = JsonValue.Create(value);
            }
            MarkDirty();
        };
        return picker;
    }

    private Control BuildObjectEditor(JsonObject obj, int depth)
    {
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 4);
        if (depth > 0) Indent(box, depth);

        // Populate rebuilds only this object's box. Deleting or adding a field re-runs it without
        // touching the rest of the form.
        void Populate()
        {
            ClearChildren(box);
            // The keys are copied to a list first so the loop does not enumerate the live object.
            foreach (var key in new List<string>(PropertyKeys(obj)))
            {
                var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                row.AddThemeConstantOverride("separation", 8);
                row.AddChild(new Label { Text = key, CustomMinimumSize = new Vector2(140, 0) });
                var capturedKey = key;
                // Scalar children are replaced through this property assignment. Nested objects
                // and arrays are edited in place. The key is passed on so typed widgets can be
                // chosen by field name.
                row.AddChild(BuildValueEditor(obj[key], n => obj[capturedKey] = n, depth + 1, key));
                var del = new Button { Text = "✕" };
                // The delete button removes the property immediately, without a confirmation.
                del.Pressed += () => { obj.Remove(capturedKey); MarkDirty(); Populate(); };
                row.AddChild(del);
                box.AddChild(row);
            }

            box.AddChild(BuildAddFieldRow(obj, Populate));
        }

        Populate();
        return box;
    }

    private Control BuildAddFieldRow(JsonObject obj, Action repopulate)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);
        var keyEdit = new LineEdit { PlaceholderText = "nazwa pola", CustomMinimumSize = new Vector2(140, 0) };
        var typePick = BuildTypePicker();
        var addBtn = new Button { Text = "+ pole" };
        addBtn.Pressed += () =>
        {
            var key = keyEdit.Text.Trim();
            // Empty or already existing names are rejected. The key check uses the object's own
            // key comparison.
            if (key.Length == 0 || obj.ContainsKey(key)) { SetStatus("Podaj nową, unikalną nazwę pola."); return; }
            // The type picker's selected index chooses the starting value through NewNodeOfType.
            obj[key] = NewNodeOfType(typePick.Selected);
            MarkDirty();
            repopulate();
        };
        row.AddChild(keyEdit);
        row.AddChild(typePick);
        row.AddChild(addBtn);
        return row;
    }

    private Control BuildArrayEditor(JsonArray arr, int depth)
    {
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 4);
        // Indent does nothing at depth 0, so a top-level array entry is not indented.
        Indent(box, depth);

        void Populate()
        {
            ClearChildren(box);
            for (var i = 0; i < arr.Count; i++)
            {
                var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                row.AddThemeConstantOverride("separation", 8);
                row.AddChild(new Label { Text = $"[{i}]", CustomMinimumSize = new Vector2(40, 0) });
                var capturedIndex = i;
                // Array elements get no field name, so they never get enum, color or item pickers.
                // Objects inside them pass their own keys down again.
                row.AddChild(BuildValueEditor(arr[i], n => arr[capturedIndex] = n, depth + 1, null));
                var del = new Button { Text = "✕" };
                // RemoveAt shifts later elements down, so the whole box is rebuilt to rebind
                // indices. Example: removing [1] of three moves the old [2] to [1].
                del.Pressed += () => { arr.RemoveAt(capturedIndex); MarkDirty(); Populate(); };
                row.AddChild(del);
                box.AddChild(row);
            }

            var addRow = new HBoxContainer();
            addRow.AddThemeConstantOverride("separation", 6);
            var typePick = BuildTypePicker();
            var addBtn = new Button { Text = "+ element" };
            addBtn.Pressed += () => { arr.Add(NewNodeOfType(typePick.Selected)); MarkDirty(); Populate(); };
            addRow.AddChild(typePick);
            addRow.AddChild(addBtn);
            box.AddChild(addRow);
        }

        Populate();
        return box;
    }

    // ---------------------------------------------------------------- entry ops
    private void AddEntry()
    {
        if (!RequireArray()) return;
        var arr = (JsonArray)_root;
        // The new entry is appended at the end and then selected.
        arr.Add(NewEntryTemplate(arr));
        AfterEntryCountChanged(arr.Count - 1);
    }

    /// <summary>
    /// A new array entry gets the same shape as its siblings: element objects clone
    /// the first sibling with blank values; the first element falls back to a
    /// per-category minimal JSON template.
    /// </summary>
    private JsonNode NewEntryTemplate(JsonArray arr)
    {
        if (arr.Count > 0 && arr[0] is JsonObject obj)
        {
            // The clone keeps the first sibling's shape, including nested objects and array
            // lengths, while BlankNode clears its values.
            var clone = obj.DeepClone();
            BlankNode(clone);
            return clone;
        }

        // The category template is used only when the array is empty or its first element is not
        // an object. Unknown categories fall through to an empty object.
        if (CategoryTemplates.TryGetValue(_category ?? "", out var tpl))
        {
            try
            {
                return JsonNode.Parse(tpl, documentOptions: DocOptions);
            }
            catch { /* fall through to the empty object */ }
        }

        return new JsonObject();
    }

    /// <summary>Empties a cloned sibling: strings cleared, numbers 0, bools false.</summary>
    private static void BlankNode(JsonNode node)
    {
        // Containers are blanked recursively. Example: "name": "Fireball" becomes "", "rgb": [0.6,
        // 0.4, 0.9] becomes [0, 0, 0], and "loot": [] stays empty.
        if (node is JsonObject obj)
            foreach (var key in ObjectKeys(obj))
            {
                var child = obj[key];
                if (child is JsonObject or JsonArray) BlankNode(child);
                else obj[key] = BlankScalar(child?.GetValueKind() ?? JsonValueKind.Null);
            }
        else if (node is JsonArray arr)
            for (var i = 0; i < arr.Count; i++)
            {
                var child = arr[i];
                if (child is JsonObject or JsonArray) BlankNode(child);
                else arr[i] = BlankScalar(child?.GetValueKind() ?? JsonValueKind.Null);
            }
    }

    /// <summary>
    /// Any kind other than number or boolean becomes an empty string, so a JSON null turns into "".
    /// </summary>
    private static JsonNode BlankScalar(JsonValueKind kind) => kind switch
    {
        JsonValueKind.Number => JsonValue.Create(0d),
        JsonValueKind.True or JsonValueKind.False => JsonValue.Create(false),
        _ => JsonValue.Create(""),
    };

    private static List<string> ObjectKeys(JsonObject obj)
    {
        var keys = new List<string>();
        foreach (var kv in obj)
            keys.Add(kv.Key);
        return keys;
    }

    private void DuplicateEntry()
    {
        if (!RequireArray()) return;
        if (_entryIndex < 0 || _entryIndex >= _entries.Count) { SetStatus("Najpierw wybierz wpis do zduplikowania."); return; }
        var arr = (JsonArray)_root;
        // DeepClone makes the copy independent of the original. Because it keeps the same key,
        // Validate reports a duplicate until the key is changed.
        arr.Add(_entries[_entryIndex].DeepClone());
        AfterEntryCountChanged(arr.Count - 1);
    }

    private void DeleteEntry()
    {
        if (!RequireArray()) return;
        if (_entryIndex < 0 || _entryIndex >= _entries.Count) return;
        // The index is captured before the dialog opens, so the callback deletes the entry named
        // in the prompt.
        var wanted = _entryIndex;
        var name = EntryLabel(_entries[_entryIndex], _entryIndex);
        Confirm($"Usunąć wpis „{name}”?", () =>
        {
            ((JsonArray)_root).RemoveAt(wanted);
            RebuildEntriesFromRoot();
            MarkDirty();
            // Clamping selects the entry that moved into the deleted slot, or the new last entry.
            // Example: deleting index 4 of 5 selects index 3.
            if (_entries.Count > 0) SelectEntry(Math.Clamp(wanted, 0, _entries.Count - 1));
            else { _entryIndex = -1; ClearChildren(_fieldHost); }
        });
    }

    private void AfterEntryCountChanged(int selectIndex)
    {
        // The order matters: entries and rows are rebuilt before selecting, otherwise SelectEntry
        // would look up stale rows.
        RebuildEntriesFromRoot();
        MarkDirty();
        SelectEntry(selectIndex);
    }

    private void RebuildEntriesFromRoot()
    {
        _entries.Clear();
        // _entries is refilled from the root's current elements, so it always mirrors the array
        // after structural changes.
        if (_root is JsonArray arr) foreach (var item in arr) _entries.Add(item);
        else if (_root != null) _entries.Add(_root);
        RefreshEntryList();
    }

    private bool RequireArray()
    {
        // Object-root files have one fixed entry, so every entry operation refuses them.
        if (_rootIsArray && _root is JsonArray) return true;
        SetStatus("Ten plik to pojedynczy obiekt — dodawanie/usuwanie wpisów niedostępne.");
        return false;
    }

    /// <summary>
    /// Creates a new data file in the selected category, seeded with an empty array,
    /// and opens it in the editor.
    /// </summary>
    private void PromptNewFile()
    {
        if (string.IsNullOrEmpty(_category)) { SetStatus("Najpierw wybierz kategorię."); return; }

        // Always-process keeps the dialog usable while the tree is paused. The dialog is freed
        // after either button.
        var dlg = new ConfirmationDialog { Title = "Nowy plik JSON", ProcessMode = ProcessModeEnum.Always };
        var box = new VBoxContainer();
        box.AddChild(new Label { Text = "Nowy plik w data/" + _category + "/ (rozszerzenie .json dodam sam):" });
        var nameEdit = new LineEdit { PlaceholderText = "np. weapons" };
        box.AddChild(nameEdit);
        dlg.AddChild(box);
        dlg.Confirmed += () => { CreateNewFile(nameEdit.Text); dlg.QueueFree(); };
        dlg.Canceled += () => dlg.QueueFree();
        AddChild(dlg);
        dlg.PopupCentered(new Vector2I(380, 150));
    }

    private void CreateNewFile(string rawName)
    {
        var name = rawName?.Trim();
        // Slashes are rejected so the new file stays inside the current category folder.
        if (string.IsNullOrEmpty(name) || name.Contains('/') || name.Contains('\\'))
        {
            SetStatus("Podaj poprawną nazwę pliku (bez ukośników).");
            return;
        }

        // Example: "weapons" becomes weapons.json, while "weapons.json" is kept as it is.
        if (!name.EndsWith(".json")) name += ".json";
        var path = $"{DataRoot}/{_category}/{name}";
        if (FileAccess.FileExists(path))
        {
            SetStatus("Plik już istnieje: " + name);
            return;
        }

        using (var f = FileAccess.Open(path, FileAccess.ModeFlags.Write))
        {
            if (f == null)
            {
                SetStatus($"Nie udało się utworzyć {name}: {FileAccess.GetOpenError()} " + "(zapis do res:// działa tylko z poziomu edytora Godot).");
                return;
            }

            // Seeding the file with an empty array makes it load as an array root. The first
            // AddEntry then uses the category template.
            f.StoreString("[]\n");
        }

        // The rescan first loads the category's first file, then the new file is selected and
        // loaded in its place. Unsaved edits in the previous file are dropped.
        ScanFiles();
        var idx = _files.IndexOf(name);
        if (idx >= 0)
        {
            _filePick.Selected = idx;
            OnFileSelected(idx);
        }

        SetStatus("Utworzono " + path);
    }

    // ---------------------------------------------------------------- save / reload / validate
    private void SaveFile()
    {
        if (_root == null || _filePath == null) return;
        string text;
        try
        {
            // Serialising before touching disk means a failure leaves both the file and its backup
            // untouched.
            text = _root.ToJsonString(WriteOptions);
        }
        catch (Exception ex)
        {
            SetStatus("Nie udało się zserializować: " + ex.Message);
            return;
        }

        // Keep a one-deep backup of the previous file on disk first.
        WriteBackup();

        using var f = FileAccess.Open(_filePath, FileAccess.ModeFlags.Write);
        if (f == null)
        {
            SetStatus($"Zapis nieudany ({_filePath}): {FileAccess.GetOpenError()}. " + "Zapis do res:// działa tylko z poziomu edytora Godot.");
            return;
        }

        f.StoreString(text);
        // The file is closed explicitly before the reload, so the loader reads the complete new
        // content.
        f.Close();

        try
        {
            // A reload failure does not undo the write. In that case the dirty marker also stays
            // set.
            JsonContentLoader.LoadAll();
            LoadReferences();
            _dirty = false;
            UpdateSaveButton();
            SetStatus("Zapisano i przeładowano: " + _filePath);
        }
        catch (Exception ex)
        {
            SetStatus("Zapisano, ale przeładowanie zgłosiło błąd: " + ex.Message);
        }
    }

    private void WriteBackup()
    {
        if (!FileAccess.FileExists(_filePath)) return;
        using var src = FileAccess.Open(_filePath, FileAccess.ModeFlags.Read);
        if (src == null) return;
        var content = src.GetAsText();
        using var dst = FileAccess.Open(_filePath + ".bak", FileAccess.ModeFlags.Write);
        dst?.StoreString(content);
    }

    private void ReloadFile()
    {
        // Rereading from disk discards all in-memory edits of the current file.
        LoadFile();
        UpdateSaveButton();
    }

    private void LoadReferences()
    {
        _itemRefs.Clear();
        foreach (var obj in LoadCategoryObjects("items"))
        {
            // Items without a numeric id are skipped. An item with no name is labeled by its id,
            // for example #42.
            if (!TryGetLong(obj, "id", out var id)) continue;
            var name = obj.TryGetPropertyValue("name", out var nv) && nv != null ? nv.ToString() : $"#{id}";
            _itemRefs.Add((id, name));
        }

        // Sorting by id gives the item picker a stable ascending order.
        _itemRefs.Sort((a, b) => a.Id.CompareTo(b.Id));

        _classKeys.Clear();
        foreach (var obj in LoadCategoryObjects("classes"))
            if (obj.TryGetPropertyValue("key", out var v) && v != null) _classKeys.Add(v.ToString());
    }

    /// <summary>
    /// Reads every .json file in the folder in directory order. Files that cannot be opened or
    /// parsed are skipped silently. Arrays contribute only their object elements, and an object
    /// root is one element.
    /// </summary>
    private List<JsonObject> LoadCategoryObjects(string category)
    {
        var result = new List<JsonObject>();
        var dirPath = DataRoot + "/" + category;
        using var dir = DirAccess.Open(dirPath);
        if (dir == null) return result;
        dir.ListDirBegin();
        for (var name = dir.GetNext(); name != ""; name = dir.GetNext())
        {
            if (dir.CurrentIsDir() || !name.EndsWith(".json")) continue;
            using var f = FileAccess.Open(dirPath + "/" + name, FileAccess.ModeFlags.Read);
            if (f == null) continue;
            JsonNode root;
            try { root = JsonNode.Parse(f.GetAsText(), documentOptions: DocOptions); }
            catch { continue; }
            if (root is JsonArray arr)
                foreach (var item in arr) { if (item is JsonObject o) result.Add(o); }
            else if (root is JsonObject single) result.Add(single);
        }

        dir.ListDirEnd();
        return result;
    }

    private void Validate()
    {
        var problems = new List<string>();
        // Validation reads files from disk, not the in-memory tree, so unsaved edits are not
        // checked.
        var itemIds = new HashSet<long>();
        foreach (var o in LoadCategoryObjects("items"))
            if (TryGetLong(o, "id", out var id)) itemIds.Add(id);
        var classKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in LoadCategoryObjects("classes"))
            if (o.TryGetPropertyValue("key", out var v) && v != null) classKeys.Add(v.ToString());

        // Duplicate identifiers within a category (later definitions silently win).
        foreach (var category in _categories)
        {
            // Identifiers are counted case-insensitively. Example: two spells keyed "Fireball" and
            // "fireball" are reported as one identifier seen 2×.
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in LoadCategoryObjects(category))
            {
                var ident = IdentOrNull(o);
                if (ident == null) continue;
                seen.TryGetValue(ident, out var count);
                seen[ident] = count + 1;
            }

            foreach (var kv in seen)
                if (kv.Value > 1) problems.Add($"[{category}] zduplikowany identyfikator „{kv.Key}” ({kv.Value}×) — rejestr nadpisze wcześniejsze.");
        }

        foreach (var spell in LoadCategoryObjects("spells"))
        {
            var name = Ident(spell);
            if (spell.TryGetPropertyValue("classKey", out var ck) && ck != null && ck.GetValueKind() == JsonValueKind.String)
            {
                var classKey = ck.ToString();
                // An empty classKey is allowed. Only a non-empty key missing from classes is
                // reported.
                if (classKey.Length > 0 && !classKeys.Contains(classKey))
                    problems.Add($"[spells] „{name}”: classKey „{classKey}” nie istnieje w classes.");
            }

            CheckEnum(spell, "damageType", problems, "spells", name);
            CheckEnum(spell, "target", problems, "spells", name);
            CheckEnum(spell, "scaling", problems, "spells", name);
        }

        foreach (var monster in LoadCategoryObjects("monsters"))
        {
            var name = Ident(monster);
            CheckEnum(monster, "behavior", problems, "monsters", name);
            // Only loot elements that are objects with a numeric itemId are checked against the
            // known item ids.
            if (monster.TryGetPropertyValue("loot", out var loot) && loot is JsonArray lootArr)
                foreach (var drop in lootArr)
                    if (drop is JsonObject d && TryGetLong(d, "itemId", out var itemId) && !itemIds.Contains(itemId))
                        problems.Add($"[monsters] „{name}”: loot itemId {itemId} nie istnieje w items.");
        }

        foreach (var item in LoadCategoryObjects("items"))
        {
            var name = Ident(item);
            CheckEnum(item, "equipSlot", problems, "items", name);
            CheckEnum(item, "rarity", problems, "items", name);
        }

        ShowReport(problems);
    }

    private static void CheckEnum(JsonObject obj, string field, List<string> problems, string cat, string key)
    {
        // The check is skipped when the field is missing, null or not a string, or when it has no
        // entry in EnumFields.
        if (!obj.TryGetPropertyValue(field, out var v) || v == null || v.GetValueKind() != JsonValueKind.String
            || !EnumFields.TryGetValue(field.ToLowerInvariant(), out var allowed)) return;
        var value = v.ToString();
        // The comparison ignores case, so "Magic" passes here even though the dropdown lists only
        // "magic".
        foreach (var a in allowed)
            if (string.Equals(a, value, StringComparison.OrdinalIgnoreCase)) return;
        problems.Add($"[{cat}] „{key}”: {field} = „{value}” spoza dozwolonych ({string.Join(", ", allowed)}).");
    }

    private static string Ident(JsonObject o) => IdentOrNull(o) ?? "?";

    private static string IdentOrNull(JsonObject o)
    {
        // Unlike EntryLabel, this does not look at "name", so an object identified only by name
        // counts as having no identifier.
        foreach (var key in new[] { "key", "id", "displayName" })
            if (o.TryGetPropertyValue(key, out var v) && v != null) return v.ToString();
        return null;
    }

    private static bool TryGetLong(JsonObject o, string field, out long val)
    {
        val = 0;
        if (o.TryGetPropertyValue(field, out var v) && v != null && v.GetValueKind() == JsonValueKind.Number)
        {
            // The number is read as a double and truncated, so 3.9 becomes 3.
            val = (long)v.GetValue<double>();
            return true;
        }

        return false;
    }

    private void ShowReport(List<string> problems)
    {
        var dlg = new AcceptDialog { Title = "Walidacja", ProcessMode = ProcessModeEnum.Always };
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(560, 320) };
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        if (problems.Count == 0)
        {
            box.AddChild(new Label { Text = "Brak problemów ✓" });
        }
        else
        {
            box.AddChild(new Label { Text = $"Znaleziono {problems.Count} problem(ów):" });
            foreach (var p in problems)
            {
                var l = new Label { Text = "• " + p, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(540, 0) };
                box.AddChild(l);
            }
        }

        scroll.AddChild(box);
        dlg.AddChild(scroll);
        // The dialog frees itself on either close action.
        dlg.Confirmed += () => dlg.QueueFree();
        dlg.Canceled += () => dlg.QueueFree();
        AddChild(dlg);
        dlg.PopupCentered(new Vector2I(600, 400));
        SetStatus(problems.Count == 0 ? "Walidacja: brak problemów." : $"Walidacja: {problems.Count} problem(ów).");
    }

    private static IEnumerable<string> PropertyKeys(JsonObject obj)
    {
        // Lazy enumeration over the live object. BuildObjectEditor copies it into a list before
        // building rows.
        foreach (var kv in obj) yield return kv.Key;
    }

    // ---------------------------------------------------------------- helpers
    private static void ClearChildren(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            // Children are detached at once so the container lays out without them, while freeing
            // waits until the end of the frame.
            node.RemoveChild(child);
            child.QueueFree();
        }
    }

    private void Confirm(string text, Action onYes)
    {
        var dlg = new ConfirmationDialog { DialogText = text, ProcessMode = ProcessModeEnum.Always };
        // The action runs only on confirm, and the dialog is freed on both paths.
        dlg.Confirmed += () => { onYes(); dlg.QueueFree(); };
        dlg.Canceled += () => dlg.QueueFree();
        AddChild(dlg);
        dlg.PopupCentered();
    }

    private static OptionButton BuildTypePicker()
    {
        // The item order must match the indices NewNodeOfType handles, 0 to 4.
        var pick = new OptionButton();
        pick.AddItem("tekst");
        pick.AddItem("liczba");
        pick.AddItem("prawda/fałsz");
        pick.AddItem("obiekt {}");
        pick.AddItem("lista []");
        return pick;
    }

    /// <summary>
    /// Any other index, including -1 when nothing is selected, gives an empty string.
    /// </summary>
    private static JsonNode NewNodeOfType(long type) => type switch
    {
        1 => JsonValue.Create(0d),
        2 => JsonValue.Create(false),
        3 => new JsonObject(),
        4 => new JsonArray(),
        _ => JsonValue.Create(""),
    };

    private static void Indent(Control c, int depth)
    {
        // Indent is 10 pixels per level, so depth 3 gives 30.
        if (depth > 0) c.AddThemeConstantOverride("margin_left", depth * 10);
    }

    private void MarkDirty()
    {
        _dirty = true;
        UpdateSaveButton();
    }

    private void UpdateSaveButton()
    {
        // The asterisk shows that in-memory edits have not been saved.
        if (_saveButton != null) _saveButton.Text = _dirty ? "Zapisz plik *" : "Zapisz plik";
    }

    private void SetStatus(string text)
    {
        if (_status != null) _status.Text = text;
    }

    private static Button AddButton(Container parent, string text, Action onPressed)
    {
        // The fixed height keeps every action button at least 36 pixels tall.
        var b = new Button { Text = text, CustomMinimumSize = new Vector2(0, 36) };
        b.Pressed += onPressed;
        parent.AddChild(b);
        return b;
    }
}
