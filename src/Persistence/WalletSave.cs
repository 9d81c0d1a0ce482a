using System.Text;
using Godot;
using QubeQraft.Character;

namespace QubeQraft.Persistence;

/// <summary>
/// Per-character persistence for the Mana Crystal WALLET, kept in a
/// small sidecar file `user://characters/<name>.wallet` next to the `<name>.dat` character
/// save (extends the save without touching the existing file format). The
/// wallet is character wealth, independent of which world is loaded.
/// Format (binary, little-endian): magic 'QQCW' · version u32 · count u32 · count ×
/// { pascal-string key, i64 amount } · v2: pascal outfit key · u32 n · n × pascal owned outfit.
/// </summary>
public static class WalletSave
{
    private const string Dir = "user://characters";
    private const uint Magic = 0x51_51_43_57; // 'QQCW'
    /// <summary>
    /// v1 files still load; they only lack the outfit fields.
    /// </summary>
    private const uint Version = 2; // v2 = + OutfitKey/OwnedOutfits (#398)

    private static string PathFor(string name) => $"{Dir}/{Sanitize(name)}.wallet";

    public static void Save(string name, CharacterStats c)
    {
        if (c == null) return;
        if (!DirAccess.DirExistsAbsolute(Dir)) DirAccess.MakeDirRecursiveAbsolute(Dir);
        using var f = FileAccess.Open(PathFor(name), FileAccess.ModeFlags.Write);
        if (f == null) return;
        f.Store32(Magic);
        f.Store32(Version);
        f.Store32((uint)c.Wallet.Count);
        foreach (var kv in c.Wallet)
        {
            f.StorePascalString(kv.Key);
            f.Store64((ulong)kv.Value);
        }
        // v2: the selected outfit and the owned-outfit wardrobe.
        f.StorePascalString(c.OutfitKey ?? string.Empty);
        f.Store32((uint)c.OwnedOutfits.Count);
        foreach (string key in c.OwnedOutfits) f.StorePascalString(key);
    }

    public static void Load(string name, CharacterStats c)
    {
        if (c == null) return;
        string path = PathFor(name);
        if (!FileAccess.FileExists(path)) return;
        using var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        if (f == null || f.Get32() != Magic) return;
        // A version is read here, unlike the other sidecars, because v2 adds fields after the
        // wallet entries.
        uint version = f.Get32();
        int count = (int)f.Get32();
        // Cleared only after the magic check, so a foreign or missing file keeps the current
        // wallet.
        c.Wallet.Clear();
        for (int i = 0; i < count; i++)
        {
            string key = f.GetPascalString();
            long amount = (long)f.Get64();
            if (!string.IsNullOrEmpty(key)) c.Wallet[key] = amount;
        }
        // On a v1 file the outfit and wardrobe stay as they were in memory.
        if (version >= 2)
        {
            string outfit = f.GetPascalString();
            if (!string.IsNullOrEmpty(outfit)) c.OutfitKey = outfit;
            int n = (int)f.Get32();
            // The wardrobe is replaced, not merged, when a v2 file is read.
            c.OwnedOutfits.Clear();
            for (int i = 0; i < n; i++)
            {
                string key = f.GetPascalString();
                if (!string.IsNullOrEmpty(key)) c.OwnedOutfits.Add(key);
            }
        }
    }

    private static string Sanitize(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "hero";
        var sb = new StringBuilder();
        foreach (char c in name)
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.ToString();
    }
}
