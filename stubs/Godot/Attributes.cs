// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Attributes the game puts on its members; the stand-in reads RpcAttribute when it calls an RPC.
using System;

namespace Godot;

public enum PropertyHint : long
{
    None = 0,
    Range = 1,
    Enum = 2,
    EnumSuggestion = 3,
    ExpEasing = 4,
    Link = 5,
    Flags = 6,
    Layers2DRender = 7,
    Layers2DPhysics = 8,
    Layers2DNavigation = 9,
    Layers3DRender = 10,
    Layers3DPhysics = 11,
    Layers3DNavigation = 12,
    LayersAvoidance = 37,
    File = 13,
    Dir = 14,
    GlobalFile = 15,
    GlobalDir = 16,
    ResourceType = 17,
    MultilineText = 18,
    Expression = 19,
    PlaceholderText = 20,
    ColorNoAlpha = 21,
    ObjectId = 22,
    TypeString = 23,
    NodePathToEditedNode = 24,
    ObjectTooBig = 25,
    NodePathValidTypes = 26,
    SaveFile = 27,
    GlobalSaveFile = 28,
    IntIsObjectid = 29,
    IntIsPointer = 30,
    ArrayType = 31,
    DictionaryType = 38,
    LocaleId = 32,
    LocalizableString = 33,
    NodeType = 34,
    HideQuaternionEdit = 35,
    Password = 36,
    ToolButton = 39,
    Oneshot = 40,
    Max = 42,
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "")
    {
        Hint = hint;
        HintString = hintString;
    }

    public PropertyHint Hint { get; }
    public string HintString { get; }
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class RpcAttribute : Attribute
{
    /// <summary>
    /// The engine's RpcAttribute also has a TransferChannel property; this one has no channel
    /// setting at all.
    /// </summary>
    public RpcAttribute(MultiplayerApi.RpcMode mode = MultiplayerApi.RpcMode.Authority)
    {
        Mode = mode;
    }

    public MultiplayerApi.RpcMode Mode { get; }
    public bool CallLocal { get; set; }
    public MultiplayerPeer.TransferModeEnum TransferMode { get; set; } = MultiplayerPeer.TransferModeEnum.Reliable;
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ScriptPathAttribute : Attribute
{
    public ScriptPathAttribute(string path)
    {
        Path = path;
    }

    public string Path { get; }
}
