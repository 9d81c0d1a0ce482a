/*
 * Finds the spawn XML that sits next to a map file, reads its spawn elements into absolute
 * world-space spawn points, and maps Tibia monster names to lists of this game's species. The
 * usual path is SiblingSpawnFile to get a path or null, then Parse on that path, then Resolve on
 * each Point's Name. Parse stores names lower-cased, while both lookup tables compare
 * case-insensitively, so either casing resolves. Resolve can hand back arrays held in the static
 * tables themselves, so a caller that writes into a result changes what later calls return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace QubeQraft.Tools.Tibia;

/// <summary>
/// `&lt;map&gt;-spawn.xml` -> world-space monster spawn points, plus the mapping of
/// Tibia monster names to this game's species.
/// </summary>
public static class TibiaSpawns
{
    /// <summary>A world-space spawn point: position, lower-cased monster name and
    /// respawn interval.</summary>
    public readonly struct Point
    {
        /// <summary>
        /// X and Y are the spawn centre plus the monster's offset. Z is the monster's own z, or the
        /// centre's z when it has none. Interval is the spawntime attribute, or 60 when that is
        /// missing or not an integer.
        /// </summary>
        public readonly int X, Y, Z, Interval;
        public readonly string Name;
        public Point(int x, int y, int z, string name, int interval) { X = x; Y = y; Z = z; Name = name; Interval = interval; }
    }

    /// <summary>`map.otbm` -> `map-spawn.xml` or `map-monster.xml` if present.
    /// Null = no spawn file (a valid, quiet state).</summary>
    public static string SiblingSpawnFile(string otbmOsPath)
    {
        // A null or empty path returns null at once, without touching the file system.
        if (string.IsNullOrEmpty(otbmOsPath)) return null;
        // Only the last extension is removed: "maps/world.otbm" becomes "maps/world", so the first
        // candidate is "maps/world-spawn.xml". "a.b.otbm" keeps "a.b".
        string root = Path.ChangeExtension(otbmOsPath, null); // strip the one extension
        // The order sets priority: when both files exist, the "-spawn.xml" file wins.
        foreach (var suffix in new[] { "-spawn.xml", "-monster.xml" })
        {
            string candidate = root + suffix;
            if (File.Exists(candidate)) return candidate;
        }
        // Reached only when neither candidate exists.
        return null;
    }

    /// <summary>Reads every spawn element (one with a centerx attribute) in document
    /// order and turns its &lt;monster&gt; children into spawn points.</summary>
    public static List<Point> Parse(string xmlOsPath)
    {
        var pts = new List<Point>();
        var doc = new XmlDocument();
        // With no resolver, external DTDs and entities are not fetched while loading.
        doc.XmlResolver = null;
        // Load throws on a missing file or malformed XML; nothing here catches it, so the
        // exception reaches the caller.
        doc.Load(xmlOsPath);
        // The XPath matches any element, at any depth and with any tag name, that carries a
        // centerx attribute. Nested matches each produce their own points.
        foreach (XmlNode spawn in doc.SelectNodes("//*[@centerx]"))
        {
            // A missing or non-integer centerx or centery counts as 0, and centerz falls back to
            // 7.
            int cx = Attr(spawn, "centerx"), cy = Attr(spawn, "centery"),
                cz = Attr(spawn, "centerz", 7);
            // Only direct children are scanned. Text, comments and elements other than "monster"
            // are skipped.
            foreach (XmlNode m in spawn.ChildNodes)
            {
                if (m.Name != "monster") continue;
                // Names are trimmed and lower-cased, so " Cave Rat " is stored as "cave rat".
                // Nodes with no attributes give an empty name.
                string name = (m.Attributes?["name"]?.Value ?? "").Trim().ToLowerInvariant();
                // A monster with an empty or missing name yields no point.
                if (name.Length == 0) continue;
                // Offsets are relative to the spawn centre. For example, centerx 100 with x -2
                // gives X 98, and a missing x or y adds 0.
                pts.Add(new Point(cx + Attr(m, "x"), cy + Attr(m, "y"),
                                  Attr(m, "z", cz), name, Attr(m, "spawntime", 60)));
            }
        }
        return pts;
    }

    // missing/non-int -> fallback.
    static int Attr(XmlNode n, string key, int fallback = 0)
        => int.TryParse(n.Attributes?[key]?.Value, out int v) ? v : fallback;

    // Tibia name -> species. A "@pool" string names a pool from Pools; lists are literal.
    static readonly Dictionary<string, string[]> Pools = new(StringComparer.OrdinalIgnoreCase)
    {
        ["undead"] = new[] { "skeleton", "dread_knight" },
        ["demons"] = new[] { "imp", "demon1" },
        ["orcs"] = new[] { "orc", "orc_warlord" }
    };
    // value: string = prime, "@pool" = named pool, array = literal pool
    static readonly Dictionary<string, object> Monsters = new(StringComparer.OrdinalIgnoreCase)
    {
        ["rat"] = "cave_bat", ["cave rat"] = "cave_bat", ["bat"] = "cave_bat",
        ["spider"] = "cave_spider", ["poison spider"] = "cave_spider",
        ["giant spider"] = "venom_crawler",
        ["scorpion"] = "venom_crawler", ["snake"] = "venom_crawler", ["rotworm"] = "venom_crawler",
        ["carrion worm"] = "venom_crawler",
        ["skeleton"] = "@undead", ["skeleton warrior"] = "@undead",
        ["ghoul"] = "skeleton", ["zombie"] = "skeleton",
        ["ghost"] = "shadow_stalker", ["banshee"] = "shadow_stalker",
        ["demon skeleton"] = "dread_knight", ["vampire"] = "dread_knight",
        ["orc"] = "orc", ["orc spearman"] = "orc", ["orc warrior"] = "orc",
        ["orc shaman"] = "ember_archer", ["orc berserker"] = "orc_warlord",
        ["orc leader"] = "orc_warlord", ["orc warlord"] = "orc_warlord",
        ["minotaur"] = "@orcs", ["minotaur guard"] = "orc_warlord",
        ["minotaur mage"] = "ember_archer", ["minotaur archer"] = "ember_archer",
        ["troll"] = "goblin", ["swamp troll"] = "goblin",
        ["frost troll"] = "frost_troll", ["goblin"] = "goblin",
        ["wolf"] = "wolf", ["war wolf"] = "dire_wolf", ["winter wolf"] = "dire_wolf",
        ["bear"] = "dire_wolf", ["polar bear"] = "dire_wolf",
        ["lion"] = "dire_wolf", ["hyaena"] = "wolf",
        ["cyclops"] = "rock_golem", ["behemoth"] = "obsidian_golem",
        ["stone golem"] = "rock_golem",
        ["dragon"] = new[] { "magma_hound", "ember_brute" }, ["dragon lord"] = "elder_wyrm",
        ["wyvern"] = "crystal_wyrm", ["hydra"] = "toxic_horror",
        ["fire devil"] = "imp", ["fire elemental"] = "magma_hound",
        ["demon"] = "@demons",
        ["dwarf"] = "bandit", ["dwarf guard"] = "bandit", ["dwarf soldier"] = "bandit",
        ["amazon"] = "bandit", ["valkyrie"] = "bandit",
        ["smuggler"] = "bandit", ["bandit"] = "bandit", ["wild warrior"] = "bandit",
        ["slime"] = "spitter", ["defiler"] = "sludge_spitter", ["bug"] = "cave_spider",
        ["wasp"] = "cave_bat",
        ["deer"] = "deer", ["rabbit"] = "chicken", ["pig"] = "boar", ["sheep"] = "sheep",
        ["black sheep"] = "sheep", ["chicken"] = "chicken", ["cow"] = "cow",
        ["wild boar"] = "boar", ["larva"] = "venom_crawler", ["scarab"] = "venom_crawler",
        ["centipede"] = "venom_crawler",
        ["sandcrawler"] = "dune_stalker", ["tarantula"] = "cave_spider",
        ["mummy"] = "@undead", ["crypt shambler"] = "skeleton", ["bonebeast"] = "skeleton",
        ["gargoyle"] = "rock_golem", ["earth elemental"] = "rock_golem",
        ["stone devourer"] = "rock_golem", ["cyclops smith"] = "rock_golem",
        ["cyclops drone"] = "rock_golem",
        ["draken warmaster"] = "dread_knight", ["draken spellweaver"] = "ember_archer",
        ["lizard high guard"] = "orc_warlord", ["lizard templar"] = "orc",
        ["lizard sentinel"] = "orc", ["lizard dragon priest"] = "ember_archer",
        ["lizard snakecharmer"] = "ember_archer",
        ["grim reaper"] = "shadow_stalker", ["stalker"] = "shadow_stalker",
        ["nightmare"] = "shadow_stalker", ["souleater"] = "shadow_stalker",
        ["spectre"] = "shadow_stalker", ["phantasm"] = "shadow_stalker",
        ["hellspawn"] = "demon1", ["dark torturer"] = "demon1", ["vexclaw"] = "demon1",
        ["grimeleech"] = "imp", ["fire imp"] = "imp", ["diabolic imp"] = "imp",
        ["spellreaper inferniarch"] = "ember_brute", ["hellfire fighter"] = "ember_brute",
        ["novice of the cult"] = "bandit", ["acolyte of the cult"] = "bandit",
        ["adept of the cult"] = "bandit", ["dark apprentice"] = "bandit",
        ["dark magician"] = "bandit", ["misguided bully"] = "bandit",
        ["misguided thief"] = "bandit", ["broken shaper"] = "bandit", ["nomad"] = "bandit",
        ["assassin"] = "bandit", ["hunter"] = "bandit", ["poacher"] = "bandit",
        ["werehyaena"] = "dire_wolf", ["war hyaena"] = "dire_wolf", ["werewolf"] = "dire_wolf",
        ["bonelord"] = "void_wisp", ["elder bonelord"] = "void_wisp", ["braindeath"] = "void_wisp",
        ["instable breach brood"] = "void_wisp", ["instable sparkion"] = "void_reaver",
        ["ice golem"] = "glacier_brute", ["frost giant"] = "glacier_brute",
        ["frost giantess"] = "glacier_brute",
        ["crystal spider"] = "crystal_sprite", ["ice witch"] = "ice_shard",
        ["wyrm"] = "crystal_wyrm", ["elder wyrm"] = "elder_wyrm",
        ["troll champion"] = "frost_troll",
        ["island troll"] = "goblin", ["lost thrower"] = "goblin", ["kobold"] = "goblin",
        ["corym charlatan"] = "goblin", ["corym skirmisher"] = "goblin",
        ["corym vanguard"] = "goblin",
        ["poisonous carnisylvan"] = "blight_crawler", ["dark carnisylvan"] = "blight_crawler",
        ["carnisylvan sapling"] = "blight_crawler",
        ["swampling"] = "spore_crawler",
        ["toad"] = "spitter", ["salamander"] = "spitter",
        ["gloom wolf"] = "wolf",
        ["dwarf geomancer"] = "ember_archer",
        ["elf"] = "bandit", ["elf scout"] = "ember_archer", ["elf arcanist"] = "ember_archer",
        ["dworc voodoomaster"] = "goblin", ["dworc fleshhunter"] = "goblin",
        ["dworc venomsniper"] = "goblin",
        ["tortoise"] = "boar", ["thornback tortoise"] = "boar",
        ["skunk"] = "boar",
        ["seagull"] = "chicken", ["parrot"] = "chicken", ["flamingo"] = "chicken",
        ["horse"] = "deer", ["dromedary"] = "deer",
        ["monkey"] = "chicken", ["squirrel"] = "chicken"
    };

    /// <summary>Resolves a Tibia monster name to its species pool: a plain string is a
    /// single species, an "@" prefix names a pool in Pools (null = unknown pool), an
    /// array is the literal pool. Null = unknown monster.</summary>
    public static string[] Resolve(string tibiaName)
    {
        // A null name becomes "", which is not a key, so the result is null. Matching ignores
        // case, so "Orc" finds "orc".
        if (!Monsters.TryGetValue(tibiaName ?? "", out var entry)) return null;
        if (entry is string prime)
        {
            // A plain species gets a fresh one-element array on each call. For example, "rat"
            // gives ["cave_bat"].
            if (!prime.StartsWith('@')) return new[] { prime };
            // The "@" is stripped before the pool lookup: "@undead" looks up "undead" and returns
            // Pools' own array ["skeleton", "dread_knight"]. An unknown pool name yields null.
            return Pools.TryGetValue(prime[1..], out var pool) ? pool : null;
        }
        // Every entry that is not a string here is a string array. For example, "dragon" returns
        // its stored array ["magma_hound", "ember_brute"] itself, not a copy.
        return (string[])entry;
    }
}
