/*
 * Builds and drives the on-screen body of one mob: a collision box sized from its
 * MonsterDefinition, plus either a loaded model scene or a plain coloured box when no model is
 * available. Init must run first because it creates the shape and mesh, and SetKind then rebuilds
 * size, colour, sounds, model, animation clips and blob shadow. Each frame _Process picks walk or
 * idle from how far the node moved, unless the timers set by HitReact, PlayAttack or FreezeAnim
 * hold the current clip. Combat calls add flashes, tilts, a boss label and a death sequence that
 * ends in QueueFree.
 */
using System.Linq;
using Godot;
using QubeQraft.Core;
using QubeQraft.Audio;
using static QubeQraft.Audio.SoundManager;

namespace QubeQraft.Mobs;

public partial class MobAvatar : StaticBody3D
{
    /// <summary>
    /// Assigned by Init and only exposed from here; nothing below reads it back.
    /// </summary>
    public int EntityId;
    MeshInstance3D _mesh;
    CollisionShape3D _shape;
    StandardMaterial3D _material;
    Node3D _model;
    /// <summary>
    /// Filled by CollectMeshes for the current model and emptied by ClearModel; Flash and
    /// PlayWindup put overlays on these, checking validity because the old model is only queued for
    /// freeing.
    /// </summary>
    readonly System.Collections.Generic.List<MeshInstance3D> _modelMeshes = new();

    /// <summary>
    /// Static and read only inside TryLoadModel, so a change reaches an avatar only when it next
    /// runs SetKind or RefreshModelStyle.
    /// </summary>
    public static bool DetailedMobModels = true;

    /// <summary>
    /// int.MinValue is the "no kind yet" marker, so the first SetKind never hits its same-kind
    /// early return.
    /// </summary>
    int _kind = int.MinValue;
    float _height = 1f, _halfW = 0.5f;
    Color _baseColor = new(0.75f, 0.2f, 0.2f, 1);

    AnimationPlayer _anim;
    /// <summary>
    /// Clip names chosen per model by SetupAnim; _curClip is the last one started and lets PlayClip
    /// skip restarting a clip that is already playing.
    /// </summary>
    string _idleClip, _walkClip, _attackClip, _hitClip, _deathClip, _curClip;
    Vector3 _lastPos;
    /// <summary>
    /// _moveTimer keeps the walk clip for 0.18 s after the last detected motion; a positive
    /// _attackTimer or _staggerTimer stops _Process from switching clips.
    /// </summary>
    float _moveTimer, _attackTimer, _staggerTimer;
    bool _animFrozen;
    Tween _tiltTween;
    /// <summary>
    /// Rest rotation of the tilted node, captured only when no tilt tween is running, so an
    /// interrupted tilt springs back to the true rest pose rather than a half-tilted one.
    /// </summary>
    Vector3 _visBaseRot;
    bool _isBoss;
    Node3D _bossBar;
    float _hpFrac = 1f;
    Sfx _hurtSfx = Sfx.MobHurt;
    Sfx? _ambientSfx;
    /// <summary>
    /// Each avatar starts with its own random 4–10 s delay, so avatars created together do not all
    /// reach their first ambient attempt on the same frame.
    /// </summary>
    float _ambientTimer = (float)GD.RandRange(4.0, 10.0);
    /// <summary>
    /// Shared by every avatar: TryAmbient allows at most one ambient sound per 250 ms across all of
    /// them.
    /// </summary>
    static ulong _lastAmbientMs;
    const float AmbientMaxDist = 24f;
    /// <summary>
    /// Built once by BlobTex and reused by every blob shadow.
    /// </summary>
    static Texture2D _blobTex;
    MeshInstance3D _blobShadow;

    /// <summary>
    /// Layer 2 with mask 0 puts the body where other queries can find it while it detects nothing
    /// itself; SetKind comes last because it writes to _shape and _mesh.
    /// </summary>
    public void Init(int id, int kind)
    {
        EntityId = id;
        AddToGroup("mob");
        CollisionLayer = 2; CollisionMask = 0;
        _shape = new CollisionShape3D(); AddChild(_shape);
        _material = new StandardMaterial3D();
        _mesh = new MeshInstance3D { MaterialOverride = _material };
        AddChild(_mesh);
        SetKind(kind);
    }

    /// <summary>
    /// Resetting _kind to the marker defeats SetKind's same-kind check and forces a full rebuild
    /// with the same kind, so changes to DetailedMobModels, model style resolution or
    /// Settings.Shadows take effect; if no kind was ever set it does nothing.
    /// </summary>
    public void RefreshModelStyle()
    {
        int saved = _kind;
        if (saved == int.MinValue) return;
        _kind = int.MinValue;
        SetKind(saved);
    }

    /// <summary>
    /// A null definition still works, because SizeOf and ColorOf fall back to defaults and FamilyOf
    /// returns null. The box is raised by half its height so the node origin sits at the feet; with
    /// the default size (0.8, 1, 0.8) the shape centre is at y 0.5 and HalfWidth is 0.4.
    /// </summary>
    public void SetKind(int kind)
    {
        if (kind == _kind) return;
        _kind = kind;
        MonsterDefinition def = MonsterDb.ByIndex(kind);
        Vector3 size = SizeOf(def);
        _shape.Shape = new BoxShape3D { Size = size };
        _shape.Position = new Vector3(0, size.Y / 2f, 0);
        _height = size.Y;
        _halfW = size.X * 0.5f;
        _baseColor = ColorOf(def);
        string fam = FamilyOf(def);
        _hurtSfx = fam == "pig" ? Sfx.MobPigHurt : Sfx.MobHurt;
        _ambientSfx = fam switch
        {
            "pig" => Sfx.MobPigIdle,
            "chicken" => Sfx.MobChickenIdle,
            "wolf" => Sfx.MobWolfIdle,
            "skeleton" => Sfx.MobSkeletonIdle,
            "spider" => Sfx.MobSpiderIdle,
            _ => null,
        };

        // The previous model is queued for freeing before any new one is attached, so two models
        // never show at once.
        ClearModel();
        if (TryLoadModel(def?.Model, out Node3D instance))
        {
            _model = instance;
            AddChild(_model);
            // The scene is fitted to the collision height, then turned by ModelYaw degrees when
            // that is nonzero.
            ModelFit.ToHeight(_model, size.Y);
            if (def != null && def.ModelYaw != 0f) _model.RotateY(Mathf.DegToRad(def.ModelYaw));
            CollectMeshes(_model, _modelMeshes);
            NormalizeModelMaterials(_modelMeshes);
            SetupAnim(_model);
            // The box mesh is hidden but kept, so a later SetKind that falls back to the box can
            // reuse it.
            _mesh.Visible = false;
        }
        else
        {
            _mesh.Mesh = new BoxMesh { Size = size };
            _mesh.Position = new Vector3(0, size.Y / 2f, 0);
            _material.AlbedoColor = _baseColor;
            _mesh.Visible = true;
        }
        UpdateBlobShadow(size);
    }

    public float Height => _height;
    public float HalfWidth => _halfW;
    public int Kind => _kind;
    public Sfx HurtSfx => _hurtSfx;

    /// <summary>
    /// Matches case-insensitive substrings, and the groups are tried in a fixed order with the
    /// first hit winning: "hellhound" gives "wolf", while "bonepig" gives "pig" because pig is
    /// tested before skeleton. A null definition or an unmatched key gives null, which means the
    /// generic hurt sound and no ambient sound.
    /// </summary>
    static string FamilyOf(MonsterDefinition def)
    {
        string key = (def?.Key ?? "").ToLowerInvariant();
        if (key.Contains("pig") || key.Contains("boar") || key.Contains("hog") || key.Contains("swine")) return "pig";
        if (key.Contains("chicken") || key.Contains("hen") || key.Contains("rooster") || key.Contains("fowl")) return "chicken";
        if (key.Contains("wolf") || key.Contains("hound") || key.Contains("dog") || key.Contains("fox")) return "wolf";
        if (key.Contains("skelet") || key.Contains("bone")) return "skeleton";
        if (key.Contains("spider") || key.Contains("arachnid")) return "spider";
        return null;
    }

    /// <summary>
    /// The roar plays only when the state changes to boss. The label is created once, 0.6 above the
    /// height at that moment and named from the kind at that moment; later calls only show or hide
    /// it.
    /// </summary>
    public void SetBoss(bool isBoss)
    {
        if (_isBoss == isBoss) return;
        _isBoss = isBoss;
        if (isBoss) SoundManager.Instance?.Play(Sfx.BossRoar);

        if (_isBoss && _bossBar == null)
        {
            _bossBar = new Node3D { Position = new Vector3(0, _height + 0.6f, 0) };
            AddChild(_bossBar);
            _bossBar.AddChild(new Label3D
            {
                Text = MonsterDb.ByIndex(_kind)?.DisplayName ?? "Boss",
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                FontSize = 48,
                PixelSize = 0.004f,
                Modulate = new Color(1.0f, 0.85f, 0.55f, 1f),
                OutlineSize = 8,
                NoDepthTest = true
            });
        }
        if (_bossBar != null) _bossBar.Visible = _isBoss;
    }

    /// <summary>
    /// Out-of-range input is clamped, e.g. 1.3 is stored as 1 and -0.2 as 0.
    /// </summary>
    public void SetHealth(float hpFrac) => _hpFrac = Mathf.Clamp(hpFrac, 0f, 1f);

    /// <summary>
    /// On a model, one shared semi-transparent overlay fades from alpha 0.55 to 0 over 0.25 s and
    /// is then removed from every mesh. On the box, the material is tinted red and tweened back to
    /// _baseColor.
    /// </summary>
    public void Flash()
    {
        if (_model != null && _modelMeshes.Count > 0)
        {
            StandardMaterial3D flash = new()
            {
                AlbedoColor = new Color(1f, 0.3f, 0.3f, 0.55f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            };
            foreach (MeshInstance3D mi in _modelMeshes)
                if (GodotObject.IsInstanceValid(mi)) mi.MaterialOverlay = flash;
            Tween t = CreateTween();
            t.TweenProperty(flash, "albedo_color", new Color(1f, 0.3f, 0.3f, 0f), 0.25);
            t.TweenCallback(Callable.From(() =>
            {
                foreach (MeshInstance3D mi in _modelMeshes)
                    if (GodotObject.IsInstanceValid(mi)) mi.MaterialOverlay = null;
            }));
            return;
        }
        if (_material == null) return;
        _material.AlbedoColor = new Color(1f, 0.35f, 0.35f, 1f);
        CreateTween().TweenProperty(_material, "albedo_color", _baseColor, 0.25);
    }

    /// <summary>
    /// Removing the collision layer and the "mob" group keeps queries from finding the dying body,
    /// and stopping _Process keeps locomotion from replacing the death clip.
    /// </summary>
    public void PlayDeathThenFree()
    {
        SoundManager.Instance?.Play(Sfx.MobDie);
        CollisionLayer = 0;
        if (IsInGroup("mob")) RemoveFromGroup("mob");
        SetProcess(false);
        _tiltTween?.Kill();

        if (_deathClip != null && _anim != null && _anim.HasAnimation(_deathClip))
        {
            _anim.SpeedScale = 1f;
            _anim.Play(_deathClip);
            float len = (float)_anim.GetAnimation(_deathClip).Length;
            Tween t = CreateTween();
            // The wait is the clip length limited to 0.4–1.6 s, so a 2.5 s clip is cut off after
            // 1.6 s, then the body sinks 0.6 and squashes over 0.3 s before freeing.
            t.TweenInterval(Mathf.Clamp(len, 0.4f, 1.6f));
            t.TweenProperty(this, "position", Position + new Vector3(0, -0.6f, 0), 0.3);
            t.Parallel().TweenProperty(this, "scale", new Vector3(0.8f, 0.3f, 0.8f), 0.3);
            t.TweenCallback(Callable.From(QueueFree));
            return;
        }

        _anim?.Stop();
        // Without a death clip, height selects the fallback: below 1.2 a quick flat squash, above
        // 2.5 dust plus an elastic 0.7 s topple, otherwise a 0.4 s sine topple. The topple tips
        // about 83° on X while keeping the current yaw.
        float yaw = Rotation.Y;
        Tween tween = CreateTween();
        if (_height < 1.2f)
        {
            tween.TweenProperty(this, "scale", new Vector3(1.3f, 0.08f, 1.3f), 0.18)
                 .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            tween.Parallel().TweenProperty(this, "position", Position + new Vector3(0, -0.2f, 0), 0.18);
            tween.TweenCallback(Callable.From(QueueFree));
            return;
        }
        bool heavy = _height > 2.5f;
        if (heavy) SpawnDeathDust();
        tween.TweenProperty(this, "rotation", new Vector3(Mathf.Pi * 0.46f, yaw, 0), heavy ? 0.7 : 0.4)
             .SetTrans(heavy ? Tween.TransitionType.Elastic : Tween.TransitionType.Sine)
             .SetEase(heavy ? Tween.EaseType.Out : Tween.EaseType.InOut);
        tween.TweenInterval(0.15);
        tween.TweenProperty(this, "scale", new Vector3(0.6f, 0.05f, 0.6f), 0.25);
        tween.Parallel().TweenProperty(this, "position", Position + new Vector3(0, -0.5f, 0), 0.25);
        tween.TweenCallback(Callable.From(QueueFree));
    }

    /// <summary>
    /// The dust goes to the parent so it outlives this avatar's QueueFree. Each successful
    /// CombatFx.TryAcquire is paired with Release when the dust leaves the tree.
    /// </summary>
    void SpawnDeathDust()
    {
        if (!Settings.CombatVfx || !CombatFx.TryAcquire()) return;
        CpuParticles3D dust = new()
        {
            Emitting = true,
            OneShot = true,
            Amount = 14,
            Lifetime = 0.9f,
            Explosiveness = 0.9f,
            Direction = new Vector3(0, 1, 0),
            Spread = 70f,
            InitialVelocityMin = 0.8f,
            InitialVelocityMax = 2.2f,
            Gravity = new Vector3(0, -1.2f, 0),
            ScaleAmountMin = 0.15f,
            ScaleAmountMax = 0.4f,
            Mesh = new QuadMesh { Size = new Vector2(0.3f, 0.3f) },
            Position = new Vector3(0, 0.2f, 0),
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.45f, 0.38f, 0.3f, 0.55f),
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled
            }
        };
        dust.TreeExiting += CombatFx.Release;
        GetParent()?.AddChild(dust);
        // Lost the parent-add race to our own QueueFree? Bail: GlobalPosition
        // on a parentless node errors and the timer the node never owns leaks.
        if (dust.GetParent() == null) return;
        dust.GlobalPosition = GlobalPosition + new Vector3(0, 0.2f, 0);
        // The 1.2 s timer outlasts the 0.9 s particle lifetime, and its second argument lets it
        // run while the tree is paused.
        dust.GetTree().CreateTimer(1.2, true, false, false).Timeout += () => { if (GodotObject.IsInstanceValid(dust)) dust.QueueFree(); };
    }

    void ClearModel()
    {
        _modelMeshes.Clear();
        _anim = null; _curClip = null;
        if (_model != null) { _model.QueueFree(); _model = null; }
    }

    /// <summary>
    /// Empty names, disabled detailed models and missing paths return false with no warning; only a
    /// load that throws logs a warning, and the caller then builds the box.
    /// </summary>
    static bool TryLoadModel(string name, out Node3D instance)
    {
        instance = null;
        if (string.IsNullOrEmpty(name)) return false;
        if (!DetailedMobModels) return false;
        try
        {
            string path = ModelStyle.Resolve("mobs/" + name);
            if (!ResourceLoader.Exists(path)) return false;
            instance = ResourceLoader.Load<PackedScene>(path)?.Instantiate<Node3D>();
            return instance != null;
        }
        catch (System.Exception e)
        {
            GD.PushWarning($"MobAvatar: model '{name}' failed to load ({e.Message}); using box.");
            return false;
        }
    }

    /// <summary>
    /// Depth-first, including the root when it is a mesh.
    /// </summary>
    static void CollectMeshes(Node node, System.Collections.Generic.List<MeshInstance3D> into)
    {
        if (node is MeshInstance3D mi) into.Add(mi);
        foreach (Node child in node.GetChildren())
            CollectMeshes(child, into);
    }

    /// <summary>
    /// A surface override material takes priority over the mesh's own material, and any material
    /// that is not a BaseMaterial3D is left alone. Roughness is clamped, so 0.2 becomes 0.55 and
    /// 1.0 becomes 0.95.
    /// </summary>
    static void NormalizeModelMaterials(System.Collections.Generic.List<MeshInstance3D> meshes)
    {
        foreach (MeshInstance3D mi in meshes)
        {
            mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
            int surfaces = mi.Mesh?.GetSurfaceCount() ?? 0;
            for (int s = 0; s < surfaces; s++)
            {
                if ((mi.GetSurfaceOverrideMaterial(s) ?? mi.Mesh.SurfaceGetMaterial(s)) is not BaseMaterial3D mat) continue;
                mat.Metallic = 0f;
                mat.Roughness = Mathf.Clamp(mat.Roughness, 0.55f, 0.95f);
            }
        }
    }

    /// <summary>
    /// Radial 64×64 fade from 40% black at the centre to clear at the edge; FillTo on the top edge
    /// makes the radius half the texture width.
    /// </summary>
    static Texture2D BlobTex()
    {
        if (_blobTex != null) return _blobTex;
        Gradient g = new();
        g.SetColor(0, new Color(0f, 0f, 0f, 0.4f));
        g.SetColor(1, new Color(0f, 0f, 0f, 0f));
        _blobTex = new GradientTexture2D
        {
            Gradient = g, Width = 64, Height = 64,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(0.5f, 0f),
        };
        return _blobTex;
    }

    /// <summary>
    /// The blob exists only while Settings.Shadows is 0 or lower; otherwise any existing blob is
    /// removed. Its diameter is 1.15 times the wider footprint side, so 0.8 gives 0.92, and it sits
    /// 0.04 up to avoid fighting the ground.
    /// </summary>
    void UpdateBlobShadow(Vector3 size)
    {
        if (Settings.Shadows > 0)
        {
            _blobShadow?.QueueFree(); _blobShadow = null;
            return;
        }
        if (_blobShadow == null)
        {
            _blobShadow = new MeshInstance3D
            {
                Mesh = new QuadMesh { Size = Vector2.One, Orientation = PlaneMesh.OrientationEnum.Y },
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    AlbedoTexture = BlobTex(),
                },
            };
            AddChild(_blobShadow);
        }
        float d = Mathf.Max(size.X, size.Z) * 1.15f;
        _blobShadow.Scale = new Vector3(d, 1f, d);
        _blobShadow.Position = new Vector3(0, 0.04f, 0);
    }

    /// <summary>
    /// Clips are found by name through PickClip. Attack may fall back to "hit", so with clips
    /// {Idle, Walk, HitReact, Death} both hit and attack resolve to "HitReact"; attack is then
    /// cleared and PlayAttack uses its lunge instead.
    /// </summary>
    void SetupAnim(Node root)
    {
        _anim = FindAnimationPlayer(root);
        _curClip = null;
        if (_anim == null) return;
        string[] clips = _anim.GetAnimationList();
        _idleClip = PickClip(clips, "idle");
        _walkClip = PickClip(clips, "walk") ?? PickClip(clips, "run");
        _hitClip = PickClip(clips, "hitrec") ?? PickClip(clips, "hitreact");
        _deathClip = PickClip(clips, "death");
        _attackClip = PickClip(clips, "attack") ?? PickClip(clips, "bite") ?? PickClip(clips, "hit");
        if (_attackClip != null && _attackClip == _hitClip) _attackClip = null;
        SetLoop(_anim, _idleClip);
        SetLoop(_anim, _walkClip);
        // Resetting _lastPos keeps the first _Process frame from reading a jump from the old
        // position as movement.
        _lastPos = GlobalPosition;
        _moveTimer = 0f;
        PlayClip(_idleClip ?? _walkClip ?? (clips.Length > 0 ? clips[0] : null));
    }

    /// <summary>
    /// The ambient and combat timers count down before the early returns, so they keep running even
    /// when there is no AnimationPlayer.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_ambientSfx is Sfx amb)
        {
            _ambientTimer -= (float)delta;
            if (_ambientTimer <= 0f)
            {
                _ambientTimer = (float)GD.RandRange(4.0, 10.0);
                TryAmbient(amb);
            }
        }
        if (_attackTimer > 0f) _attackTimer -= (float)delta;
        if (_staggerTimer > 0f)
        {
            _staggerTimer -= (float)delta;
            if (_staggerTimer <= 0f && _animFrozen && _anim != null) { _anim.SpeedScale = 1f; _animFrozen = false; }
        }
        if (_anim == null || delta <= 0) return;
        Vector3 gp = GlobalPosition;
        // This is horizontal distance per frame, not divided by delta; at 60 fps the 0.004
        // threshold is about 0.24 units per second.
        float speed = new Vector2(gp.X - _lastPos.X, gp.Z - _lastPos.Z).Length();
        _lastPos = gp;
        // _lastPos is already updated, so when an attack or stagger ends the next frame measures
        // only fresh motion.
        if (_attackTimer > 0f || _staggerTimer > 0f) return;
        if (speed > 0.004f) _moveTimer = 0.18f;
        else _moveTimer -= (float)delta;
        PlayClip(_moveTimer > 0f ? (_walkClip ?? _idleClip) : (_idleClip ?? _walkClip));
    }

    /// <summary>
    /// Sounds are dropped beyond 24 units from the camera or inside the shared 250 ms gap, and then
    /// wait for the next 4–10 s roll. The level goes from -4 at the camera to -22 at 24 units, so
    /// 12 units gives -13.
    /// </summary>
    void TryAmbient(Sfx amb)
    {
        if (SoundManager.Instance == null) return;
        Camera3D cam = GetViewport()?.GetCamera3D();
        if (cam == null) return;
        float d = cam.GlobalPosition.DistanceTo(GlobalPosition);
        if (d > AmbientMaxDist) return;
        ulong now = Time.GetTicksMsec();
        if (now - _lastAmbientMs < 250) return;
        _lastAmbientMs = now;
        SoundManager.Instance.Play(amb, Mathf.Lerp(-4f, -22f, d / AmbientMaxDist));
    }

    /// <summary>
    /// With a hit clip, the stagger lasts the clip length limited to 0.2–0.8 s, so a 1.2 s clip
    /// blocks locomotion for 0.8 s. Without one, the animation freezes for 0.09 s and the visual
    /// node tilts 0.12 rad away from fromDir.
    /// </summary>
    public void HitReact(Vector3 fromDir)
    {
        Flash();
        if (_hitClip != null && _anim != null)
        {
            float len = _anim.HasAnimation(_hitClip) ? (float)_anim.GetAnimation(_hitClip).Length : 0.4f;
            _staggerTimer = Mathf.Clamp(len, 0.2f, 0.8f);
            _anim.Play(_hitClip);
            _curClip = _hitClip;
            return;
        }
        FreezeAnim(0.09f);
        Node3D target = (Node3D)_model ?? _mesh;
        if (target == null || !GodotObject.IsInstanceValid(target)) return;
        if (_tiltTween != null && _tiltTween.IsValid()) _tiltTween.Kill();
        else _visBaseRot = target.Rotation;
        // fromDir is moved into local space and flattened; local (0, 0, 1) gives a bend of +0.12
        // on X, and a near-zero direction falls back to Vector3.Back.
        Vector3 localDir = GlobalTransform.Basis.Inverse() * fromDir;
        localDir.Y = 0;
        if (localDir.LengthSquared() < 0.0001f) localDir = Vector3.Back;
        localDir = localDir.Normalized();
        Vector3 bendAxis = new(localDir.Z * 0.12f, 0f, -localDir.X * 0.12f);
        _tiltTween = CreateTween();
        _tiltTween.TweenProperty(target, "rotation", _visBaseRot + bendAxis, 0.06f)
                  .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
        _tiltTween.TweenProperty(target, "rotation", _visBaseRot, 0.15f)
                  .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
    }

    /// <summary>
    /// The glow fades over the whole duration, and the lean back of 0.16 rad takes 85% of it with
    /// at least 0.1 s; a 0.5 s windup leans for 0.425 s, then returns in 0.1 s.
    /// </summary>
    public void PlayWindup(float duration)
    {
        if (_model != null && _modelMeshes.Count > 0)
        {
            StandardMaterial3D mat = new()
            {
                AlbedoColor = new Color(1f, 0.85f, 0.4f, 0.4f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            };
            foreach (MeshInstance3D mi in _modelMeshes)
                if (GodotObject.IsInstanceValid(mi)) mi.MaterialOverlay = mat;
            Tween t = CreateTween();
            t.TweenProperty(mat, "albedo_color", new Color(1f, 0.85f, 0.4f, 0f), duration);
            t.TweenCallback(Callable.From(() =>
            {
                foreach (MeshInstance3D mi in _modelMeshes)
                    if (GodotObject.IsInstanceValid(mi)) mi.MaterialOverlay = null;
            }));
        }
        else if (_material != null)
        {
            _material.AlbedoColor = new Color(1f, 0.8f, 0.35f, 1f);
            CreateTween().TweenProperty(_material, "albedo_color", _baseColor, duration);
        }
        Node3D target = (Node3D)_model ?? _mesh;
        if (target == null || !GodotObject.IsInstanceValid(target)) return;
        if (_tiltTween != null && _tiltTween.IsValid()) _tiltTween.Kill();
        else _visBaseRot = target.Rotation;
        _tiltTween = CreateTween();
        _tiltTween.TweenProperty(target, "rotation", _visBaseRot + new Vector3(-0.16f, 0f, 0f), Mathf.Max(0.1f, duration * 0.85f))
                  .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
        _tiltTween.TweenProperty(target, "rotation", _visBaseRot, 0.10f)
                  .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
    }

    /// <summary>
    /// Keeps the longer of the current stagger and sec, so a short freeze never shortens a hit
    /// clip's stagger; _Process restores speed 1 once the timer runs out.
    /// </summary>
    public void FreezeAnim(float sec)
    {
        if (_anim == null) return;
        _staggerTimer = Mathf.Max(_staggerTimer, sec);
        _anim.SpeedScale = 0f;
        _animFrozen = true;
    }

    /// <summary>
    /// The clip holds off locomotion for its length, at least 0.2 s. Without a clip, the visual
    /// node grows by 18% and pushes 0.18 along local +Z in 0.07 s, then returns in 0.13 s.
    /// </summary>
    public void PlayAttack()
    {
        if (_attackClip != null && _anim != null)
        {
            float len = _anim.HasAnimation(_attackClip) ? (float)_anim.GetAnimation(_attackClip).Length : 0.45f;
            _attackTimer = Mathf.Max(0.2f, len);
            _anim.Play(_attackClip);
            _curClip = _attackClip;
            return;
        }
        Node3D target = (Node3D)_model ?? _mesh;
        if (target == null || !GodotObject.IsInstanceValid(target)) return;
        Vector3 s = target.Scale, p = target.Position;
        Tween t = CreateTween();
        t.TweenProperty(target, "scale", s * 1.18f, 0.07f);
        t.Parallel().TweenProperty(target, "position", p + new Vector3(0, 0, 0.18f), 0.07f);
        t.TweenProperty(target, "scale", s, 0.13f);
        t.Parallel().TweenProperty(target, "position", p, 0.13f);
    }

    /// <summary>
    /// Blends over 0.25 s; HitReact and PlayAttack call Play directly but set _curClip, so the next
    /// locomotion clip still counts as a change.
    /// </summary>
    void PlayClip(string clip)
    {
        if (clip == null || clip == _curClip || _anim == null) return;
        _anim.Play(clip, 0.25);
        _curClip = clip;
    }

    /// <summary>
    /// Only idle and walk are set to loop, so hit, attack and death play once.
    /// </summary>
    static void SetLoop(AnimationPlayer ap, string clip)
    {
        if (clip == null) return;
        Animation a = ap.GetAnimation(clip);
        if (a != null) a.LoopMode = Animation.LoopModeEnum.Linear;
    }

    /// <summary>
    /// Three passes: an exact case-insensitive name, then the first name containing key with no
    /// underscore, then any name containing key. For {"Armature_Walk", "WalkFast"} and "walk" it
    /// picks "WalkFast".
    /// </summary>
    static string PickClip(string[] clips, string key)
    {
        string fallback = null;
        foreach (string c in clips)
        {
            string low = c.ToLowerInvariant();
            if (low == key) return c;
            if (fallback == null && low.Contains(key) && !c.Contains('_')) fallback = c;
        }
        if (fallback != null) return fallback;
        foreach (string c in clips)
            if (c.ToLowerInvariant().Contains(key)) return c;
        return null;
    }

    /// <summary>
    /// Depth-first, so the first player found wins when a scene holds several.
    /// </summary>
    static AnimationPlayer FindAnimationPlayer(Node node)
    {
        if (node is AnimationPlayer ap) return ap;
        foreach (Node child in node.GetChildren())
        {
            AnimationPlayer found = FindAnimationPlayer(child);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// A missing definition or fewer than three values gives 0.8 × 1 × 0.8; any values past the
    /// third are ignored.
    /// </summary>
    static Vector3 SizeOf(MonsterDefinition def)
    {
        if (def?.Size == null || def.Size.Length < 3) return new Vector3(0.8f, 1.0f, 0.8f);
        return new Vector3(def.Size[0], def.Size[1], def.Size[2]);
    }

    /// <summary>
    /// Alpha is always 1; the default matches the initial _baseColor.
    /// </summary>
    static Color ColorOf(MonsterDefinition def)
    {
        if (def?.Color == null || def.Color.Length < 3) return new Color(0.75f, 0.2f, 0.2f, 1f);
        return new Color(def.Color[0], def.Color[1], def.Color[2], 1f);
    }
}
