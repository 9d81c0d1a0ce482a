/*
 * Player-controlled character body holding references to the world, inventory, HUD widgets and the
 * callbacks it raises toward the rest of the game. _Ready builds the collision capsule, a pitching
 * head with camera and raycasts, the held-item and body views, and the block outline and placement
 * ghost, then subscribes to character, entitlement and store events and fills the HUD and spell
 * slots. _Input passes each event through a fixed order: console hotkeys, touch finger tracking,
 * the block and input-mode checks, mouse look, key presses and finally mouse buttons. Highlight
 * and ghost updates share cached target and brush state so the outline transform is only
 * recomputed when the aim changes. Admin and cheat entry points set mode flags or forward to the
 * cheat helpers.
 */
using System;
using System.Collections.Generic;
using Godot;
using QubeQraft.Character;
using QubeQraft.Dungeons;
using QubeQraft.Inventory;
using QubeQraft.Items;
using QubeQraft.Core;
using QubeQraft.Mobs;
using QubeQraft.Net;
using QubeQraft.Professions;
using QubeQraft.Quests;
using QubeQraft.Spells;
using QubeQraft.Rules;
using QubeQraft.UI;
using QubeQraft.World;

namespace QubeQraft.Player;

public partial class Player : CharacterBody3D
{
    #region Exposed / нод refs

    /// <summary>
    /// Used for block lookups, safe-zone checks and chunk preloading; AttackBlockedBySafeZone
    /// treats a null World as outside any zone, and UpdatePlaceGhost hides the ghost when it is
    /// null.
    /// </summary>
    public World.World World;
    public NetSync Net;
    public Action<float> HurtPulse;
    public MobManager Mobs;
    public ChestStore Chests;
    public DungeonPlacer DungeonPlacer;
    private Vector3I _lastDungeonMin, _lastDungeonMax;
    private bool _hasLastDungeon;
    public Action<int> DimensionChanged;
    public Action<float> SetTimeOfDayRequested;
    public Action<string> ShotMarkRequested;
    public Inventory.Inventory Inventory;
    public HotbarView Hotbar;
    public InventoryScreen InventoryUI;
    public ProgressBar BreakBar;
    public ProgressBar CastBar;
    public Label CastLabel;
    public ProgressBar HealthBar;
    public ProgressBar StaminaBar;
    public ProgressBar ManaBar;
    public ProgressBar BreathBar;
    public ColorRect UnderwaterOverlay;
    public ColorRect FireOverlay;
    public ProgressBar XpBar;
    public Label LevelLabel;
    public Label CurrencyLabel;
    public DamageIndicator DamageIndicator;
    public StatusBar StatusBar;
    public DeathScreen DeathScreen;
    public CheatConsole CheatConsole;
    public AdminConsole AdminConsole;
    public Tools.DataEditorScreen AssetEditor;
    public Label ModeLabel;
    public Label PartyLabel;
    public Label ToastLabel;
    public Vector3 SpawnPosition;
    public WorldRuleset Ruleset;
    public CharacterStats Character;
    public CharacterPanel CharacterPanel;
    private GameMode _mode;
    private bool _god;
    /// <summary>
    /// _noclip and _fly are the admin movement flags; AdminFlying is true while either one is set.
    /// </summary>
    private bool _noclip;
    private bool _fly;
    private ulong _szAttackToastMs;
    private float _fallPeakY;
    private float _ladderStepAccum;
    private bool _wasInLiquid;
    private bool _joinSnapDone;
    public bool TouchMode;
    public Action PauseRequested;
    public Action<string> OpenShopRequested;
    public Action OpenWardrobeRequested;
    public Action<Vector3I> OpenChestRequested;
    public Action<Vector3I> OpenSignRequested;
    public Action OpenSkillsRequested;
    public Action<QuestGiver> OpenQuestGiverRequested;
    public Action<Node3D> OpenNpcRequested;
    public Action<string> LoadingRequested;
    public Action OpenQuestLogRequested;
    public QuestLog Quests;
    public ProfessionState Professions;
    public TargetMarker TargetMarker;
    private MobAvatar _lockedTarget;
    /// <summary>
    /// When true, _Input stops right after touch tracking, IsHudBlocked reports true, and both the
    /// block outline and the placement ghost are hidden.
    /// </summary>
    public bool InputBlocked;

    #endregion

    #region Постоянные параметры

    private const float EyeHeight = 1.6f;
    #endregion
    #region Камера и проекция от первого лица

    private const float CheatRectX0 = 0.02f;
    private const float CheatRectX1 = 0.22f;
    private const float CheatRectY0 = 0.05f;
    private const float CheatRectY1 = 0.24f;
    private const float CheatHoldSeconds = 1.5f;
    private const float CheatMoveTolerance = 28f;

        private const float CrouchEyeHeight = 1.2f;
        private Camera3D _camera;
        private Node3D _head;
        private RayCast3D _camRay;
        private MeshInstance3D _bodyMesh;
        private bool _thirdPerson;
        private AnimationPlayer _bodyAnim;
        private string _bodyIdle, _bodyWalk, _bodyRun, _bodyCur;
        private string _bodyIdleHold, _bodyWalkHold, _bodyRunHold;
    #endregion
    #region Луч прицела и подсветка блока

        private RayCast3D _ray;
        private RayCast3D _attackRay;
        private RayCast3D _spellRay;
        private CollisionShape3D _collision;
        private MeshInstance3D _highlight;
        /// <summary>
        /// Face offset of the last drawn outline; it is compared together with _hlCell, _hlBw and
        /// _hlBh so the outline transform is only rebuilt when the aimed cell, face or brush size
        /// changes.
        /// </summary>
        private Vector3I _hlNormal;
        private MeshInstance3D _placeGhost;
        private StandardMaterial3D _placeGhostMat;
        /// <summary>
        /// When both hands hold placeable items, GhostBlockType previews the left hand's item if
        /// this is true, otherwise the right hand's.
        /// </summary>
        private bool _lastPlaceLeft;
        private bool _attackQueued;
    #endregion
    #region Предмет в руке от первого лица

        private MeshInstance3D _heldItem;
        private MeshInstance3D _heldItemLeft;
        private float _miningSwingTimer;
        private int _miningSlot;
        private float _attackCooldown;
        private float _attackWindup;
        private int _attackSlot;
        private bool _meleeChargeLeft;
        private float _meleeChargeTime;
        private const float MaxMeleeCharge = 1f;
        private const float MeleeChargeBonus = 1.5f;
    #endregion
    #region Замах ближнего боя (Blade)

        private bool _swinging;
        private bool _swingLeft;
        private float _swingTime;
        private float _swingDuration;
        private float _swingContact;
        private WeaponKind _kindRight, _kindLeft;
    #endregion
    private float _hitStopTimer;
    private float _fovPunch;
        private bool _blocking;
        private bool _blockLeft;
    #region Заклинания

        private SpellDefinition _castSpell;
        private float _castRemaining, _castTotal;
        private SpellDefinition _chargeSpell;
        private int _chargeSlot;
        private float _chargeTime;
    #endregion
    private float _portalCooldown;
    private bool _inPortalBlock;
    private Vector3 _overworldReturn;
    private bool _travelPending;
    private int _pendingDim;
    private long _pendingSeed;
    private WorldTheme _pendingTheme;
    private ushort _pendingFrameId;
    #region Покачивание предмета от первого лица

        private float _vmTime;
        private float _bobPhase;
        private float _prevYaw, _prevPitch;
        private Vector3 _vmSway, _vmSwayRot;
        private float _shakeAmp;
        private bool _sprintingNow;
        private bool _attackHandLeft;
    #endregion
    private float _pitch;
    #region Состояние ввода

        private bool _mouseCaptured;
        private int _selectedSlot;
        private bool _hasBreakTarget;
        private Vector3I _breakTarget;
        private ushort _breakId;
        private float _breakProgress;
        private float _creativeBreakCd;
        private const float CreativeBreakInterval = 0.12f;
        private MeshInstance3D _crackOverlay;
        private ShaderMaterial _crackMat;
        private float _poseAccum;
        private const float PoseInterval = 0.05f;
        private Vector2 _touchMove;
        private bool _touchSprint, _touchCrouch, _touchBreak;
        private bool _touchJumpQueued, _touchJumpHeld;
        private bool _jumpWasDown;
        private bool _creativeFly;
        private bool _flyTapDown;
        private ulong _lastFlyTapMs;
        private const ulong FlyDoubleTapMs = 350;
        private bool _flyTurbo;
        private bool _sprintTapDown;
        private ulong _lastSprintTapMs;
        private const float FlyTurboMul = 4f;
        private float _stepAccum;
        private const float SwimUpSpeed = 4.5f;
        private const float ClimbSpeed = 3.2f;
        private float _lavaBurnAccum;
        private float _burning;
        private const float BurnDuration = 5f;
        private const float BurnTick = 0.5f;
        private const int LavaTickDamage = 6;
        private const int FireTickDamage = 3;
        private float _drownAccum;
        private const float MaxBreathSeconds = 12f;
        private const float DrownTick = 1f;
        private const int DrownDamage = 4;
    #endregion
    #region Cheat: панель читов (анимация + жест)

    private bool _dead;
        private Vector3 _deathPos;
    #endregion
    private float _toastTimer;
        /// <summary>
        /// NearestNpc skips its facing test for NPCs closer than this, so one standing almost on
        /// top of the player can still be picked.
        /// </summary>
        private const float HalfWidth = 0.3f;
        /// <summary>
        /// Also used by _Ready for the capsule height and its centre offset of half this value,
        /// which puts the bottom of the capsule at the node origin.
        /// </summary>
        private const float BodyHeight = 1.8f;
        private const float StepHeight = 1.05f;
        private string _formSpell;
        private string _formBaseOutfit;
        public Func<bool, bool> BuilderClickHook;
        public bool BuilderMouseClaimed;
        private int _devClientTravelDim = -1;
        private float _infection;
        private float _infectionApplyAccum;
        private const string InfectionKey = "realm_infection";
    #region Кости модели и инструмент в руке

        private BoneAttachment3D _bodyHandAttach;
        private string _bodyItemToken;
        private float _bodyYawWorld;
        private bool _bodyYawInit;
        public bool DevWeaponShowcase = false;
        public static Vector3? DevGripOverride = null;
    #endregion
    private bool _invCloseWired;
    private OmniLight3D _castLight;
    private float _castLightLeft;
    private static StandardMaterial3D _trailMat;
        private const float TargetRange = 30f;
    private float _cheatGestureHold;
    public static bool SuppressMouseCapture;
        private bool _padLmb, _padRmb;
        private bool _padLmbPrev, _padRmbPrev;
        private bool _touchLmb, _touchRmb;
        private bool _padSwapPrev, _padPrevSlotPrev, _padNextSlotPrev, _padInvPrev, _padCharPrev, _padPausePrev;
        public static bool DevAutoWalk = false;

        /// <summary>
        /// Passing silent = true changes the flag without showing a toast.
        /// </summary>
        public void SetGod(bool on, bool silent = false)
        {
            _god = on;
            if (!silent)
                ShowToast(on ? "God: ON" : "God: OFF", ToastResource);
        }
        public void SetNoclip(bool on)
        {
            _noclip = on;
            ShowToast(on ? "Noclip: ON" : "Noclip: OFF", ToastResource);
        }
        public bool NoclipOn => _noclip;
        public void SetFly(bool on)
        {
            _fly = on;
            ShowToast(on ? "Lot: ON" : "Lot: OFF", ToastResource);
        }
        /// <summary>
        /// Returns true while the player's position lies inside a safe zone of the current
        /// dimension. The warning toast is throttled through _szAttackToastMs: after a toast at
        /// 10000 ms, a try at 11000 ms is still blocked but shows nothing (1000 is not over 1500),
        /// while a try at 11600 ms shows it again.
        /// </summary>
        private bool AttackBlockedBySafeZone()
        {
            if (World == null || !SafeZoneDb.Contains(World.Dimension, GlobalPosition.X, GlobalPosition.Y, GlobalPosition.Z))
                return false;
            ulong now = Time.GetTicksMsec();
            if (now - _szAttackToastMs > 1500)
            {
                _szAttackToastMs = now;
                ShowToast("Nie można atakować w strefie ochronnej", null);
            }
            return true;
        }
        private bool AdminFlying => _fly || _noclip;
        /// <summary>
        /// A count of zero or below is raised to 1, so one item is always given; nothing happens
        /// when Inventory is null.
        /// </summary>
        public void AdminGive(int itemId, int count)
        {
            Inventory?.Add(ItemStack.Of((ItemId)itemId, Mathf.Max(1, count)));
        }
        public void AdminHeal() => CheatFullHeal();
        public void AdminExp(long amount) => CheatAddExp(amount);
        public void AdminSetGamemode(bool creative)
        {
            SetMode(creative ? GameMode.Creative : GameMode.Survival);
        }
        public void AdminTeleport(float x, float y, float z) => CheatTeleport(x, y, z);
        /// <summary>
        /// Preloads the world around the target with a radius argument of 2 before moving there,
        /// then marks the join snap as done.
        /// </summary>
        public void RestoreSpawn(float x, float y, float z)
        {
            World?.PreloadAround(new Vector3(x, y, z), 2);
            CheatTeleport(x, y, z);
            _joinSnapDone = true;
        }
        /// <summary>
        /// Does nothing without a character or when already dead; otherwise turns god mode off and
        /// deals current health plus 1000 damage.
        /// </summary>
        public void AdminKill()
        {
            if (Character == null || _dead) return;
            _god = false;
            TakeDamage(Character.Health + 1000, 0, default, "komenda admina");
        }
        /// <summary>
        /// Gravity scaled by _gravityScale, both taken from members outside this listing.
        /// </summary>
        private float GravNow => Gravity * _gravityScale;
        public int SelectedSlot => _selectedSlot;
        public GameMode Mode => _mode;

        /// <summary>
        /// Order matters here: the rays must sit under _head before BuildBodyMesh and the rest run,
        /// and Character events are wired only when a character is already assigned. All four rays
        /// point along -Z in head space, so they follow the head's pitch as well as the body's yaw.
        /// </summary>
        public override void _Ready()
    {
            // Centred at half the body height so the capsule's bottom rests on the node origin,
            // where the CharacterBody3D stands.
            _collision = new CollisionShape3D
            {
                Name = "Collision",
                Shape = new CapsuleShape3D { Radius = 0.4f, Height = BodyHeight },
                Position = new Vector3(0f, BodyHeight / 2f, 0f),
            };
            AddChild(_collision);
            _head = new Node3D { Name = "Head", Position = new Vector3(0f, EyeHeight, 0f) };
            AddChild(_head);
            _camera = new Camera3D { Name = "Camera", Position = Vector3.Zero, Current = true };
            _head.AddChild(_camera);
            // Block-aim ray, Reach long, on collision layer 1 only.
            _ray = new RayCast3D
            {
                Name = "Ray",
                Enabled = true,
                TargetPosition = new Vector3(0f, 0f, -Reach),
                CollisionMask = 1,
            };
            _head.AddChild(_ray);
            // Mask 3 covers layers 1 and 2, so attacks hit both the world and the second layer;
            // the exception keeps the ray from stopping on the player's own body.
            _attackRay = new RayCast3D
            {
                Name = "AttackRay",
                Enabled = true,
                TargetPosition = new Vector3(0f, 0f, -Reach),
                CollisionMask = 3,
            };
            _head.AddChild(_attackRay);
            _attackRay.AddException(this);

            // Spell aim uses a fixed length of 32 units instead of Reach, on the same two layers
            // as the attack ray.
            _spellRay = new RayCast3D
            {
                Name = "SpellRay",
                Enabled = true,
                TargetPosition = new Vector3(0f, 0f, -32f),
                CollisionMask = 3,
            };
            _head.AddChild(_spellRay);
            _spellRay.AddException(this);

            // No target position is set here; the ray ignores the player and sees layer 1 only.
            _camRay = new RayCast3D
            {
                Name = "CamRay",
                Enabled = true,
                CollisionMask = 1,
            };
            _head.AddChild(_camRay);
            _camRay.AddException(this);

        BuildBodyMesh();
            BuildHeldItemView();
            RefreshHotbar();
            // The mouse is captured at start only outside touch mode.
            CaptureMouse(!TouchMode);
            ApplyMode();
            if (Character != null)
            {
                Character.LevelUp += OnLevelUp;
                Character.LiteCapReached += OnLiteCapReached;
            }
            // Each handler is removed before it is added so a second run of _Ready still leaves
            // exactly one subscription on these static events.
            QubeQraft.Core.Entitlements.Changed -= OnEntitlementChanged;
            QubeQraft.Core.Entitlements.Changed += OnEntitlementChanged;
            QubeQraft.Core.Store.StoreBilling.Status -= OnStoreStatus;
            QubeQraft.Core.Store.StoreBilling.Status += OnStoreStatus;
            UpdateBars();
            UpdateXpHud();
            RefreshSpells();
        // Camera field of view comes from the saved settings.
        _camera.Fov = QubeQraft.Core.Settings.Fov;
            BuildBlockHighlight();
        }
    public void OnSkillTreeChanged()
        {
            RefreshStatsHud();
            RefreshSpells();
        }
    /// <summary>
    /// Keeps the 18 spell slots in step with what the character knows. The first pass clears every
    /// slot whose spell is no longer known. The second pass takes each known spell that SpellDb can
    /// resolve and is not slotted yet, and puts it into the first slot from 9 to 17 that holds
    /// neither an item nor a spell. For example, with a sword in slot 9 and slot 10 free, an
    /// unslotted known spell lands in slot 10; if all nine are taken, it stays unslotted.
    /// </summary>
    private void RefreshSpells()
        {
            if (Character == null || Inventory == null) return;
            for (int si = 0; si < 18; si++)
            {
                string key = Inventory.GetSpell(si);
                if (!string.IsNullOrEmpty(key) && !Character.Knows(key))
                    Inventory.SetSpell(si, null);
            }
            // Automatic placement only fills the second group of nine slots, indices 9 through 17.
            int start = 9;
            int end = start + 9;
            var known = Character.KnownSpellKeys();
            foreach (string key in known)
            {
                if (SpellDb.Get(key) == null) continue;
                bool slotted = false;
                for (int si = 0; si < 18; si++)
                    if (Inventory.GetSpell(si) == key) { slotted = true; break; }
                if (slotted) continue;
                for (int i = start; i < end; i++)
                    if (Inventory.Get(i).IsEmpty && !Inventory.HasSpell(i))
                    {
                        Inventory.SetSpell(i, key);
                        break;
                    }
            }
        }
        /// <summary>
        /// Builds the wireframe cube that outlines the aimed block and the translucent box that
        /// previews placement; both are TopLevel so their positions are world coordinates,
        /// independent of the player's transform.
        /// </summary>
        private void BuildBlockHighlight()
        {
            var mat = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(0, 0, 0, 0.85f),
            };
            var im = new ImmediateMesh();
            im.SurfaceBegin(Mesh.PrimitiveType.Lines, mat);
            // Corners sit 0.002 outside the unit cell so the outline lines are drawn just off the
            // block faces.
            var c = new Vector3[]
            {
                new Vector3(-0.002f, -0.002f, -0.002f),
                new Vector3(1.002f, -0.002f, -0.002f),
                new Vector3(-0.002f, 1.002f, -0.002f),
                new Vector3(-0.002f, -0.002f, 1.002f),
                new Vector3(1.002f, 1.002f, -0.002f),
                new Vector3(1.002f, -0.002f, 1.002f),
                new Vector3(-0.002f, 1.002f, 1.002f),
                new Vector3(1.002f, 1.002f, 1.002f),
            };
            // Twelve corner-index pairs, one per cube edge: four on the bottom face, four on the
            // top face and four verticals; each pair becomes one line segment.
            int[,] edges = { {0,1},{1,5},{5,3},{3,0},{2,4},{4,7},{7,6},{6,2},{0,2},{1,4},{5,7},{3,6} };
            for (int e = 0; e < 12; e++)
            {
                im.SurfaceAddVertex(c[edges[e, 0]]);
                im.SurfaceAddVertex(c[edges[e, 1]]);
            }
            im.SurfaceEnd();
            _highlight = new MeshInstance3D { Name = "BlockHighlight", Mesh = im, TopLevel = true, Visible = false };
            AddChild(_highlight);
            _placeGhostMat = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(1f, 1f, 1f, 0.07f),
            };
            // The ghost box is 0.98 wide, a little inside the cell, with an alpha of 0.07.
            _placeGhost = new MeshInstance3D
            {
                Name = "PlaceGhost",
                Mesh = new BoxMesh { Size = new Vector3(0.98f, 0.98f, 0.98f) },
                MaterialOverride = _placeGhostMat,
                TopLevel = true,
                Visible = false,
            };
            AddChild(_placeGhost);
        }
        /// <summary>
        /// True when the input-mode setting is not 1 and at least one joypad is connected.
        /// </summary>
        private static bool PadDriving => QubeQraft.Core.Settings.InputMode != 1 && Input.GetConnectedJoypads().Count > 0;
    #region Инструмент, подсветка, призрак, боевой луч

    /// <summary>
    /// Shows the outline only when RaycastVoxel hits and mouse, touch or pad input is active with
    /// no inventory open and input not blocked. For a brush larger than 1, the outline is stretched
    /// along the two in-plane axes of the hit face and its corner is pulled back by half the extra
    /// size. With bw = 3, the scale gains 2 along ua and the corner moves back by 1, so the outline
    /// is centred. With bw = 4, integer division gives (4-1)/2 = 1, so the extra column falls on
    /// the positive side.
    /// </summary>
    private void UpdateBlockHighlight()
        {
            if (_highlight == null) return;
            bool hit = RaycastVoxel(out Vector3I cell, out Vector3I place);
            bool clickable = (_mouseCaptured || TouchMode || PadDriving);
            bool show = hit && !InventoryOpen && !InputBlocked && clickable;
            _highlight.Visible = show;
            if (show)
            {
                int bw = BrushW(), bh = BrushH();
                // Offset from the hit cell to the neighbouring placement cell, which is the normal
                // of the face being aimed at.
                Vector3I na = place - cell;
                if (cell != _hlCell || na != _hlNormal || bw != _hlBw || bh != _hlBh)
                {
                    _hlCell = cell;
                    _hlNormal = na;
                    _hlBw = bw;
                    _hlBh = bh;
                    if (bw > 1 || bh > 1)
                    {
                        var (ua, va) = PlaneAxes(na);
                        _highlight.Scale = Vector3.One + ua * (bw - 1) + va * (bh - 1);
                        cell -= ua * ((bw - 1) / 2) + va * ((bh - 1) / 2);
                        _highlight.GlobalPosition = new Vector3(cell.X, cell.Y, cell.Z);
                    }
                    else
                    {
                        // Prop blocks use their aim box: the outline is scaled to hi - lo and
                        // shifted by lo inside the cell, instead of covering the whole unit cube.
                        var prop = World.GetBlock(cell.X, cell.Y, cell.Z);
                        if (Blocks.IsProp(prop) && PropAimBox(prop, out var lo, out var hi, out _))
                        {
                            _highlight.Scale = hi - lo;
                            _highlight.GlobalPosition = new Vector3(cell.X, cell.Y, cell.Z) + lo;
                        }
                        else
                        {
                            _highlight.Scale = Vector3.One;
                            _highlight.GlobalPosition = new Vector3(cell.X, cell.Y, cell.Z);
                        }
                    }
                }
            }
            // The ghost is refreshed on every call, even when the outline is hidden.
            UpdatePlaceGhost();
        }
    /// <summary>
    /// Hides the ghost unless a placeable item is held, no inventory is open, input is not blocked,
    /// the mouse is captured or touch mode is on, the ray hits, the placement cell holds block id
    /// 0, and that cell does not overlap the player. Here hit is the aimed cell and cell the
    /// placement cell beside it. Unlike the outline, the box mesh is centred, so it is placed at
    /// origin + size/2. For example, with bw = 3 the origin moves back by 1 and the centre lands at
    /// origin + 1.5, which is cell + 0.5, the middle of the aimed cell.
    /// </summary>
    private void UpdatePlaceGhost()
        {
            if (_placeGhost == null) return;
            ItemType type = GhostBlockType();
            if (type == null || InventoryOpen || InputBlocked
                || (!_mouseCaptured && !TouchMode)
                || !RaycastVoxel(out Vector3I hit, out Vector3I cell)
                || World == null || World.GetBlock(cell.X, cell.Y, cell.Z) != 0
                || IntersectsPlayer(cell.X, cell.Y, cell.Z))
            {
                _placeGhost.Visible = false;
                return;
            }
            _placeGhost.Visible = true;
            int bw = BrushW(), bh = BrushH();
            if (bw > 1 || bh > 1)
            {
                var (ua, va) = PlaneAxes(cell - hit);
                Vector3I origin = cell - ua * ((bw - 1) / 2) - va * ((bh - 1) / 2);
                Vector3 size = Vector3.One + ua * (bw - 1) + va * (bh - 1);
                _placeGhost.Scale = size;
                _placeGhost.GlobalPosition = new Vector3(origin.X, origin.Y, origin.Z) + size * 0.5f;
            }
            else
            {
                _placeGhost.Scale = Vector3.One;
                _placeGhost.GlobalPosition = new Vector3(cell.X + 0.5f, cell.Y + 0.5f, cell.Z + 0.5f);
            }
            Color top = Blocks.Get((ushort)type.PlaceableBlock).TopColor;
            // The tint is the block's top colour with each channel capped at 0.8, kept at alpha
            // 0.07.
            _placeGhostMat.AlbedoColor = new Color(Mathf.Min(top.R, 0.8f), Mathf.Min(top.G, 0.8f), Mathf.Min(top.B, 0.8f), 0.07f);
        }
    private ItemType GhostBlockType()
        {
            ItemType rt = RightHandItem.Type;
            ItemType lt = LeftHandItem.Type;
            bool r = rt != null && rt.IsPlaceable;
            bool l = lt != null && lt.IsPlaceable;
            if (r && l) return _lastPlaceLeft ? lt : rt;
            if (r) return rt;
            if (l) return lt;
            return null;
        }

    #endregion
    #region Ввод

    private bool InventoryOpen => InventoryUI != null && InventoryUI.IsOpen;
    public bool IsHudBlocked => InputBlocked || InventoryOpen;
        /// <summary>
        /// Checks run in order. Backquote toggles the cheat console when cheats are allowed or
        /// GameConfig.Kind is not its default, and it is consumed either way. Escape closes
        /// whichever dev console is open, preferring the asset editor, and marks the event handled.
        /// F9 opens the asset editor only when DevTools is enabled. Touch bookkeeping runs before
        /// the InputBlocked check, and input mode 2 ends handling before mouse look and keys.
        /// </summary>
        public override void _Input(InputEvent e)
        {
        if (e is InputEventKey tk && tk.Pressed && tk.Keycode == Key.Quoteleft)
        {
            if (QubeQraft.Core.DevTools.CheatsAllowed || QubeQraft.Core.GameConfig.Kind != default)
                ToggleCheatConsole();
            return;
        }
        if (e is InputEventKey ek && ek.Pressed && ek.Keycode == Key.Escape
            && ((CheatConsole?.IsOpen ?? false) || (AdminConsole?.IsOpen ?? false) || (AssetEditor?.IsOpen ?? false)))
        {
            if (AssetEditor?.IsOpen ?? false) ToggleAssetEditor();
            else ToggleCheatConsole();
            GetViewport().SetInputAsHandled();
            return;
        }
        if (e is InputEventKey fk && fk.Pressed && fk.Keycode == Key.F9)
        {
            if (QubeQraft.Core.DevTools.Enabled) ToggleAssetEditor();
            return;
        }
        // Fingers are tracked by index in _touchStart and _touchNow: a press records both
        // positions, a release removes both, and a drag only updates a finger that is already
        // tracked.
        if (TouchMode && e is InputEventScreenTouch touch)
            {
                if (touch.Pressed) { _touchStart[touch.Index] = touch.Position; _touchNow[touch.Index] = touch.Position; }
                else { _touchStart.Remove(touch.Index); _touchNow.Remove(touch.Index); }
            }
            else if (TouchMode && e is InputEventScreenDrag drag && _touchNow.ContainsKey(drag.Index))
        {
            _touchNow[drag.Index] = drag.Position;
        }
            // Because finger tracking runs above this line, a finger lifted while input is blocked
            // is still removed from the maps.
            if (InputBlocked) return;
        if (QubeQraft.Core.Settings.InputMode == 2) return;
            if (e is InputEventMouseMotion motion && _mouseCaptured && !InventoryOpen)
            {
                // Yaw turns the whole body and pitch only turns the head, so the head-mounted rays
                // and camera follow both.
                RotateY(-motion.Relative.X * MouseSensitivity);
                float inv = Core.Settings.InvertMouseY ? -1f : 1f;
                // Pitch is clamped to ±1.5 radians, just short of straight up or down; the invert
                // setting flips the sign of vertical motion.
                _pitch = Mathf.Clamp(_pitch - motion.Relative.Y * MouseSensitivity * inv, -1.5f, 1.5f);
                _head.Rotation = new Vector3(_pitch, 0f, 0f);
                return;
            }
        // Button releases stop here; presses carry on past the key check into HandleMouseButton.
        if (e is InputEventMouseButton mb)
        {
            if (!mb.Pressed) return;
        }
        if (e is InputEventKey ke && ke.Pressed)
        {
            HandleKey(ke);
            return;
        }
        if (e is InputEventMouseButton mb2)
            HandleMouseButton(mb2);
    }
        /// <summary>
        /// Touch drags that the UI did not consume turn into camera look and are marked handled.
        /// </summary>
        public override void _UnhandledInput(InputEvent e)
        {
            if (TouchMode && e is InputEventScreenDrag drag)
            {
                AddLook(drag.Relative);
                GetViewport().SetInputAsHandled();
            }
        }
        private bool NearNpc() => NearestNpc() != null;
        /// <summary>
        /// Returns the closest visible node in the "npc" group within 3 units that the player is
        /// facing. The facing vector is the head's -Z axis, or the body's if there is no head, and
        /// the NPC's direction must have a dot product of at least 0.45 with it, about 63 degrees
        /// off-axis. An NPC 2 units away at 70 degrees gives a dot of about 0.34 and is skipped.
        /// Distance is measured from the body origin, and bestDist shrinks as closer matches are
        /// found.
        /// </summary>
        private Node3D NearestNpc()
        {
            Node3D best = null;
            float bestDist = 3f;
            Vector3 eye = _head?.GlobalTransform.Basis.Z * -1 ?? GlobalTransform.Basis.Z * -1;
            foreach (var n in GetTree().GetNodesInGroup("npc"))
            {
                if (n is not Node3D node || !node.Visible) continue;
                Vector3 to = node.GlobalPosition - GlobalPosition;
                float d = to.Length();
                if (d > bestDist) continue;
                if (d > HalfWidth && eye.Dot(to / d) < 0.45f) continue;
                bestDist = d;
                best = node;
            }
            return best;
        }
        /// <summary>
        /// Ignored in touch mode or while the inventory is open. With the mouse free, a left click
        /// only recaptures it and does nothing else. Left click uses LmbSlot with the hand chosen
        /// by LmbIsLeft, right click uses RmbSlot with the other hand, and the wheel cycles slots,
        /// with up going backward.
        /// </summary>
        private void HandleMouseButton(InputEventMouseButton mb)
    {
            if (TouchMode) return;
            if (InventoryOpen) return;
            if (!_mouseCaptured)
            {
                if (mb.ButtonIndex == MouseButton.Left) CaptureMouse(true);
                return;
            }
            switch (mb.ButtonIndex)
            {
                case MouseButton.Left:
                    UseHand(LmbSlot, LmbIsLeft);
                    break;
                case MouseButton.Right:
                    UseHand(RmbSlot, !LmbIsLeft);
                    break;
                case MouseButton.WheelUp:
                    WheelCycle(-1);
                    break;
                case MouseButton.WheelDown:
                    WheelCycle(1);
                    break;
            }
        }
    #endregion
    }
