using System.Collections.Generic;
using Godot;
using QubeQraft.Items;
using QubeQraft.Player;

namespace QubeQraft.Claims;

/// <summary>Semi-transparent (ghost) fence around each nearby claim — walls fade in
/// as you get close to them — plus the deed-block preview box.</summary>
public sealed partial class ClaimBoundaryView : Node3D
{
    // Radius used for *visual* proximity fading only — not gameplay: player protection
    // always covers the whole claim from the other side of the boundary wall.
    private const float ProximityRadius = 2.6f;
    private const float PreviewAlpha = 0.20f;
    private const float WallAlpha = 0.16f; // max opacity of the ghost walls
    // The fence is drawn from neon light-strips (a morphium footprint on the ground,
    // a halo under the canopy, vertical posts at the deed corners) instead of
    // tinted cubes — much higher contrast, reads as "exactly here, not here".
    private static readonly Color WallColor = new Color(0.40f, 0.95f, 0.50f, 0.0f);
    private static readonly Color PostColor = new Color(1.00f, 0.85f, 0.25f, 0.22f);
    private const float MembraneThick = 0.04f; // thin glowing strips
    private const float WallBandHeight = 2.5f;
    private const float BuildAlpha = 0.22f;

    // Per-claim visual state, kept so the ghost walls can fade in/out at runtime
    // and we can re-sync walls/posts whenever claims change (load, remote update, edit).
    private readonly Dictionary<int, List<MeshInstance3D>> _walls = new();
    private readonly HashSet<int> _seen = new();
    private readonly List<int> _stale = new();
    private readonly Dictionary<Vector3I, MeshInstance3D> _postBars = new();
    private readonly HashSet<Vector3I> _seenPosts = new();
    private readonly List<Vector3I> _stalePosts = new();
    // Connector bars join a post to its +X / +Z neighbour once that neighbour is
    // *also* a deed post, so a block posted in the middle of the canopy shows no
    // fence until the player finishes the enclosure.
    private readonly Dictionary<(Vector3I Post, int Axis), MeshInstance3D> _connectors = new();
    private readonly HashSet<(Vector3I Post, int Axis)> _seenConn = new();
    private readonly List<(Vector3I Post, int Axis)> _staleConn = new();
    private int _insideClaimId = -1;

    private ClaimManager _claims;
    private Player.Player _player;
    private MeshInstance3D _preview;

    // This node is added by Player *before* Setup is called, so the preview is built
    // here rather than in _Ready.
    public void Setup(ClaimManager claims, Player.Player player)
    {
        _claims = claims;
        _player = player;
        _preview = MakeMesh(new Color(0.30f, 0.70f, 1.0f, PreviewAlpha));
        _preview.Mesh = new BoxMesh { Size = Vector3.One };
        _preview.Visible = false;
        AddChild(_preview);
    }

    public override void _Process(double delta)
    {
        // _Process can run before Setup, when every reference is still null. The preview only
        // needs the player, so it is updated before the claims check.
        if (_player == null) return;
        UpdatePreview();
        if (_claims == null) return;
        // Without a world, dimension 0 is used.
        int dim = _player.World?.Dimension ?? 0;
        var pp = _player.GlobalPosition;

        // Rebuild missing walls / show or hide based on proximity.
        _seen.Clear();
        foreach (var claim in _claims.ClaimsIn(dim))
        {
            if (FarFromClaim(claim, pp)) continue;
            _seen.Add(claim.Id);
            if (!_walls.TryGetValue(claim.Id, out var list))
            {
                // Built lazily, following the terrain level along the claim's edges.
                list = BuildWalls(claim);
                _walls[claim.Id] = list;
            }
            foreach (var m in list)
            {
                float dx = m.Position.X - pp.X, dz = m.Position.Z - pp.Z;
                // The distance is measured from the strip's centre on the XZ plane only, so height
                // does not affect fading. For example, at dist 1.3 t is 0.5 and alpha is 0.08. At
                // ProximityRadius or beyond, the strip is hidden.
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                // Gameplay protection covers the entire claim wherever the player is; the
                // visual fence simply fades in as you near it.
                if (dist < ProximityRadius)
                {
                    m.Visible = true;
                    float t = 1.0f - (dist / ProximityRadius);
                    ((StandardMaterial3D)m.MaterialOverride).AlbedoColor =
                        new Color(WallColor.R, WallColor.G, WallColor.B, t * WallAlpha);
                }
                else
                {
                    m.Visible = false;
                }
            }
        }
        // Stale ids are collected first and removed afterwards, because removing from _walls while
        // enumerating its keys would throw. A claim that moves out of range loses its walls and
        // gets them rebuilt when approached again.
        _stale.Clear();
        foreach (var id in _walls.Keys) if (!_seen.Contains(id)) _stale.Add(id);
        foreach (var id in _stale)
        {
            // QueueFree defers deletion to the end of the frame, so the list can still be iterated
            // here.
            foreach (var m in _walls[id]) m.QueueFree();
            _walls.Remove(id);
        }

        UpdatePostBars(dim);
        UpdateOwnerIndicator(dim, pp);
    }

    private void UpdateOwnerIndicator(int dim, Vector3 pp)
    {
        var here = _claims.ClaimAt(dim,
            Mathf.FloorToInt(pp.X), Mathf.FloorToInt(pp.Y), Mathf.FloorToInt(pp.Z));
        int currentId = here?.Id ?? -1;
        // The toast fires only when the claim under the player changes, and only on entering a
        // claim, not on leaving one. -1 means "in no claim".
        if (currentId == _insideClaimId) return;
        _insideClaimId = currentId;
        if (here == null) return;
        // Without a network layer, the local id falls back to 1.
        int me = _player.Net?.LocalId ?? 1;
        _player.ShowToast(here.OwnerPeer == me
            ? "Twój teren (chroniony)"
            : $"Teren: {here.OwnerName} — chroniony");
    }

    private static bool FarFromClaim(Claim c, Vector3 pp)
    {
        // This is the horizontal distance from the player to the claim's outer faces (Max + 1),
        // and it is zero on an axis where the player is inside. For example, standing 3 blocks
        // west of Min.X gives dx = 3, which is under the 4.6 cutoff, so the claim is kept.
        float dx = Mathf.Max(Mathf.Max(c.Min.X - pp.X, pp.X - (c.Max.X + 1f)), 0f);
        float dz = Mathf.Max(Mathf.Max(c.Min.Z - pp.Z, pp.Z - (c.Max.Z + 1f)), 0f);
        // Don't bound the visual fence by the old 10-block walls: players need to see
        // enough of the wider canopy area to place and expand claim posts safely.
        return Mathf.Sqrt(dx * dx + dz * dz) > (ProximityRadius + 2.0f);
    }

    // ---- deed-post bar markers (Factions-style corner posts) ----

    /// <summary>Tall thin golden bars at every post of every nearby deed block,
    /// plus a connector strip between neighbouring posts.</summary>
    private void UpdatePostBars(int dim)
    {
        _seenPosts.Clear();
        const float postHeight = 7f;
        foreach (var post in _claims.AllPostsIn(dim))
        {
            _seenPosts.Add(post);
            if (!_postBars.TryGetValue(post, out var bar))
            {
                bar = MakeMesh(PostColor);
                bar.Mesh = new BoxMesh { Size = new Vector3(0.22f, postHeight, 0.22f) };
                // The bar is centred at post.Y - 2 + 3.5, so the 7-tall bar spans from 2 below the
                // post block to 5 above it.
                bar.Position = new Vector3(post.X + 0.5f, post.Y - 2f + postHeight / 2f, post.Z + 0.5f);
                AddChild(bar);
                _postBars[post] = bar;
            }
            // Posts are shown regardless of the player's distance, for every post in the
            // dimension.
            bar.Visible = true;
        }
        _stalePosts.Clear();
        foreach (var p in _postBars.Keys) if (!_seenPosts.Contains(p)) _stalePosts.Add(p);
        foreach (var p in _stalePosts)
        {
            _postBars[p].QueueFree();
            _postBars.Remove(p);
        }

        // Connectors between neighbouring posts once both exist. The bar is centered
        // on the point between the posts (cube extends to its faces), so it spans
        // exactly the gap with its face flush against the post's corner.
        const float connH = 1.5f;
        _seenConn.Clear();
        foreach (var post in _seenPosts)
        {
            // Both axes are tried for every post, so a corner post can own an X connector and a Z
            // connector at the same time.
            TryConnector(post, axis: 0, height: postHeight, postY: connH);
            TryConnector(post, axis: 1, height: postHeight, postY: connH);
        }
        _staleConn.Clear();
        foreach (var key in _connectors.Keys) if (!_seenConn.Contains(key)) _staleConn.Add(key);
        foreach (var key in _staleConn)
        {
            _connectors[key].QueueFree();
            _connectors.Remove(key);
        }
    }

    private void TryConnector(Vector3I post, int axis, float height, float postY)
    {
        // Only +X and +Z neighbours are checked, so each adjacent pair gets exactly one connector
        // and never a duplicate from the other post.
        Vector3I neighbour = post + (axis == 0 ? new Vector3I(1, 0, 0) : new Vector3I(0, 0, 1));
        if (!_seenPosts.Contains(neighbour)) return;
        var key = (post, axis);
        _seenConn.Add(key);
        if (_connectors.ContainsKey(key)) return;
        var bar = MakeMesh(PostColor);
        bar.Mesh = new BoxMesh
        {
            Size = axis == 0
                ? new Vector3(1f, height, 0.13f)  // between posts along X
                : new Vector3(0.13f, height, 1f), // between posts along Z
        };
        // The centre sits on the shared face of the two blocks. For a post at x = 5, the centre is
        // x = 6.0 and the 1-wide bar spans 5.5 to 6.5, from post centre to neighbour centre.
        bar.Position = axis == 0
            ? new Vector3(post.X + 1.0f, post.Y + postY, post.Z + 0.5f)
            : new Vector3(post.X + 0.5f, post.Y + postY, post.Z + 1.0f);
        AddChild(bar);
        _connectors[key] = bar;
    }

    /// <summary>A ground light-strip along each edge of the claim — a morphium
    /// footprint: bright outline on the terrain, plus a dim halo lying on the
    /// ground just inside each edge.</summary>
    private List<MeshInstance3D> BuildWalls(Claim c)
    {
        var list = new List<MeshInstance3D>();
        // The visual fence uses the outer edge of the gameplay AABB (Min/Max already
        // reflect the enlarged footprint). Walls follow the *ground* under each
        // boundary column — no floating membrane over chunks whose terrain wasn't built.
        float x0 = c.Min.X, x1 = c.Max.X + 1, z0 = c.Min.Z, z1 = c.Max.Z + 1;
        // Unresolved surface → 24 blocks above the claim's bottom.
        float fallback = c.Min.Y + 24 + 0.06f;
        float GroundY(int x, int z)
        {
            var world = _player?.World;
            if (world == null) return fallback; // no world in tests
            int y = world.GetSurfaceY(x, z);
            // A surface Y of 0 or below counts as unresolved. The 0.06 lift keeps strips from
            // z-fighting with the block top.
            return y > 0 ? y + 0.06f : fallback;   // just above the terrain block top
        }

        for (int x = c.Min.X; x <= c.Max.X; x++) // glows along the N/S edges
        {
            float gN = GroundY(x, c.Min.Z), gS = GroundY(x, c.Max.Z);
            list.Add(MakeWall(new Vector3(x + 0.5f, gN + WallBandHeight / 2, z0), new Vector3(1f, WallBandHeight, MembraneThick)));
            list.Add(MakeWall(new Vector3(x + 0.5f, gS + WallBandHeight / 2, z1), new Vector3(1f, WallBandHeight, MembraneThick)));
            // halo rims sit on the ground and reach a little way inside the edge
            list.Add(MakeWall(new Vector3(x + 0.5f, gN, z0 + 0.3f), new Vector3(1f, MembraneThick, 0.55f)));
            list.Add(MakeWall(new Vector3(x + 0.5f, gS, z1 - 0.3f), new Vector3(1f, MembraneThick, 0.55f)));
        }
        for (int z = c.Min.Z; z <= c.Max.Z; z++) // glows along the W/E edges
        {
            float gW = GroundY(c.Min.X, z), gE = GroundY(c.Max.X, z);
            list.Add(MakeWall(new Vector3(x0, gW + WallBandHeight / 2, z + 0.5f), new Vector3(MembraneThick, WallBandHeight, 1f)));
            list.Add(MakeWall(new Vector3(x1, gE + WallBandHeight / 2, z + 0.5f), new Vector3(MembraneThick, WallBandHeight, 1f)));
            list.Add(MakeWall(new Vector3(x0 + 0.3f, gW, z + 0.5f), new Vector3(0.55f, MembraneThick, 1f)));
            list.Add(MakeWall(new Vector3(x1 - 0.3f, gE, z + 0.5f), new Vector3(0.55f, MembraneThick, 1f)));
        }
        return list;
    }

    private MeshInstance3D MakeWall(Vector3 pos, Vector3 size)
    {
        var m = MakeMesh(WallColor);
        var mat = (StandardMaterial3D)m.MaterialOverride;
        mat.EmissionEnabled = true;          // light strips, not tinted glass
        // Emission uses full alpha because WallColor itself has alpha 0. Walls start hidden and
        // only gain opacity from the fade in _Process.
        mat.Emission = new Color(WallColor.R, WallColor.G, WallColor.B, 1f);
        mat.EmissionEnergyMultiplier = 0.4f;
        m.Mesh = new BoxMesh { Size = size };
        m.Position = pos;
        m.Visible = false;
        AddChild(m);
        return m;
    }

    private void UpdatePreview()
    {
        // The preview is shown only while a claim deed is in the selected slot and a block is
        // aimed at. Otherwise it is hidden every frame.
        if (!(_player.Inventory != null
            && _player.Inventory.Get(_player.SelectedSlot).Id == ItemId.ClaimDeed
            && _player.TryGetAimBlock(out var bp)))
        { _preview.Visible = false; return; }
        ((BoxMesh)_preview.Mesh).Size = new Vector3(0.28f, 7f, 0.28f);
        // This matches the post bar geometry in UpdatePostBars, so the preview shows where the
        // post will stand.
        _preview.Position = new Vector3(bp.X + 0.5f, bp.Y - 2f + 3.5f, bp.Z + 0.5f);
        _preview.Visible = true;
    }

    /// <summary>
    /// Each mesh gets its own material instance, so changing one wall's AlbedoColor does not affect
    /// the others.
    /// </summary>
    private static MeshInstance3D MakeMesh(Color color) => new()
    {
        MaterialOverride = new StandardMaterial3D
        {
            AlbedoColor = color,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        },
    };
}
