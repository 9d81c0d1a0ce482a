using Godot;
using QubeQraft.Items;

namespace QubeQraft.Net;

/// <summary>
/// Widok leżącego na ziemi stosu u klienta (sam stos żyje na serwerze): mała, obracająca się
/// kostka w kolorze przedmiotu, z liczbą sztuk nad nią.
/// </summary>
public partial class GroundItem : Node3D
{
    private const float Size = 0.3f;
    private MeshInstance3D _cube;
    private float _time;

    public void Init(int itemId, int count)
    {
        var type = ItemsDb.Get((ItemId)(ushort)itemId);
        _cube = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = Vector3.One * Size },
            MaterialOverride = new StandardMaterial3D { AlbedoColor = type?.Color ?? new Color(0.8f, 0.8f, 0.8f) },
            Position = new Vector3(0, Size, 0),
        };
        AddChild(_cube);
        if (count > 1)
            AddChild(new Label3D
            {
                Text = "×" + count,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                FontSize = 32,
                OutlineSize = 6,
                PixelSize = 0.01f,
                Position = new Vector3(0, Size * 2.4f, 0),
            });
        // Losowa faza, żeby kilka stosów obok siebie nie podskakiwało równo.
        _time = (float)GD.Randf() * Mathf.Tau;
    }

    public override void _Process(double delta)
    {
        if (_cube == null) return;
        _time += (float)delta;
        _cube.Rotation = new Vector3(0, _time * 1.5f, 0);
        _cube.Position = new Vector3(0, Size + Mathf.Sin(_time * 2.5f) * 0.06f, 0);
    }
}
