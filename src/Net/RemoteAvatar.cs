using Godot;
using QubeQraft.Cosmetics;
using QubeQraft.Items;

namespace QubeQraft.Net;

/// <summary>
/// Ciało innego gracza po stronie klienta: model stroju (albo kapsuła), przedmioty w rękach,
/// płynny ruch między pozami (20 Hz), machnięcie i błysk czaru.
/// </summary>
public partial class RemoteAvatar : Node3D
{
    private const float BodyHeight = 1.8f;
    private const float HalfWidth = 0.3f;
    // Pozy przychodzą co 0.05 s; wygładzanie domyka ruch w ~2 takich odstępach.
    private const float Smooth = 14f;

    private MeshInstance3D _body;
    private Node3D _model;
    private Node3D _rightArm, _leftArm;
    private MeshInstance3D _rightItem, _leftItem;
    private string _outfitKey;
    private Vector3 _targetPos;
    private float _targetYaw;
    private bool _placed;

    public override void _Ready()
    {
        _body = new MeshInstance3D
        {
            Name = "Body",
            Mesh = new CapsuleMesh { Radius = HalfWidth, Height = BodyHeight },
            Position = new Vector3(0, BodyHeight / 2f, 0),
            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.45f, 0.55f, 0.75f) },
        };
        AddChild(_body);
        _rightArm = MakeArm(HalfWidth + 0.12f, out _rightItem);
        _leftArm = MakeArm(-(HalfWidth + 0.12f), out _leftItem);
        LoadModel();
    }

    private Node3D MakeArm(float x, out MeshInstance3D item)
    {
        // The pivot sits at 1.8 · 0.72 = 1.296. The item hangs 0.35 below and 0.3 forward of it,
        // so rotating the arm swings the item.
        var arm = new Node3D { Position = new Vector3(x, BodyHeight * 0.72f, 0) };
        AddChild(arm);
        item = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.12f, 0.12f, 0.55f) },
            Position = new Vector3(0, -0.35f, -0.3f),
            MaterialOverride = new StandardMaterial3D(),
            Visible = false,
        };
        arm.AddChild(item);
        return arm;
    }

    public override void _Process(double delta)
    {
        // Until the first MoveTo the target is (0,0,0), and without this guard the body would
        // drift toward the origin.
        if (!_placed) return;
        // Frame-rate independent smoothing: t = 1 - e^(-14·dt). At 60 fps t ≈ 0.21 and at 20 fps t
        // ≈ 0.50, so the same real time closes the same share of the gap.
        float t = 1f - Mathf.Exp(-Smooth * (float)delta);
        Position = Position.Lerp(_targetPos, t);
        // LerpAngle takes the short way round, so a yaw going from 3.1 to -3.1 turns about 0.08
        // rad instead of a full circle.
        Rotation = new Vector3(0, Mathf.LerpAngle(Rotation.Y, _targetYaw, t), 0);
    }

    public void MoveTo(Vector3 pos, float yaw)
    {
        _targetPos = pos;
        _targetYaw = yaw;
        // Pierwsza poza stawia ciało od razu, bez przesuwania z (0,0,0).
        if (!_placed)
        {
            _placed = true;
            Position = pos;
            Rotation = new Vector3(0, yaw, 0);
        }
    }

    public void SetOutfit(string key)
    {
        if (key == _outfitKey) return;
        _outfitKey = key ?? "";
        // Before _Ready the key is only stored, because _body does not exist yet. _Ready then
        // loads it.
        if (IsInsideTree()) LoadModel();
    }

    private void LoadModel()
    {
        // Dropping the reference means a failed load below leaves only the capsule.
        if (_model != null) { _model.QueueFree(); _model = null; }
        // The capsule shows whenever the file is missing or fails to load. It is hidden only once
        // a model is attached.
        _body.Visible = true;
        var outfit = OutfitDb.Get(_outfitKey) ?? OutfitDb.Default();
        string path = outfit?.ModelPath() ?? "res://assets/models/player/Character_Male_1.gltf";
        // Tint needs at least three components. A shorter array falls back to the default
        // blue-grey.
        var tint = outfit?.Tint is { Length: >= 3 } c ? new Color(c[0], c[1], c[2]) : new Color(0.45f, 0.55f, 0.75f);
        ((StandardMaterial3D)_body.MaterialOverride).AlbedoColor = tint;
        if (!ResourceLoader.Exists(path)) return;
        var model = ResourceLoader.Load<PackedScene>(path, cacheMode: ResourceLoader.CacheMode.Reuse)?.Instantiate<Node3D>();
        if (model == null) return;
        model.Name = "Model";
        AddChild(model);
        Core.ModelFit.ToHeight(model, BodyHeight);
        // ToHeight centruje model w początku układu; stopy na ziemi.
        model.Position += new Vector3(0, BodyHeight / 2f, 0);
        model.RotateY(Mathf.Pi + Mathf.DegToRad(outfit?.ModelYaw ?? 0f));
        _model = model;
        _body.Visible = false;
    }

    public void SetItems(ItemId right, ItemId left)
    {
        ShowItem(_rightItem, right);
        ShowItem(_leftItem, left);
    }

    private static void ShowItem(MeshInstance3D mesh, ItemId id)
    {
        if (mesh == null) return;
        // Air needs no lookup. An id that ItemsDb does not know also hides the mesh.
        var type = id == ItemId.Air ? null : ItemsDb.Get(id);
        mesh.Visible = type != null;
        // Each hand has its own material from MakeArm, so recoloring one never changes the other.
        if (type != null) ((StandardMaterial3D)mesh.MaterialOverride).AlbedoColor = type.Color;
    }

    public void Swing(bool left)
    {
        var arm = left ? _leftArm : _rightArm;
        if (arm == null) return;
        // The arm rises to -1.3 rad in 0.09 s and returns to 0 in 0.16 s, 0.25 s in total.
        // Overlapping swings run separate tweens on the same property.
        var tw = CreateTween();
        tw.TweenProperty(arm, "rotation:x", -1.3f, 0.09f);
        tw.TweenProperty(arm, "rotation:x", 0f, 0.16f);
    }

    public void Cast(Color color)
    {
        var light = new OmniLight3D
        {
            LightColor = color,
            LightEnergy = 2.5f,
            OmniRange = 4f,
            Position = new Vector3(0, BodyHeight * 0.75f, -0.5f),
        };
        AddChild(light);
        // The tween is bound to the light and dies with it. Energy fades from 2.5 to 0 over 0.45
        // s, then the light frees itself.
        var tw = light.CreateTween();
        tw.TweenProperty(light, "light_energy", 0f, 0.45f);
        tw.TweenCallback(Callable.From(light.QueueFree));
        Swing(false);
    }
}
