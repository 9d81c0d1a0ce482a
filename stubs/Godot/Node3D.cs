// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A 3D node keeps its local position, Euler rotation (YXZ) and scale; Transform/Basis are built
// from them (and taken apart again when set). The global transform goes up through the parent
// while the parent is a Node3D, unless the node is TopLevel.
using System;

namespace Godot;

public partial class Node3D : Node
{
    public new class MethodName : Node.MethodName
    {
    }

    private Vector3 _position;
    private Vector3 _rotation;
    private Vector3 _scale = Vector3.One;
    private bool _topLevel;
    private bool _visible = true;

    public Node3D() { }

    public Vector3 Position
    {
        get => _position;
        set => _position = value;
    }

    // Euler angles in radians, YXZ order.
    public Vector3 Rotation
    {
        get => _rotation;
        set => _rotation = value;
    }

    public Vector3 RotationDegrees
    {
        get => new(Mathf.RadToDeg(_rotation.X), Mathf.RadToDeg(_rotation.Y), Mathf.RadToDeg(_rotation.Z));
        set => _rotation = new Vector3(Mathf.DegToRad(value.X), Mathf.DegToRad(value.Y), Mathf.DegToRad(value.Z));
    }

    public Vector3 Scale
    {
        get => _scale;
        set => _scale = value;
    }

    // Rotation times scale: each local axis is the rotated axis stretched by its scale.
    public Basis Basis
    {
        get
        {
            Basis r = Basis.FromEuler(_rotation);
            return new Basis(r.X * _scale.X, r.Y * _scale.Y, r.Z * _scale.Z);
        }
        set
        {
            Vector3 s = value.Scale;
            _scale = s;
            if (s.X == 0f || s.Y == 0f || s.Z == 0f) return;
            _rotation = new Basis(value.X / s.X, value.Y / s.Y, value.Z / s.Z).GetEuler();
        }
    }

    public Transform3D Transform
    {
        get => new(Basis, _position);
        set
        {
            Basis = value.Basis;
            _position = value.Origin;
        }
    }

    // The Node3D whose transform this one is relative to (none when TopLevel).
    private Node3D? TransformParent => _topLevel ? null : ParentInternal as Node3D;

    public Transform3D GlobalTransform
    {
        get
        {
            Node3D? parent = TransformParent;
            return parent == null ? Transform : parent.GlobalTransform * Transform;
        }
        set
        {
            Node3D? parent = TransformParent;
            Transform = parent == null ? value : parent.GlobalTransform.AffineInverse() * value;
        }
    }

    public Vector3 GlobalPosition
    {
        get
        {
            Node3D? parent = TransformParent;
            return parent == null ? _position : parent.GlobalTransform * _position;
        }
        set
        {
            Node3D? parent = TransformParent;
            _position = parent == null ? value : parent.GlobalTransform.AffineInverse() * value;
        }
    }

    // Keeps the node where it is in the world when switched while inside the tree.
    public bool TopLevel
    {
        get => _topLevel;
        set
        {
            if (_topLevel == value) return;
            if (!IsInsideTree())
            {
                _topLevel = value;
                return;
            }
            Transform3D global = GlobalTransform;
            _topLevel = value;
            GlobalTransform = global;
        }
    }

    public bool Visible
    {
        get => _visible;
        set => _visible = value;
    }

    // Turns -Z (or +Z with useModelFront) toward the target, keeping the position and the scale.
    public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        Transform3D global = GlobalTransform;
        Vector3 scale = global.Basis.Scale;
        Basis look = Basis.LookingAt(target - global.Origin, up ?? Vector3.Up, useModelFront);
        GlobalTransform = new Transform3D(new Basis(look.X * scale.X, look.Y * scale.Y, look.Z * scale.Z), global.Origin);
    }

    public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        Transform3D global = GlobalTransform;
        global.Origin = position;
        GlobalTransform = global;
        LookAt(target, up, useModelFront);
    }

    // Rotates about the parent's Y axis.
    public void RotateY(float angle) => Basis = new Basis(Vector3.Up, angle) * Basis;

    public Vector3 ToGlobal(Vector3 localPoint) => GlobalTransform * localPoint;

}
