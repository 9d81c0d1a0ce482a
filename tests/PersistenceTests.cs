/*
 * Round-trips game saves through the persistence layer and checks what survives. Characters and
 * their inventory and equipment are written, read back and compared, and then a byte in the
 * character file is changed to show how an edited save is flagged. A world is built once by
 * SaveWorld and checked by AssertSameWorld after a plain load, an export and import, and a
 * template copy. Ban-list and admin-password checks work on a fresh user folder and on environment
 * variables. Static switches and environment variables that a test changes are put back in finally
 * blocks, so later tests in the same process start clean.
 */
using System.IO;
using System.Linq;
using Godot;
using QubeQraft.Character;
using QubeQraft.Items;
using QubeQraft.Net;
using QubeQraft.Persistence;
using QubeQraft.World;
using Xunit;

namespace QubeQraft.Tests;

public class PersistenceTests
{
    [Fact]
    public void CharacterRoundTripsAndATamperedSaveIsUntrustedOrRefused()
    {
        GameHost.LoadContent();
        var c = CharacterStats.CreateForClass("knight", "Zbyszko z Bogdańca");
        (c.Level, c.Exp, c.SkillPoints) = (7, 123, 3);
        c.UnlockedNodes.Add("kn_fortitude");
        // Recompute runs after the level and unlocked-node changes and before Health is set from
        // MaxHealth, so the saved Health sits five below the recomputed maximum.
        c.Recompute(full: true);
        (c.Health, c.Mana, c.Stamina) = (c.MaxHealth - 5, 4, 12.5f);
        CharacterSaveManager.Save(c);
        var back = CharacterSaveManager.Load(c.Name);
        Assert.False(back.Untrusted);
        Assert.Equal((c.Name, c.ClassKey, c.Level, c.Exp, c.SkillPoints, c.Health, c.MaxHealth, c.Mana, c.Stamina),
            (back.Name, back.ClassKey, back.Level, back.Exp, back.SkillPoints, back.Health, back.MaxHealth, back.Mana, back.Stamina));
        Assert.Equal(c.UnlockedNodes, back.UnlockedNodes);

        var inv = new Inventory.Inventory();
        var pick = ItemStack.Of(ItemId.WoodenPickaxe, 1);
        // Lowering durability means the round trip must keep a damaged stack's state, not just its
        // item id and count.
        pick.Durability -= 7;
        inv.Set(0, pick);
        inv.SetSpell(3, "shield_bash");
        inv.Set(30, ItemStack.Of(ItemId.Planks, 12));
        c.Equipment.Set(EquipmentSlot.Head, ItemStack.Of((ItemId)1200, 1));
        InventorySave.Save(c.Name, inv, c.Equipment);
        var (inv2, eq2) = (new Inventory.Inventory(), new Equipment());
        Assert.True(InventorySave.Load(c.Name, inv2, eq2));
        // Each slot's stack and its spell are compared as a pair, so an empty slot must also load
        // back empty with no spell.
        for (int i = 0; i < inv.Size; i++) Assert.Equal((inv.Get(i), inv.GetSpell(i)), (inv2.Get(i), inv2.GetSpell(i)));
        Assert.Equal(c.Equipment.Get(EquipmentSlot.Head), eq2.Get(EquipmentSlot.Head));
        // A character with no inventory save makes Load return false.
        Assert.False(InventorySave.Load("nikt", new Inventory.Inventory(), new Equipment()));

        // Level raised by hand in the file: the signature no longer fits, and a new save keeps it so.
        string file = Directory.GetFiles(ProjectSettings.GlobalizePath("user://characters"), "*.dat").Single();
        byte[] bytes = File.ReadAllBytes(file);
        // The offset is traced through the bytes: an Int32 read at byte 8 is taken as a length to
        // skip after the first 12 bytes, then 4 more bytes and the length of the class key are
        // skipped; the check against 7 confirms the saved level is there before it is overwritten.
        int levelAt = 12 + System.BitConverter.ToInt32(bytes, 8) + 4 + "knight".Length;
        Assert.Equal(7, bytes[levelAt]);
        bytes[levelAt] = 50;
        File.WriteAllBytes(file, bytes);
        var tampered = CharacterSaveManager.Load(c.Name);
        Assert.Equal((true, 50), (tampered.Untrusted, tampered.Level));
        CharacterSaveManager.Save(tampered);
        Assert.True(CharacterSaveManager.Load(c.Name).Untrusted);
        // RejectUntrusted is static, so the finally block turns it off again for other tests.
        CharacterSaveManager.RejectUntrusted = true;
        try
        {
            Assert.Null(CharacterSaveManager.Load(c.Name));
            // Saving the unedited character writes a file with a matching signature, which Load
            // returns even while untrusted saves are refused.
            CharacterSaveManager.Save(c);
            Assert.NotNull(CharacterSaveManager.Load(c.Name));
        }
        finally { CharacterSaveManager.RejectUntrusted = false; }
    }

    /// <summary>Saves a world with edits in dimensions 0 and 2, its meta and its claims.</summary>
    private static void SaveWorld(string name)
    {
        GameHost.LoadContent();
        var w = new World.World();
        // The seed is larger than int.MaxValue, so loading it back checks that the full long value
        // is kept.
        w.SetSeed(987654321012);
        w.ApplyEditInDim(0, 1, 50, 2, (ushort)BlockId.Planks);
        w.ApplyEditInDim(0, -3, 60, 7, (ushort)BlockId.Air);
        w.ApplyEditInDim(2, 5, 40, -5, (ushort)BlockId.Glass);
        SaveManager.Save(w, name);
        WorldMetaStore.Save(name, new WorldMeta
        {
            Theme = "Nether",
            Spawn = new[] { 10.5f, 64f, -3.5f },
            PortalHub = new[] { 40, -12 },
            Npcs = new() { new WorldMeta.NpcPlacement { Key = "kupiec_bogdan", X = 1 } },
            Zones = new() { new SafeZone { Name = "Rynek", MinX = -4, MaxX = 12, MaxY = 90 } },
        });
        var claims = new Claims.ClaimManager();
        claims.AddOrTogglePost(1, 0, 0, 40, 0, out _);
        claims.AddOrTogglePost(1, 0, 9, 40, 9, out _);
        claims.Save(name);
    }

    private static void AssertSameWorld(string name)
    {
        var w = new World.World();
        Assert.True(SaveManager.Load(w, name));
        Assert.Equal(987654321012, w.BaseSeed);
        Assert.Equal(new[] { 0, 2 }, w.EditedDimensions().Order());
        Assert.Equal((ushort)BlockId.Planks, w.EditAtInDim(0, 1, 50, 2));
        Assert.Equal((ushort)BlockId.Glass, w.EditAtInDim(2, 5, 40, -5));
        // The same coordinates as the glass edit read as Air in dimension 0, so an edit stays in
        // the dimension it was made in.
        Assert.Equal((ushort)BlockId.Air, w.EditAtInDim(0, 5, 40, -5));
        var meta = WorldMetaStore.Load(name);
        Assert.Equal(("Nether", 40, -12), (meta.Theme, meta.PortalHub[0], meta.PortalHub[1]));
        Assert.Equal(new[] { 10.5f, 64f, -3.5f }, meta.Spawn);
        Assert.Equal(("kupiec_bogdan", 12), (Assert.Single(meta.Npcs).Key, Assert.Single(meta.Zones).MaxX));
        var claims = new Claims.ClaimManager();
        claims.Load(name);
        // The plot was posted at corners (0,40,0) and (9,40,9), so (5,40,5) is inside it: owner 1
        // may edit there and player 2 may not.
        Assert.Equal((true, false), (claims.CanEdit(1, 0, 5, 40, 5), claims.CanEdit(2, 0, 5, 40, 5)));
    }

    [Fact]
    public void WorldSaveLoadExportAndImportKeepEditsPerDimensionAndMeta()
    {
        SaveWorld("Moja wyspa");
        AssertSameWorld("Moja wyspa");
        var none = WorldMetaStore.Load("nie ma takiego");
        // Metadata for a world with no saved meta loads with schema 1 and a null theme instead of
        // failing.
        Assert.Equal((1, null), (none.Schema, none.Theme));

        PlayerStateSave.Save("Moja wyspa", "hero", new Vector3(3, 70, 3), 0);
        string zip = WorldFiles.ExportWorld("Moja wyspa");
        // Import must return at least 4 for the copy to count as whole.
        Assert.True(WorldFiles.ImportWorld(zip, "Kopia wyspy") >= 4);
        AssertSameWorld("Kopia wyspy");

        // A template gives new worlds the same files, but not the players' positions.
        string key = WorldTemplateStore.SaveAsTemplate("Moja wyspa", "Wzór wyspy");
        Assert.True(WorldTemplateStore.Materialize(key, "Z wzoru"));
        AssertSameWorld("Z wzoru");
        Assert.False(PlayerStateSave.Load("Z wzoru", "hero").Valid);
        // An unknown template key makes Materialize return false.
        Assert.False(WorldTemplateStore.Materialize("brak", "Inny"));

        // The dedicated server's hand-off to its next start after /newworld.
        ServerWorldConfig.Save("Nowy świat", 9_000_000_000L);
        // This seed is also beyond the int range, checking the long survives the hand-off.
        Assert.True(ServerWorldConfig.TryLoad(out string name, out long seed));
        Assert.Equal(("Nowy świat", 9_000_000_000L), (name, seed));
    }

    [Fact]
    public void BanByIdentityOrIpRefusesThePeerAndUnbanLiftsIt()
    {
        string list = Path.Combine(GameHost.FreshUserDir(), "banlist.txt");
        BanList.Add("id", "c0ffee", "spam");
        BanList.Add("ip", "10.1.2.3", "oszust");
        // As NetSync asks: at connect by address only, in the handshake with the identity too.
        Assert.Equal("oszust", BanList.BannedReason("10.1.2.3", null));
        // A peer whose address is not banned is still refused by its identity, and the reason
        // given is the reason stored with that entry.
        Assert.Equal("spam", BanList.BannedReason("10.9.9.9", "c0ffee"));
        Assert.Null(BanList.BannedReason("10.9.9.9", "other"));
        Assert.Contains("ip|10.1.2.3|oszust", File.ReadAllText(list));

        // Remove returns the number of entries it dropped, here the one address entry.
        Assert.Equal(1, BanList.Remove("10.1.2.3"));
        Assert.Null(BanList.BannedReason("10.1.2.3", null));
        Assert.Equal("spam", BanList.BannedReason(null, "c0ffee"));
        Assert.Equal(1, BanList.Remove("c0ffee"));
        Assert.Null(BanList.BannedReason(null, "c0ffee"));
        Assert.DoesNotContain("c0ffee", File.ReadAllText(list));
    }

    [Fact]
    public void AdminPasswordCheckAcceptsOnlyTheConfiguredPassword()
    {
        string dir = GameHost.FreshUserDir();
        System.Environment.SetEnvironmentVariable("QQ_ADMIN_PASSWORD", null);
        try
        {
            // With neither the environment variable nor a config file, neither an empty password
            // nor "admin" is accepted.
            GameHost.Capture(AdminAuth.InitForServer);
            Assert.False(AdminAuth.Verify(""));
            Assert.False(AdminAuth.Verify("admin"));

            File.WriteAllText(Path.Combine(dir, "server_admin.cfg"), "[admin]\npassword=\"Tajne-Hasło\"\n");
            AdminAuth.InitForServer();
            Assert.True(AdminAuth.Verify("Tajne-Hasło"));
            // The match is exact: a different case, a trailing space and null are all rejected.
            Assert.False(AdminAuth.Verify("tajne-hasło") || AdminAuth.Verify("Tajne-Hasło ") || AdminAuth.Verify(null));

            System.Environment.SetEnvironmentVariable("QQ_ADMIN_PASSWORD", "z-otoczenia");
            AdminAuth.InitForServer();
            Assert.True(AdminAuth.Verify("z-otoczenia"));
            // Once the environment variable is set it replaces the config file's password, which
            // then no longer verifies.
            Assert.False(AdminAuth.Verify("Tajne-Hasło"));
        }
        finally { System.Environment.SetEnvironmentVariable("QQ_ADMIN_PASSWORD", null); }
    }
}
