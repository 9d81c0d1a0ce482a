/*
 * Maps item ids to a block id and a role, using a name table read once from an items.xml file plus
 * fixed rule tables. Load parses the file into a dictionary of lowercase names keyed by id.
 * Classify tries the ignore set, explicit id overrides, void names, exact names and keyword rules
 * in that order, and returns the first match. ResolveTile runs Classify over a stack of ids from
 * bottom to top and keeps the highest-priority role. It picks a ground block separately and falls
 * back to default wall or floor blocks when nothing classifies. Each instance holds only the name
 * dictionary and a solid-objects flag, both fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace QubeQraft.Tools.Tibia;

/// <summary>Server item-id → QubeQraft block + role, built from <c>data/items/items.xml</c>.</summary>
public sealed class TibiaItemMap
{
    /// <summary>Highest-priority feature wins per tile (bridge over water, wall over floor).</summary>
    private static int Priority(TibiaRole role) => role switch
    {
        TibiaRole.Stairs => 8,
        TibiaRole.Ladder => 8,
        TibiaRole.Hole => 7,
        TibiaRole.Door => 6,
        TibiaRole.Deck => 5,
        TibiaRole.Wall => 4,
        TibiaRole.Tree => 3,
        TibiaRole.Furniture => 2,
        TibiaRole.Floor => 1,
        _ => -1,
    };

    /// <summary>
    /// Trimmed, lowercased names keyed by item id; empty when no file was loaded, in which case
    /// only ExplicitIds can classify anything.
    /// </summary>
    private readonly Dictionary<ushort, string> _names;
    /// <summary>
    /// When true, a tile whose only non-ground items fail to classify resolves to a wall rather
    /// than a floor.
    /// </summary>
    private readonly bool _objectsSolid;

    private TibiaItemMap(Dictionary<ushort, string> names, bool objectsSolid)
    {
        _names = names;
        _objectsSolid = objectsSolid;
    }

    public static TibiaItemMap Load(string itemsXmlPath, bool objectsSolid)
    {
        // A null, empty or missing path gives an empty dictionary instead of throwing; a malformed
        // file gives whatever entries ParseItemsXml read before it failed.
        var names = !string.IsNullOrEmpty(itemsXmlPath) && File.Exists(itemsXmlPath)
                ? ParseItemsXml(itemsXmlPath)
                : new Dictionary<ushort, string>();
        return new TibiaItemMap(names, objectsSolid);
    }

    /// <summary>
    /// Unknown ids give an empty string, not null.
    /// </summary>
    public string NameOf(ushort id) => _names.TryGetValue(id, out var n) ? n : "";

    /// <summary>
    /// Resolves a tile column (bottom-to-top item ids) to the best block + role, plus ground
    /// under it. Void items count as neither ground nor object.
    /// </summary>
    public (ushort block, TibiaRole role) ResolveTile(IReadOnlyList<ushort> itemIds, out ushort ground)
    {
        ushort best = 0;
        var bestRole = TibiaRole.None;
        int bestPriority = -2;   // below every priority, so any classified item wins
        bool any = false, hadGround = false, hadObject = false;
        // Zero means no ground seen yet; no table maps to block 0, so it can serve as the unset
        // marker.
        ushort groundFound = 0;

        for (int i = 0; i < itemIds.Count; i++)
        {
            ushort id = itemIds[i];
            // Presence is tracked before classification so the fallbacks below still work when
            // nothing matches; index 0 is treated as the ground slot and every higher index as an
            // object, while void-named ids count as neither.
            if (id != 0 && !Ignore.Contains(id) && !IsVoid(id))
            {
                if (i == 0) hadGround = true;
                else hadObject = true;
            }
            // stacked is true for every item above index 0, which lets Classify turn rocky floor
            // names into walls.
            if (!Classify(id, stacked: i > 0, out var block, out var role)) continue;

            // The bottom item's floor or deck block always takes the ground; otherwise the first
            // floor or deck found going upward keeps it. Example: ids named "grass" then "wooden
            // bridge" give ground 3 from index 0, and the tile takes the bridge's Deck role
            // because priority 5 beats 1.
            if (role is TibiaRole.Floor or TibiaRole.Deck)
                if (groundFound == 0 || i == 0) groundFound = block;

            // Strict greater-than means that on equal priority the lower item in the stack keeps
            // the result.
            int p = Priority(role);
            if (p > bestPriority)
            {
                bestPriority = p;
                best = block;
                bestRole = role;
                any = true;
            }
        }

        // Ground falls back to FloorDefault even when the tile resolves to None, so the out value
        // is never 0.
        ground = groundFound != 0 ? groundFound : FloorDefault;
        if (any) return (best, bestRole);
        // Unclassified objects on the tile become a solid wall when objects are solid.
        if (hadObject && _objectsSolid) return (WallDefault, TibiaRole.Wall);
        // Fallback order: any classified item first, then unclassified objects as walls if
        // _objectsSolid, then a non-void ground item as the default floor, else an empty result.
        return hadGround ? (FloorDefault, TibiaRole.Floor) : ((ushort)0, TibiaRole.None);
    }

    /// <summary>
    /// Convenience overload that discards the ground block.
    /// </summary>
    public (ushort block, TibiaRole role) ResolveTile(IReadOnlyList<ushort> itemIds)
        => ResolveTile(itemIds, out _);

    /// <summary>Whether the id maps to a block by itself (explicit id or a name rule), not by a fallback.</summary>
    public bool IsMapped(ushort id) => Classify(id, stacked: false, out _, out _);

    /// <summary>True only for items whose name is genuinely void/black/reserved.</summary>
    private bool IsVoid(ushort itemId)
        => _names.TryGetValue(itemId, out var n) && n.Length > 0 && IsVoidName(n);

    /// <summary>
    /// Tested against lowercase names from ParseItemsXml, so these phrases must stay lowercase; the
    /// same test makes Classify reject void names.
    /// </summary>
    private static bool IsVoidName(string name)
        => name.Contains("void", StringComparison.Ordinal)
           || name.Contains("black gap", StringComparison.Ordinal)
           || name.Contains("reserved sprite", StringComparison.Ordinal);

    /// <summary>
    /// Lookup order sets precedence: explicit id overrides win even over void names, then exact
    /// names, then the first NameRules entry with a keyword found in the name. Returns false with
    /// block 0 and role None when nothing matches.
    /// </summary>
    private bool Classify(ushort itemId, bool stacked, out ushort block, out TibiaRole role)
    {
        block = 0;
        role = TibiaRole.None;
        if (itemId == 0 || Ignore.Contains(itemId)) return false;

        if (ExplicitIds.TryGetValue(itemId, out var ov))
        {
            block = ov.Block;
            role = ov.Role;
            return true;
        }

        if (!_names.TryGetValue(itemId, out var n) || n.Length == 0) return false;
        if (IsVoidName(n)) return false;

        // Exact matches catch short names such as a bare "tree", which the " tree" keyword cannot
        // match because of its leading space.
        if (ExactNames.TryGetValue(n, out var ex))
        {
            block = ex.Block;
            role = ex.Role;
            return true;
        }

        // Rule order matters because the first hit returns. Specific keywords such as "marble
        // wall", "mushroom sponge", "giant tree" and "scale roof" sit before the generic rules
        // that would otherwise claim them.
        foreach (var rule in NameRules)
        {
            foreach (string kw in rule.Keywords)
            {
                if (!n.Contains(kw, StringComparison.Ordinal)) continue;
                // "rampart" contains "ramp", so that keyword is skipped and the search goes on;
                // "rampart" then matches the generic wall rule.
                if (kw == "ramp" && n.Contains("rampart", StringComparison.Ordinal)) continue;
                block = rule.Block;
                role = rule.Role;

                // Material words refine the door block, and a door name with none of them keeps
                // the rule's generic block.
                if (role == TibiaRole.Door)
                {
                    // Doors must read apart from stone walls at a glance.
                    if (n.Contains("portcullis", StringComparison.Ordinal)
                        || n.Contains("iron", StringComparison.Ordinal)
                        || n.Contains("metal", StringComparison.Ordinal)
                        || n.Contains("steel", StringComparison.Ordinal)
                        || n.Contains("jail", StringComparison.Ordinal)
                        || n.Contains("prison", StringComparison.Ordinal))
                        block = 285;
                    else if (n.Contains("stone", StringComparison.Ordinal)
                             || n.Contains("marble", StringComparison.Ordinal)
                             || n.Contains("sealed", StringComparison.Ordinal))
                        block = 283;
                }
                else if (role == TibiaRole.Stairs && (n.Contains("wood", StringComparison.Ordinal)
                                                   || n.Contains("plank", StringComparison.Ordinal)))
                {
                    // Wood or plank stairs get their own block; other stairs keep the rule's
                    // block.
                    block = 282;
                }
                else if (role == TibiaRole.Ladder && (n.Contains("metal", StringComparison.Ordinal)
                                                    || n.Contains("iron", StringComparison.Ordinal)
                                                    || n.Contains("steel", StringComparison.Ordinal)))
                {
                    block = 287;
                }

                // A rocky item stacked above the ground is an obstacle, not a floor.
                if (stacked && role == TibiaRole.Floor)
                {
                    // Only items above the ground slot are checked. The block stays as the floor
                    // rule chose it and only the role becomes Wall, which raises its priority from
                    // 1 to 4. Names containing "rocking" stay floors.
                    foreach (string rocky in RockyStacked)
                    {
                        if (n.Contains(rocky, StringComparison.Ordinal)
                            && !n.Contains("rocking", StringComparison.Ordinal))
                        {
                            role = TibiaRole.Wall;
                            break;
                        }
                    }
                }

                // Returning inside the keyword loop means no later keyword or rule is tried once
                // one matches.
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Minimal items.xml reader: keeps only each item's name and its id or fromid-toid range.
    /// All other attributes are ignored.
    /// </summary>
    private static Dictionary<ushort, string> ParseItemsXml(string path)
    {
        // Later items overwrite earlier ones for the same id, so the last name in file order wins.
        var map = new Dictionary<ushort, string>();
        try
        {
            // DTDs are ignored and no resolver is set, so the reader fetches no external entities.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreWhitespace = true,
            };
            using var fs = File.OpenRead(path);
            // Latin-1 maps every byte; item names are ASCII, so nothing is lost.
            using var sr = new StreamReader(fs, System.Text.Encoding.Latin1);
            using var reader = XmlReader.Create(sr, settings);
            while (reader.Read())
            {
                // Only elements named item count, at any nesting depth; all other nodes are
                // skipped.
                if (reader.NodeType != XmlNodeType.Element || reader.Name != "item") continue;

                // Trimming and lowercasing here is what lets every keyword table use lowercase
                // ordinal matching.
                string name = (reader.GetAttribute("name") ?? "").Trim().ToLowerInvariant();
                if (name.Length == 0) continue;

                // An id attribute takes precedence, and any fromid/toid pair on the same element
                // is then ignored; an unparsable or out-of-range id skips the element.
                string singleId = reader.GetAttribute("id");
                if (!string.IsNullOrEmpty(singleId))
                {
                    if (int.TryParse(singleId, out int single) && single is >= 0 and <= ushort.MaxValue)
                        map[(ushort)single] = name;
                    continue;
                }

                string fromId = reader.GetAttribute("fromid");
                string toId = reader.GetAttribute("toid");
                if (string.IsNullOrEmpty(fromId) || string.IsNullOrEmpty(toId)) continue;
                if (!int.TryParse(fromId, out int from) || !int.TryParse(toId, out int to)) continue;
                // Clamping keeps the ushort cast in range; a reversed range such as fromid 50 and
                // toid 40 runs the loop zero times.
                from = Math.Max(0, from);
                to = Math.Min(ushort.MaxValue, to);
                for (int id = from; id <= to; id++)
                    map[(ushort)id] = name;
            }
        }
        catch
        {
            // Malformed file: nothing usable.
        }
        // After an exception, entries parsed before the failure remain in the map and are
        // returned.
        return map;
    }

    /// <summary>
    /// Fallback blocks that ResolveTile uses when nothing on a tile classifies.
    /// </summary>
    private static readonly ushort WallDefault = 257;
    private static readonly ushort FloorDefault = 9;

    /// <summary>
    /// Checked before any name lookup, so these ids classify even when no items.xml was loaded.
    /// </summary>
    private static readonly Dictionary<ushort, (ushort Block, TibiaRole Role)> ExplicitIds = new()
    {
        [103] = (512, TibiaRole.Floor),
        [431] = (513, TibiaRole.Floor),
        [799] = (514, TibiaRole.Floor),
        [1027] = (515, TibiaRole.Wall),
        [1030] = (516, TibiaRole.Wall),
        [1152] = (517, TibiaRole.Floor),
        [4526] = (518, TibiaRole.Floor),
        [4602] = (519, TibiaRole.Floor),
        [7599] = (520, TibiaRole.Floor),
        [9487] = (521, TibiaRole.Floor),
    };

    private static readonly Dictionary<string, (ushort Block, TibiaRole Role)> ExactNames = new()
    {
        ["tar"] = (2, TibiaRole.Floor),
        ["fur"] = (2, TibiaRole.Floor),
        ["tree"] = (5, TibiaRole.Tree),
        ["cot"] = (7, TibiaRole.Furniture),
    };

    /// <summary>
    /// Substrings that turn a stacked Floor into a Wall; several of them also appear in floor
    /// NameRules, which is how such items first get the Floor role.
    /// </summary>
    private static readonly string[] RockyStacked =
    {
        "mountain", "rock", "boulder", "stalagmite", "stalactite", "grotto", "basalt", "crag",
        "cliff", "ledge", "stone", "crater", "hive", "insectoid", "crystal",
    };

    private static readonly NameRule[] NameRules =
    {
        new(new[] { "stairs", "staircase", "spiral stair", "ramp", "slope", "steps" }, 288, TibiaRole.Stairs),
        new(new[] { "ladder", "rope spot", "rope up" }, 281, TibiaRole.Ladder),
        new(new[] { "hole", "trapdoor", "trap door", "hatch", "sewer grate", "grate", "pitfall" }, 9, TibiaRole.Hole),
        new(new[] { "door", "gate", "portcullis" }, 20, TibiaRole.Door),
        new(new[] { "window", "glass" }, 8, TibiaRole.Wall),
        new(new[] { "bars" }, 8, TibiaRole.Wall),
        new(new[] { "wooden wall", "wood wall", "plank wall", "log wall", "palisade" }, 5, TibiaRole.Wall),
        new(new[] { "marble wall", "marble column", "marble pillar" }, 261, TibiaRole.Wall),
        new(new[] { "mossy", "overgrown" }, 259, TibiaRole.Wall),
        new(new[] { "wall", "bricks", "brick", "railing", "column", "pillar", "battlement", "fence", "buttress", "crenellation", "foundation", "rampart", "parapet" }, 257, TibiaRole.Wall),
        new(new[] { "chest", "locker", "strongbox", "coffer" }, 22, TibiaRole.Furniture),
        new(new[] { "barrel", "crate", "cask", "keg" }, 279, TibiaRole.Furniture),
        new(new[] { "campfire", "coal basin", "brazier", "torch", "fireplace" }, 278, TibiaRole.Furniture),
        new(new[] { "lamp", "lantern", "candelabr", "candle" }, 256, TibiaRole.Furniture),
        new(new[] { "throne", "altar", "pedestal", "fountain", "statue", "obelisk", "monument", "sarcophag", "shrine", "idol" }, 261, TibiaRole.Furniture),
        new(new[] { "anvil", "furnace", "oven", "forge", "millstone" }, 1, TibiaRole.Furniture),
        new(new[] { "hoard of gold", "pile of gold", "treasure" }, 17, TibiaRole.Furniture),
        new(new[] { "mushroom sponge" }, 30, TibiaRole.Floor),
        new(new[] { "mushroom" }, 271, TibiaRole.Furniture),
        new(new[] { "bush", "shrub" }, 269, TibiaRole.Furniture),
        new(new[] { "fern" }, 270, TibiaRole.Furniture),
        new(new[] { "flower", "blossom", "lilly", "lily" }, 268, TibiaRole.Furniture),
        new(new[] { "reed", "sugar cane", "papyrus", "bamboo" }, 272, TibiaRole.Furniture),
        new(new[] { "kelp", "alga", "laminaria", "seaweed" }, 272, TibiaRole.Furniture),
        new(new[] { "plant", "weed", "nettle", "herb", "sprout", "vine", "liana", "lichen", "wheat" }, 266, TibiaRole.Furniture),
        new(new[] { "icicle" }, 258, TibiaRole.Furniture),
        new(new[] { "sign" }, 280, TibiaRole.Furniture),
        new(new[] { "trunk", "root" }, 5, TibiaRole.Furniture),
        new(new[] { "table", "counter", "desk", "bench", "chair", "stool", "bed", "bunk", "bookcase", "book shelves", "bookshelf", "shelf", "shelves", "cupboard", "wardrobe", "dresser", "drawer", "cabinet", "loom", "spinning wheel", "piano", "wagon", "cart", "wheelbarrow", "weapon rack" }, 7, TibiaRole.Furniture),
        new(new[] { "giant tree" }, 5, TibiaRole.Floor),
        new(new[] { " tree", "cypress", "mangrove", "beech", "poplar", "sycamore", "willow", "palm", "oak", "pine", "birch", "cedar", "yew" }, 5, TibiaRole.Tree),
        new(new[] { "bridge", "gangway", "gangplank", "boardwalk", "jetty", "pier", "raft", "ship", "boat", "mast", "sail" }, 7, TibiaRole.Deck),
        new(new[] { "water", "sea", "ocean", "brook", "stream", "river" }, 10, TibiaRole.Floor),
        new(new[] { "lava", "magma" }, 265, TibiaRole.Floor),
        new(new[] { "swamp", "bog", "marsh", "moor", "mire" }, 3, TibiaRole.Floor),
        new(new[] { "snow" }, 13, TibiaRole.Floor),
        new(new[] { "ice", "frozen" }, 258, TibiaRole.Floor),
        new(new[] { "sulphur", "sulfur" }, 4, TibiaRole.Floor),
        new(new[] { "sand", "desert", "dune" }, 4, TibiaRole.Floor),
        new(new[] { "grass", "meadow", "field", "turf" }, 3, TibiaRole.Floor),
        new(new[] { "scale roof" }, 517, TibiaRole.Floor),
        new(new[] { "roof" }, 9, TibiaRole.Floor),
        new(new[] { "terracotta" }, 517, TibiaRole.Floor),
        new(new[] { "marquee", "awning" }, 7, TibiaRole.Floor),
        new(new[] { "rails" }, 7, TibiaRole.Floor),
        new(new[] { "wooden floor", "plank floor", "parquet", "wooden", "plank" }, 7, TibiaRole.Floor),
        new(new[] { "marble floor", "marble" }, 261, TibiaRole.Floor),
        new(new[] { "cobble", "pavement", "paving", "flagstone", "cracked", "path", "chalk" }, 9, TibiaRole.Floor),
        new(new[] { "hive", "insectoid" }, 29, TibiaRole.Floor),
        new(new[] { "fungus", "fungi" }, 24, TibiaRole.Floor),
        new(new[] { "slime" }, 3, TibiaRole.Floor),
        new(new[] { "leaves", "branch", "twig" }, 6, TibiaRole.Floor),
        new(new[] { "carpet", "rug" }, 7, TibiaRole.Floor),
        new(new[] { "plaster" }, 9, TibiaRole.Floor),
        new(new[] { "crystal" }, 25, TibiaRole.Floor),
        new(new[] { "mountain", "rock", "cave", "gravel", "grotto", "basalt", "crater", "stalagmite", "stalactite", "crag", "cliff", "ledge", "boulder", "stone" }, 1, TibiaRole.Floor),
        new(new[] { "coral" }, 25, TibiaRole.Furniture),
        new(new[] { "earth", "dirt", "mud", "farmland", "soil", "peat", "wasteland" }, 2, TibiaRole.Floor),
        new(new[] { "floor", "tile", "ground" }, 9, TibiaRole.Floor),
    };

    /// <summary>
    /// Ids that Classify rejects and that ResolveTile counts as neither ground nor object.
    /// </summary>
    private static readonly HashSet<ushort> Ignore = new() { 0 };

    /// <summary>
    /// Keywords are lowercase substrings tested against the item name; Block and Role are the
    /// result for any hit, before the door, stair, ladder and rocky adjustments.
    /// </summary>
    private readonly record struct NameRule(string[] Keywords, ushort Block, TibiaRole Role);
}
