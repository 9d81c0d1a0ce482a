// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
using System;
using System.Globalization;

namespace Godot;

// 3x3 matrix stored as rows; X, Y, Z are the columns (the local axes).
public struct Basis : IEquatable<Basis>
{
    public Vector3 Row0;
    public Vector3 Row1;
    public Vector3 Row2;

    public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
    {
        Row0 = new Vector3(column0.X, column1.X, column2.X);
        Row1 = new Vector3(column0.Y, column1.Y, column2.Y);
        Row2 = new Vector3(column0.Z, column1.Z, column2.Z);
    }

    // Rotation by 'angle' radians about the unit vector 'axis' (right-handed).
    public Basis(Vector3 axis, float angle)
    {
        float s = MathF.Sin(angle), c = MathF.Cos(angle), t = 1f - c;
        float x = axis.X, y = axis.Y, z = axis.Z;
        Row0 = new Vector3(t * x * x + c, t * x * y - s * z, t * x * z + s * y);
        Row1 = new Vector3(t * x * y + s * z, t * y * y + c, t * y * z - s * x);
        Row2 = new Vector3(t * x * z - s * y, t * y * z + s * x, t * z * z + c);
    }

    public Basis(Quaternion quaternion)
    {
        float x = quaternion.X, y = quaternion.Y, z = quaternion.Z, w = quaternion.W;
        float d = x * x + y * y + z * z + w * w;
        // A zero quaternion gives s = 0 here and so the identity basis; the engine divides by the
        // squared length without a check, which fills the basis with NaN.
        float s = d == 0f ? 0f : 2f / d;
        float xs = x * s, ys = y * s, zs = z * s;
        float wx = w * xs, wy = w * ys, wz = w * zs;
        float xx = x * xs, xy = x * ys, xz = x * zs;
        float yy = y * ys, yz = y * zs, zz = z * zs;
        Row0 = new Vector3(1f - (yy + zz), xy - wz, xz + wy);
        Row1 = new Vector3(xy + wz, 1f - (xx + zz), yz - wx);
        Row2 = new Vector3(xz - wy, yz + wx, 1f - (xx + yy));
    }

    public static Basis Identity => new(new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f));

    public Vector3 X
    {
        readonly get => new(Row0.X, Row1.X, Row2.X);
        set { Row0.X = value.X; Row1.X = value.Y; Row2.X = value.Z; }
    }

    public Vector3 Y
    {
        readonly get => new(Row0.Y, Row1.Y, Row2.Y);
        set { Row0.Y = value.X; Row1.Y = value.Y; Row2.Y = value.Z; }
    }

    public Vector3 Z
    {
        readonly get => new(Row0.Z, Row1.Z, Row2.Z);
        set { Row0.Z = value.X; Row1.Z = value.Y; Row2.Z = value.Z; }
    }

    // Length of each column; negative X/Y/Z when the basis is mirrored.
    public readonly Vector3 Scale
    {
        get
        {
            float sign = Determinant() < 0f ? -1f : 1f;
            return new Vector3(X.Length(), Y.Length(), Z.Length()) * sign;
        }
    }

    public readonly float Determinant()
        => Row0.X * (Row1.Y * Row2.Z - Row2.Y * Row1.Z)
         - Row1.X * (Row0.Y * Row2.Z - Row2.Y * Row0.Z)
         + Row2.X * (Row0.Y * Row1.Z - Row1.Y * Row0.Z);

    public readonly Basis Inverse()
    {
        float co0 = Row1.Y * Row2.Z - Row1.Z * Row2.Y;
        float co1 = Row1.Z * Row2.X - Row1.X * Row2.Z;
        float co2 = Row1.X * Row2.Y - Row1.Y * Row2.X;
        float det = Row0.X * co0 + Row0.Y * co1 + Row0.Z * co2;
        // A singular basis (det 0) makes s infinite here, so the result holds infinities or NaN;
        // the engine's Inverse throws an InvalidOperationException instead.
        float s = 1f / det;
        var r = new Basis();
        r.Row0 = new Vector3(co0 * s, (Row0.Z * Row2.Y - Row0.Y * Row2.Z) * s, (Row0.Y * Row1.Z - Row0.Z * Row1.Y) * s);
        r.Row1 = new Vector3(co1 * s, (Row0.X * Row2.Z - Row0.Z * Row2.X) * s, (Row0.Z * Row1.X - Row0.X * Row1.Z) * s);
        r.Row2 = new Vector3(co2 * s, (Row0.Y * Row2.X - Row0.X * Row2.Y) * s, (Row0.X * Row1.Y - Row0.Y * Row1.X) * s);
        return r;
    }

    public readonly Basis Transposed() => new(Row0, Row1, Row2);

    public readonly Basis Orthonormalized()
    {
        Vector3 x = X.Normalized();
        Vector3 y = (Y - x * x.Dot(Y)).Normalized();
        Vector3 z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
        return new Basis(x, y, z);
    }

    // The letters of the order are multiplied left to right: Yxz = Ry * Rx * Rz (Z applied first).
    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
    {
        var rx = new Basis(new Vector3(1f, 0f, 0f), euler.X);
        var ry = new Basis(new Vector3(0f, 1f, 0f), euler.Y);
        var rz = new Basis(new Vector3(0f, 0f, 1f), euler.Z);
        return order switch
        {
            EulerOrder.Xyz => rx * ry * rz,
            EulerOrder.Xzy => rx * rz * ry,
            EulerOrder.Yzx => ry * rz * rx,
            EulerOrder.Zxy => rz * rx * ry,
            EulerOrder.Zyx => rz * ry * rx,
            _ => ry * rx * rz,
        };
    }

    // Inverse of FromEuler for the Yxz order (the one Node3D.Rotation uses).
    public readonly Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
    {
        // The engine's GetEuler returns angles for all six orders; here any order but Yxz throws.
        if (order != EulerOrder.Yxz) throw new NotSupportedException("The stand-in reads Euler angles in Yxz order only");
        Basis m = Orthonormalized();
        float sx = -m.Row1.Z;
        float x = MathF.Asin(Math.Clamp(sx, -1f, 1f));
        if (MathF.Abs(sx) < 0.99999f)
            return new Vector3(x, MathF.Atan2(m.Row0.Z, m.Row2.Z), MathF.Atan2(m.Row1.X, m.Row1.Y));
        return new Vector3(x, MathF.Atan2(-m.Row2.X, m.Row0.X), 0f);
    }

    // -Z toward target (or +Z with useModelFront), +Y as close to up as it can be.
    public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        Vector3 z = target.Normalized();
        if (!useModelFront) z = -z;
        Vector3 x = (up ?? Vector3.Up).Cross(z).Normalized();
        Vector3 y = z.Cross(x);
        return new Basis(x, y, z);
    }

    public static Basis LookingAt(Vector3 target, Vector3 up) => LookingAt(target, up, false);

    public static Basis operator *(Basis left, Basis right)
    {
        var r = new Basis();
        r.Row0 = new Vector3(left.Row0.Dot(right.X), left.Row0.Dot(right.Y), left.Row0.Dot(right.Z));
        r.Row1 = new Vector3(left.Row1.Dot(right.X), left.Row1.Dot(right.Y), left.Row1.Dot(right.Z));
        r.Row2 = new Vector3(left.Row2.Dot(right.X), left.Row2.Dot(right.Y), left.Row2.Dot(right.Z));
        return r;
    }

    public static Vector3 operator *(Basis basis, Vector3 vector)
        => new(basis.Row0.Dot(vector), basis.Row1.Dot(vector), basis.Row2.Dot(vector));

    public static bool operator ==(Basis left, Basis right) => left.Equals(right);
    public static bool operator !=(Basis left, Basis right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Basis other && Equals(other);
    public readonly bool Equals(Basis other) => Row0 == other.Row0 && Row1 == other.Row1 && Row2 == other.Row2;
    public override readonly int GetHashCode() => HashCode.Combine(Row0, Row1, Row2);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"[X: {X}, Y: {Y}, Z: {Z}]");
}
