namespace QubeQraft.Core;

/// <summary>
/// Freezes the simulation (mob ticks, world time) while set. Main recomputes Active every frame
/// from DevFreeze and the open HUD screens.
/// </summary>
public static class SimPause
{
    public static bool Active { get; set; }

    /// <summary>Developer freeze; cleared when a world starts.</summary>
    public static bool DevFreeze { get; set; }
}
