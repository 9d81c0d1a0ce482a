/*
 * Loads a JSON array of skill objects and shows the skills of one selected class as nodes in a
 * GraphEdit, editing that array in place. Each graph node is named after its skill key, and that
 * name is how connection, deletion and selection events find their JSON object again through Find.
 * Connecting an output to an input adds a prerequisite to the target skill after a cycle check,
 * then raises the target's tier. The side panel writes field, bonus and spell edits straight into
 * the same JsonObject and refreshes that node's title and summary. Structural changes rebuild the
 * whole graph from the array through BuildGraph. Save writes node positions back, copies the old
 * file to a backup, rewrites the file and calls JsonContentLoader.LoadAll.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using QubeQraft.Data;
using QubeQraft.Spells;
using QubeQraft.UI;

namespace QubeQraft.Tools
{
    /// <summary>
    /// Wizualny edytor drzewek skilli (admin). Węzły = skille, krawędzie = `prereq`.
    /// Przeciągaj węzły, składaj połączenia, edytuj pola/bonusy/czar. Zapis: trees.json
    /// + per-pole uiX/uiY. Per profesja.
    /// </summary>
    public partial class SkillTreeEditor : Control
    {
        /// <summary>
        /// Raised only by the close button. The editor does nothing more on close, so whoever
        /// subscribes decides what happens to it.
        /// </summary>
        public event Action Closed;
        private const string FilePath = "res://data/skilltrees/trees.json";
        private const string ClassesDir = "res://data/classes";
        /// <summary>
        /// Column width and row height of the tier grid used by BuildGraph for skills without a
        /// stored position. ColW also sets the side panel's minimum width.
        /// </summary>
        private const float ColW = 300f, RowH = 160f;

        /// <summary>
        /// Shared by both file reads: comments in the JSON are skipped and trailing commas are
        /// accepted. Comments skipped here are not part of the node tree, so Save does not write
        /// them back.
        /// </summary>
        private static readonly JsonDocumentOptions DocOptions = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { WriteIndented = true };

        private OptionButton _classPick;
        private GraphEdit _graph;
        private VBoxContainer _editPanel;
        private Label _status;
        private Button _saveButton;

        /// <summary>Kolejność profesji: najpierw profesje z plików, potem classKey znalezione w skillach.</summary>
        private readonly List<string> _classes = new();
        /// <summary>
        /// The whole parsed file. Every edit changes these JsonObjects directly, so the graph, the
        /// side panel and Save all work on this one tree. It is null before LoadFile runs, or when
        /// the file cannot be opened or parsed.
        /// </summary>
        private JsonArray _root;
        /// <summary>
        /// Key of the class being shown. ClassSkills compares it ignoring case, and while it is
        /// null no skill matches.
        /// </summary>
        private string _class;
        /// <summary>
        /// Key of the skill shown in the side panel. The connect and disconnect handlers use it to
        /// redraw the panel when that skill's prerequisites change.
        /// </summary>
        private string _selectedKey;
        /// <summary>
        /// Set by every edit through MarkDirty. It is cleared only after a save whose reload call
        /// does not throw, and is shown as an asterisk on the save button.
        /// </summary>
        private bool _dirty;

        /// <summary>
        /// Filled by BuildGraph and MakeNode so that RefreshNode can update one node's title and
        /// summary without rebuilding the graph. Keys are stored exactly as spelled in the JSON.
        /// </summary>
        private readonly Dictionary<string, GraphNode> _nodeByKey = new();
        private readonly Dictionary<string, Label> _summaryByKey = new();

        public override void _Ready()
        {
            Theme = UiTheme.Get();
            // Always mode keeps input and callbacks working while the scene tree is paused. The
            // Stop filter, together with the dimming rect below, keeps clicks from reaching the
            // controls underneath.
            ProcessMode = ProcessModeEnum.Always;
            SetAnchorsPreset(LayoutPreset.FullRect);
            Size = GetViewportRect().Size;
            MouseFilter = MouseFilterEnum.Stop;

            var dim = new ColorRect { Color = new Color(0.04f, 0.04f, 0.06f, 0.92f) };
            dim.SetAnchorsPreset(LayoutPreset.FullRect);
            dim.MouseFilter = MouseFilterEnum.Stop;
            AddChild(dim);

            var root = new VBoxContainer();
            root.SetAnchorsPreset(LayoutPreset.FullRect);
            root.OffsetLeft = 16; root.OffsetTop = 12; root.OffsetRight = -16; root.OffsetBottom = -12;
            root.AddThemeConstantOverride("separation", 8);
            AddChild(root);

            var title = new Label { Text = "Edytor drzewek skilli — przeciągaj węzły, łącz prereq (wyjście→wejście), osobno per profesja" };
            title.AddThemeFontSizeOverride("font_size", 22);
            root.AddChild(title);

            var top = new HBoxContainer();
            top.AddThemeConstantOverride("separation", 8);
            root.AddChild(top);
            top.AddChild(new Label { Text = "Profesja:" });
            _classPick = new OptionButton { CustomMinimumSize = new Vector2(180, 0) };
            _classPick.ItemSelected += OnClassSelected;
            top.AddChild(_classPick);
            AddButton(top, "Nowy skill", NewSkill);
            AddButton(top, "Auto-układ", AutoLayout);
            top.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
            AddButton(top, "Sprawdź", Validate);
            _saveButton = AddButton(top, "Zapisz", Save);
            AddButton(top, "Zamknij", () => Closed?.Invoke());

            var mid = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
            mid.AddThemeConstantOverride("separation", 8);
            root.AddChild(mid);

            // RightDisconnects lets the user drag an existing connection off by its input end,
            // which raises DisconnectionRequest.
            _graph = new GraphEdit
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ExpandFill,
                RightDisconnects = true,
            };
            _graph.ConnectionRequest += OnConnectionRequest;
            _graph.DisconnectionRequest += OnDisconnectionRequest;
            _graph.DeleteNodesRequest += OnDeleteNodesRequest;
            _graph.NodeSelected += OnNodeSelected;
            mid.AddChild(_graph);

            var side = new PanelContainer { CustomMinimumSize = new Vector2(ColW, 0) };
            mid.AddChild(side);
            var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
            side.AddChild(scroll);
            _editPanel = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            _editPanel.AddThemeConstantOverride("separation", 6);
            _editPanel.CustomMinimumSize = new Vector2(280, 0);
            scroll.AddChild(_editPanel);

            _status = new Label();
            root.AddChild(_status);

            // Runs LoadFile at idle time, after this setup has finished, so the picker, graph and
            // status label it fills already exist.
            Callable.From(LoadFile).CallDeferred();
        }

        // -------------------- Wczytanie / klasy --------------------

        private void LoadFile()
        {
            // Reset first, so that after a failed open or parse _root stays null and Save refuses
            // to write.
            _root = null;
            using (var f = FileAccess.Open(FilePath, FileAccess.ModeFlags.Read))
            {
                if (f == null) { SetStatus($"Nie można otworzyć {FilePath}."); return; }
                try { _root = JsonNode.Parse(f.GetAsText(), null, DocOptions) as JsonArray; }
                catch (Exception ex) { SetStatus("Błąd JSON: " + ex.Message); return; }
            }
            // A document that parses but is not an array, such as an object, is replaced by an
            // empty array.
            if (_root == null) { _root = new JsonArray(); SetStatus("trees.json nie jest tablicą — zaczynam pustą listę."); }

            _classes.Clear();
            // Classes are deduplicated ignoring case, and the first spelling seen is kept. For
            // example, "Mage" from a class file and "mage" on a skill give one entry, "Mage", and
            // class files come first.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // 1. najpierw pliki profesji
            foreach (var pk in LoadClassKeys())
                if (pk.Length > 0 && seen.Add(pk)) _classes.Add(pk);
            // 2. potem klasy przypisane do skilli
            foreach (var node in Skills())
            {
                string ck = Str(node, "classKey");
                if (ck.Length > 0 && seen.Add(ck)) _classes.Add(ck);
            }

            _classPick.Clear();
            foreach (var c in _classes) _classPick.AddItem(c);
            // Only the first class is preselected. With no classes, _class keeps its previous
            // value.
            if (_classes.Count > 0) { _class = _classes[0]; _classPick.Selected = 0; }
            BuildGraph();
            SetStatus($"Wczytano {FilePath} ({Count()} skilli, {_classes.Count} profesji).");
        }

        /// <summary>
        /// Collects the "key" of every object inside each top-level-array .json file in ClassesDir,
        /// in directory listing order. Files that fail to open or parse, files that are not arrays,
        /// and objects without a key add nothing. A missing directory gives an empty list. A key
        /// that is not a string is added as its JSON text.
        /// </summary>
        private static IEnumerable<string> LoadClassKeys()
        {
            var keys = new List<string>();
            using (var dir = DirAccess.Open(ClassesDir))
            {
                if (dir == null) return keys;
                dir.ListDirBegin();
                string fn; 
                // GetNext returns an empty string once the listing is exhausted.
                while ((fn = dir.GetNext()) != "")
                {
                    if (dir.CurrentIsDir() || !fn.EndsWith(".json")) continue;
                    using var f = FileAccess.Open(ClassesDir + "/" + fn, FileAccess.ModeFlags.Read);
                    if (f == null) continue;
                    JsonNode node;
                    try { node = JsonNode.Parse(f.GetAsText(), null, DocOptions); } catch { continue; }
                    if (node is JsonArray arr)
                    {
                        foreach (var e in arr)
                        {
                            if (e is JsonObject o && o.TryGetPropertyValue("key", out var kk) && kk != null)
                                keys.Add(kk.ToString());
                        }
                    }
                }
                dir.ListDirEnd();
            }
            return keys;
        }

        private void OnClassSelected(long idx)
        {
            // Item indexes match _classes because LoadFile fills the picker from that list in the
            // same order.
            if (idx < 0 || idx >= _classes.Count) return;
            _class = _classes[(int)idx];
            BuildGraph();
        }

        // -------------------- Budowa grafu --------------------

        private void BuildGraph()
        {
            // Old nodes are detached before QueueFree. This lets new nodes with the same key names
            // be added in the same frame without Godot renaming them to avoid a clash.
            foreach (var child in _graph.GetChildren()) { _graph.RemoveChild(child); child.QueueFree(); }
            _graph.ClearConnections();
            _nodeByKey.Clear(); _summaryByKey.Clear();
            // A rebuild drops the selection and resets the panel to its hint. Callers that want
            // the panel open on a skill, such as NewSkill, call ShowEdit afterward.
            _selectedKey = null;
            ClearChildren(_editPanel);
            _editPanel.AddChild(new Label { Text = "(zaznacz węzeł, aby edytować)" });

            // Next free row for each tier, used for skills with no stored position. For example,
            // the third such skill with tier 2 gets row 2, so x = 1*300+40 = 340 and y = 2*160+40
            // = 360.
            var cols = new Dictionary<int, int>();
            foreach (var so in ClassSkills())
            {
                string key = Str(so, "key");
                // Skills without a key get no node, because node names and every later lookup
                // depend on the key.
                if (key.Length == 0) continue;
                var node = MakeNode(so);
                // Stored uiX and uiY take precedence over the tier grid. Both must be JSON
                // numbers; otherwise the skill is placed by tier.
                if (TryNum(so, "uiX", out double ux) && TryNum(so, "uiY", out double uy))
                    node.PositionOffset = new Vector2((float)ux, (float)uy);
                else
                {
                    int tier = (int)NumOr(so, "tier", 1);
                    if (!cols.TryGetValue(tier, out int row)) row = 0;
                    cols[tier] = row + 1;
                    node.PositionOffset = new Vector2((tier - 1) * ColW + 40, row * RowH + 40);
                }
                _graph.AddChild(node);
                _nodeByKey[key] = node;
            }
            // krawędzie z prereq
            foreach (var so in ClassSkills())
            {
                // Edges are drawn in a second pass so that both end nodes already exist. A
                // prerequisite in another class, or one that is missing, has no node here and is
                // not drawn.
                string key = Str(so, "key");
                foreach (var pre in PrereqsOf(so))
                    if (_nodeByKey.ContainsKey(pre) && _nodeByKey.ContainsKey(key))
                        _graph.ConnectNode(pre, 0, key, 0);
            }
        }

        /// <summary>
        /// Builds one node with a title from name and tier, a grey key label and the bonus summary.
        /// The node Name is the key, and every graph event handler turns it back into a skill with
        /// Find.
        /// </summary>
        private GraphNode MakeNode(JsonObject o)
        {
            string key = Str(o, "key");
            var node = new GraphNode { Name = key, Title = NodeTitle(o) };
            node.CustomMinimumSize = new Vector2(220, 0);
            var v = new VBoxContainer();
            var keyLbl = new Label { Text = key };
            keyLbl.Modulate = new Color(0.65f, 0.65f, 0.7f);
            v.AddChild(keyLbl);
            var sum = new Label { Text = BonusSummary(o), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            sum.CustomMinimumSize = new Vector2(200, 0);
            v.AddChild(sum);
            node.AddChild(v);
            // Slot 0 is both an input on the left and an output on the right, both of type 0, so
            // any node can connect to any other. All connection code uses port 0.
            node.SetSlot(0, true, 0, new Color(0.45f, 0.8f, 1f), true, 0, new Color(1f, 0.8f, 0.4f), null, null, true);
            // A dragged node keeps its place through rebuilds before the save.
            node.Dragged += (from, to) => { o["uiX"] = Math.Round((double)to.X, 1); o["uiY"] = Math.Round((double)to.Y, 1); MarkDirty(); };
            _summaryByKey[key] = sum;
            return node;
        }

        /// <summary>
        /// For example, name "Fireball" with tier 3 gives "Fireball  (T3)". A missing or
        /// non-numeric tier shows T1.
        /// </summary>
        private static string NodeTitle(JsonObject o) => $"{Str(o, "name")}  (T{(int)NumOr(o, "tier", 1)})";

        /// <summary>
        /// Lists bonuses as "stat value" pairs joined by commas, so {"str":2,"hp":10} gives "str 2,
        /// hp 10". A spell line is added when unlockSpell is set. MakeNode and RefreshNode both use
        /// this, so the text stays the same after edits.
        /// </summary>
        private static string BonusSummary(JsonObject o)
        {
            var sb = new System.Text.StringBuilder();
            if (o["bonuses"] is JsonObject bon && bon.Count > 0)
            {
                foreach (var kv in bon)
                {
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(kv.Key).Append(' ').Append(kv.Value?.ToString() ?? "");
                }
            }
            else sb.Append("(brak bonusów)");
            string unlock = Str(o, "unlockSpell");
            if (unlock.Length > 0) sb.Append("\n✨ czar: ").Append(unlock);
            return sb.ToString();
        }

        // -------------------- Połączenia (prereq) --------------------

        private void OnConnectionRequest(StringName fromNode, long fromPort, StringName toNode, long toPort)
        {
            string from = fromNode.ToString(), to = toNode.ToString();
            // A link from a node to itself is ignored.
            if (from == to) return;
            // "from" is about to become a prerequisite of "to". A cycle would appear if "to" is
            // already an ancestor of "from", so the walk starts at "from" and looks for "to".
            if (ReachesAncestor(from, to)) { SetStatus("Nie można — to utworzyłoby cykl w drzewie."); return; }
            var toObj = Find(to); if (toObj == null) return;
            AddPrereq(toObj, from);
            // The target's tier is recounted over all its prerequisites, not just the new one, and
            // becomes one more than the highest. For example, prerequisites at tiers 1 and 3 set
            // it to 4, even if it was higher before.
            int maxTier = 0;
            foreach (var pre in PrereqsOf(toObj))
            {
                var preObj = Find(pre);
                if (preObj != null) maxTier = Math.Max(maxTier, (int)NumOr(preObj, "tier", 1));
            }
            if (maxTier > 0) { toObj["tier"] = maxTier + 1; RefreshNode(to); }
            // The visual edge is added by hand here; GraphEdit only reports the request and does
            // not connect on its own.
            _graph.ConnectNode(fromNode, 0, toNode, 0);
            MarkDirty();
            if (_selectedKey == to) ShowEdit(to);
            SetStatus($"„{to}” wymaga teraz „{from}”.");
        }

        /// <summary>
        /// Depth-first walk from start through prerequisites. Returns true if target is start
        /// itself or any ancestor of it. The seen set stops repeated visits, so a cycle already
        /// present in the data cannot loop forever. An unknown key makes Find return null, which
        /// PrereqsOf turns into an empty list.
        /// </summary>
        private bool ReachesAncestor(string start, string target)
        {
            var stack = new Stack<string>();
            stack.Push(start);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (stack.Count > 0)
            {
                string cur = stack.Pop();
                if (string.Equals(cur, target, StringComparison.OrdinalIgnoreCase)) return true;
                if (!seen.Add(cur)) continue;
                foreach (var p in PrereqsOf(Find(cur))) stack.Push(p);
            }
            return false;
        }

        private void OnDisconnectionRequest(StringName fromNode, long fromPort, StringName toNode, long toPort)
        {
            // Removes the prerequisite from the target's JSON and the edge from the graph. The
            // target's tier is left unchanged.
            string from = fromNode.ToString(), to = toNode.ToString();
            var toObj = Find(to);
            if (toObj != null) RemovePrereq(toObj, from);
            _graph.DisconnectNode(fromNode, 0, toNode, 0);
            MarkDirty();
            if (_selectedKey == to) ShowEdit(to);
        }

        private void OnDeleteNodesRequest(Godot.Collections.Array<StringName> nodes)
        {
            // Deletes every listed skill first, then rebuilds once so the nodes and edges match
            // the array again.
            foreach (var n in nodes) DeleteSkill(n.ToString());
            BuildGraph();
            MarkDirty();
        }

        // -------------------- Lista prereqów (przestarzałe/nowe formaty) --------------------

        private static List<string> PrereqsOf(JsonObject o)
        {
            // Reads both layouts: a single "prereq" string and a "prerequisites" array, merged in
            // that order without duplicates. For example, prereq "a" with prerequisites ["a","b"]
            // gives [a, b].
            var list = new List<string>();
            if (o == null) return list;
            string prereq = Str(o, "prereq");
            if (prereq.Length > 0) list.Add(prereq);
            if (o["prerequisites"] is JsonArray arr)
                foreach (var v in arr)
                {
                    string p = v?.GetValue<string>() ?? "";
                    if (p.Length > 0 && !list.Contains(p)) list.Add(p);
                }
            return list;
        }

        /// <summary>
        /// AddPrereq and RemovePrereq both go through WritePrereqs, so a skill they touch always
        /// ends up in the array form.
        /// </summary>
        private static void AddPrereq(JsonObject co, string parent)
        {
            var list = PrereqsOf(co);
            if (!list.Contains(parent)) list.Add(parent);
            WritePrereqs(co, list);
        }

        private static void RemovePrereq(JsonObject co, string parent)
        {
            var list = PrereqsOf(co);
            // Removal ignores case, so "Fire" also removes "fire".
            list.RemoveAll(s => string.Equals(s, parent, StringComparison.OrdinalIgnoreCase));
            WritePrereqs(co, list);
        }

        /// <summary>
        /// The single "prereq" field is always dropped. An empty list removes "prerequisites" too,
        /// so the skill has no prerequisite field at all.
        /// </summary>
        private static void WritePrereqs(JsonObject co, List<string> prereqs)
        {
            co.Remove("prereq");
            if (prereqs.Count == 0) { co.Remove("prerequisites"); }
            else
            {
                var arr = new JsonArray();
                foreach (var p in prereqs) arr.Add(p);
                co["prerequisites"] = arr;
            }
        }

        // -------------------- Panel edycji --------------------

        private void OnNodeSelected(Node node)
        {
            // The node Name is the skill key set in MakeNode.
            if (node is GraphNode gn) { _selectedKey = (string)gn.Name; ShowEdit(_selectedKey); }
        }

        /// <summary>
        /// Rebuilds the side panel for one skill. Every control writes straight into that skill's
        /// JsonObject; nothing is copied. An unknown key leaves the panel empty.
        /// </summary>
        private void ShowEdit(string key)
        {
            ClearChildren(_editPanel);
            var o = Find(key);
            if (o == null) return;
            var h = new Label { Text = "Skill: " + key };
            h.AddThemeFontSizeOverride("font_size", 16); _editPanel.AddChild(h);
            var prereqText = new Label { Text = "Wymaga: " + (PrereqsOf(o).Count > 0 ? string.Join(", ", PrereqsOf(o)) : "(brak)") };
            prereqText.Modulate = new Color(0.7f, 0.7f, 0.75f); _editPanel.AddChild(prereqText);

            // Name and tier edits also update the node title through RefreshNode. Cost and
            // description edits only mark the file as changed.
            _editPanel.AddChild(TextRow("Nazwa", Str(o, "name"), s => { o["name"] = s; RefreshNode(key); MarkDirty(); }));
            _editPanel.AddChild(SpinRow("Tier", (int)NumOr(o, "tier", 1), 1, 20, v => { o["tier"] = v; RefreshNode(key); MarkDirty(); }));
            _editPanel.AddChild(SpinRow("Koszt (-1=darmo, 0=tier)", (int)NumOr(o, "cost", 0), -1, 50, v => { o["cost"] = v; MarkDirty(); }));
            _editPanel.AddChild(TextRow("Opis", Str(o, "description"), s => { o["description"] = s; MarkDirty(); }));

            _editPanel.AddChild(new HSeparator());
            _editPanel.AddChild(new Label { Text = "Bonusy (statystyka → wartość):" });
            // Opening a skill that has no bonuses object adds an empty one to the JSON, so the
            // bonus rows always have an object to write into.
            if (o["bonuses"] is not JsonObject bon) { bon = new JsonObject(); o["bonuses"] = bon; }
            BuildBonusRows(bon, key);

            _editPanel.AddChild(new HSeparator());
            _editPanel.AddChild(new Label { Text = "Czar przyznawany przez węzeł (K2):" });
            _editPanel.AddChild(BuildSpellRow(o, key));

            _editPanel.AddChild(new HSeparator());
            var del = new Button { Text = "Usuń skill" };
            // Goes through DeleteSkill, which also strips this key from other skills'
            // prerequisites. The rebuild then clears this panel.
            del.Pressed += () => { DeleteSkill(key); BuildGraph(); MarkDirty(); };
            _editPanel.AddChild(del);
        }

        private void BuildBonusRows(JsonObject bon, string key)
        {
            // One row per existing bonus, plus an add row at the end. The stat keys are copied
            // into a list first, so the rows are built from a fixed snapshot.
            foreach (var statKey in new List<string>(Keys(bon)))
            {
                var row = new HBoxContainer(); row.AddThemeConstantOverride("separation", 4);
                row.AddChild(new Label { Text = statKey, CustomMinimumSize = new Vector2(120, 0) });
                var valEdit = new LineEdit { Text = bon[statKey]?.ToString() ?? "0", CustomMinimumSize = new Vector2(70, 0) };
                // Copied per row so each closure edits and removes its own stat.
                string captured = statKey;
                Action commit = () =>
                {
                    // Text that does not parse is ignored and the old value is kept. A comma is read
                    // as the decimal point, so "1,5" and "1.5" are both 1.5.
                    if (double.TryParse(valEdit.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double num))
                    {
                        bon[captured] = JsonValue.Create(num);
                        RefreshNode(key); MarkDirty();
                    }
                };
                // Commits on Enter and again when the field loses focus.
                valEdit.TextSubmitted += _ => commit();
                valEdit.FocusExited += () => commit();
                row.AddChild(valEdit);
                var del = new Button { Text = "✕" };
                // Removing a bonus rebuilds the whole panel, so the removed row disappears.
                del.Pressed += () => { bon.Remove(captured); RefreshNode(key); MarkDirty(); ShowEdit(key); };
                row.AddChild(del);
                _editPanel.AddChild(row);
            }
            var addRow = new HBoxContainer(); addRow.AddThemeConstantOverride("separation", 4);
            var nameEdit = new LineEdit { PlaceholderText = "statystyka", CustomMinimumSize = new Vector2(120, 0) };
            var amtEdit = new LineEdit { PlaceholderText = "0", CustomMinimumSize = new Vector2(70, 0) };
            var addBtn = new Button { Text = "+ bonus" };
            addBtn.Pressed += () =>
            {
                string sk = nameEdit.Text.Trim();
                // The name is trimmed. An empty name, or one already present in the bonuses
                // object, is rejected with a status message.
                if (sk.Length == 0 || bon.ContainsKey(sk)) { SetStatus("Podaj nową, unikalną nazwę statystyki."); return; }
                // If the amount does not parse, amt stays 0 and the bonus is added with value 0.
                double.TryParse(amtEdit.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double amt);
                bon[sk] = JsonValue.Create(amt);
                RefreshNode(key); MarkDirty(); ShowEdit(key);
            };
            addRow.AddChild(nameEdit); addRow.AddChild(amtEdit); addRow.AddChild(addBtn);
            _editPanel.AddChild(addRow);
        }

        /// <summary>
        /// Builds a spell picker from SpellDb.All, limited to spells with no class or with this
        /// skill's class, ignoring case. The keys list runs parallel to the items, and index 0 is
        /// "" for no spell, so a picked index maps straight to the value written into unlockSpell.
        /// </summary>
        private Control BuildSpellRow(JsonObject o, string key)
        {
            string cls = Str(o, "classKey");
            string cur = Str(o, "unlockSpell");
            var pick = new OptionButton { CustomMinimumSize = new Vector2(220, 0) };
            var keys = new List<string> { "" };
            pick.AddItem("(brak czaru)", -1);
            int selIdx = 0;
            foreach (var sp in SpellDb.All)
            {
                if (!(string.IsNullOrEmpty(sp.ClassKey) || string.Equals(sp.ClassKey, cls, StringComparison.OrdinalIgnoreCase))) continue;
                pick.AddItem(sp.Name + "  (" + sp.Key + ")", -1);
                keys.Add(sp.Key);
                if (string.Equals(sp.Key, cur, StringComparison.OrdinalIgnoreCase)) selIdx = keys.Count - 1;
            }
            // A stored spell that is not in the filtered list is added as an extra item. It
            // therefore stays selected and is kept until another item is chosen.
            if (cur.Length > 0 && selIdx == 0) { pick.AddItem(cur + "  (nieznany?)", -1); keys.Add(cur); selIdx = keys.Count - 1; }
            pick.Select(selIdx);
            pick.ItemSelected += idx =>
            {
                int i = (int)idx;
                string pick2 = (i >= 0 && i < keys.Count) ? keys[i] : "";
                // Choosing the first item removes the field instead of writing an empty string.
                if (pick2.Length == 0) o.Remove("unlockSpell");
                else o["unlockSpell"] = pick2;
                RefreshNode(key); MarkDirty();
            };
            return pick;
        }

        private void RefreshNode(string key)
        {
            // Updates the title and summary of a node already in the graph. Does nothing for a key
            // without a node.
            var o = Find(key); if (o == null) return;
            if (_nodeByKey.TryGetValue(key, out var gn)) gn.Title = NodeTitle(o);
            if (_summaryByKey.TryGetValue(key, out var sum)) sum.Text = BonusSummary(o);
        }

        // -------------------- Akcje --------------------

        private void NewSkill()
        {
            // A new skill needs a class, because it is shown only when its classKey equals _class.
            if (string.IsNullOrEmpty(_class)) { SetStatus("Najpierw wybierz profesję."); return; }
            // For example, class "mage" gives "mage_skill_1", or the first free number after that.
            string key = UniqueKey(_class + "_skill");
            var nodeObj = new JsonObject
            {
                ["key"] = key, ["classKey"] = _class, ["name"] = "Nowy skill", ["tier"] = 1,
                ["bonuses"] = new JsonObject(), ["description"] = ""
            };
            _root.Add(nodeObj);
            // The new skill has no uiX or uiY, so it gets a tier-1 grid slot. The rebuild clears
            // the selection, so the selection is set again and the panel opened on the new skill.
            BuildGraph(); MarkDirty();
            _selectedKey = key;
            ShowEdit(key);
            SetStatus("Dodano skill „" + key + "”.");
        }

        private string UniqueKey(string baseKey)
        {
            // Tries baseKey_1, baseKey_2 and so on, and returns the first key used by no skill in
            // any class, ignoring case.
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in Skills()) keys.Add(Str(s, "key"));
            for (int i = 1; ; i++)
            {
                string k = baseKey + "_" + i;
                if (!keys.Contains(k)) return k;
            }
        }

        private void DeleteSkill(string key)
        {
            // Removes every entry with this key, ignoring case. The loop walks backward so
            // RemoveAt does not shift entries not yet visited. Then the key is dropped from all
            // remaining prerequisites. Callers rebuild the graph afterward.
            for (int i = _root.Count - 1; i >= 0; i--)
                if (_root[i] is JsonObject o && string.Equals(Str(o, "key"), key, StringComparison.OrdinalIgnoreCase))
                    _root.RemoveAt(i);
            foreach (var s in Skills())
                if (PrereqsOf(s).Contains(key)) RemovePrereq(s, key);
            if (_selectedKey == key) _selectedKey = null;
        }

        private void AutoLayout()
        {
            // Clears stored positions only for the shown class, so BuildGraph places those skills
            // on the tier grid again.
            foreach (var o in ClassSkills()) { o.Remove("uiX"); o.Remove("uiY"); }
            BuildGraph(); MarkDirty();
            SetStatus("Ułożono automatycznie wg tier.");
        }

        // -------------------- Zapis --------------------

        private void Save()
        {
            // Nothing is written if the file never loaded.
            if (_root == null) return;
            // Every node's position is copied into uiX and uiY, rounded to one decimal (341.27
            // becomes 341.3). This way the file keeps the layout even for nodes that were never
            // dragged.
            foreach (var child in _graph.GetChildren())
                if (child is GraphNode gn)
                {
                    var o = Find((string)gn.Name);
                    if (o != null) { o["uiX"] = Math.Round((double)gn.PositionOffset.X, 1); o["uiY"] = Math.Round((double)gn.PositionOffset.Y, 1); }
                }
            // The previous file is copied to a .bak first. A failed backup is ignored and the save
            // continues.
            WriteBackup();
            string text;
            // Serialized before the file is opened for writing, because opening in Write mode
            // empties the file. A serialization error therefore leaves the old file intact.
            try { text = _root.ToJsonString(WriteOptions); }
            catch (Exception ex) { SetStatus("Serializacja nieudana: " + ex.Message); return; }
            using (var f = FileAccess.Open(FilePath, FileAccess.ModeFlags.Write))
            {
                if (f == null) { SetStatus($"Zapis nieudany: {FileAccess.GetOpenError()} (res:// zapisywalne tylko z edytora Godot)."); return; }
                f.StoreString(text);
            }
            try
            {
                // _dirty is cleared only if LoadAll does not throw. Otherwise the file is written
                // but the button keeps its asterisk.
                JsonContentLoader.LoadAll();
                _dirty = false;
                UpdateSaveButton();
                SetStatus("Zapisano i przeładowano: " + FilePath);
            }
            catch (Exception ex) { SetStatus("Zapisano, ale przeładowanie zgłosiło błąd: " + ex.Message); }
        }

        /// <summary>
        /// Copies the current file text to the backup path, overwriting any older backup. Returns
        /// without a message if the file is missing or either open fails.
        /// </summary>
        private void WriteBackup()
        {
            const string bakPath = "res://data/skilltrees/trees.json.bak";
            if (!FileAccess.FileExists(FilePath)) return;
            using (var src = FileAccess.Open(FilePath, FileAccess.ModeFlags.Read))
            {
                if (src == null) return;
                string prev = src.GetAsText();
                using (var dst = FileAccess.Open(bakPath, FileAccess.ModeFlags.Write))
                {
                    if (dst == null) return;
                    dst.StoreString(prev);
                }
            }
        }

        // -------------------- Walidacja --------------------

        private void Validate()
        {
            // Checks all skills of all classes, not just the one shown.
            var problems = new List<string>();
            // Keys are counted ignoring case, so "Fire" and "fire" count as a duplicate. Each
            // skill without a key is reported separately.
            var keyCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in Skills())
            {
                string k = Str(o, "key");
                if (k.Length == 0) problems.Add("Wpis bez pola „key”.");
                else { keyCount.TryGetValue(k, out int c); keyCount[k] = c + 1; }
            }
            foreach (var kv in keyCount)
                if (kv.Value > 1) problems.Add($"Zduplikowany key „{kv.Key}” ({kv.Value}×).");

            foreach (var o in Skills())
            {
                string k = Str(o, "key");
                // Each prerequisite must exist and belong to the same class, compared ignoring
                // case. It also must not lead back to the skill itself. A missing prerequisite has
                // no ancestors, so it never also reports a cycle.
                foreach (var pre in PrereqsOf(o))
                {
                    var pObj = Find(pre);
                    if (pObj == null) problems.Add($"„{k}”: prereq „{pre}” nie istnieje.");
                    else if (!string.Equals(Str(pObj, "classKey"), Str(o, "classKey"), StringComparison.OrdinalIgnoreCase))
                        problems.Add($"„{k}”: prereq „{pre}” należy do innej profesji.");
                    if (ReachesAncestor(pre, k)) problems.Add($"„{k}”: cykl prereq przez „{pre}”.");
                }
            }
            ShowReport(problems);
        }

        private void ShowReport(List<string> problems)
        {
            // The dialog frees itself on confirm or cancel. Always mode keeps it usable while the
            // tree is paused.
            var dlg = new AcceptDialog();
            dlg.Title = "Walidacja drzewek";
            dlg.ProcessMode = ProcessModeEnum.Always;
            var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(520, 300f) };
            var vbox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            if (problems.Count == 0) vbox.AddChild(new Label { Text = "Brak problemów ✓" });
            else
            {
                vbox.AddChild(new Label { Text = $"Znaleziono {problems.Count} problem(ów):" });
                foreach (var p in problems)
                    vbox.AddChild(new Label { Text = "• " + p, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(500, 0) });
            }
            scroll.AddChild(vbox);
            dlg.AddChild(scroll);
            dlg.Confirmed += () => dlg.QueueFree();
            dlg.Canceled += () => dlg.QueueFree();
            AddChild(dlg);
            dlg.PopupCentered(new Vector2I(560, 380));
            SetStatus(problems.Count == 0 ? "Walidacja: brak problemów." : $"Walidacja: {problems.Count} problem(ów).");
        }

        // -------------------- Pomocnicze --------------------

        private IEnumerable<JsonObject> Skills()
        {
            // Only object entries count as skills; any other value in the array is skipped by
            // every caller.
            foreach (var n in _root)
                if (n is JsonObject o) yield return o;
        }

        /// <summary>
        /// Skills whose classKey equals _class, ignoring case. While _class is null, none match.
        /// </summary>
        private IEnumerable<JsonObject> ClassSkills()
        {
            foreach (var o in Skills())
                if (string.Equals(Str(o, "classKey"), _class, StringComparison.OrdinalIgnoreCase)) yield return o;
        }

        /// <summary>
        /// Linear search that returns the first match, ignoring case. With duplicate keys, later
        /// entries are never found.
        /// </summary>
        private JsonObject Find(string key)
        {
            foreach (var o in Skills())
                if (string.Equals(Str(o, "key"), key, StringComparison.OrdinalIgnoreCase)) return o;
            return null;
        }

        private int Count() { int c = 0; foreach (var _ in Skills()) c++; return c; }

        private static IEnumerable<string> Keys(JsonObject o)
        {
            foreach (var kv in o) yield return kv.Key;
        }

        /// <summary>
        /// A missing or null field gives "", so callers test Length instead of null. A value that
        /// is not a string gives its JSON text, so 3 gives "3".
        /// </summary>
        private static string Str(JsonObject o, string field)
        {
            return o.TryGetPropertyValue(field, out var n) && n != null ? n.ToString() : "";
        }

        /// <summary>
        /// Only JSON numbers are read; a string such as "2" gives the fallback.
        /// </summary>
        private static double NumOr(JsonObject o, string field, double fallback)
        {
            return o.TryGetPropertyValue(field, out var n) && n != null && n.GetValueKind() == JsonValueKind.Number
                ? n.Deserialize<double>() : fallback;
        }

        /// <summary>
        /// Same test as NumOr, but it reports whether a number was present. BuildGraph needs this
        /// to tell a stored 0 from a missing position.
        /// </summary>
        private static bool TryNum(JsonObject o, string field, out double val)
        {
            if (o.TryGetPropertyValue(field, out var n) && n != null && n.GetValueKind() == JsonValueKind.Number)
            {
                val = n.Deserialize<double>();
                return true;
            }
            val = 0; return false;
        }

        private static void ClearChildren(Node node)
        {
            // Children are detached first, so the container lays out again at once instead of
            // waiting for the deferred free.
            foreach (var child in node.GetChildren()) { node.RemoveChild(child); child.QueueFree(); }
        }

        /// <summary>
        /// A label above an edit field. onChange runs on Enter and again on focus loss, so handlers
        /// may receive the same value twice.
        /// </summary>
        private static Control TextRow(string label, string value, Action<string> onChange)
        {
            var row = new VBoxContainer();
            row.AddChild(new Label { Text = label });
            var le = new LineEdit { Text = value, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            le.TextSubmitted += _ => onChange(le.Text);
            le.FocusExited += () => onChange(le.Text);
            row.AddChild(le);
            return row;
        }

        /// <summary>
        /// ValueChanged fires on every step, so each click writes to the JSON and marks it changed.
        /// The box keeps values within min..max.
        /// </summary>
        private static Control SpinRow(string label, int value, int min, int max, Action<int> onChange)
        {
            var row = new VBoxContainer();
            row.AddChild(new Label { Text = label });
            var sb = new SpinBox { MinValue = min, MaxValue = max, Step = 1, Value = value };
            sb.ValueChanged += v => onChange((int)v);
            row.AddChild(sb);
            return row;
        }

        private Button AddButton(Container parent, string text, Action onPressed)
        {
            var b = new Button { Text = text, CustomMinimumSize = new Vector2(0, 34) };
            b.Pressed += onPressed;
            parent.AddChild(b);
            return b;
        }

        /// <summary>
        /// Every edit passes through here, so the save button always shows whether there are
        /// unsaved changes.
        /// </summary>
        private void MarkDirty() { _dirty = true; UpdateSaveButton(); }

        private void UpdateSaveButton()
        {
            if (_saveButton != null) _saveButton.Text = _dirty ? "Zapisz *" : "Zapisz";
        }

        /// <summary>
        /// Does nothing until _Ready has created the status label.
        /// </summary>
        private void SetStatus(string text) { if (_status != null) _status.Text = text; }
    }
}
