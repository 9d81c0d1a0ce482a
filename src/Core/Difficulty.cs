using System;
using Godot;

namespace QubeQraft.Core;

/// <summary>
/// One row of the difficulty catalogue. The multipliers are read live through
/// <see cref="Difficulty.Current"/>, so switching level takes effect right away.
/// </summary>
public sealed class DifficultyLevel
{
    public string Key;
    public string DisplayName;
    public string Description;
    /// <summary>
    /// Applied through ScaleIncomingDamage. For example, 10 damage becomes 14 on Hard and 19 on
    /// Nightmare.
    /// </summary>
    public float DamageTakenMul = 1f;     // damage the player receives only
    public float HealthRegenMul = 1f;
    public float ManaRegenMul = 1f;
    public float StaminaRegenMul = 1f;
    public float HealthRegenHitDelay = 6f; // seconds since last hit before regen resumes
    public float ExpMul = 1f;            // XP gained from kills
    /// <summary>
    /// Scales only the XP lost on death, independently of ExpMul.
    /// </summary>
    public float DeathExpLossMul = 1f;    // XP lost on death
}

/// <summary>
/// Difficulty catalogue + current selection. <see cref="SelectedIndex"/> indexes
/// <see cref="Levels"/> (clamped on read), so keep the row order stable — only append new ones.
/// </summary>
public static class Difficulty
{
    /// <summary>
    /// These constants are indices into Levels and must match its row order.
    /// </summary>
    public const int Easy = 0;
    public const int Normal = 1;
    public const int Hard = 2;
    public const int Nightmare = 3;

    /// <summary>
    /// The normal row sets no multipliers and relies on the field defaults (all 1, hit delay 6 s).
    /// </summary>
    public static readonly DifficultyLevel[] Levels =
    {
        new() { Key = "easy", DisplayName = "Łatwy", Description = "Mniejsze obrażenia, szybsza regeneracja — do budowania i zwiedzania.",
                DamageTakenMul = 0.65f, HealthRegenMul = 1.6f, ManaRegenMul = 1.35f, StaminaRegenMul = 1.35f,
                HealthRegenHitDelay = 3f, ExpMul = 0.9f, DeathExpLossMul = 0.50f },
        new() { Key = "normal", DisplayName = "Normalny", Description = "Domyślny balans: rany i mana odnawiają się powoli, walka ma wagę." },
        new() { Key = "hard", DisplayName = "Trudny", Description = "Wrogowie biją mocniej, regeneracja wyraźnie wolniejsza. +10% PD.",
                DamageTakenMul = 1.40f, HealthRegenMul = 0.60f, ManaRegenMul = 0.80f, StaminaRegenMul = 0.85f,
                HealthRegenHitDelay = 9f, ExpMul = 1.10f, DeathExpLossMul = 1.25f },
        new() { Key = "nightmare", DisplayName = "Koszmar", Description = "Każdy błąd boli: prawie podwójne obrażenia, regeneracja szczątkowa. +20% PD.",
                DamageTakenMul = 1.90f, HealthRegenMul = 0.35f, ManaRegenMul = 0.65f, StaminaRegenMul = 0.75f,
                HealthRegenHitDelay = 12f, ExpMul = 1.20f, DeathExpLossMul = 1.50f },
    };

    /// <summary>
    /// Never throws: an out-of-range index picks the nearest end row. For example, 9 gives
    /// Nightmare and -1 gives Easy.
    /// </summary>
    public static DifficultyLevel Current => Levels[Math.Clamp(SelectedIndex, 0, Levels.Length - 1)];

    /// <summary>Player-received damage, rounded, never below 1 (non-positive values pass through).</summary>
    public static int ScaleIncomingDamage(int taken) =>
        taken > 0 ? Math.Max(1, (int)Math.Round(taken * Current.DamageTakenMul)) : taken;

    /// <summary>Kill XP, same rounding/floor-at-1 rule as damage.</summary>
    public static int ScaleExp(int amount) =>
        amount > 0 ? Math.Max(1, (int)Math.Round(amount * Current.ExpMul)) : amount;

    /// <summary>
    /// A plain writable field. Any write changes Current immediately, and the value is not
    /// validated here.
    /// </summary>
    public static int SelectedIndex = Normal;
}
