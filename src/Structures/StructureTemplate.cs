using Godot;

namespace QubeQraft.Structures;

/// <summary>
/// Szablon struktury: wolumen bloków (paleta nazw + RLE, patrz <see cref="StructureVolume"/>),
/// poziom gruntu, spawnery potworów i strefy PZ. Czyste dane — budowany także poza głównym wątkiem.
/// </summary>
public sealed class StructureTemplate
{
    public string Key;
    public string DisplayName;
    public string Author;
    /// <summary>Zestaw WFC, do którego należy moduł (null = żaden).</summary>
    public string TileSet;
    /// <summary>Moduł (kafel) WFC zamiast samodzielnej struktury.</summary>
    public bool IsModule;
    /// <summary>Wymiary wolumenu w blokach [X, Y, Z].</summary>
    public Vector3I Size;
    /// <summary>Nazwy bloków; indeks palety 0 to zawsze „Air”.</summary>
    public string[] Palette;
    /// <summary>Pary (długość serii, indeks palety) w kolejności <see cref="StructureVolume.Index"/>.</summary>
    public int[] VolumeRle;
    /// <summary>Wiersz Y szablonu, który leży na poziomie terenu.</summary>
    public int GroundY;
    public TemplateSpawn[] Spawns;
    public TemplateZone[] Zones;
    public TemplateMobGroup[] MobGroups;
}

/// <summary>Spawner potworów w komórce szablonu (X, Y, Z względem narożnika).</summary>
public sealed class TemplateSpawn
{
    public int X, Y, Z;
    public string[] Keys;
    /// <summary>Odstęp odrodzenia w sekundach.</summary>
    public float Interval;
}

/// <summary>Strefa PZ w komórkach szablonu (granice włącznie).</summary>
public sealed class TemplateZone
{
    public string Name;
    public int MinX, MaxX, MinY, MaxY, MinZ, MaxZ;
}

/// <summary>Grupa potworów: Count spawnerów w losowych wolnych miejscach między MinY a MaxY.</summary>
public sealed class TemplateMobGroup
{
    public string[] Keys;
    public int Count;
    public int MinY, MaxY;
    public float Interval;
}
