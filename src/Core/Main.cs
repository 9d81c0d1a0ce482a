/*
 * Main is the root 3D scene node. It holds references to the world, player, network sync, mob
 * manager, claims, chest and sign stores, inventory and the many HUD, menu and tool widgets, along
 * with flags, counters and timers. It also builds the controls help text that lists the current
 * key bindings. The class is partial, so other declarations can add members to it.
 */
using Godot;
using QubeQraft.Character;
using QubeQraft.Inventory;
using QubeQraft.Items;
using QubeQraft.Mobs;
using QubeQraft.Net;
using QubeQraft.Player;
using QubeQraft.Quests;
using QubeQraft.Professions;
using QubeQraft.Claims;
using QubeQraft.UI;
using QubeQraft.World;

namespace QubeQraft.Core;

public partial class Main : Node3D
{
    /// <summary>
    /// Fixed X and Z values, both 8, kept as compile-time constants so they need no instance.
    /// </summary>
    private const int SpawnX = 8, SpawnZ = 8;

    /// <summary>
    /// Fields marked with null! are non-nullable references that start as null; the operator only
    /// silences the compiler, so each must be assigned before it is read or it throws a
    /// NullReferenceException.
    /// </summary>
    private World.World _world = null!;
    private Player.Player _player = null!;
    private NetSync _net = null!;
    private MobManager _mobs = null!;
    private WorldPopulationDriver _worldPop = null!;
    /// <summary>
    /// Plain bool fields such as this one start as false until code sets them.
    /// </summary>
    private bool _clientNpcsPlaced;
    private ClaimManager _claims = null!;
    private ChestStore _chests = null!;
    private SignStore _signs = null!;
    private Inventory.Inventory _inventory = null!;
    private HotbarView _hotbar = null!;
    private InventoryScreen _inventoryUI = null!;
    /// <summary>
    /// Fields declared with ? are nullable on purpose, so code reading them has to allow for null.
    /// </summary>
    private ProgressBar? _breakBar;
    private ProgressBar? _castBar;
    private Label? _castLabel;
    private Environment? _env;
    private ProgressBar _healthBar = null!;
    private ProgressBar _staminaBar = null!;
    private ProgressBar _manaBar = null!;
    private ProgressBar _breathBar = null!;
    private ColorRect _underwaterOverlay = null!;
    private ColorRect _fireOverlay = null!;
    private ProgressBar _xpBar = null!;
    private Label _levelLabel = null!;
    private Label _currencyLabel = null!;
    private DamageIndicator _damageIndicator = null!;
    private BossBarView _bossBar = null!;
    private StatusBar _statusBar = null!;
    private QuestTracker _questTracker = null!;
    private TargetMarker _targetMarker = null!;
    private QuestLog _questLog = null!;
    private ProfessionState _professions = null!;
    private DeathScreen _deathScreen = null!;
    private CheatConsole? _cheatConsole;
    private AdminConsole? _adminConsole;
    private Tools.DataEditorScreen? _assetEditor;
    private Tools.BuilderController _builderController = null!;
    private CharacterPanel _characterPanel = null!;
    private CharacterStats _character = null!;
    private Label _modeLabel = null!;
    private Label _partyLabel = null!;
    private Label _toastLabel = null!;
    private Label _helpLabel = null!;
    private Label _helpHint = null!;
    private Minimap _minimap = null!;
    private CanvasLayer _hudLayer = null!;
    private CanvasLayer _menuLayer = null!;
    private CanvasLayer _pauseLayer = null!;
    private PauseMenu _pauseMenu = null!;
    private CanvasLayer _loadingLayer = null!;
    private LoadingScreen _loadingScreen = null!;
    /// <summary>
    /// Numeric counters and timers like this start at zero.
    /// </summary>
    private int _loadingFrames;
    private bool _serverSide;
    private double _saveAccum;
    private DirectionalLight3D? _sun;
    private WeatherManager? _weather;
    private ShaderMaterial? _skyMat;
    private int _extraSuns;
    private double _advTimer;
    private int _advFrames;
    private string? _shotPath;
    private string _shotScreen = "";
    private string _shotPreviewPng = "";
    private bool _shotHitMob;
    private string _shotCastFx = "";
    private ShotDef _shotDef;
    private float _shotYaw, _shotPitch;
    private bool _shotHasLook;
    private bool _fatalShown;
    private ulong _loadStartMs;
    private BlockPaletteScreen? _creativePalette;
    private CanvasLayer? _grainLayer;
    private ShaderMaterial? _grainMat;
    private float _hurtPulse;
    private Tween? _hurtTween;
    private bool _qaHarness;
    private bool _connectionLostHandled;
    private bool _tutorialPending;
    /// <summary>
    /// Integer constant, 64, fixed at compile time.
    /// </summary>
    private const int ShotDefEditRadius = 64;

    /// <summary>
    /// Static, so it reads no instance state. It returns one multi-line string, with lines
    /// separated by \n, built fresh on every call.
    /// </summary>
    private static string ControlsHelp()
    {
        // Local shorthand: K("jump") becomes InputSetup.KeyName("jump"). Every binding is looked
        // up again each time the method runs, so the text shows whatever KeyName returns at that
        // moment.
        string K(string action) => InputSetup.KeyName(action);
        // Only the parts wrapped in K(...) come from the bindings. Mouse buttons, number keys, ~,
        // F9, Esc and all gamepad and touch instructions are fixed literals and will not follow
        // any rebinding. The claim_post and camera_view names are joined with + instead of
        // interpolation, which gives the same result.
        return $"WASD ruch   {K("sprint")} bieg   {K("crouch")} skradanie/w dół   {K("jump")} skok/w górę (2× w kreatywnym = lot)\n" +
               $"LPM lewa ręka   PPM prawa ręka   {K("swap_hand")} zmiana ręki   1-9 / kółko wybór   {K("inventory")} ekwipunek\n" +
               "(w ręce: broń/narzędzie=atak/kopanie, blok=stawianie, czar=rzucanie)\n" +
               $"{K("character")} postać   {K("skills")} umiejętności   {K("quest_log")} dziennik zadań   {K("interact")} handel (NPC)   {K("wardrobe")} garderoba\n" +
               $"{K("target_lock")} namierz cel   {K("drop_item")} wyrzuć przedmiot   {K("quick_heal")} leczenie   {K("party_invite")} zaproś do drużyny   {K("party_leave")} opuść drużynę\n" +
               "Akt Własności: celuj+użyj = słupek granicy (otocz teren, by go zająć; " + K("claim_post") + " = słupek u stóp)\n" +
               "Portal: zbuduj ramę + Zapalnik portalu -> Obsydian=Kraina Cienia, Żarowy kamień=Pustkowia Żaru, Mroźny kamień=Mroźne Rubieże\n" +
               K("camera_view") + " widok 1./3. os.   Esc uwolnij mysz   ~ cheaty   F9 edytor zasobów   (tryb gry: menu pauzy)\n" +
               "Pad: lewa gałka ruch, prawa kamera, L2/R2 ręce, A skok, B kucanie, L3 sprint, Y zmiana ręki, LB/RB sloty, X ekwipunek, Back postać, Start menu\n" +
               "Pad D-pad: ↑ widok 1/3 os., ↓ wyrzuć przedmiot, ← cel (tab-target), → wygląd; R3 użyj (skille/zadania/tryb w menu Start)\n" +
               "Dotyk: lewy joystick ruch, przeciąganie ekranu = kamera; przyciski Kop/Staw/Skok/Kuc/Bieg/Użyj/Cel/Eq/Kam/Ręce; ≡ menu (postać/skille/zadania/wygląd/tryb); tap hotbara = wybór slotu";
    }
}
