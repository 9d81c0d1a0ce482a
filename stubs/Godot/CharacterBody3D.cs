// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// MoveAndSlide moves the body's own capsule (its first enabled CollisionShape3D child; a box is
// taken as the capsule inside it) by Velocity × the physics frame time in steps of at most half
// the radius. After each step it pushes the capsule out of the static shapes it overlaps,
// deepest first, and takes the pushed-against part out of the velocity and of the motion left
// (sliding). Each push normal counts as floor, ceiling or wall by its angle to UpDirection
// (FloorMaxAngle). A body that was on the floor and is not moving up is kept on it within
// FloorSnapLength.
using System;
using System.Collections.Generic;

namespace Godot;

public partial class CharacterBody3D : PhysicsBody3D
{
    private const float Epsilon = 1e-4f;
    private const int MaxPushes = 8;

    private readonly List<PhysicsSpace3D.Contact> _contacts = new();
    private bool _onFloor;

    public CharacterBody3D() { }

    public Vector3 Velocity { get; set; }
    public Vector3 UpDirection { get; set; } = Vector3.Up;
    public float FloorMaxAngle { get; set; } = 0.785398f;
    public float FloorSnapLength { get; set; } = 0.1f;

    public bool IsOnFloor() => _onFloor;

    // True when the body touched something while moving.
    public bool MoveAndSlide()
    {
        double delta = TreeInternal?.LastPhysicsDelta ?? 0.0;
        float dt = delta > 0.0 ? (float)delta : 1f / 60f;
        bool wasOnFloor = _onFloor;
        _onFloor = false;

        Vector3 start = GlobalPosition;
        Vector3 vel = Velocity;
        PhysicsSpace3D? space = Space;
        if (space == null || !BodyCapsule(out Vector3 offA, out Vector3 offB, out float radius))
        {
            GlobalPosition = start + vel * dt;
            return false;
        }

        Vector3 up = UpDirection.Normalized();
        Vector3 pos = start;
        Vector3 motion = Vector3.Zero;
        bool collided = false;
        // Out of anything it already overlaps, then along the motion.
        Push(space, ref pos, ref vel, ref motion, offA, offB, radius, up, ref collided);
        motion = vel * dt;
        float maxStep = MathF.Max(0.05f, radius * 0.5f);
        for (int guard = 0; guard < 1000 && motion.LengthSquared() > 1e-12f; guard++)
        {
            float len = motion.Length();
            Vector3 step = len > maxStep ? motion * (maxStep / len) : motion;
            pos += step;
            motion -= step;
            Push(space, ref pos, ref vel, ref motion, offA, offB, radius, up, ref collided);
        }

        if (wasOnFloor && !_onFloor && vel.Dot(up) <= Epsilon && FloorSnapLength > 0f)
            Snap(space, ref pos, offA, offB, radius, up, maxStep);

        GlobalPosition = pos;
        Velocity = vel;
        return collided;
    }

    private void Push(PhysicsSpace3D space, ref Vector3 pos, ref Vector3 vel, ref Vector3 motion,
        Vector3 offA, Vector3 offB, float radius, Vector3 up, ref bool collided)
    {
        for (int i = 0; i < MaxPushes; i++)
        {
            if (!Deepest(space, pos, offA, offB, radius, out var contact)) return;
            pos += contact.Normal * contact.Depth;
            Classify(contact.Normal, up);
            collided = true;
            float into = vel.Dot(contact.Normal);
            if (into < 0f) vel -= contact.Normal * into;
            into = motion.Dot(contact.Normal);
            if (into < 0f) motion -= contact.Normal * into;
        }
    }

    // Moves down by up to FloorSnapLength; keeps the place only when it lands on a floor.
    private void Snap(PhysicsSpace3D space, ref Vector3 pos, Vector3 offA, Vector3 offB, float radius, Vector3 up, float maxStep)
    {
        Vector3 probe = pos;
        float left = FloorSnapLength;
        while (left > 0f)
        {
            float step = MathF.Min(left, maxStep);
            probe -= up * step;
            left -= step;
            if (!Deepest(space, probe, offA, offB, radius, out _)) continue;
            bool floor = false;
            for (int i = 0; i < MaxPushes && Deepest(space, probe, offA, offB, radius, out var contact); i++)
            {
                probe += contact.Normal * contact.Depth;
                if (IsFloor(contact.Normal, up)) floor = true;
            }
            if (!floor) return;
            pos = probe;
            _onFloor = true;
            return;
        }
    }

    private bool Deepest(PhysicsSpace3D space, Vector3 pos, Vector3 offA, Vector3 offB, float radius, out PhysicsSpace3D.Contact deepest)
    {
        space.CapsuleContacts(pos + offA, pos + offB, radius, CollisionMask, body => body == this, _contacts);
        deepest = default;
        foreach (var c in _contacts)
            if (c.Depth > Epsilon && c.Depth > deepest.Depth) deepest = c;
        return deepest.Depth > Epsilon;
    }

    private bool IsFloor(Vector3 normal, Vector3 up) => MathF.Acos(Math.Clamp(normal.Dot(up), -1f, 1f)) <= FloorMaxAngle + 0.01f;

    private void Classify(Vector3 normal, Vector3 up)
    {
        if (IsFloor(normal, up)) _onFloor = true;
    }

    // The capsule's segment ends relative to the body's origin, in world axes.
    private bool BodyCapsule(out Vector3 offA, out Vector3 offB, out float radius)
    {
        offA = offB = Vector3.Zero;
        radius = 0f;
        foreach (var child in ChildrenInternal)
        {
            if (child is not CollisionShape3D cs || cs.Disabled) continue;
            float half;
            if (cs.Shape is CapsuleShape3D capsule)
            {
                radius = capsule.Radius;
                half = capsule.HalfSegment;
            }
            else if (cs.Shape is BoxShape3D box)
            {
                radius = MathF.Min(box.Size.X, box.Size.Z) * 0.5f;
                half = MathF.Max(0f, box.Size.Y * 0.5f - radius);
            }
            else continue;
            Transform3D body = GlobalTransform;
            Transform3D shape = cs.GlobalTransform;
            offA = shape * new Vector3(0f, -half, 0f) - body.Origin;
            offB = shape * new Vector3(0f, half, 0f) - body.Origin;
            return radius > 0f;
        }
        return false;
    }
}
