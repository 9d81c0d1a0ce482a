using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using QubeQraft.Character;
using QubeQraft.Character.Security;

namespace QubeQraft.Persistence;

/// <summary>
/// The character save `user://characters/<name>.dat`, signed with the install's character key
/// (CharacterSecurity): magic 'QQCH' · version u32 · pascal name · pascal classKey · i32 level ·
/// i64 exp · i32 skillPoints · u32 n · n × pascal node · i32 health · i32 mana · f32 stamina ·
/// pascal scheme · u32 sigLen · signature bytes. The signature covers CharacterCanonical.Bytes.
/// A save whose signature does not verify loads marked Untrusted — or not at all while
/// RejectUntrusted (--official) is set. Wallet, reputation, inventory, quests and professions
/// live in their own sidecars.
/// </summary>
public static class CharacterSaveManager
{
    private const string Dir = "user://characters";
    private const uint Magic = 0x51_51_43_48; // 'QQCH'
    private const uint Version = 1;

    /// <summary>--official: untrusted saves are refused (Load returns null).</summary>
    public static bool RejectUntrusted;

    private static string PathFor(string name) => $"{Dir}/{Sanitize(name)}.dat";

    public static bool Exists(string name) => FileAccess.FileExists(PathFor(name));

    public static void Save(CharacterStats c)
    {
        if (c == null) return;
        if (!DirAccess.DirExistsAbsolute(Dir)) DirAccess.MakeDirRecursiveAbsolute(Dir);
        // An untrusted character is written without a signature, so a load-and-save never turns
        // it into a trusted one.
        string scheme = "";
        byte[] sig = Array.Empty<byte>();
        if (!c.Untrusted)
        {
            try
            {
                var crypto = CharacterSecurity.Instance;
                sig = crypto.Sign(CharacterCanonical.Bytes(c));
                scheme = crypto.Scheme;
            }
            catch (Exception ex)
            {
                GD.PushWarning("Podpis postaci nieudany: " + ex.Message);
                scheme = "";
                sig = Array.Empty<byte>();
            }
        }
        string path = PathFor(c.Name);
        string tmp = SaveIo.TempPath(path);
        using (var f = FileAccess.Open(tmp, FileAccess.ModeFlags.Write))
        {
            if (f == null) return;
            f.Store32(Magic);
            f.Store32(Version);
            f.StorePascalString(c.Name ?? "");
            f.StorePascalString(c.ClassKey ?? "");
            f.Store32((uint)c.Level);
            f.Store64((ulong)c.Exp);
            f.Store32((uint)c.SkillPoints);
            var nodes = new List<string>(c.UnlockedNodes);
            f.Store32((uint)nodes.Count);
            foreach (string n in nodes) f.StorePascalString(n);
            f.Store32((uint)c.Health);
            f.Store32((uint)c.Mana);
            f.StoreFloat(c.Stamina);
            f.StorePascalString(scheme);
            f.Store32((uint)sig.Length);
            f.StoreBuffer(sig);
        }
        SaveIo.ReplaceAtomic(tmp, path);
    }

    /// <summary>The saved character, or null when missing, unreadable, or untrusted while
    /// RejectUntrusted.</summary>
    public static CharacterStats Load(string name)
    {
        string path = PathFor(name);
        if (!FileAccess.FileExists(path)) return null;
        CharacterStats c;
        string scheme;
        byte[] sig;
        try
        {
            using var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
            if (f == null || f.Get32() != Magic) return null;
            f.Get32(); // version
            string savedName = f.GetPascalString();
            string classKey = f.GetPascalString();
            c = CharacterStats.CreateForClass(classKey, savedName);
            c.Level = Math.Clamp((int)f.Get32(), 1, CharacterStats.MaxLevel);
            c.Exp = (long)f.Get64();
            c.SkillPoints = (int)f.Get32();
            int n = (int)f.Get32();
            if (n < 0 || n > 100_000) return null;
            for (int i = 0; i < n; i++) c.UnlockedNodes.Add(f.GetPascalString());
            int health = (int)f.Get32();
            int mana = (int)f.Get32();
            float stamina = f.GetFloat();
            scheme = f.GetPascalString();
            int sigLen = (int)f.Get32();
            if (sigLen < 0 || sigLen > 4096) return null;
            sig = sigLen > 0 ? f.GetBuffer(sigLen) : Array.Empty<byte>();

            // Stats follow the restored level and nodes; the saved vitals then replace the full
            // bars (equipment is added later by the caller's Recompute).
            c.Recompute(full: true);
            if (health > 0) c.Health = health;
            c.Mana = Math.Max(0, mana);
            c.Stamina = Math.Max(0f, stamina);
        }
        catch (Exception ex)
        {
            GD.PushError($"Postać '{name}' nieczytelna ({ex.Message}).");
            return null;
        }

        c.Untrusted = !Verify(c, scheme, sig);
        if (c.Untrusted)
        {
            GD.PushWarning($"Postać '{name}': podpis nie pasuje — zapis niezaufany.");
            if (RejectUntrusted) return null;
        }
        // An unpurchased lite build plays no character above its cap, whatever the save says.
        if (Core.Entitlements.LiteCapped && c.Level > Core.Entitlements.LiteLevelCap)
        { c.Level = Core.Entitlements.LiteLevelCap; c.Recompute(); }
        return c;
    }

    /// <summary>Current layout first, then the pre-multi-class layout (v1) of older saves.</summary>
    private static bool Verify(CharacterStats c, string scheme, byte[] sig)
    {
        if (sig == null || sig.Length == 0) return false;
        try
        {
            var crypto = CharacterSecurity.Instance;
            if (scheme != crypto.Scheme) return false;
            return crypto.Verify(CharacterCanonical.Bytes(c), sig)
                || crypto.Verify(CharacterCanonical.Bytes(c, 1), sig);
        }
        catch (Exception ex)
        {
            GD.PushWarning("Weryfikacja postaci nieudana: " + ex.Message);
            return false;
        }
    }

    /// <summary>Character file name, as the sidecar saves map it (blank → "hero").</summary>
    internal static string Sanitize(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "hero";
        var sb = new StringBuilder();
        foreach (char c in name)
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.ToString();
    }
}
