using System.Collections.Generic;
using System.IO;

namespace QubeQraft.Character.Security;

/// <summary>
/// Canonical, deterministic byte encoding of everything that makes a character what they
/// are: identity, level, and every allocated node. Field order, integer widths, and string
/// encoding are pinned by version-byte; never change without bumping <see cref="Version"/>.
/// </summary>
public static class CharacterCanonical
{
    public const byte Version = 2;

    public static byte[] Bytes(CharacterStats c) => Bytes(c, Version);

    /// <param name="version">1 reproduces the pre-multi-class signing layout (no unlocked
    /// nodes); used to verify characters saved before the multi-class upgrade.</param>
    public static byte[] Bytes(CharacterStats c, byte version)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            // The version byte leads so a verifier can tell which layout produced the bytes.
            w.Write(version);
            // Null strings encode as empty, so a null name and an empty name sign identically.
            w.Write(c.Name ?? string.Empty);
            w.Write(c.ClassKey ?? string.Empty);
            w.Write(c.Level);
            w.Write(c.Exp);
            w.Write(c.SkillPoints);
            if (version >= 2)
            {
                // Copied and sorted ordinally so the set's iteration order never changes the
                // bytes; e.g. {"b","a"} and {"a","b"} encode the same.
                var nodes = new List<string>(c.UnlockedNodes);
                nodes.Sort(System.StringComparer.Ordinal);
                // Count precedes the ids so a reader knows where the list ends.
                w.Write(nodes.Count);
                foreach (var id in nodes) w.Write(id);
            }
        }
        return ms.ToArray();
    }
}
