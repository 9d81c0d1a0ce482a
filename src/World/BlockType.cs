using Godot;
using QubeQraft.Items;

namespace QubeQraft.World;

/// <summary>
/// Opis jednego rodzaju bloku w tabeli <see cref="Blocks"/>: kolory ścian (góra, bok, spód),
/// twardość, przechodniość, narzędzie i opcjonalny model propu. Światło ustawia się
/// inicjalizatorem (LightColor, LightLevel).
/// </summary>
public sealed class BlockType
{
    public BlockId Id { get; }
    public string Name { get; }
    public Color TopColor { get; }
    public Color SideColor { get; }
    public Color BottomColor { get; }
    /// <summary>Twardość: podstawa czasu kopania w ItemsDb.BreakTime (0 = od razu).</summary>
    public float Hardness { get; }
    public bool IsSolid { get; }
    public bool IsTransparent { get; }
    public bool IsPlant { get; }
    public ToolClass PreferredTool { get; }
    /// <summary>Bez właściwego narzędzia blok nic nie upuszcza.</summary>
    public bool RequiresToolForDrop { get; }
    /// <summary>Nazwa modelu propu (drzwi, płot…); null = zwykły sześcian.</summary>
    public string PropModel { get; }

    public Color LightColor { get; set; } = Colors.White;
    /// <summary>0 = blok nie świeci.</summary>
    public float LightLevel { get; set; }

    public BlockType(BlockId id, string name, Color top, Color side, Color bottom, float hardness,
        bool isSolid, bool isTransparent, bool isPlant, ToolClass toolClass = ToolClass.None,
        bool needsTool = false, string propModel = null)
    {
        Id = id;
        Name = name;
        TopColor = top;
        SideColor = side;
        BottomColor = bottom;
        Hardness = hardness;
        IsSolid = isSolid;
        IsTransparent = isTransparent;
        IsPlant = isPlant;
        PreferredTool = toolClass;
        RequiresToolForDrop = needsTool;
        PropModel = propModel;
    }
}
