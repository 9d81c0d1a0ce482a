// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Collision shapes in their own space: each knows its bounding box, where a segment first hits
// it, and how a capsule (segment + radius) overlaps it (normal out of the shape, depth). The
// physics queries (PhysicsSpace3D) move the callers' points into the shape's space.
using System;
using System.Collections.Generic;

namespace Godot;

public partial class Shape3D : Resource
{
    internal Shape3D() { }

    internal virtual Aabb LocalAabb => new();

    // First hit along from→to: fraction of the way and the surface normal there.
    internal virtual bool IntersectSegment(Vector3 from, Vector3 to, out float fraction, out Vector3 normal)
    {
        fraction = 0f;
        normal = Vector3.Zero;
        return false;
    }

    // Adds an entry for each part of the shape closer than radius to the segment a-b.
    internal virtual void CapsuleContacts(Vector3 a, Vector3 b, float radius, List<ShapeContact> contacts) { }
}

internal struct ShapeContact
{
    public Vector3 Normal;
    public float Depth;
    public Vector3 Point;
}

public partial class BoxShape3D : Shape3D
{
    public BoxShape3D() { }

    public Vector3 Size { get; set; } = new(1f, 1f, 1f);

    internal override Aabb LocalAabb => new(Size * -0.5f, Size);

    // Slab test; a segment starting inside the box does not hit it.
    internal override bool IntersectSegment(Vector3 from, Vector3 to, out float fraction, out Vector3 normal)
    {
        fraction = 0f;
        normal = Vector3.Zero;
        Vector3 h = Size * 0.5f;
        if (MathF.Abs(from.X) <= h.X && MathF.Abs(from.Y) <= h.Y && MathF.Abs(from.Z) <= h.Z) return false;
        Vector3 d = to - from;
        float tmin = 0f, tmax = 1f;
        int axis = -1;
        float sign = 0f;
        for (int i = 0; i < 3; i++)
        {
            float o = PhysicsMath.Get(from, i), v = PhysicsMath.Get(d, i), e = PhysicsMath.Get(h, i);
            if (MathF.Abs(v) < 1e-12f)
            {
                if (o < -e || o > e) return false;
                continue;
            }
            float t1 = (-e - o) / v, t2 = (e - o) / v;
            float s = -1f;
            if (t1 > t2)
            {
                (t1, t2) = (t2, t1);
                s = 1f;
            }
            if (t1 > tmin)
            {
                tmin = t1;
                axis = i;
                sign = s;
            }
            tmax = MathF.Min(tmax, t2);
            if (tmin > tmax) return false;
        }
        if (axis < 0) return false;
        fraction = tmin;
        normal = PhysicsMath.Axis(axis) * sign;
        return true;
    }

    internal override void CapsuleContacts(Vector3 a, Vector3 b, float radius, List<ShapeContact> contacts)
    {
        Vector3 h = Size * 0.5f;
        Vector3 Clamp(Vector3 p) => new(Math.Clamp(p.X, -h.X, h.X), Math.Clamp(p.Y, -h.Y, h.Y), Math.Clamp(p.Z, -h.Z, h.Z));
        float Dist2(float t)
        {
            Vector3 p = a + (b - a) * t;
            return (p - Clamp(p)).LengthSquared();
        }
        // The distance from a point moving along the segment to the box is convex: ternary search.
        float lo = 0f, hi = 1f;
        for (int i = 0; i < 48; i++)
        {
            float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
            if (Dist2(m1) <= Dist2(m2)) hi = m2;
            else lo = m1;
        }
        float t = (lo + hi) * 0.5f;
        if (Dist2(0f) < Dist2(t)) t = 0f;
        if (Dist2(1f) < Dist2(t)) t = 1f;
        Vector3 onSeg = a + (b - a) * t;
        Vector3 onBox = Clamp(onSeg);
        float dist = (onSeg - onBox).Length();
        if (dist >= radius) return;
        if (dist > 1e-6f)
        {
            contacts.Add(new ShapeContact { Normal = (onSeg - onBox) / dist, Depth = radius - dist, Point = onBox });
            return;
        }
        // The segment runs through the box: push out along the face needing the least travel.
        float best = float.MaxValue;
        Vector3 bestNormal = Vector3.Up;
        for (int i = 0; i < 3; i++)
        {
            float e = PhysicsMath.Get(h, i), pa = PhysicsMath.Get(a, i), pb = PhysicsMath.Get(b, i);
            float up = e - MathF.Min(pa, pb) + radius;
            float down = MathF.Max(pa, pb) + e + radius;
            if (up < best)
            {
                best = up;
                bestNormal = PhysicsMath.Axis(i);
            }
            if (down < best)
            {
                best = down;
                bestNormal = -PhysicsMath.Axis(i);
            }
        }
        contacts.Add(new ShapeContact { Normal = bestNormal, Depth = best, Point = onBox });
    }
}

// Along local Y, Height end to end (the hemispheres included).
public partial class CapsuleShape3D : Shape3D
{
    public CapsuleShape3D() { }

    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;

    internal float HalfSegment => MathF.Max(0f, Height * 0.5f - Radius);

    internal override Aabb LocalAabb => new(new Vector3(-Radius, -Height * 0.5f, -Radius), new Vector3(Radius * 2f, Height, Radius * 2f));

    // A segment starting inside the capsule does not hit it.
    internal override bool IntersectSegment(Vector3 from, Vector3 to, out float fraction, out Vector3 normal)
    {
        fraction = 0f;
        normal = Vector3.Zero;
        Vector3 a = new(0f, -HalfSegment, 0f), b = new(0f, HalfSegment, 0f);
        if (PhysicsMath.PointSegmentDistanceSquared(from, a, b) <= Radius * Radius) return false;
        Vector3 d = to - from;
        float best = float.MaxValue;
        // The side: distance to the Y axis equals the radius while between the ends.
        float qa = d.X * d.X + d.Z * d.Z;
        if (qa > 1e-12f)
        {
            float qb = 2f * (from.X * d.X + from.Z * d.Z);
            float qc = from.X * from.X + from.Z * from.Z - Radius * Radius;
            float disc = qb * qb - 4f * qa * qc;
            if (disc >= 0f)
            {
                float t = (-qb - MathF.Sqrt(disc)) / (2f * qa);
                float y = from.Y + d.Y * t;
                if (t >= 0f && t <= 1f && y >= a.Y && y <= b.Y) best = t;
            }
        }
        foreach (var c in new[] { a, b })
        {
            if (PhysicsMath.SegmentSphere(from, d, c, Radius, out float t) && t < best) best = t;
        }
        if (best > 1f) return false;
        fraction = best;
        Vector3 p = from + d * best;
        Vector3 axisPoint = new(0f, Math.Clamp(p.Y, a.Y, b.Y), 0f);
        normal = (p - axisPoint).Normalized();
        return true;
    }

    internal override void CapsuleContacts(Vector3 a, Vector3 b, float radius, List<ShapeContact> contacts)
    {
        Vector3 ca = new(0f, -HalfSegment, 0f), cb = new(0f, HalfSegment, 0f);
        PhysicsMath.ClosestSegmentSegment(a, b, ca, cb, out Vector3 onSeg, out Vector3 onAxis);
        float dist = (onSeg - onAxis).Length();
        float reach = radius + Radius;
        if (dist >= reach) return;
        Vector3 n = dist > 1e-6f ? (onSeg - onAxis) / dist : Vector3.Right;
        contacts.Add(new ShapeContact { Normal = n, Depth = reach - dist, Point = onAxis + n * Radius });
    }
}

// A triangle soup (three points per face), hit from either side.
public partial class ConcavePolygonShape3D : Shape3D
{
    private const float CellSize = 2f;

    private Vector3[] _data = System.Array.Empty<Vector3>();
    private float[] _faceBoxes = System.Array.Empty<float>();
    private Aabb _aabb;
    // Faces by grid cell (built on the first query), so a query only looks at the faces near it.
    private Dictionary<(int, int, int), List<int>>? _cells;
    private int[] _seen = System.Array.Empty<int>();
    private int _query;
    private readonly List<int> _candidates = new();

    public ConcavePolygonShape3D() { }

    public Vector3[] Data
    {
        get => _data;
        set
        {
            // The array is kept as given, where Godot copies it both ways. Changing its items
            // later therefore leaves the face boxes and grid built from it out of date, and the
            // getter hands out that same array. Assigning a new array rebuilds both.
            _data = value ?? System.Array.Empty<Vector3>();
            _cells = null;
            int faces = _data.Length / 3;
            _faceBoxes = new float[faces * 6];
            Vector3 min = default, max = default;
            for (int f = 0; f < faces; f++)
            {
                Vector3 p0 = _data[f * 3], p1 = _data[f * 3 + 1], p2 = _data[f * 3 + 2];
                Vector3 lo = new(MathF.Min(p0.X, MathF.Min(p1.X, p2.X)), MathF.Min(p0.Y, MathF.Min(p1.Y, p2.Y)), MathF.Min(p0.Z, MathF.Min(p1.Z, p2.Z)));
                Vector3 hi = new(MathF.Max(p0.X, MathF.Max(p1.X, p2.X)), MathF.Max(p0.Y, MathF.Max(p1.Y, p2.Y)), MathF.Max(p0.Z, MathF.Max(p1.Z, p2.Z)));
                int o = f * 6;
                _faceBoxes[o] = lo.X; _faceBoxes[o + 1] = lo.Y; _faceBoxes[o + 2] = lo.Z;
                _faceBoxes[o + 3] = hi.X; _faceBoxes[o + 4] = hi.Y; _faceBoxes[o + 5] = hi.Z;
                if (f == 0)
                {
                    min = lo;
                    max = hi;
                }
                else
                {
                    min = new Vector3(MathF.Min(min.X, lo.X), MathF.Min(min.Y, lo.Y), MathF.Min(min.Z, lo.Z));
                    max = new Vector3(MathF.Max(max.X, hi.X), MathF.Max(max.Y, hi.Y), MathF.Max(max.Z, hi.Z));
                }
            }
            _aabb = new Aabb(min, max - min);
        }
    }

    internal override Aabb LocalAabb => _aabb;

    private static int Cell(float v) => (int)MathF.Floor(v / CellSize);

    // The faces whose boxes may overlap lo..hi, each once.
    private List<int> Candidates(Vector3 lo, Vector3 hi)
    {
        int faces = _data.Length / 3;
        if (_cells == null)
        {
            _cells = new Dictionary<(int, int, int), List<int>>();
            _seen = new int[faces];
            _query = 0;
            for (int f = 0; f < faces; f++)
            {
                int o = f * 6;
                for (int x = Cell(_faceBoxes[o]); x <= Cell(_faceBoxes[o + 3]); x++)
                    for (int y = Cell(_faceBoxes[o + 1]); y <= Cell(_faceBoxes[o + 4]); y++)
                        for (int z = Cell(_faceBoxes[o + 2]); z <= Cell(_faceBoxes[o + 5]); z++)
                        {
                            if (!_cells.TryGetValue((x, y, z), out var list)) _cells[(x, y, z)] = list = new List<int>();
                            list.Add(f);
                        }
            }
        }
        _candidates.Clear();
        _query++;
        Vector3 min = _aabb.Position, max = _aabb.Position + _aabb.Size;
        lo = PhysicsMath.Max(lo, min);
        hi = PhysicsMath.Min(hi, max);
        if (lo.X > hi.X || lo.Y > hi.Y || lo.Z > hi.Z) return _candidates;
        for (int x = Cell(lo.X); x <= Cell(hi.X); x++)
            for (int y = Cell(lo.Y); y <= Cell(hi.Y); y++)
                for (int z = Cell(lo.Z); z <= Cell(hi.Z); z++)
                {
                    if (!_cells.TryGetValue((x, y, z), out var list)) continue;
                    foreach (int f in list)
                    {
                        if (_seen[f] == _query || !FaceOverlaps(f, lo, hi)) continue;
                        _seen[f] = _query;
                        _candidates.Add(f);
                    }
                }
        return _candidates;
    }

    private bool FaceOverlaps(int f, Vector3 lo, Vector3 hi)
    {
        int o = f * 6;
        return _faceBoxes[o] <= hi.X && _faceBoxes[o + 3] >= lo.X
            && _faceBoxes[o + 1] <= hi.Y && _faceBoxes[o + 4] >= lo.Y
            && _faceBoxes[o + 2] <= hi.Z && _faceBoxes[o + 5] >= lo.Z;
    }

    internal override bool IntersectSegment(Vector3 from, Vector3 to, out float fraction, out Vector3 normal)
    {
        fraction = float.MaxValue;
        normal = Vector3.Zero;
        Vector3 lo = PhysicsMath.Min(from, to), hi = PhysicsMath.Max(from, to);
        Vector3 d = to - from;
        foreach (int f in Candidates(lo, hi))
        {
            Vector3 p0 = _data[f * 3], p1 = _data[f * 3 + 1], p2 = _data[f * 3 + 2];
            if (!PhysicsMath.SegmentTriangle(from, d, p0, p1, p2, out float t) || t >= fraction) continue;
            fraction = t;
            Vector3 n = (p1 - p0).Cross(p2 - p0).Normalized();
            normal = n.Dot(d) > 0f ? -n : n;
        }
        return fraction <= 1f;
    }

    internal override void CapsuleContacts(Vector3 a, Vector3 b, float radius, List<ShapeContact> contacts)
    {
        Vector3 r = new(radius, radius, radius);
        Vector3 lo = PhysicsMath.Min(a, b) - r, hi = PhysicsMath.Max(a, b) + r;
        Vector3 mid = (a + b) * 0.5f;
        foreach (int f in Candidates(lo, hi))
        {
            Vector3 p0 = _data[f * 3], p1 = _data[f * 3 + 1], p2 = _data[f * 3 + 2];
            float dist = MathF.Sqrt(PhysicsMath.ClosestSegmentTriangle(a, b, p0, p1, p2, out Vector3 onSeg, out Vector3 onTri));
            if (dist >= radius) continue;
            if (dist > 1e-6f)
            {
                contacts.Add(new ShapeContact { Normal = (onSeg - onTri) / dist, Depth = radius - dist, Point = onTri });
                continue;
            }
            // The segment passes through the face: out on the side of the segment's middle.
            Vector3 n = (p1 - p0).Cross(p2 - p0).Normalized();
            if (n == Vector3.Zero) continue;
            if (n.Dot(mid - p0) < 0f) n = -n;
            float low = MathF.Min(n.Dot(a - p0), n.Dot(b - p0));
            contacts.Add(new ShapeContact { Normal = n, Depth = radius - low, Point = onTri });
        }
    }
}
