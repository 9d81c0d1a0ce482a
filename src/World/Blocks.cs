/*
 * Keeps a fixed table of block definitions indexed by 16-bit id, filled once by the static
 * constructor, which passes each BlockType to Register to store at the slot of its own id. Get and
 * every helper that goes through it read that table, and any id above MaxId or never registered
 * reads as the Air entry. Prop, light, solid, transparent and plant checks read fields of the
 * stored definition, while the door, ladder and stairs helpers compare raw ids against fixed
 * lists. FaceVisible combines the air, prop and transparency checks to decide whether a cube face
 * is drawn. IdFromName turns text into an id, trying enum names first and display names second.
 */
using Godot;

namespace QubeQraft.World;

public static class Blocks
{
    /// <summary>
    /// Slot index equals block id, so lookup is a single array read; slots no Register call fills
    /// stay null, and Get maps those to the Air entry.
    /// </summary>
    private static readonly BlockType[] _byId;
    /// <summary>
    /// Highest id the table can hold: the array gets MaxId + 1 = 522 slots, so ids 0 to 521 are
    /// valid indexes and anything larger falls back to Air in Get.
    /// </summary>
    public const ushort MaxId = 521;
    /// <summary>
    /// Compile-time constant, so it is usable without running the static constructor.
    /// </summary>
    public const ushort Air = (ushort)BlockId.Air;
    /// <summary>Wnętrze portalu powrotnego i hubu (komórka próbna ReturnPortalBuilder).</summary>
    public const ushort ReturnPortal = (ushort)BlockId.Portal;
    /// <summary>
    /// Alias with the same numeric value as BlockId.Chest, so Get(LootChest) returns the Chest
    /// definition registered below.
    /// </summary>
    public const ushort LootChest = (ushort)BlockId.Chest;
    /// <summary>Skrzynia bossa: rozbita wysypuje łup jak LootChest.</summary>
    public const ushort BossCore = (ushort)BlockId.VaultChest;

    /// <summary>
    /// Runs once, before the first use of any static member other than the constants, so every
    /// lookup sees a fully built table.
    /// </summary>
    static Blocks()
    {
        // Must be allocated before any Register call, since Register writes straight into this
        // array.
        _byId = new BlockType[MaxId + 1];

        // Air has to be registered because Get's fallback reads this slot; all three colours are
        // fully transparent and the numeric argument after them is 0.
        Register(new BlockType(BlockId.Air, "Powietrze", Godot.Colors.Transparent, Godot.Colors.Transparent, Godot.Colors.Transparent, 0f, isSolid: false, isTransparent: true, isPlant: false, toolClass: QubeQraft.Items.ToolClass.None));
        // Argument order for every entry: id, display name, three colours built by C, a number,
        // the solid, transparent and plant flags, the tool class, then optional needsTool and
        // propModel.
        Register(new BlockType(BlockId.Stone, "Kamień", C(0.5f,0.5f,0.52f), C(0.48f,0.48f,0.5f), C(0.45f,0.45f,0.47f), 1.5f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.Dirt, "Ziemia", C(0.46f,0.31f,0.17f), C(0.46f,0.31f,0.17f), C(0.4f,0.27f,0.15f), 0.5f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Shovel));
        Register(new BlockType(BlockId.Grass, "Trawa", C(0.33f,0.62f,0.24f), C(0.42f,0.40f,0.20f), C(0.40f,0.27f,0.15f), 0.6f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Shovel));
        Register(new BlockType(BlockId.Sand, "Piasek", C(0.86f,0.80f,0.56f), C(0.84f,0.78f,0.54f), C(0.80f,0.74f,0.50f), 0.5f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Shovel));
        Register(new BlockType(BlockId.Wood, "Kłoda drewna", C(0.55f,0.42f,0.24f), C(0.42f,0.30f,0.16f), C(0.55f,0.42f,0.24f), 1.0f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Axe));
        // Solid but transparent: FaceVisible draws a stone face touching leaves, yet hides the
        // face between two leaf blocks because the ids match.
        Register(new BlockType(BlockId.Leaves, "Liście", C(0.27f,0.55f,0.20f), C(0.27f,0.55f,0.20f), C(0.23f,0.47f,0.17f), 0.3f, isSolid: true, isTransparent: true, isPlant: false, toolClass: QubeQraft.Items.ToolClass.None));
        Register(new BlockType(BlockId.Planks, "Deski", C(0.62f,0.46f,0.26f), C(0.60f,0.44f,0.24f), C(0.58f,0.42f,0.22f), 1.0f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Axe));
        // Same flag pattern as Leaves, so faces between two glass blocks are culled while other
        // blocks behind glass stay drawn.
        Register(new BlockType(BlockId.Glass, "Szkło", C(0.78f,0.88f,0.92f), C(0.78f,0.88f,0.92f), C(0.78f,0.88f,0.92f), 0.3f, isSolid: true, isTransparent: true, isPlant: false, toolClass: QubeQraft.Items.ToolClass.None));
        Register(new BlockType(BlockId.Cobblestone, "Bruk", C(0.42f,0.42f,0.44f), C(0.40f,0.40f,0.42f), C(0.38f,0.38f,0.40f), 2.0f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        // Non-solid and transparent with 0 after the colours; a water face next to water is hidden
        // because the ids are equal.
        Register(new BlockType(BlockId.Water, "Woda", C(0.20f,0.40f,0.85f), C(0.18f,0.36f,0.80f), C(0.15f,0.30f,0.70f), 0f, isSolid: false, isTransparent: true, isPlant: false, toolClass: QubeQraft.Items.ToolClass.None));
        Register(new BlockType(BlockId.Obsidian, "Obsydian", C(0.10f,0.08f,0.16f), C(0.09f,0.07f,0.14f), C(0.07f,0.05f,0.11f), 6.0f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        // LightColor and LightLevel are set in an object initializer after construction; a
        // LightLevel above zero makes Emits return true for this id.
        Register(new BlockType(BlockId.Portal, "Portal", C(0.58f,0.2f,0.85f), C(0.52f,0.16f,0.80f), C(0.46f,0.12f,0.74f), 0f, isSolid: false, isTransparent: true, isPlant: false, toolClass: QubeQraft.Items.ToolClass.None) { LightColor = C(0.7f,0.3f,1f), LightLevel = 1f });
        Register(new BlockType(BlockId.Snow,        "Śnieg",        C(0.92f,0.94f,0.98f), C(0.88f,0.91f,0.96f), C(0.82f,0.85f,0.92f), 0.4f, isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Shovel));
        // Opaque and solid yet emissive at 0.9, so Emits is true even though FaceVisible culls
        // faces touching it like stone.
        Register(new BlockType(BlockId.EmberStone,  "Żarowy kamień",C(0.42f,0.10f,0.06f), C(0.35f,0.08f,0.05f), C(0.28f,0.06f,0.04f), 6f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true) { LightColor = C(1f,0.45f,0.15f), LightLevel = 0.9f });
        Register(new BlockType(BlockId.FrostStone,  "Mroźny kamień",C(0.62f,0.80f,0.92f), C(0.55f,0.74f,0.88f), C(0.48f,0.66f,0.82f), 6f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true) { LightColor = C(0.45f,0.7f,1f), LightLevel = 0.6f });
        Register(new BlockType(BlockId.MoonStone,   "Skała księżycowa",C(0.70f,0.70f,0.74f),C(0.62f,0.62f,0.67f),C(0.54f,0.54f,0.59f),6f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.Mycelite,    "Grzybnia skalna",C(0.34f,0.22f,0.40f),C(0.28f,0.18f,0.34f),C(0.22f,0.14f,0.28f),6f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.Amethyst,    "Ametystowa skała",C(0.52f,0.34f,0.70f),C(0.46f,0.28f,0.64f),C(0.38f,0.22f,0.56f),6f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.BlightStone, "Skażona skała",   C(0.36f,0.44f,0.20f),C(0.30f,0.38f,0.16f),C(0.24f,0.32f,0.13f),6f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        // Emissive at 0.9 with ToolClass.None and no needsTool argument.
        Register(new BlockType(BlockId.GlowSpore,   "Świecące zarodniki",C(0.55f,0.9f,0.5f),C(0.48f,0.82f,0.44f),C(0.42f,0.74f,0.4f),0.5f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.None) { LightColor = C(0.45f,0.95f,0.45f), LightLevel = 0.9f });
        Register(new BlockType(BlockId.SporeOre,    "Ruda zarodników", C(0.40f,0.44f,0.28f),C(0.34f,0.30f,0.34f),C(0.28f,0.24f,0.30f),3f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.ShroomStem,  "Trzon grzyba",    C(0.88f,0.84f,0.74f),C(0.80f,0.76f,0.66f),C(0.72f,0.68f,0.58f),0.7f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Axe));
        Register(new BlockType(BlockId.ShroomCap,   "Kapelusz grzyba", C(0.56f,0.30f,0.62f),C(0.48f,0.25f,0.54f),C(0.40f,0.20f,0.46f),0.6f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Axe));
        Register(new BlockType(BlockId.CrystalOre,  "Ruda kryształu",  C(0.44f,0.40f,0.52f),C(0.40f,0.38f,0.46f),C(0.36f,0.34f,0.42f),4f,     isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.CrystalBrick,"Ametystowa cegła",C(0.52f,0.40f,0.66f),C(0.46f,0.34f,0.60f),C(0.40f,0.28f,0.54f),2.2f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.BlightOre,   "Ruda zarazy",     C(0.42f,0.46f,0.30f),C(0.38f,0.40f,0.28f),C(0.32f,0.34f,0.24f),3.5f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.BlightBrick, "Skażona cegła",   C(0.40f,0.46f,0.24f),C(0.34f,0.40f,0.20f),C(0.28f,0.34f,0.17f),2.2f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.MoonOre,     "Ruda księżycowa", C(0.50f,0.50f,0.56f),C(0.46f,0.46f,0.52f),C(0.42f,0.42f,0.48f),3.5f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.MoonBrick,   "Księżycowa cegła",C(0.68f,0.68f,0.74f),C(0.60f,0.60f,0.66f),C(0.54f,0.54f,0.60f),2.2f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.VoidOre,     "Ruda pustki",     C(0.20f,0.16f,0.28f),C(0.16f,0.13f,0.24f),C(0.13f,0.10f,0.20f),4f,     isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.EmberOre,    "Ruda żaru",       C(0.44f,0.30f,0.22f),C(0.40f,0.26f,0.20f),C(0.34f,0.22f,0.17f),3.5f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.FrostOre,    "Ruda szronu",     C(0.40f,0.48f,0.54f),C(0.36f,0.44f,0.50f),C(0.32f,0.40f,0.46f),3.5f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.IronOre,     "Ruda żelaza",     C(0.56f,0.50f,0.44f),C(0.54f,0.48f,0.42f),C(0.52f,0.46f,0.40f),3f,      isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.GoldOre,     "Ruda złota",      C(0.66f,0.58f,0.30f),C(0.64f,0.56f,0.28f),C(0.50f,0.46f,0.34f),3f,      isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.MythrilOre,  "Ruda mithrilu",   C(0.42f,0.62f,0.64f),C(0.40f,0.60f,0.62f),C(0.38f,0.52f,0.54f),4f,      isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.GemOre,      "Ruda klejnotów",  C(0.60f,0.36f,0.46f),C(0.58f,0.34f,0.44f),C(0.48f,0.40f,0.44f),4f,      isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        // Closed door: solid and opaque, sharing the "door" model and colours with DoorOpen so a
        // toggle only changes collision and transparency.
        Register(new BlockType(BlockId.Door,        "Drzwi",           C(0.52f,0.37f,0.20f),C(0.50f,0.35f,0.18f),C(0.46f,0.32f,0.16f),1f,     isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Axe, propModel: "door"));
        // Open partner of Door: non-solid and transparent, the pair DoorToggled swaps between.
        Register(new BlockType(BlockId.DoorOpen,    "Drzwi (otwarte)", C(0.52f,0.37f,0.20f),C(0.50f,0.35f,0.18f),C(0.46f,0.32f,0.16f),1f,     isSolid: false, isTransparent: true,  isPlant: false, toolClass: QubeQraft.Items.ToolClass.Axe, propModel: "door"));
        // The id LootChest aliases.
        Register(new BlockType(BlockId.Chest,       "Skrzynia",        C(0.58f,0.42f,0.22f),C(0.50f,0.35f,0.18f),C(0.44f,0.31f,0.16f),1.2f,   isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Axe));
        // Emissive at full level 1 with no prop model, so it is meshed as an ordinary cube.
        Register(new BlockType(BlockId.Lantern,     "Latarnia",        C(0.96f,0.84f,0.48f),C(0.86f,0.72f,0.40f),C(0.70f,0.58f,0.32f),0.4f,    isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.None) { LightColor = C(1f, 0.86f, 0.55f), LightLevel = 1f });
        Register(new BlockType(BlockId.StoneBricks,  "Kamienne cegły",C(0.47f,0.47f,0.49f), C(0.45f,0.45f,0.47f), C(0.43f,0.43f,0.45f), 2.0f, isSolid: true,isTransparent:false,isPlant:false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        // Takes a pickaxe without needsTool, and is opaque, so neighbouring faces are culled
        // against it as against stone.
        Register(new BlockType(BlockId.Ice,          "Lód",           C(0.62f,0.80f,0.95f), C(0.58f,0.76f,0.92f), C(0.54f,0.72f,0.90f), 0.5f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe));
        Register(new BlockType(BlockId.MossyBricks,  "Omszałe cegły", C(0.40f,0.46f,0.36f), C(0.38f,0.44f,0.34f), C(0.36f,0.42f,0.32f), 2.0f, isSolid: true,isTransparent:false,isPlant:false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.CrackedStone, "Popękany kamień",C(0.44f,0.43f,0.42f), C(0.42f,0.41f,0.40f), C(0.40f,0.39f,0.38f), 1.8f, isSolid: true,isTransparent:false,isPlant:false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.Marble,       "Marmur",        C(0.88f,0.87f,0.85f), C(0.85f,0.84f,0.82f), C(0.82f,0.81f,0.79f), 2.2f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.DarkBricks,   "Ciemne cegły",  C(0.21f,0.20f,0.25f), C(0.18f,0.17f,0.22f), C(0.15f,0.14f,0.19f), 2.4f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.Glowstone,    "Świetlisty kamień", C(0.98f,0.86f,0.46f), C(0.97f,0.84f,0.44f), C(0.92f,0.78f,0.40f), 0.5f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.None) { LightColor = C(1f,0.88f,0.55f), LightLevel = 1f });
        Register(new BlockType(BlockId.Crystal,      "Kryształ",     C(0.55f,0.85f,0.95f), C(0.60f,0.88f,0.97f), C(0.50f,0.80f,0.92f), 0.6f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.None) { LightColor = C(0.5f,0.85f,1f), LightLevel = 0.85f });
        // Non-solid, transparent and emissive at level 1, with 0 after the colours.
        Register(new BlockType(BlockId.Lava,         "Lawa",         C(1f,0.55f,0.12f),    C(1f,0.58f,0.14f),    C(0.85f,0.42f,0.08f), 0f, isSolid: false, isTransparent: true,  isPlant: false, toolClass: QubeQraft.Items.ToolClass.None) { LightColor = C(1f,0.55f,0.18f), LightLevel = 1f });

        // Plants / props (pass-through foliage)
        Register(new BlockType(BlockId.TallGrass,  "Wysoka trawa", C(0.36f,0.66f,0.26f), C(0.32f,0.58f,0.22f), C(0.26f,0.46f,0.16f), 0f, isSolid: false, isTransparent: true, isPlant: true));
        // The foliage group passes no toolClass, needsTool or propModel, so those come from
        // BlockType's defaults; each is non-solid, transparent and flagged as a plant.
        Register(new BlockType(BlockId.LeafSpray,  "Kępa liści",   C(0.30f,0.58f,0.22f), C(0.28f,0.54f,0.20f), C(0.22f,0.46f,0.16f), 0.2f, isSolid: false, isTransparent: true, isPlant: true));
        Register(new BlockType(BlockId.Flower,     "Kwiaty",       C(0.34f,0.58f,0.26f), C(0.30f,0.52f,0.22f), C(0.24f,0.42f,0.16f), 0f, isSolid: false, isTransparent: true, isPlant: true));
        Register(new BlockType(BlockId.Bush,       "Krzak",        C(0.22f,0.44f,0.16f), C(0.20f,0.40f,0.15f), C(0.16f,0.34f,0.12f), 0.2f, isSolid: false, isTransparent: true, isPlant: true));
        Register(new BlockType(BlockId.Fern,       "Paproć",       C(0.26f,0.50f,0.20f), C(0.22f,0.44f,0.17f), C(0.18f,0.36f,0.13f), 0f, isSolid: false, isTransparent: true, isPlant: true));
        Register(new BlockType(BlockId.Mushroom,   "Grzyb",        C(0.86f,0.84f,0.78f), C(0.80f,0.78f,0.72f), C(0.70f,0.68f,0.62f), 0f, isSolid: false, isTransparent: true, isPlant: true));
        Register(new BlockType(BlockId.Reed,       "Trzcina",      C(0.42f,0.54f,0.30f), C(0.36f,0.48f,0.26f), C(0.30f,0.40f,0.20f), 0f, isSolid: false, isTransparent: true, isPlant: true));
        Register(new BlockType(BlockId.DeadBush,   "Suchy krzew",  C(0.55f,0.40f,0.22f), C(0.48f,0.34f,0.18f), C(0.40f,0.28f,0.14f), 0f, isSolid: false, isTransparent: true, isPlant: true));
        Register(new BlockType(BlockId.BlightBloom,"Skażony pęd",  C(0.52f,0.62f,0.20f), C(0.44f,0.54f,0.16f), C(0.32f,0.40f,0.12f), 0f, isSolid: false, isTransparent: true, isPlant: true));

        // 3D-mesh props
        Register(new BlockType(BlockId.Fence,    "Płot",   C(0.52f,0.37f,0.20f),C(0.50f,0.35f,0.18f),C(0.46f,0.32f,0.16f),1f,   isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Axe, propModel: "fence"));
        // Shares the "fence_gate" model with FenceGateOpen, but neither id appears in the door
        // helpers, so DoorToggled returns 0 for both.
        Register(new BlockType(BlockId.FenceGate,"Furtka", C(0.52f,0.37f,0.20f),C(0.50f,0.35f,0.18f),C(0.46f,0.32f,0.16f),1f,   isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Axe, propModel: "fence_gate"));
        // A solid prop that also emits light at 0.85.
        Register(new BlockType(BlockId.LampPost, "Lampa uliczna", C(0.35f,0.30f,0.22f),C(0.33f,0.28f,0.20f),C(0.30f,0.25f,0.18f),0.5f,    isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Axe, propModel: "lamp_post")
            { LightColor = C(1f, 0.85f, 0.55f), LightLevel = 0.85f });
        // Open gate: same model and colours as FenceGate, but non-solid and transparent.
        Register(new BlockType(BlockId.FenceGateOpen,"Furtka (otwarta)", C(0.52f,0.37f,0.20f),C(0.50f,0.35f,0.18f),C(0.46f,0.32f,0.16f),1f, isSolid: false, isTransparent: true, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Axe, propModel: "fence_gate"));
        // Non-solid prop emitting at 0.75 with 0 after the colours.
        Register(new BlockType(BlockId.Torch,    "Pochodnia", C(0.45f,0.30f,0.15f),C(0.45f,0.30f,0.15f),C(0.40f,0.26f,0.12f),0f,       isSolid: false, isTransparent: true,  isPlant: false, toolClass: QubeQraft.Items.ToolClass.None, propModel: "torch")
            { LightColor = C(1f, 0.70f, 0.35f), LightLevel = 0.75f });
        Register(new BlockType(BlockId.Barrel,   "Beczka",    C(0.45f,0.30f,0.16f),C(0.42f,0.28f,0.14f),C(0.38f,0.25f,0.12f),1.2f,     isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Axe, propModel: "barrel"));
        // Non-solid prop with its own "sign" model; FaceVisible shows cube faces beside it because
        // it is a prop.
        Register(new BlockType(BlockId.Sign,     "Tabliczka", C(0.52f,0.37f,0.20f),C(0.50f,0.35f,0.18f),C(0.46f,0.32f,0.16f),0.5f,     isSolid: false, isTransparent: true,  isPlant: false, toolClass: QubeQraft.Items.ToolClass.Axe, propModel: "sign"));
        // IsLadder matches this id and LadderMetal by value, not by the "ladder" model string, so
        // a new ladder id must be added there too.
        Register(new BlockType(BlockId.Ladder,   "Drabina",   C(0.55f,0.40f,0.22f),C(0.50f,0.36f,0.20f),C(0.44f,0.31f,0.17f),0.6f,     isSolid: false, isTransparent: true,  isPlant: false, toolClass: QubeQraft.Items.ToolClass.Axe, propModel: "ladder"));
        // Solid prop; IsStairs recognises it by id, together with StairsStone and StairsBrick.
        Register(new BlockType(BlockId.Stairs,   "Schody",    C(0.56f,0.42f,0.24f),C(0.52f,0.38f,0.21f),C(0.46f,0.33f,0.18f),1f,     isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Axe, propModel: "stairs"));

        // More doors (closed = solid; open = passable)
        Register(new BlockType(BlockId.DoorStone,     "Kamienne drzwi",          C(0.52f,0.52f,0.54f),C(0.48f,0.48f,0.50f),C(0.44f,0.44f,0.46f),2.2f,   isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, propModel: "door"));
        // Open stone door, the DoorToggled partner of DoorStone above; neither passes needsTool,
        // unlike the stone bricks.
        Register(new BlockType(BlockId.DoorStoneOpen, "Kamienne drzwi (otwarte)",C(0.52f,0.52f,0.54f),C(0.48f,0.48f,0.50f),C(0.44f,0.44f,0.46f),2.2f,   isSolid: false, isTransparent: true,  isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, propModel: "door"));
        // Closed metal door, toggled with DoorMetalOpen and using the same "door" model as the
        // wooden pair.
        Register(new BlockType(BlockId.DoorMetal,     "Metalowa krata",          C(0.34f,0.36f,0.42f),C(0.30f,0.32f,0.38f),C(0.26f,0.28f,0.34f),2.6f,   isSolid: true,  isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, propModel: "door"));
        Register(new BlockType(BlockId.DoorMetalOpen, "Metalowa krata (otwarta)",C(0.34f,0.36f,0.42f),C(0.30f,0.32f,0.38f),C(0.26f,0.28f,0.34f),2.6f,   isSolid: false, isTransparent: true,  isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, propModel: "door"));

        // Climbable materials
        Register(new BlockType(BlockId.LadderMetal, "Metalowa drabina", C(0.46f,0.48f,0.54f),C(0.42f,0.44f,0.50f),C(0.38f,0.40f,0.46f),0.8f, isSolid: false, isTransparent: true,  isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, propModel: "ladder"));

        // Stairs
        Register(new BlockType(BlockId.StairsStone,  "Kamienne schody", C(0.50f,0.50f,0.52f),C(0.47f,0.47f,0.49f),C(0.44f,0.44f,0.46f),1.6f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, propModel: "stairs"));
        // Last of the three ids IsStairs checks; all three share the "stairs" model.
        Register(new BlockType(BlockId.StairsBrick,  "Ceglane schody",  C(0.47f,0.47f,0.49f),C(0.44f,0.44f,0.46f),C(0.41f,0.41f,0.43f),1.8f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, propModel: "stairs"));

        // The following ten entries keep their enum names as they stand; most use Shovel with 0.6
        // after the colours, and none sets light or a prop model.
        Register(new BlockType(BlockId.TibiaZiemia103, "Ziemia (Tibia)", C(0.34f,0.19f,0.08f), C(0.30f,0.16f,0.07f), C(0.27f,0.15f,0.06f), 0.6f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Shovel));
        Register(new BlockType(BlockId.TibiaPytyKamienne431, "Płyty kamienne (Tibia)", C(0.51f,0.51f,0.51f), C(0.44f,0.44f,0.44f), C(0.40f,0.40f,0.40f), 0.6f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Shovel));
        Register(new BlockType(BlockId.TibiaSnieg799, "Śnieg (Tibia)", C(0.91f,0.93f,0.95f), C(0.80f,0.82f,0.84f), C(0.73f,0.74f,0.76f), 0.6f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Shovel));
        // This entry and the next take a pickaxe with needsTool and 2.0, matching the other brick
        // walls.
        Register(new BlockType(BlockId.TibiaCzerwonyMur1027, "Czerwony mur (Tibia)", C(0.42f,0.12f,0.06f), C(0.38f,0.11f,0.05f), C(0.32f,0.09f,0.05f), 2.0f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.TibiaBielonyMur1030, "Bielony mur (Tibia)", C(0.48f,0.31f,0.22f), C(0.44f,0.28f,0.20f), C(0.37f,0.24f,0.17f), 2.0f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Pickaxe, needsTool: true));
        Register(new BlockType(BlockId.TibiaCeglanaPosadzka1152, "Ceglana posadzka (Tibia)", C(0.53f,0.22f,0.10f), C(0.47f,0.19f,0.09f), C(0.42f,0.17f,0.08f), 0.6f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Shovel));
        Register(new BlockType(BlockId.TibiaTrawa4526, "Trawa (Tibia)", C(0.35f,0.53f,0.16f), C(0.31f,0.47f,0.14f), C(0.28f,0.42f,0.13f), 0.6f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Shovel));
        // Registered solid and opaque, unlike Water, so it blocks movement and culls neighbouring
        // faces like ground.
        Register(new BlockType(BlockId.TibiaWoda4602, "Woda (Tibia)", C(0.15f,0.28f,0.62f), C(0.13f,0.25f,0.55f), C(0.12f,0.22f,0.49f), 0.6f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Shovel));
        Register(new BlockType(BlockId.TibiaCiemnyBruk7599, "Ciemny bruk (Tibia)", C(0.23f,0.16f,0.13f), C(0.20f,0.14f,0.11f), C(0.18f,0.13f,0.10f), 0.6f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Shovel));
        Register(new BlockType(BlockId.TibiaJasnyBruk9487, "Jasny bruk (Tibia)", C(0.65f,0.54f,0.41f), C(0.57f,0.48f,0.36f), C(0.51f,0.43f,0.32f), 0.6f, isSolid: true, isTransparent: false, isPlant: false, toolClass: QubeQraft.Items.ToolClass.Shovel));
    }

    /// <summary>
    /// Always sets alpha to 1, so every colour built through this helper is opaque; only Air uses
    /// Colors.Transparent directly.
    /// </summary>
    private static Color C(float r, float g, float b) => new Color(r, g, b, 1f);

    /// <summary>
    /// Stores by the definition's own id, so a second Register with the same id overwrites the
    /// first; an id above MaxId throws IndexOutOfRangeException inside the static constructor,
    /// which leaves the whole type unusable.
    /// </summary>
    private static void Register(BlockType t) => _byId[(ushort)t.Id] = t;

    /// <summary>
    /// The range test runs first and short-circuits, so the array is never indexed past MaxId; for
    /// example Get(600) and Get of an empty slot both return the Air definition.
    /// </summary>
    public static BlockType Get(ushort id) => id <= MaxId && _byId[id] != null ? _byId[id] : _byId[(int)BlockId.Air];
    /// <summary>
    /// Convenience overload that only casts to ushort, so it follows the same fallback rules.
    /// </summary>
    public static BlockType Get(BlockId id) => Get((ushort)id);

    /// <summary>
    /// Resolves text to an id, returning 0 when nothing matches rather than throwing.
    /// </summary>
    public static ushort IdFromName(string name)
    {
        // Null or empty input returns 0 without scanning.
        if (string.IsNullOrEmpty(name)) return 0;
        // Case-insensitive enum parse: "glass" yields BlockId.Glass; numeric text such as "5" also
        // parses, and a result above MaxId is rejected and falls through to the name scan.
        if (System.Enum.TryParse<BlockId>(name, true, out var b) && (ushort)b <= MaxId) return (ushort)b;
        // Falls back to matching display names case-insensitively and returns the lowest matching
        // id; the ushort counter cannot wrap because MaxId is far below 65535.
        for (ushort id = 0; id <= MaxId; id++)
            if (_byId[id] != null && string.Equals(_byId[id].Name, name, System.StringComparison.OrdinalIgnoreCase))
                return id;
        // Neither the enum parse nor the display-name scan matched.
        return 0;
    }

    // Can this block illuminate surrounding air? (emissive blocks register LightLevel > 0)
    public static bool Emits(ushort id) => Get(id).LightLevel > 0f;
    /// <summary>
    /// Any non-empty PropModel marks a prop, including closed doors, stairs, barrels and fences
    /// that are solid.
    /// </summary>
    public static bool IsProp(ushort id) => !string.IsNullOrEmpty(Get(id).PropModel);
	/// <summary>
	/// Compares the raw id without calling Get, so out-of-range ids simply return false.
	/// </summary>
	public static bool IsClosedDoor(ushort id) => (BlockId)id == BlockId.Door || (BlockId)id == BlockId.DoorStone || (BlockId)id == BlockId.DoorMetal;
	/// <summary>
	/// Open counterparts of the three ids IsClosedDoor accepts.
	/// </summary>
	public static bool IsOpenDoor(ushort id) => (BlockId)id == BlockId.DoorOpen || (BlockId)id == BlockId.DoorStoneOpen || (BlockId)id == BlockId.DoorMetalOpen;
	/// <summary>
	/// Maps each door id to its partner in both directions; any other id, including fence gates,
	/// yields 0, so callers should check IsClosedDoor or IsOpenDoor first.
	/// </summary>
	public static ushort DoorToggled(ushort id) => (BlockId)id switch
	{
		BlockId.Door => (ushort)BlockId.DoorOpen, BlockId.DoorOpen => (ushort)BlockId.Door,
		BlockId.DoorStone => (ushort)BlockId.DoorStoneOpen, BlockId.DoorStoneOpen => (ushort)BlockId.DoorStone,
		BlockId.DoorMetal => (ushort)BlockId.DoorMetalOpen, BlockId.DoorMetalOpen => (ushort)BlockId.DoorMetal,
		_ => 0,
	};
	/// <summary>
	/// Matches by id only; other props with the "ladder" model string are not included unless
	/// listed here.
	/// </summary>
	public static bool IsLadder(ushort id) => (BlockId)id == BlockId.Ladder || (BlockId)id == BlockId.LadderMetal;
	/// <summary>
	/// Fixed list of the three stair ids.
	/// </summary>
	public static bool IsStairs(ushort id) => (BlockId)id == BlockId.Stairs || (BlockId)id == BlockId.StairsStone || (BlockId)id == BlockId.StairsBrick;
    /// <summary>
    /// These three go through Get, so an unregistered or out-of-range id reports Air's flags: not
    /// solid, transparent and not a plant.
    /// </summary>
    public static bool IsSolid(ushort id) => Get(id).IsSolid;
    public static bool IsTransparent(ushort id) => Get(id).IsTransparent;
    public static bool IsPlant(ushort id) => Get(id).IsPlant;

    // Face rule: a face is drawn if the neighbor is air, a prop, or transparent and not the same kind of block.
    // Props (torch/sign/ladder) are never full cubes - always draw their own little geometry.
    public static bool FaceVisible(ushort self, ushort neighbor)
    {
        // Id 0 counts as empty regardless of what is registered there.
        if (neighbor == 0) return true; // air above/around
        // Checked before transparency, so even a solid, opaque prop such as a closed door or
        // barrel leaves the neighbouring face drawn.
        if (IsProp(neighbor)) return true; // props never occlude a cube face
        // Stone beside stone is hidden because stone is opaque; stone beside glass is drawn; glass
        // beside glass is hidden because the ids match; glass beside water is drawn.
        return IsTransparent(neighbor) && neighbor != self;
    }
}
