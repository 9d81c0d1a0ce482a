using System;
using Godot;

namespace QubeQraft.Core;

/// <summary>
/// Monetization gate. A full build is never capped; a lite build is capped until
/// SetPurchased / SetFullVersion(true) is called.
/// </summary>
public static class Entitlements
{
    /// <summary>
    /// Only declared here; the cap is enforced by readers of LiteCapped.
    /// </summary>
    public const int LiteLevelCap = 8;

    private static bool _purchased;

    public static bool IsLiteBuild { get; private set; }
    public static bool FullVersion => !IsLiteBuild || _purchased;
    /// <summary>
    /// Always the exact negation of FullVersion.
    /// </summary>
    public static bool LiteCapped => IsLiteBuild && !_purchased;

    /// <summary>
    /// Raised synchronously, only on a real change of either flag.
    /// </summary>
    public static event Action? Changed;

    /// <summary>Call once, early in boot, before any UI reads the gate.</summary>
    public static void SetLiteBuild(bool lite)
    {
        // Writing the same value again raises no Changed.
        if (IsLiteBuild == lite) return;
        IsLiteBuild = lite;
        Changed?.Invoke();
    }

    public static bool Purchased => _purchased;

    // Plain setter, no persistence side effects.
    public static void SetPurchased(bool owned)
    {
        if (_purchased == owned) return;
        _purchased = owned;
        Changed?.Invoke();
    }

    /// <summary>Alias of <see cref="SetPurchased"/>.</summary>
    public static void SetFullVersion(bool owned) => SetPurchased(owned);
}
