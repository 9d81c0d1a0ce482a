// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
using System;

namespace Godot;

public static class Mathf
{
    public const float Tau = 6.2831855f;
    public const float Pi = 3.1415927f;
    public const float Epsilon = 1e-06f;

    public static int Abs(int s) => Math.Abs(s);
    public static float Abs(float s) => MathF.Abs(s);

    public static float Acos(float s) => MathF.Acos(s);

    public static float Atan2(float y, float x) => MathF.Atan2(y, x);

    public static float Cos(float s) => MathF.Cos(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);

    public static float Exp(float s) => MathF.Exp(s);
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static float Sqrt(float s) => MathF.Sqrt(s);

    public static float Floor(float s) => MathF.Floor(s);
    public static float Round(float s) => MathF.Round(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s);

    public static int Sign(float s) => Math.Sign(s);

    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;

    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static float RadToDeg(float rad) => rad * (180f / Pi);

    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float InverseLerp(float from, float to, float weight) => (weight - from) / (to - from);

    public static float SmoothStep(float from, float to, float weight)
    {
        if (IsEqualApprox(from, to)) return from;
        float x = Clamp((weight - from) / (to - from), 0f, 1f);
        return x * x * (3f - 2f * x);
    }

    public static float MoveToward(float from, float to, float delta)
        => Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;

    // Shortest signed angle from 'from' to 'to', in -Pi..Pi.
    public static float AngleDifference(float from, float to)
    {
        float d = (to - from) % Tau;
        return (2f * d) % Tau - d;
    }

    public static float LerpAngle(float from, float to, float weight) => from + AngleDifference(from, to) * weight;

    public static float PosMod(float a, float b)
    {
        float c = a % b;
        if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
        return c;
    }

    public static float Wrap(float value, float min, float max)
    {
        float range = max - min;
        return IsZeroApprox(range) ? min : min + PosMod(value - min, range);
    }

    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true;
        return IsEqualApprox(a, b, Math.Max(Epsilon * Math.Abs(a), Epsilon));
    }

    public static bool IsEqualApprox(float a, float b, float tolerance) => a == b || Math.Abs(a - b) < tolerance;

    /// <summary>
    /// Godot makes IsZeroApprox public, but this stub has it internal, so game code that calls
    /// Mathf.IsZeroApprox will not build against the stub.
    /// </summary>
    internal static bool IsZeroApprox(float s) => Math.Abs(s) < Epsilon;
}
