// Stand-in for the Godot engine (stand-in only, not part of the GodotSharp API).
// The physics space of a SceneTree: every collision object inside the tree is listed here, and
// the queries walk the shapes (direct CollisionShape3D children) of the objects whose layer
// matches the mask, skipping shapes whose world box is out of reach. Shapes are read at query
// time, so moved bodies and replaced shapes count at once.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Godot;

internal sealed class PhysicsSpace3D
{
    /// <summary>
    /// This stub keeps one space per SceneTree for as long as the tree lives. In Godot a space
    /// belongs to a World3D, so a SubViewport with its own 3D world is queried apart from the main
    /// one.
    /// </summary>
    private static readonly ConditionalWeakTable<SceneTree, PhysicsSpace3D> Spaces = new();

    private readonly List<CollisionObject3D> _objects = new();

    internal static PhysicsSpace3D Of(SceneTree tree) => Spaces.GetValue(tree, _ => new PhysicsSpace3D());

    internal void Add(CollisionObject3D body)
    {
        if (!_objects.Contains(body)) _objects.Add(body);
    }

    internal void Remove(CollisionObject3D body) => _objects.Remove(body);

    internal struct RayHit
    {
        public CollisionObject3D Collider;
        public Vector3 Point;
        public Vector3 Normal;
    }

    internal struct Contact
    {
        public CollisionObject3D Collider;
        public Vector3 Normal;
        public float Depth;
        public Vector3 Point;
    }

    private IEnumerable<(CollisionObject3D Body, Shape3D Shape, Transform3D Global)> ShapesNear(Aabb box, uint mask, Func<CollisionObject3D, bool> excluded)
    {
        foreach (var body in _objects.ToArray())
        {
            if (body.IsFreed || (body.CollisionLayer & mask) == 0 || excluded(body)) continue;
            // Only direct CollisionShape3D children count as shapes in this stub. Godot also takes
            // the shapes of CollisionPolygon3D children of a collision object.
            foreach (var child in body.ChildrenInternal)
            {
                if (child is not CollisionShape3D cs || cs.Shape is not Shape3D shape || cs.Disabled) continue;
                Transform3D global = cs.GlobalTransform;
                if (!PhysicsMath.Overlaps(global * shape.LocalAabb, box)) continue;
                yield return (body, shape, global);
            }
        }
    }

    // The nearest hit on the segment from→to.
    internal bool IntersectRay(Vector3 from, Vector3 to, uint mask, Func<CollisionObject3D, bool> excluded, out RayHit hit)
    {
        hit = default;
        float best = float.MaxValue;
        var box = new Aabb(PhysicsMath.Min(from, to), PhysicsMath.Max(from, to) - PhysicsMath.Min(from, to));
        foreach (var (body, shape, global) in ShapesNear(box, mask, excluded))
        {
            Transform3D inv = global.AffineInverse();
            if (!shape.IntersectSegment(inv * from, inv * to, out float t, out Vector3 n)) continue;
            float dist = t * (to - from).Length();
            if (dist >= best) continue;
            best = dist;
            hit.Collider = body;
            hit.Point = from + (to - from) * t;
            hit.Normal = (inv.Basis.Transposed() * n).Normalized();
        }
        return best < float.MaxValue;
    }

    // Every overlap of the capsule (segment a-b, radius) with the shapes, deepest information per
    // face or box; depth is how far to move along the normal to be clear.
    internal void CapsuleContacts(Vector3 a, Vector3 b, float radius, uint mask, Func<CollisionObject3D, bool> excluded, List<Contact> result)
    {
        result.Clear();
        Vector3 r = new(radius, radius, radius);
        Vector3 lo = PhysicsMath.Min(a, b) - r, hi = PhysicsMath.Max(a, b) + r;
        var local = new List<ShapeContact>();
        foreach (var (body, shape, global) in ShapesNear(new Aabb(lo, hi - lo), mask, excluded))
        {
            Transform3D inv = global.AffineInverse();
            local.Clear();
            shape.CapsuleContacts(inv * a, inv * b, radius, local);
            foreach (var c in local)
            {
                result.Add(new Contact
                {
                    Collider = body,
                    Normal = (inv.Basis.Transposed() * c.Normal).Normalized(),
                    Depth = c.Depth,
                    Point = global * c.Point,
                });
            }
        }
    }
}

internal static class PhysicsMath
{
    internal static float Get(Vector3 v, int axis) => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;

    internal static Vector3 Axis(int axis) => axis == 0 ? Vector3.Right : axis == 1 ? Vector3.Up : Vector3.Back;

    internal static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Min(a.Z, b.Z));

    internal static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y), MathF.Max(a.Z, b.Z));

    internal static bool Overlaps(Aabb a, Aabb b)
    {
        Vector3 ae = a.Position + a.Size, be = b.Position + b.Size;
        return a.Position.X <= be.X && ae.X >= b.Position.X
            && a.Position.Y <= be.Y && ae.Y >= b.Position.Y
            && a.Position.Z <= be.Z && ae.Z >= b.Position.Z;
    }

    internal static float PointSegmentDistanceSquared(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float len2 = ab.LengthSquared();
        float t = len2 > 0f ? Math.Clamp((p - a).Dot(ab) / len2, 0f, 1f) : 0f;
        return (p - (a + ab * t)).LengthSquared();
    }

    // First t in [0, 1] where from + d·t enters the sphere.
    internal static bool SegmentSphere(Vector3 from, Vector3 d, Vector3 center, float radius, out float t)
    {
        t = 0f;
        Vector3 m = from - center;
        float a = d.LengthSquared();
        if (a < 1e-12f) return false;
        float b = m.Dot(d);
        float c = m.LengthSquared() - radius * radius;
        float disc = b * b - a * c;
        if (disc < 0f) return false;
        t = (-b - MathF.Sqrt(disc)) / a;
        return t >= 0f && t <= 1f;
    }

    // Möller–Trumbore, both sides of the face.
    internal static bool SegmentTriangle(Vector3 from, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
    {
        t = 0f;
        Vector3 e1 = b - a, e2 = c - a;
        Vector3 p = d.Cross(e2);
        float det = e1.Dot(p);
        if (MathF.Abs(det) < 1e-12f) return false;
        float inv = 1f / det;
        Vector3 s = from - a;
        float u = s.Dot(p) * inv;
        if (u < 0f || u > 1f) return false;
        Vector3 q = s.Cross(e1);
        float v = d.Dot(q) * inv;
        if (v < 0f || u + v > 1f) return false;
        t = e2.Dot(q) * inv;
        return t >= 0f && t <= 1f;
    }

    internal static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a, ac = c - a, ap = p - a;
        float d1 = ab.Dot(ap), d2 = ac.Dot(ap);
        if (d1 <= 0f && d2 <= 0f) return a;
        Vector3 bp = p - b;
        float d3 = ab.Dot(bp), d4 = ac.Dot(bp);
        if (d3 >= 0f && d4 <= d3) return b;
        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
        Vector3 cp = p - c;
        float d5 = ab.Dot(cp), d6 = ac.Dot(cp);
        if (d6 >= 0f && d5 <= d6) return c;
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
        float denom = 1f / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }

    // Closest points of two segments; returns the squared distance.
    internal static float ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
    {
        Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
        float a = d1.LengthSquared(), e = d2.LengthSquared(), f = d2.Dot(r);
        float s, t;
        const float eps = 1e-12f;
        if (a <= eps && e <= eps)
        {
            s = t = 0f;
        }
        else if (a <= eps)
        {
            s = 0f;
            t = Math.Clamp(f / e, 0f, 1f);
        }
        else
        {
            float c = d1.Dot(r);
            if (e <= eps)
            {
                t = 0f;
                s = Math.Clamp(-c / a, 0f, 1f);
            }
            else
            {
                float b = d1.Dot(d2);
                float denom = a * e - b * b;
                s = denom > eps ? Math.Clamp((b * f - c * e) / denom, 0f, 1f) : 0f;
                t = (b * s + f) / e;
                if (t < 0f)
                {
                    t = 0f;
                    s = Math.Clamp(-c / a, 0f, 1f);
                }
                else if (t > 1f)
                {
                    t = 1f;
                    s = Math.Clamp((b - c) / a, 0f, 1f);
                }
            }
        }
        c1 = p1 + d1 * s;
        c2 = p2 + d2 * t;
        return (c1 - c2).LengthSquared();
    }

    // Closest points of the segment p-q and the triangle a-b-c; returns the squared distance.
    internal static float ClosestSegmentTriangle(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c, out Vector3 onSeg, out Vector3 onTri)
    {
        Vector3 n = (b - a).Cross(c - a);
        float dp = n.Dot(p - a), dq = n.Dot(q - a);
        if (((dp <= 0f && dq >= 0f) || (dp >= 0f && dq <= 0f)) && dp != dq)
        {
            Vector3 x = p + (q - p) * (dp / (dp - dq));
            if ((ClosestPointOnTriangle(x, a, b, c) - x).LengthSquared() < 1e-10f)
            {
                onSeg = onTri = x;
                return 0f;
            }
        }
        onTri = ClosestPointOnTriangle(p, a, b, c);
        onSeg = p;
        float best = (p - onTri).LengthSquared();
        Vector3 t = ClosestPointOnTriangle(q, a, b, c);
        float d = (q - t).LengthSquared();
        if (d < best)
        {
            best = d;
            onSeg = q;
            onTri = t;
        }
        Span<Vector3> ends = stackalloc Vector3[] { a, b, b, c, c, a };
        for (int i = 0; i < 6; i += 2)
        {
            d = ClosestSegmentSegment(p, q, ends[i], ends[i + 1], out Vector3 s1, out Vector3 s2);
            if (d < best)
            {
                best = d;
                onSeg = s1;
                onTri = s2;
            }
        }
        return best;
    }
}
