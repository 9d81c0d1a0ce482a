using System.Collections.Generic;
using Godot;

namespace QubeQraft.World;

/// <summary>Stan świata poza blokami, trzymany w instancji World.</summary>
public sealed class WorldRuntimeMeta
{
    /// <summary>Coś poza edytami bloków zmieniło się od ostatniego zapisu.</summary>
    public bool DirtyForSave;
    /// <summary>Unoszące się napisy według komórki.</summary>
    public readonly Dictionary<Vector3I, string> TextLabels = new Dictionary<Vector3I, string>();
}

public partial class World
{
    public WorldRuntimeMeta Meta { get; } = new WorldRuntimeMeta();

    private readonly Dictionary<Vector3I, Label3D> _placedText = new Dictionary<Vector3I, Label3D>();

    /// <summary>Unoszący się napis (tytuł nad tekstem) w środku komórki; zastępuje poprzedni w tej komórce.</summary>
    public void PlaceText(Vector3I cell, string title, string text, Color color)
    {
        if (_placedText.Remove(cell, out var old) && GodotObject.IsInstanceValid(old)) old.QueueFree();
        var label = new Label3D
        {
            Text = string.IsNullOrEmpty(title) ? text : $"{title}\n{text}",
            Position = new Vector3(cell.X + 0.5f, cell.Y + 0.4f, cell.Z + 0.5f),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 40,
            PixelSize = 0.005f,
            OutlineSize = 8,
            Modulate = color,
            Width = 300f,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        AddChild(label);
        _placedText[cell] = label;
        Meta.TextLabels[cell] = text;
    }

    /// <summary>Napisy należą do wymiaru, w którym je postawiono.</summary>
    private void ClearPlacedText()
    {
        foreach (var l in _placedText.Values)
            if (GodotObject.IsInstanceValid(l)) l.QueueFree();
        _placedText.Clear();
    }
}
