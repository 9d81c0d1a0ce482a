using Godot;
using QubeQraft.Claims;
using QubeQraft.Player;
using QubeQraft.Quests;
using QubeQraft.World;

namespace QubeQraft.UI;

/// Round minimap centred on the player:
///   1. the terrain heatmap is built on the CPU into a 64×64 image + ImageTexture;
///   2. the disc is shown through `minimap_disc.gdshader` (mask + rotation by
///      player yaw — the map spins under the fixed player arrow, so the compass
///      marks turn in sync).
///      _Draw() paints the markers clipped to the disc: claims (green outline),
///      players in the same dimension, hostile mobs and quest beacons.
public partial class Minimap : Godot.Control
{
    private const int Cells = 64;
    private const float ViewPx = 140f;  // control size (local units)
    private const float Radius = 70f;
    private const float RingW = 8f;

    private const float MapR = 62f;     // radius of the map disc
    private World.World _world = null!;
    private Player.Player _player = null!;
    private Claims.ClaimManager? _claims;
    private Image _img = null!;
    private ImageTexture _tex = null!;
    private TextureRect _mapDisc = null!;
    private ShaderMaterial _mapMat = null!;  // disc shader material, created in Setup
    private float _yaw;                      // map rotation (player yaw)
    private double _redrawAccum;
    /// <summary>
    /// The int.MinValue sentinel never equals a real cell, so the first _Process always builds the
    /// terrain.
    /// </summary>
    private Vector2I _lastCenter = new(int.MinValue, int.MinValue);

    public void Setup(World.World world, Player.Player player, ClaimManager? claims = null)

    {
        _world = world; _player = player; _claims = claims;
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        // Pin it flush bottom-right with explicit anchors and offsets.
        AnchorLeft = 1f; AnchorTop = 1f; AnchorRight = 1f; AnchorBottom = 1f;
        // -(70 + 82) to -12 gives a width of 140, the same as ViewPx. The same holds vertically.
        OffsetLeft = -(Radius + 82); OffsetRight = -12f;
        OffsetTop = -(Radius + 82); OffsetBottom = -12f;
        _img = Image.CreateEmpty(Cells, Cells, false, Image.Format.Rgba8);
        _tex = ImageTexture.CreateFromImage(_img);
        // Resets the sentinel so a repeated Setup rebuilds the new image on the next frame.
        _lastCenter = new Vector2I(int.MinValue, int.MinValue);
        // Setup may run more than once. The disc and its material are created only the first time.
        // Later calls just rebind the freshly made texture.
        if (_mapDisc == null)
        {
            // The square cache maps straight onto the square control; the disc
            // shader masks it to the disc and spins it by `rot`, so marker points
            // only need one RotToView conversion.
            _mapMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://assets/shaders/minimap_disc.gdshader") };
            // The shader takes the disc radius as a fraction of the control's half-size: 62 / 70 ≈
            // 0.886.
            _mapMat.SetShaderParameter("map_radius", MapR / Radius);
            _mapDisc = new TextureRect
            {
                Name = "MapDisc",
                Texture = _tex,
                Material = _mapMat,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                MouseFilter = MouseFilterEnum.Ignore,
                ShowBehindParent = true,
            };
            _mapDisc.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            AddChild(_mapDisc);
        }
        else
        {
            _mapDisc.Texture = _tex;
        }
    }

    public override void _Process(double delta)
    {
        if (_world == null || _player == null)
            return;
        Vector3 p = _player.GlobalPosition;
        var center = new Vector2I(Mathf.FloorToInt(p.X), Mathf.FloorToInt(p.Z));
        _redrawAccum += delta;
        // Regenerate at most every 0.5 s, and only once the player has entered a new cell. The
        // accumulator keeps growing while the player stands still, so the first step after a pause
        // redraws at once.
        if (_redrawAccum >= 0.5 && center != _lastCenter)
        {
            _redrawAccum = 0;
            _lastCenter = center;
            RegenTerrain(center);
        }

        // Drive the shader's rotation ABSOLUTE from yaw: a relative increment
        // would accumulate drift, while drawing is recomputed every frame anyway.
        // _yaw also feeds RotToView.
        Vector3 fwd = -_player.GlobalTransform.Basis.Z;
        var fwd2 = new Vector2(fwd.X, fwd.Z);
        // When looking straight up or down, the flattened forward vector is near zero and its
        // angle is meaningless. The previous yaw is kept instead.
        if (fwd2.LengthSquared() > 0.0001f)
            _yaw = Mathf.Atan2(fwd2.X, -fwd2.Y);  // heading, 0 when facing -Z
        _mapMat?.SetShaderParameter("rot", _yaw);
        QueueRedraw();
    }

    /// Rotate a world-space offset into the disc's spun frame — the view (and
    /// anything drawn with it) rotates by -yaw while the fixed player arrow
    /// stays at +Y.
    private Vector2 RotToView(Vector2 v) => v.Rotated(-_yaw);

    private void RegenTerrain(Vector2I center)
    {
        int half = Cells / 2;
        for (int gy = 0; gy < Cells; gy++)
            for (int gx = 0; gx < Cells; gx++)
            {
                // Cell (32, 32) is the player's own cell. The image spans world offsets -32 to
                // +31.
                int wx = center.X + (gx - half), wz = center.Y + (gy - half);
                int top = _world.GetSurfaceY(wx, wz);
                Color col;
                // A surface at or below 0 is treated as void and gets a fixed dark colour, so no
                // block is looked up there.
                if (top <= 0)
                    col = new Color(0.06f, 0.07f, 0.09f);
                else
                {
                    // GetSurfaceY is the air cell above the surface block.
                    col = Blocks.Get(_world.GetBlock(wx, top - 1, wz)).TopColor;
                    // Height shading is neutral at y = 24 and saturates 15 blocks either side. For
                    // example, y = 39 gives +0.25, a 25 % blend toward white, and y = 9 gives
                    // -0.25, a 25 % blend toward black.
                    float h = Mathf.Clamp((top - 24) / 60f, -0.25f, 0.25f);
                    col = h >= 0 ? col.Lerp(Colors.White, h) : col.Lerp(Colors.Black, -h);
                }

                _img.SetPixel(gx, gy, col);
            }

        _tex.Update(_img);
    }

    public override void _Draw()
    {
        if (_tex == null)
            return;
        var c = new Vector2(ViewPx, ViewPx) * 0.5f;
        // 70 / 32 = 2.1875 px per block. This equals 140 px / 64 cells, so the markers line up
        // with the stretched terrain texture.
        float scale = Radius / 32f;  // Radius px ≍ 32 cells: the cache's half-width
        Vector3 pp = _player.GlobalPosition;
        int dim = _world.Dimension;

        // Claims are drawn FIRST, each edge clipped to the disc.
        if (_claims != null)
            foreach (var cl in _claims.ClaimsIn(dim))
            {
                // Claims come before players and mobs, so those dots sit on top of the outlines.
                var col = new Color(0.40f, 0.95f, 0.50f, 0.7f);
                Vector2 corner(float x, float z) =>
                    c + RotToView(new Vector2(x - pp.X, z - pp.Z)) * scale;
                // Rotate each CORNER, not the centre, so the claim stays a true
                // square at any yaw.
                var min = corner(cl.Min.X, cl.Min.Z);
                // Max is the last block inside the claim. Adding 1 moves the edge to that block's
                // far side, so a one-block claim still draws a one-block square.
                var max = corner(cl.Max.X + 1, cl.Min.Z);
                var maxz = corner(cl.Max.X + 1, cl.Max.Z + 1);
                var minz = corner(cl.Min.X, cl.Max.Z + 1);
                DrawSegmentInDisc(min, max, c, col);
                DrawSegmentInDisc(max, maxz, c, col);
                DrawSegmentInDisc(maxz, minz, c, col);
                DrawSegmentInDisc(minz, min, c, col);
            }

        // Other players in the SAME dimension, within view.
        float colR = 58f;
        if (_player.Net != null)
        {
            int me = _player.Net.LocalId;
            foreach (var kv in _player.Net.PlayerPositionsInDim(dim))
                if (kv.Key != me)
                {
                    Vector2 rel = c + RotToView(new Vector2(kv.Value.X - pp.X, kv.Value.Z - pp.Z)) * scale;
                    if (rel.DistanceSquaredTo(c) <= colR * colR)
                        DrawCircle(rel, 2.8f, new Color(0.30f, 0.85f, 1f));
                }
        }

        // Hostile mobs within view.
        foreach (var node in GetTree().GetNodesInGroup("mob"))
        {
            if (node is not Node3D m2)
                continue;
            Vector2 rel = c + RotToView(new Vector2(m2.GlobalPosition.X - pp.X, m2.GlobalPosition.Z - pp.Z)) * scale;
            if (rel.DistanceSquaredTo(c) <= colR * colR)
                DrawCircle(rel, 2.5f, new Color(1f, 0.35f, 0.35f));
        }

        // Quest beacons: yellow marker for the objective's target. Reach objectives mark
        // a fixed point; talk objectives mark the target NPC. A completed quest marks
        // its giver. DrawQuestMarker clamps far targets to the rim.
        Quests.QuestLog? ql = _player.Quests;
        if (ql != null)
            foreach (var aq in ql.Active)
            {
                if (aq?.Def == null)
                    continue;
                // A completed quest marks only its giver. Its objectives are no longer shown.
                if (aq.IsComplete)                    // turn in at the giver
                    DrawQuestMarker(NpcRel(aq.Def.GiverNpc, c, pp, scale), c, new Color(1f, 0.85f, 0.2f));
                else
                    for (int i = 0; i < aq.Def.ObjectiveCount; i++)
                        if (!aq.ObjectiveDone(i))
                        {
                            QuestObjective o = aq.Def.Objectives[i];
                            if (o.IsReach)
                                DrawQuestMarker(c + RotToView(new Vector2(o.X - pp.X, o.Z - pp.Z)) * scale, c, new Color(1f, 0.9f, 0.25f));
                            else if (o.IsTalk)
                                DrawQuestMarker(NpcRel(o.Target, c, pp, scale), c, new Color(1f, 0.9f, 0.25f));
                        }
            }

        // The frame is painted after the markers so the ring covers anything at the edge. The
        // arrow is painted last so it stays on top.
        DrawFrame(c);

        // Player arrow at the center, always pointing "up" (the map turns).
        var arrow = new[] { c + new Vector2(0, -7f), c + new Vector2(5f, 6f), c + new Vector2(0, 3f), c + new Vector2(-5f, 6f) };
        DrawColoredPolygon(arrow, UiTheme.Gold);
        DrawPolyline(new[] { arrow[0], arrow[1], arrow[2], arrow[3], arrow[0] }, new Color(0.12f, 0.08f, 0.03f, 0.9f), 1.5f);
    }

    /// <summary>The ring AROUND the disc — dark rim, bronze and gold bands, compass
    /// ticks and a north badge. The ticks and the badge turn with the map.</summary>
    private void DrawFrame(Vector2 c)
    {
        DrawArc(c, MapR - 0.5f, 0, Mathf.Tau, 96, new Color(UiTheme.WoodDark, 0.85f), 2.0f);
        DrawArc(c, Radius - 4f, 0, Mathf.Tau, 96, UiTheme.Bronze, 6.0f);
        DrawArc(c, Radius - 1.5f, 0, Mathf.Tau, 96, UiTheme.Gold, 1.6f);
        DrawArc(c, MapR + 1f, 0, Mathf.Tau, 96, new Color(UiTheme.Gold, 0.55f), 1.2f);

        // Compass ticks at east, south and west, running across the band.
        foreach (var card in new[] { new Vector2(1, 0), new Vector2(0, 1), new Vector2(-1, 0) })
        {
            // Rotating the unit cardinals with the same transform as the markers keeps the compass
            // aligned with the spinning map.
            Vector2 u = RotToView(card);                // the cardinal, in the map's current frame
            DrawLine(c + u * (MapR + 1f),
                     c + u * (Radius - 2.5f), new Color(UiTheme.Parchment, 0.55f), 2.0f);
        }
        // North reads most: a lettered badge on the band.
        Vector2 nUp = RotToView(new Vector2(0, -1));
        Vector2 nCen = c + nUp * (MapR + 1f);
        DrawCircle(nCen, 6.5f, UiTheme.WoodDark);
        DrawArc(nCen, 6.0f, 0, Mathf.Tau, 32, UiTheme.Gold, 1.2f);
        Font font = GetThemeDefaultFont();
        // Without a theme font, the badge is drawn with no letter.
        if (font != null)
        {
            Vector2 we = font.GetStringSize("N", HorizontalAlignment.Left, -1, 9);
            // DrawString positions text by its baseline. Adding half the glyph height and
            // subtracting the descent centres the "N" vertically on the badge.
            Vector2 wp = new(nCen.X - we.X * 0.5f, nCen.Y + we.Y * 0.5f - font.GetDescent(9));
            DrawString(font, wp, "N", HorizontalAlignment.Left, -1, 9, UiTheme.Gold);
        }
    }

    /// Draws the part of a minimap segment that lies inside the disc — quadratic
    /// intersection of |a + t·(b-a) − c| ≤ radius, clipped to t ∈ [0,1] —
    /// so a claim's corners can rotate freely without the strokes jutting
    /// outside the round map.
    private void DrawSegmentInDisc(Vector2 a, Vector2 b, Vector2 c, Color col, float width = 1.5f)
    {
        // R is two pixels inside the map edge, so the 1.5 px stroke does not overlap the rim arc.
        float R = MapR - 2f;
        var d = b - a;
        var f = a - c;
        float dd = d.LengthSquared();
        if (dd < 1e-6f)
            return;
        float dot = f.Dot(d);
        // This comes from substituting a + t·d into |p − c|² = R². The result is dd·t² + 2·dot·t +
        // |f|² − R² = 0, solved here in half-b form. A zero or negative discriminant means the
        // line misses or only grazes the disc.
        float disc = dot * dot - dd * (f.LengthSquared() - R * R);
        if (disc <= 0f)
            return;  // segment entirely outside the disc
        float s = Mathf.Sqrt(disc);
        // The roots are clamped to the segment's own span. If t1 ≤ t0, the chord inside the disc
        // lies wholly beyond one end of the segment.
        float t0 = Mathf.Max((-dot - s) / dd, 0f), t1 = Mathf.Min((-dot + s) / dd, 1f);
        if (t1 <= t0)
            return;
        DrawLine(a + d * t0, a + d * t1, col, width);
    }

    /// Screen-relative position of an NPC (by in-world NpcKey), else NaN.
    private Vector2 NpcRel(string npcKey, Vector2 c, Vector3 pp, float scale)
    {
        if (string.IsNullOrEmpty(npcKey))
            return new Vector2(float.NaN, float.NaN);
        foreach (var node in GetTree().GetNodesInGroup("npc"))
        {
            // Only Merchant and QuestGiver nodes carry a key. Other members of the "npc" group are
            // skipped.
            string? key = node is Merchant mm ? mm.NpcKey
                        : node is QuestGiver qg ? qg.GiverKey
                        : null;
            if (key == npcKey && node is Node3D n3)
                return c + RotToView(new Vector2(n3.GlobalPosition.X - pp.X, n3.GlobalPosition.Z - pp.Z)) * scale;
        }
        return new Vector2(float.NaN, float.NaN);
    }

    /// A beacon at a minimap-relative spot: a small diamond with a dark outline.
    /// A target beyond the map rim is CLAMPED to it, so its bearing is never lost,
    /// and drawn slightly larger.
    private void DrawQuestMarker(Vector2 rel, Vector2 center, Color col)
    {
        // NaN is NpcRel's "not found" value. No marker is drawn for it.
        if (float.IsNaN(rel.X) || float.IsNaN(rel.Y))
            return;
        // 62 − 8 = 54, which leaves room for the enlarged 4.5 px diamond inside the map edge.
        float R = MapR - 8f;
        var toT = rel - center;
        bool clipped = toT.LengthSquared() > R * R;
        if (clipped)
        {
            if (toT.LengthSquared() < 0.0001f)
                return;           // on the player: nothing to point at
            rel = center + toT.Normalized() * R;
        }
        float rr = clipped ? 4.5f : 4f;
        var pts = new[] { rel + new Vector2(0, -rr), rel + new Vector2(rr, 0), rel + new Vector2(0, rr), rel + new Vector2(-rr, 0) };
        DrawColoredPolygon(pts, col);
        DrawPolyline(new[] { pts[0], pts[1], pts[2], pts[3], pts[0] }, new Color(0.2f, 0.15f, 0f), 1.0f);
    }
}
