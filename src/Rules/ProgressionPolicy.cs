namespace QubeQraft.Rules;

using QubeQraft.Core;

/// <summary>Zasady postępu obowiązujące w bieżącej sesji (ustawiane na starcie sesji).</summary>
public static class ProgressionPolicy
{
    /// <summary>Rodzaj bieżącej sesji.</summary>
    public static SessionKind Kind { get; private set; }

    public static void Apply(SessionKind kind)
    {
        Kind = kind;
    }
}
