/*
 * Builds small visual-effect node trees for the player and walks a ray through a grid of unit
 * cells. The shard and spark helpers take a ShardFxScope by reference and attach rings or circles
 * of mesh instances, spaced evenly around a circle, under its Holder. The ornament helpers use an
 * OrnamentFxScope to add mesh parts, glowing spheres and rings, and orbiting sparks under its
 * Root, most of them wrapped in SpellOrnament nodes that carry pulse or spin settings. Every
 * helper adds children to the scope's parent node, so Holder or Root must be set before any call.
 * VoxelRay is created with Begin or FromHead and then advanced one cell per Next call until it
 * passes its distance limit.
 */
using Godot;
using QubeQraft.Items;
using System;
using System.Collections.Generic;

namespace QubeQraft.Player;

public partial class Player : CharacterBody3D
{
    [Export] public float WalkSpeed = 4.5f;
    [Export] public float SprintSpeed = 7.0f;
    [Export] public float CrouchSpeed = 2.0f;
    [Export] public float JumpVelocity = 8.0f;
    [Export] public float Gravity = 24.0f;
    private float _gravityScale = 1f;
    private float _playerSpeedScale = 1f;
    private bool _wasOnFloor = true;
    private float _airControl = 9999f;
    [Export] public float MouseSensitivity = 0.0025f;
    [Export] public float Reach = 6.0f;

    private readonly Random _harvestRng = new Random();

    private float _camDistance = 3.2f;
    /// <summary>
    /// X starts at int.MinValue, so the first real highlighted cell near the origin compares as
    /// different.
    /// </summary>
    private Vector3I _hlCell = new(int.MinValue, 0, 0);
    private int _hlBw = 1;
    private int _hlBh = 1;
    /// <summary>
    /// -1 means no slot is charging.
    /// </summary>
    private int _meleeChargeSlot = -1;
    private float _attackChargeMul = 1f;
    private Vector3 _swingArc = new(-1.3f, 0.25f, 0f);
    private long _overworldSeed = long.MinValue;
    private string _pendingArriveMsg = "", _pendingReturnMsg = "";
    private string _rightVisual = "", _leftVisual = "";
    private readonly Dictionary<string, float> _cooldowns = new();
    private int _leftSlot = 9;
    private bool _rightActive = true;
    /// <summary>
    /// All three coordinates start at int.MinValue, so the first real cell always differs from this
    /// value.
    /// </summary>
    private Vector3I _protectedWarnCell = new(int.MinValue, int.MinValue, int.MinValue);
    private string _lastSentOutfit = "\u0001";
    private float _breath = 12f;
    private float _bodyModelScale = 1f;
    private float _bodyYawOffset = Mathf.Pi;
    private float _handLightFade = 1f;
    private readonly Dictionary<string, bool> _padEdge = new();
    private string _lastHitCause = "obrażenia";
    private readonly List<(int, int)> _deathDrops = new();
    private readonly Dictionary<int, Vector2> _touchStart = new();
    private readonly Dictionary<int, Vector2> _touchNow = new();
    private static readonly Vector3 HeldRestRot = new(-0.55f, 0.2f, 0.38f);
    private static readonly Vector3 RightRestPos = new(0.30f, -0.32f, -0.55f);
    private static readonly Vector3 LeftRestPos = new(-0.30f, -0.32f, -0.55f);
    private static readonly Vector3 RightBlockPos = new(0.12f, -0.10f, -0.42f);
    private static readonly Vector3 LeftBlockPos = new(-0.12f, -0.10f, -0.42f);
    /// <summary>
    /// Static, so the set is shared by every Player instance.
    /// </summary>
    private static readonly HashSet<string> BrokenItemModels = new();
    private static readonly Vector3 HeldItemAngle = new(8.0f, -45.0f, 40.0f);
    /// <summary>
    /// Static cache keyed by weapon kind and a flag, shared by all Player instances.
    /// </summary>
    private static readonly Dictionary<(WeaponKind Kind, bool Breath), ArrayMesh> TrailMeshes = new();
    private static readonly Color ToastGold = new(1.0f, 0.95f, 0.6f);
    public static readonly Color ToastDamage = new(1.0f, 0.58f, 0.28f);
    public static readonly Color ToastHeal = new(0.45f, 0.92f, 0.50f);
    public static readonly Color ToastResource = new(0.50f, 0.78f, 1.0f);
    public static readonly Color ToastMiss = new(0.72f, 0.72f, 0.78f);
    public static bool SpellFxModels = true;

    /// <summary>
    /// Three suffixes, indexed by callers.
    /// </summary>
    private static readonly string[] _fxSuffix = { "_small", "_large", "_ornate" };

    /// <summary>
    /// Bundles the parent node and the default shard and spark mesh and material, so the ring
    /// helpers need fewer arguments.
    /// </summary>
    private struct ShardFxScope
    {
        public Node3D Holder;
        public Mesh ShardMesh;
        public StandardMaterial3D ShardMat;
        public Mesh SparkMesh;
    }

    /// <summary>
    /// Parent node, default material and glow color used by the ornament helpers.
    /// </summary>
    private struct OrnamentFxScope
    {
        public Node3D Root;
        public StandardMaterial3D Mat;
        public Color GlowColor;
    }

    /// <summary>
    /// Places n shards at angles phase + Tau*i/n in the ring's local XZ plane, then tilts the whole
    /// ring with planeTilt. For example, n = 4 and phase 0 give 0°, 90°, 180° and 270° at the given
    /// radius. When n is zero or less the ring is returned empty.
    /// </summary>
    private static Node3D AddShardRing(ref ShardFxScope scope, float radius, Vector3 planeTilt, int n, float phase, Mesh mesh = null, StandardMaterial3D material = null)
    {
        var ring = new Node3D { Rotation = planeTilt };
        scope.Holder.AddChild(ring);
        for (int i = 0; i < n; i++)
        {
            float angle = phase + Mathf.Tau * i / n;
            // A null mesh or material argument falls back to the scope's shard defaults.
            var shard = new MeshInstance3D { Mesh = mesh ?? scope.ShardMesh };
            shard.MaterialOverride = material ?? scope.ShardMat;
            shard.Position = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            // The yaw of -angle turns each shard to follow the circle; the fixed 1.05 rad roll
            // gives every shard the same lean.
            shard.Rotation = new Vector3(0f, -angle, 1.05f);
            shard.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            ring.AddChild(shard);
        }
        return ring;
    }

    private static Node3D AddSparkCircle(ref ShardFxScope scope, int n, float baseR, float bob)
    {
        var circle = new Node3D();
        scope.Holder.AddChild(circle);
        for (int i = 0; i < n; i++)
        {
            float angle = Mathf.Tau * i / n;
            // i % 3 is an integer, so dividing by 2f gives 0, 0.5 and 1. Radii therefore repeat
            // baseR, baseR + 0.0275 and baseR + 0.055 across the sparks.
            float r = baseR + 0.055f * (i % 3 / 2f);
            var spark = new MeshInstance3D { Mesh = scope.SparkMesh };
            spark.MaterialOverride = scope.ShardMat;
            // sin(2·angle) makes the height rise and fall twice around the circle, with bob as the
            // amplitude.
            spark.Position = new Vector3(Mathf.Cos(angle) * r, bob * Mathf.Sin(angle * 2f), Mathf.Sin(angle) * r);
            spark.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            circle.AddChild(spark);
        }
        return circle;
    }

    /// <summary>
    /// Same as AddSparkCircle with the scope moved to the last argument.
    /// </summary>
    private static Node3D MakeSparkOrbit(int n, float baseR, float bob, ref ShardFxScope scope) => AddSparkCircle(ref scope, n, baseR, bob);

    /// <summary>
    /// Same as AddShardRing with an explicit mesh and material and the scope moved to the end.
    /// </summary>
    private static Node3D MakeOrbit(float radius, Vector3 planeTilt, int n, float phase, Mesh mesh, StandardMaterial3D material, ref ShardFxScope scope)
        => AddShardRing(ref scope, radius, planeTilt, n, phase, mesh, material);

    private static void AddMeshPart(ref OrnamentFxScope scope, Mesh m, Vector3 scale = default, Vector3 pos = default, Vector3 rotDeg = default, StandardMaterial3D useMat = null)
    {
        var part = new MeshInstance3D { Mesh = m };
        part.MaterialOverride = useMat ?? scope.Mat;
        // Vector3 defaults to zero, so an omitted scale becomes One. As a result, a real zero
        // scale cannot be requested.
        part.Scale = scale == Vector3.Zero ? Vector3.One : scale;
        part.Position = pos;
        part.RotationDegrees = rotDeg;
        part.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        scope.Root.AddChild(part);
    }

    internal static StandardMaterial3D MakeMatteMaterial(Color c)
    {
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = c;
        mat.Roughness = 0.95f;
        return mat;
    }

    /// <summary>
    /// Albedo takes the glow RGB with the given alpha, and additive blending brightens whatever
    /// lies behind. With front faces culled, only the inner back faces are drawn.
    /// </summary>
    private static StandardMaterial3D MakeGlowMaterial(ref OrnamentFxScope scope, float alpha)
    {
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = new Color(scope.GlowColor.R, scope.GlowColor.G, scope.GlowColor.B, alpha);
        mat.EmissionEnabled = true;
        mat.Emission = scope.GlowColor;
        mat.EmissionEnergyMultiplier = 1.6f;
        mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        mat.BlendMode = BaseMaterial3D.BlendModeEnum.Add;
        mat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        mat.CullMode = BaseMaterial3D.CullModeEnum.Front;
        return mat;
    }

    /// <summary>
    /// The sphere sits inside a SpellOrnament that pulses at 2.6 Hz with the given amplitude. A
    /// height of twice the radius gives a full sphere.
    /// </summary>
    private static void AddGlowSphere(ref OrnamentFxScope scope, float radius, float alpha = 0.16f, float pulse = 0.07f)
    {
        var ornament = new SpellOrnament { PulseAmp = pulse, PulseHz = 2.6f };
        var sphere = new MeshInstance3D { Mesh = new SphereMesh { Radius = radius, Height = radius * 2f } };
        sphere.MaterialOverride = MakeGlowMaterial(ref scope, alpha);
        sphere.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        ornament.AddChild(sphere);
        scope.Root.AddChild(ornament);
    }

    /// <summary>
    /// The torus spans radius ± thick; for example, radius 0.5 gives an inner radius of 0.455 and
    /// an outer radius of 0.545. The tilt is set on the spinning ornament, so it turns together
    /// with the ring, and the alpha is fixed at 0.55.
    /// </summary>
    private static void AddGlowRing(ref OrnamentFxScope scope, float radius, Vector3 tiltDeg, Vector3 spin, float thick = 0.045f)
    {
        var ornament = new SpellOrnament { SpinDegPerSec = spin, RotationDegrees = tiltDeg };
        var ring = new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = radius - thick, OuterRadius = radius + thick, RingSegments = 24 }
        };
        ring.MaterialOverride = MakeGlowMaterial(ref scope, 0.55f);
        ring.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        ornament.AddChild(ring);
        scope.Root.AddChild(ornament);
    }

    /// <summary>
    /// Each spark gets its own low-poly sphere and uses the scope's plain material, not a glow
    /// material. The whole group spins around Y at spinY degrees per second.
    /// </summary>
    private static void AddOrbitSparks(ref OrnamentFxScope scope, int n, float orbit, float sparkR, float spinY = 190f)
    {
        var ornament = new SpellOrnament { SpinDegPerSec = new Vector3(0f, spinY, 0f) };
        for (int i = 0; i < n; i++)
        {
            float angle = i * Mathf.Tau / n;
            var spark = new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = sparkR, Height = sparkR * 2f, RadialSegments = 6, Rings = 3 }
            };
            spark.MaterialOverride = scope.Mat;
            // The height follows sin(2.3·angle), so the sparks sit at uneven heights within ±0.35
            // of the orbit radius.
            spark.Position = new Vector3(Mathf.Cos(angle) * orbit, Mathf.Sin(angle * 2.3f) * orbit * 0.35f, Mathf.Sin(angle) * orbit);
            spark.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            ornament.AddChild(spark);
        }
        scope.Root.AddChild(ornament);
    }

    /// <summary>
    /// Steps cell by cell along a ray through a grid of unit cells, visiting every cell the ray
    /// crosses in order.
    /// </summary>
    private struct VoxelRay
    {
        public Vector3I Cell;
        public Vector3I Prev;
        /// <summary>
        /// Parameter along dir at the last boundary crossed. It equals distance only when dir has
        /// unit length.
        /// </summary>
        public float T;
        /// <summary>
        /// A default-constructed ray has Valid false.
        /// </summary>
        public bool Valid;
        private Vector3I _step;
        private Vector3 _tMax;
        private Vector3 _tDelta;
        private float _maxDist;

        public static VoxelRay FromHead(Node3D head, float maxDist)
        {
            // Forward is the head's -Z axis. A degenerate basis yields the default, invalid ray.
            Vector3 forward = -head.GlobalTransform.Basis.Z;
            if (forward.LengthSquared() < 0.0001f)
                return default;
            return Begin(head.GlobalPosition, forward.Normalized(), maxDist);
        }

        public static VoxelRay Begin(Vector3 origin, Vector3 dir, float maxDist)
        {
            var ray = new VoxelRay { Valid = true, _maxDist = maxDist };
            // Flooring each coordinate gives the containing cell; for example, -0.2 maps to -1.
            ray.Cell = new Vector3I(Mathf.FloorToInt(origin.X), Mathf.FloorToInt(origin.Y), Mathf.FloorToInt(origin.Z));
            ray.Prev = ray.Cell;
            Setup(dir.X, origin.X, ray.Cell.X, out ray._step.X, out ray._tMax.X, out ray._tDelta.X);
            Setup(dir.Y, origin.Y, ray.Cell.Y, out ray._step.Y, out ray._tMax.Y, out ray._tDelta.Y);
            Setup(dir.Z, origin.Z, ray.Cell.Z, out ray._step.Z, out ray._tMax.Z, out ray._tDelta.Z);
            return ray;
        }

        private static void Setup(float d, float o, int cell, out int step, out float tMax, out float tDelta)
        {
            // A near-zero direction component gets infinite tMax, so Next never steps along that
            // axis.
            if (Mathf.Abs(d) < 1e-8f)
            {
                step = 0;
                tMax = float.PositiveInfinity;
                tDelta = float.PositiveInfinity;
                return;
            }
            step = d > 0f ? 1 : -1;
            tDelta = 1f / Mathf.Abs(d);
            // Distance along this axis to the next boundary: with o = 2.3 in cell 2, it is 0.7
            // when moving up and 0.3 when moving down. With d = 0.5, tDelta = 2 and tMax = 0.7·2 =
            // 1.4.
            float toBoundary = d > 0f ? cell + 1f - o : o - cell;
            tMax = toBoundary * tDelta;
        }

        /// <summary>
        /// Steps along the axis whose next boundary is nearest, with ties going to X, then Y. Prev
        /// keeps the cell just left, which tells the caller which face was entered.
        /// </summary>
        public bool Next()
        {
            Prev = Cell;
            if (_tMax.X <= _tMax.Y && _tMax.X <= _tMax.Z)
            {
                T = _tMax.X;
                Cell.X += _step.X;
                _tMax.X += _tDelta.X;
            }
            else if (_tMax.Y <= _tMax.Z)
            {
                T = _tMax.Y;
                Cell.Y += _step.Y;
                _tMax.Y += _tDelta.Y;
            }
            else
            {
                T = _tMax.Z;
                Cell.Z += _step.Z;
                _tMax.Z += _tDelta.Z;
            }
            // The cell has already moved when this returns false, so a false result means the new
            // Cell is beyond the limit.
            return T <= _maxDist;
        }
    }
}
