#nullable disable
namespace QubeQraft.Core;

/// <summary>
/// A saved camera shot for repeatable screenshots (<c>--shot … --shotdef &lt;key&gt;</c>): world seed,
/// dimension, time of day, camera, loadout, nearby block edits and pinned mobs. Public fields, as
/// written by ShotDefStore (JSON with PascalCase names).
/// </summary>
public sealed class ShotDef
{
    public string Name;
    public long Seed;
    public int Dimension;
    public float TimeOfDay;
    public float PosX, PosY, PosZ;
    public float Yaw, Pitch;
    public bool ThirdPerson;
    public string ClassKey;
    public string OutfitKey;
    /// <summary>GraphicsQuality preset; -1 = keep the current settings.</summary>
    public int Preset = -1;
    /// <summary>Viewport size; 0 = keep the window.</summary>
    public int ResW, ResH;
    public int EditRadius;
    public int[] ItemIds;
    public int[] ItemCounts;
    public string[] Spells;
    public int RightSlot, LeftSlot = 9;
    public int[] EditX, EditY, EditZ, EditId;
    public MobSnap[] Mobs;

    public sealed class MobSnap
    {
        public string Key;
        public bool Boss;
        public float Yaw;
        public float X, Y, Z;
    }
}
