using System;
using System.Collections.Generic;
using Godot;

namespace QubeQraft.World;

/// <summary>
/// Lights the nearest light-emitting blocks around the target with world-space
/// omni lights. It reuses a small node pool, so the cost stays flat as the
/// target moves.
/// </summary>
public partial class DynamicLightManager : Node3D
{
    private World? _world;
    private Node3D? _target;
    private readonly List<OmniLight3D> _pool = [];
    private readonly List<(Vector3 pos, Color color, float level, float d2, bool portal)> _found = [];

    // Per-light flicker state, parallel to the pool. It holds the base energy,
    // how flame-like the tint is (0 = steady glow, 1 = full flicker), and a
    // phase offset so nearby lights never pulse in step.
    private readonly List<(float baseE, float kind, float phase)> _flicker = [];
    private int _live;

    private Vector3I _lastCell;
    private const int RadiusXZ = 20;
    private const int RadiusY = 12;
    private float _timer;
    private const float SafetyTick = 1f;

    public void Setup(World world, Node3D target)
    {
        _world = world;
        _target = target;
        // The sentinel cell can never equal a floored position, so the first _Process always
        // rescans.
        _lastCell = new Vector3I(int.MinValue, int.MinValue, int.MinValue);
        _timer = 0f;
    }

    public override void _Process(double delta)
    {
        if (_world == null || _target == null || !GodotObject.IsInstanceValid(_target)) return;

        int cap = Core.Settings.DynamicLights;
        if (cap <= 0)
        {
            HideFrom(0);
            return;
        }

        Vector3 p = _target.GlobalPosition;
        var cell = new Vector3I(Mathf.FloorToInt(p.X), Mathf.FloorToInt(p.Y), Mathf.FloorToInt(p.Z));

        _timer -= (float)delta;
        if (cell != _lastCell || _timer <= 0f)
        {
            _lastCell = cell;
            // The timer forces a rescan at least once per second while standing still, so placed
            // or broken emitters show up.
            _timer = SafetyTick;
            Rescan(cell, p, cap);
        }

        TickFlicker();
    }

    /// <summary>
    /// Makes warm-tinted lights breathe. Cool-tinted sources stay steady, so
    /// nothing strobes. This costs two sines per live light each frame.
    /// </summary>
    private void TickFlicker()
    {
        if (_live == 0) return;
        float now = Time.GetTicksMsec() / 1000f;
        // The pool and flicker lists only grow, so _live bounds the loop to the lights set in the
        // last rescan.
        int count = Mathf.Min(_live, Mathf.Min(_pool.Count, _flicker.Count));
        for (int i = 0; i < count; i++)
        {
            var (baseE, kind, phase) = _flicker[i];
            if (kind < 0.05f) continue;            // steady source: no flicker
            float wobble = 0.07f * Mathf.Sin((float)now * 13f + phase)
                         + 0.05f * Mathf.Sin((float)now * 31f + phase * 1.7f);
            // The two sines sum to at most 0.12, so a full-kind light swings about 12% around its
            // base energy.
            _pool[i].LightEnergy = baseE * (1f + kind * wobble);
        }
    }

    private void Rescan(Vector3I cell, Vector3 p, int cap)
    {
        _found.Clear();

        // The box is 25 high and 41 by 41 wide, about 42,000 block reads per rescan.
        for (int dy = -RadiusY; dy <= RadiusY; dy++)
            for (int dx = -RadiusXZ; dx <= RadiusXZ; dx++)
                for (int dz = -RadiusXZ; dz <= RadiusXZ; dz++)
                {
                    int x = cell.X + dx, y = cell.Y + dy, z = cell.Z + dz;
                    ushort id = _world!.GetBlock(x, y, z);
                    BlockType def = Blocks.Get(id);
                    if (def.LightLevel <= 0f) continue;

                    var lp = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
                    // A portal block glows in the colour of its frame.
                    bool portal = id == 12;
                    Color color = portal
                        ? PortalGlowColor(x, y, z)
                        : def.LightColor;
                    _found.Add((lp, color, def.LightLevel, lp.DistanceSquaredTo(p), portal));
                }

        // Nearest first, so the capped lights and the shadow budget go to the closest emitters.
        _found.Sort((a, b) => a.d2.CompareTo(b.d2));

        // Per-dimension scale for the energy and range of block lights.
        float dimMul = DimensionDb.ByIndex(_world!.Dimension)?.LightRangeFactor ?? 1f;

        int n = Mathf.Min(_found.Count, cap);
        bool cast = Core.Settings.Shadows >= 2;

        // Shadow-casting budget by graphics tier. The nearest 8 lights cast
        // shadows on the top tier, 4 on the next tier and 3 otherwise.
        int shadowCap = Core.GraphicsQuality.Tier >= 6 ? 8
                      : Core.GraphicsQuality.Tier >= 5 ? 4 : 3;
        for (int i = 0; i < n; i++)
        {
            // The pool grows on demand up to the largest cap seen, and the lights are never freed.
            OmniLight3D light = i < _pool.Count ? _pool[i] : NewLight();
            var (pos, color, level, _, portal) = _found[i];
            light.GlobalPosition = pos;
            light.LightColor = color;
            // Energy and range grow with the block's light level. Portals get
            // a dimmer, shorter light than other emitters.
            float energy = portal
                ? (0.9f + level * 1.6f) * dimMul
                : (1.1f + level * 2.6f) * dimMul;
            float range = portal
                ? (4f + level * 3f) * dimMul
                : (8f + level * 11f) * dimMul;
            light.LightEnergy = energy;
            light.OmniRange = range;
            light.ShadowEnabled = cast && i < shadowCap;
            light.Visible = true;

            // Flicker strength comes from the tint. A warm tint (more red than
            // blue) flickers, and a cool one keeps its level.
            float kind = Mathf.Clamp(color.R - color.B, 0f, 1f);
            // The phase depends only on the block position, so a light keeps its phase across
            // rescans.
            float phase = (pos.X * 7.13f + pos.Z * 3.71f + pos.Y * 5.19f) % (Mathf.Pi * 2f);
            // The flicker entry at index i must match pool light i, because TickFlicker pairs them
            // by index.
            if (i < _flicker.Count) _flicker[i] = (energy, kind, phase);
            else _flicker.Add((energy, kind, phase));
        }
        _live = n;

        // Switch off the spares past what was found.
        HideFrom(n);
    }

    /// <summary>
    /// Tint of a portal block, taken from the frame block below its portal
    /// column.
    /// </summary>
    private Color PortalGlowColor(int x, int y, int z)
    {
        int fy = y;
        while (fy > 0 && _world!.GetBlock(x, fy - 1, z) == 12) fy--;
        return DimensionDb.PortalTintForFrame(_world!.GetBlock(x, fy - 1, z));
    }

    private OmniLight3D NewLight()
    {
        var l = new OmniLight3D
        {
            OmniAttenuation = 1.2f,
            ShadowEnabled = false,
        };
        AddChild(l);
        _pool.Add(l);
        return l;
    }

    /// <summary>
    /// Only lights still visible are written, to skip needless property sets.
    /// </summary>
    private void HideFrom(int start)
    {
        for (int i = start; i < _pool.Count; i++)
            if (_pool[i].Visible) _pool[i].Visible = false;
    }
}
