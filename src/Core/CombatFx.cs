using Godot;
using QubeQraft.Core;

namespace QubeQraft.Core;

/// <summary>
/// Global combat-VFX budget: 16 concurrent slots on mobile, 96 elsewhere. A gated spawn
/// acquires a slot before instancing and releases it when the effect goes away.
/// </summary>
public static class CombatFx
{
    /// <summary>
    /// Sized once at type initialisation. The "mobile" feature or an Android/iOS OS name selects
    /// 16.
    /// </summary>
    private static readonly VfxBudget Budget =
        new(
            OS.HasFeature("mobile")
                || OS.GetName() == "Android" || OS.GetName() == "iOS"
                ? 16
                : 96);

    public static bool TryAcquire() => Budget.TryAcquire();

    /// <summary>
    /// Pair each Release with a TryAcquire that returned true.
    /// </summary>
    public static void Release() => Budget.Release();
}
