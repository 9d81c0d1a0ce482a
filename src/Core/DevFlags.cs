namespace QubeQraft.Core;

/// <summary>
/// Cheat switch of this run: set once at boot (editor or <c>--cheats</c>). Not the same as
/// <see cref="DevTools"/>, whose flags follow the build and the session kind.
/// </summary>
public static class DevFlags
{
    public static bool CheatsEnabled { get; set; }
}
