namespace QubeQraft.Items;

/// <summary>
/// Numery przedmiotów. Bloki do postawienia mają numer swojego bloku (World.BlockId),
/// pozostałe przedmioty zaczynają się od 1000. Akt własności ma stały numer 250
/// (NetSync używa go wprost).
/// </summary>
public enum ItemId : ushort
{
    /// <summary>
    /// The underlying type is ushort, so every number must fit in 0..65535. Air = 0 is the empty
    /// cell that RecipeBook skips and matches against.
    /// </summary>
    Air = 0,

    // Bloki (ten sam numer co World.BlockId)
    Stone = 1,
    Dirt = 2,
    Grass = 3,
    Sand = 4,
    Wood = 5,
    Leaves = 6,
    Planks = 7,
    Glass = 8,
    Cobblestone = 9,
    Obsidian = 11,
    Snow = 13,
    EmberStone = 14,
    FrostStone = 15,
    IronOre = 16,
    GoldOre = 17,
    MythrilOre = 18,
    GemOre = 19,
    Door = 20,
    Chest = 22,
    MoonStone = 23,
    Mycelite = 24,
    Amethyst = 25,
    BlightStone = 26,
    GlowSpore = 27,
    ShroomStem = 29,
    ShroomCap = 30,

    /// <summary>
    /// NetSync casts this to int for inventory counts and deed consumption, so renumbering it
    /// changes which item counts as a deed.
    /// </summary>
    ClaimDeed = 250,

    Lantern = 256,
    StoneBricks = 257,
    Ice = 258,
    MossyBricks = 259,
    CrackedStone = 260,
    Marble = 261,
    DarkBricks = 262,
    Glowstone = 263,
    Crystal = 264,
    Fence = 274,
    FenceGate = 275,
    LampPost = 276,
    Torch = 278,
    Barrel = 279,
    Sign = 280,
    Ladder = 281,
    Stairs = 282,
    DoorStone = 283,
    DoorMetal = 285,
    StairsStone = 288,

    // Narzędzia
    WoodenPickaxe = 1001,
    IronPickaxe = 1002,
    DiamondPickaxe = 1003,
    WoodenAxe = 1010,
    IronAxe = 1011,
    WoodenShovel = 1020,
    IronShovel = 1021,

    // Broń
    WoodenSword = 1100,
    SteelLongsword = 1101,
    AssassinKris = 1102,
    BattleAxe = 1103,
    WarMaul = 1104,
    HunterBow = 1105,
    ArcaneStaff = 1106,
    CrystalWand = 1107,
    RivetGun = 1108,
    DruidStaff = 1109,

    // Druga ręka
    IronShield = 1150,
    ArcaneFocus = 1151,
    WoodenShield = 1152,

    // Zbroja
    LeatherHelmet = 1200,
    LeatherTunic = 1201,
    LeatherBoots = 1202,
    IronHelmet = 1210,
    SteelCuirass = 1211,
    IronGreaves = 1212,
    IronBoots = 1213,
    LeatherGloves = 1220,
    CloakOfTheVoid = 1230,
    SwiftCloak = 1231,

    // Biżuteria
    RingOfVigor = 1300,
    RingOfPower = 1301,
    WardingAmulet = 1310,
    AmuletOfHealth = 1311,

    // Mikstury i jedzenie
    HealthPotion = 1401,
    ManaPotion = 1403,
    StaminaPotion = 1404,
    ElixirOfFocus = 1405,
    ElixirOfStrength = 1406,
    Bread = 1410,
    Apple = 1411,

    // Surowce
    IronIngot = 1500,
    GoldIngot = 1501,
    MythrilIngot = 1502,
    Ruby = 1510,
    Stick = 1520,
    Leather = 1530,

    // Przedmioty użytkowe
    PortalIgniter = 1600,
    EmptyBucket = 1700,
    WaterBucket = 1701,
    MilkBucket = 1702,
    LavaBucket = 1703,
}
