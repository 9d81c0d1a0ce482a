namespace QubeQraft.Core;

/// <summary>
/// Developer conveniences are on in the editor and debug exports only. Cheats are
/// additionally allowed in single-player sessions.
/// </summary>
public static class DevTools
{
    public static bool Enabled => Godot.OS.HasFeature("editor") || Godot.OS.HasFeature("debug");
    /// <summary>
    /// Re-evaluated on every read. Outside editor/debug builds, cheats depend only on the session
    /// kind.
    /// </summary>
    public static bool CheatsAllowed => Enabled || GameConfig.Kind == SessionKind.SinglePlayer;
}
