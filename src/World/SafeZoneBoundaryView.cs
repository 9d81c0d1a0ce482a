/*
 * Draws small glowing cubes along the outline of each safe zone in the player's current dimension.
 * Every frame _Process first drops the meshes of zones that are gone from SafeZoneDb. It then
 * builds one mesh for each unbuilt zone near the player whose two corner columns are loaded, keyed
 * by zone in _runes so each is built only once. A dimension change calls Rebuild, which frees
 * everything so meshes come back lazily, and nothing is drawn until Setup supplies the player.
 */
using System.Collections.Generic;
using Godot;

namespace QubeQraft.World;

/// <summary>
/// Świecące runy na obwodzie stref ochronnych wymiaru gracza (jak płot działek w
/// Claims/ClaimBoundaryView). Runy strefy powstają, gdy gracz jest blisko i teren pod jej
/// rogami jest wczytany; Rebuild kasuje wszystko po zmianie stref.
/// </summary>
public sealed partial class SafeZoneBoundaryView : Node3D
{
    /// <summary>
    /// Horizontal distance in blocks from the player to a zone's footprint within which its mesh
    /// gets built.
    /// </summary>
    private const float NearDistance = 48f;
    private const int RuneStep = 2;
    private static readonly Color RuneColor = new Color(1.0f, 0.82f, 0.35f, 0.85f);

    private Player.Player _player;
    /// <summary>
    /// An entry means done: a zone whose mesh came out null still keeps one, so it is not retried
    /// until Rebuild.
    /// </summary>
    private readonly Dictionary<SafeZone, MeshInstance3D> _runes = new Dictionary<SafeZone, MeshInstance3D>();
    private int _dim = int.MinValue;
    private StandardMaterial3D _mat;

    public void Setup(Player.Player player) => _player = player;

    /// <summary>Po dodaniu lub usunięciu stref: runy zbudują się od nowa.</summary>
    public void Rebuild()
    {
        // QueueFree deletes at frame end; emptying the map lets _Process build every zone again
        // once it is near and loaded.
        foreach (var m in _runes.Values) m.QueueFree();
        _runes.Clear();
    }

    public override void _Process(double delta)
    {
        var world = _player?.World;
        if (world == null) return;
        if (world.Dimension != _dim)
        {
            _dim = world.Dimension;
            Rebuild();
        }
        // Zones removed from the registry lose their runes.
        List<SafeZone> gone = null;
        // Keys are collected first because removing from _runes while enumerating it would throw.
        foreach (var z in _runes.Keys)
            if (!ListContains(SafeZoneDb.WorldZones, z)) (gone ??= new List<SafeZone>()).Add(z);
        if (gone != null)
            foreach (var z in gone) { _runes[z].QueueFree(); _runes.Remove(z); }

        var pp = _player.GlobalPosition;
        foreach (var zone in SafeZoneDb.All)
        {
            if (zone.Dimension != _dim || _runes.ContainsKey(zone)) continue;
            // Gap from the player to the zone's X span, zero inside: MinX 10, MaxX 19, player X 25
            // give 5; MaxX + 1 is the far face of the last block.
            float dx = Mathf.Max(Mathf.Max(zone.MinX - pp.X, pp.X - (zone.MaxX + 1f)), 0f);
            float dz = Mathf.Max(Mathf.Max(zone.MinZ - pp.Z, pp.Z - (zone.MaxZ + 1f)), 0f);
            if (dx * dx + dz * dz > NearDistance * NearDistance) continue;
            if (!world.IsColumnLoaded(zone.MinX, zone.MinZ) || !world.IsColumnLoaded(zone.MaxX, zone.MaxZ)) continue;
            var mi = new MeshInstance3D { Mesh = BuildRunes(world, zone), MaterialOverride = Material() };
            AddChild(mi);
            _runes[zone] = mi;
        }
    }

    /// <summary>
    /// SafeZone has no equality override, so this matches the same instance, not an equal copy.
    /// </summary>
    private static bool ListContains(IReadOnlyList<SafeZone> list, SafeZone z)
    {
        for (int i = 0; i < list.Count; i++) if (list[i] == z) return true;
        return false;
    }

    /// <summary>Jedna siatka na strefę: mała kostka na co drugiej komórce obwodu, na powierzchni terenu.</summary>
    private static Mesh BuildRunes(World world, SafeZone zone)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        st.SetColor(RuneColor);
        int n = 0;
        for (int x = zone.MinX; x <= zone.MaxX; x++)
            for (int z = zone.MinZ; z <= zone.MaxZ; z++)
            {
                // Parity picks every second edge cell; with negative coordinates the remainder is
                // -1 for odd sums, so those are skipped too.
                if (!IsEdge(zone, x, z) || ((x + z) % RuneStep) != 0) continue;
                int y = world.GetSurfaceY(x, z);
                y = Mathf.Clamp(y, zone.MinY, zone.MaxY + 1);
                // Centre 0.3 up with height 0.6 puts the box bottom exactly at y.
                AddBox(st, new Vector3(x + 0.5f, y + 0.3f, z + 0.5f), new Vector3(0.22f, 0.6f, 0.22f));
                n++;
            }
        return n > 0 ? st.Commit() : null;
    }

    /// <summary>Komórka strefy z sąsiadem (4-kierunkowo) spoza niej.</summary>
    private static bool IsEdge(SafeZone zone, int x, int z)
    {
        // MinY lies inside the vertical bounds and the shape depends only on x and z, so this one
        // layer decides the outline.
        int y = zone.MinY;
        if (!zone.ContainsCell(x, y, z)) return false;
        return !zone.ContainsCell(x + 1, y, z) || !zone.ContainsCell(x - 1, y, z)
            || !zone.ContainsCell(x, y, z + 1) || !zone.ContainsCell(x, y, z - 1);
    }

    private static void AddBox(SurfaceTool st, Vector3 c, Vector3 size)
    {
        Vector3 h = size * 0.5f;
        Vector3 P(float sx, float sy, float sz) => c + new Vector3(sx * h.X, sy * h.Y, sz * h.Z);
        void Quad(Vector3 a, Vector3 b, Vector3 cc, Vector3 d)
        {
            st.AddVertex(a); st.AddVertex(b); st.AddVertex(cc);
            st.AddVertex(a); st.AddVertex(cc); st.AddVertex(d);
        }
        Quad(P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1));     // top
        Quad(P(-1, -1, 1), P(1, -1, 1), P(1, -1, -1), P(-1, -1, -1)); // bottom
        Quad(P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1)); // north
        Quad(P(1, -1, 1), P(-1, -1, 1), P(-1, 1, 1), P(1, 1, 1));     // south
        Quad(P(-1, -1, 1), P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1)); // west
        Quad(P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1));     // east
    }

    private StandardMaterial3D Material() => _mat ??= new StandardMaterial3D
    {
        VertexColorUseAsAlbedo = true,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        EmissionEnabled = true,
        Emission = new Color(RuneColor.R, RuneColor.G, RuneColor.B),
        EmissionEnergyMultiplier = 0.8f,
    };
}
