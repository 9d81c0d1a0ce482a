namespace QubeQraft.Items;

using Godot;

/// <summary>
/// Pozy ręki w widoku z pierwszej osoby dla każdej rodziny broni: ułożenie modelu w dłoni,
/// przesunięcie w spoczynku, łuk zamachu i czas zamachu. Lewa ręka to lustro prawej.
/// </summary>
public static class WeaponPose
{
    public static WeaponKind Classify(ItemType t)
    {
        if (t == null) return WeaponKind.Generic;
        // An explicit Weapon kind wins. Tools then map by ToolClass, and any other off-hand item
        // is posed as a shield.
        if (t.Weapon != WeaponKind.Generic) return t.Weapon;
        if (t.IsTool)
            return t.ToolClass switch
            {
                ToolClass.Pickaxe => WeaponKind.Pickaxe,
                ToolClass.Axe => WeaponKind.Axe,
                ToolClass.Shovel => WeaponKind.Shovel,
                _ => WeaponKind.Generic,
            };
        return t.EquipSlot == EquipmentSlot.OffHand ? WeaponKind.Shield : WeaponKind.Generic;
    }

    /// <summary>
    /// Rotations mirror by negating Y and Z while keeping pitch X. Example: (-45, 0, 15) becomes
    /// (-45, 0, -15) in the left hand.
    /// </summary>
    static Vector3 Mirror(Vector3 v, bool left) => left ? new Vector3(v.X, -v.Y, -v.Z) : v;

    /// <summary>Obrót modelu w dłoni (stopnie).</summary>
    public static Vector3 HoldRotationDeg(WeaponKind kind, bool left) => Mirror(kind switch
    {
        WeaponKind.Sword => new Vector3(-60f, 0f, 0f),
        WeaponKind.Dagger => new Vector3(-80f, 0f, 0f),
        WeaponKind.Axe or WeaponKind.Pickaxe or WeaponKind.Shovel or WeaponKind.Mace => new Vector3(-45f, 0f, 15f),
        WeaponKind.Bow => new Vector3(0f, 90f, 15f),
        WeaponKind.Staff => new Vector3(-15f, 0f, 0f),
        WeaponKind.Wand => new Vector3(-55f, 0f, 0f),
        WeaponKind.Gun => new Vector3(0f, 180f, 0f),
        WeaponKind.Shield => new Vector3(0f, 90f, 0f),
        _ => Vector3.Zero,
    }, left);

    /// <summary>Przesunięcie ręki w spoczynku względem domyślnej pozycji.</summary>
    public static Vector3 RestOffset(WeaponKind kind, bool left)
    {
        // Shovel, Dagger and Wand fall to the zero offset.
        Vector3 o = kind switch
        {
            WeaponKind.Sword => new Vector3(0f, -0.02f, 0f),
            WeaponKind.Axe or WeaponKind.Pickaxe or WeaponKind.Mace => new Vector3(0.02f, -0.04f, 0.02f),
            WeaponKind.Bow => new Vector3(-0.06f, 0.04f, -0.04f),
            WeaponKind.Staff => new Vector3(0f, -0.08f, 0f),
            WeaponKind.Gun => new Vector3(-0.04f, 0.04f, -0.04f),
            WeaponKind.Shield => new Vector3(-0.04f, 0.02f, -0.02f),
            _ => Vector3.Zero,
        };
        // Offsets are positions, so mirroring flips only X. Example: the bow's (-0.06, 0.04,
        // -0.04) becomes (0.06, 0.04, -0.04) on the left.
        return left ? new Vector3(-o.X, o.Y, o.Z) : o;
    }

    /// <summary>Zmiana obrotu ręki w szczycie zamachu (radiany).</summary>
    public static Vector3 SwingArc(WeaponKind kind, bool left) => Mirror(kind switch
    {
        WeaponKind.Sword => new Vector3(-1.3f, 0.6f, 0.2f),
        WeaponKind.Dagger => new Vector3(-0.6f, 0.1f, 0f),
        WeaponKind.Axe or WeaponKind.Pickaxe or WeaponKind.Shovel or WeaponKind.Mace => new Vector3(-1.7f, 0.15f, 0f),
        WeaponKind.Bow => new Vector3(-0.15f, 0f, 0f),
        WeaponKind.Staff => new Vector3(-0.9f, 0.2f, 0f),
        WeaponKind.Wand => new Vector3(-0.7f, 0.15f, 0f),
        WeaponKind.Gun => new Vector3(0.25f, 0f, 0f),
        WeaponKind.Shield => new Vector3(-0.4f, -0.3f, 0f),
        _ => new Vector3(-1.3f, 0.25f, 0f),
    }, left);

    /// <summary>Czas całego zamachu (s).</summary>
    public static float SwingDuration(WeaponKind kind) => kind switch
    {
        WeaponKind.Sword => 0.38f,
        WeaponKind.Dagger => 0.24f,
        WeaponKind.Axe => 0.5f,
        WeaponKind.Pickaxe => 0.45f,
        WeaponKind.Mace => 0.6f,
        WeaponKind.Bow => 0.3f,
        WeaponKind.Staff => 0.45f,
        WeaponKind.Wand => 0.3f,
        WeaponKind.Gun => 0.2f,
        WeaponKind.Shield => 0.35f,
        _ => 0.35f,
    };
}
