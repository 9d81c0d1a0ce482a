using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;
using QubeQraft.World;

namespace QubeQraft.Persistence;

/// <summary>
/// World data outside the terrain overlay — sidecar `<name>.worldmeta.json` next to
/// `<name>.dat` (the seed lives in `.dat`). Theme, spawn, portal hub, NPC placements and
/// safe zones of a world. File absent / field absent = Overworld (#266).
/// </summary>
public sealed class WorldMeta
{
    /// <summary>
    /// Fields missing from the JSON stay null, or 1 for Schema; readers must expect nulls.
    /// </summary>
    public int Schema { get; set; } = 1;
    public string Theme { get; set; }                    // nazwa WorldTheme
    /// <summary>
    /// Three numbers, x, y, z, in that order.
    /// </summary>
    public float[] Spawn { get; set; }                   // [x,y,z]
    public int[] PortalHub { get; set; }                 // [x,y,z] bloku marmuru hub-portalu
    public List<NpcPlacement> Npcs { get; set; }         // miejsca NPC: ręczny build-edit
    public List<SafeZone> Zones { get; set; }            // strefy ochronne: ręczny build-edit (#265)

    public sealed class NpcPlacement
    {
        public string Key { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    /// <summary>Motyw świata z meta; brak pliku / nieznana nazwa = Overworld (bezpieczny default).</summary>
    public WorldTheme ThemeOrDefault =>
        System.Enum.TryParse<WorldTheme>(Theme, true, out var t) ? t : WorldTheme.Overworld;
}
