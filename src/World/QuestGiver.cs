using Godot;

namespace QubeQraft.World;

/// <summary>
/// Zleceniodawca obok kupców: stoi w miejscu, ma tabliczkę z imieniem i otwiera tablicę
/// zadań <see cref="BoardId"/>. Model i barwa z NpcDb (jak Merchant), inaczej kapsuła.
/// </summary>
public partial class QuestGiver : Node3D
{
    [Export] public string GiverKey = "";
    /// <summary>Imię na tabliczce; null = z NpcDb.</summary>
    public string DisplayName;
    [Export] public int BoardId;

    public override void _Ready()
    {
        // Minimap beacons, NearestNpc and the dimension mood find NPCs through this group.
        AddToGroup("npc");

        var def = NpcDb.Get(GiverKey);
        string name = DisplayName ?? def?.DisplayName ?? "Zleceniodawca";
        Color tint = def?.Color is { Length: >= 3 } rgb
            ? new Color(rgb[0], rgb[1], rgb[2])
            : new Color(0.35f, 0.5f, 0.85f);

        Node3D body = NpcModel.TryLoad(string.IsNullOrEmpty(def?.Model) ? def?.Key : def.Model);
        if (body == null)
        {
            var mi = new MeshInstance3D { Name = "Body" };
            mi.Mesh = new CapsuleMesh { Radius = 0.35f, Height = 1.8f };
            mi.MaterialOverride = new StandardMaterial3D { AlbedoColor = tint };
            mi.Position = new Vector3(0, 0.9f, 0);
            body = mi;
        }
        AddChild(body);

        AddChild(new Label3D
        {
            Text = name,
            Position = new Vector3(0, 2.15f, 0),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 56,
            Modulate = new Color(1.0f, 0.9f, 0.45f),
            NoDepthTest = true,
        });
    }
}
