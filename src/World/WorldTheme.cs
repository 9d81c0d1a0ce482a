namespace QubeQraft.World;

/// <summary>
/// Motyw generatora świata. Wysyłany jako int (InitClient), a w WorldMeta zapisywany nazwą;
/// nazwa małymi literami jest kluczem biomu krain.
/// </summary>
public enum WorldTheme
{
    Overworld = 0,
    Shadow,
    Ember,
    Frost,
    Sandbox,
    Lunar,
    Fungal,
    Crystal,
    Toxic,
    Desert,
    Builder,
    BuilderPlot,
}
