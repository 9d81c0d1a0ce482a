// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
using System;
using System.Globalization;

namespace Godot;

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public Color(Color c, float a = 1f)
    {
        R = c.R;
        G = c.G;
        B = c.B;
        A = a;
    }

    // Relative luminance of linear RGB (Rec. 709 weights).
    public readonly float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;

    public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) => new(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);

    public readonly Color Lerp(Color to, float weight)
        => new(Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));

    public readonly Color Darkened(float amount) => new(R * (1f - amount), G * (1f - amount), B * (1f - amount), A);

    public readonly Color Lightened(float amount)
        => new(R + (1f - R) * amount, G + (1f - G) * amount, B + (1f - B) * amount, A);

    public readonly uint ToRgba32()
        => ((uint)To8(R) << 24) | ((uint)To8(G) << 16) | ((uint)To8(B) << 8) | To8(A);

    internal static byte To8(float c) => (byte)Math.Clamp((int)MathF.Round(c * 255f), 0, 255);

    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Color other && Equals(other);
    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({R}, {G}, {B}, {A})");
}
