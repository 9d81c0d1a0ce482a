/*
 * Converts a StructureTemplate to and from one JSON object through the private Doc shape, whose
 * field order sets the write order: header fields first, then spawns, zones and mob groups, and
 * palette and RLE last. Deserialize reads the whole object, checks the size and that the RLE
 * covers the volume exactly, then copies everything into a template. DeserializeMeta uses that
 * write order to read only the header with a forward-only reader, trying a short prefix before the
 * full text.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Godot;

namespace QubeQraft.Structures;

/// <summary>
/// Format pliku szablonu (<c>user://templates/&lt;key&gt;.json</c>, <c>res://data/templates/&lt;key&gt;.json</c>):
/// jeden obiekt JSON; nagłówek (key, displayName, author, tileSet, isModule, size [x,y,z], groundY)
/// na początku, potem spawny/strefy/grupy, na końcu paleta i RLE wolumenu.
/// </summary>
public static class TemplateJson
{
    /// <summary>Tani nagłówek szablonu (lista biblioteki bez dekodowania wolumenu).</summary>
    public sealed class Meta
    {
        public string Key;
        public string TileSet;
        public bool IsModule;
        public Vector3I Size;
    }

    /// <summary>Kształt pliku; kolejność pól = kolejność zapisu (nagłówek najpierw).</summary>
    private sealed class Doc
    {
        public string Key;
        public string DisplayName;
        public string Author;
        public string TileSet;
        public bool IsModule;
        /// <summary>
        /// Written as a three-element [x,y,z] array; SizeOf rejects any other length on read.
        /// </summary>
        public int[] Size;
        public int GroundY;
        public TemplateSpawn[] Spawns;
        public TemplateZone[] Zones;
        public TemplateMobGroup[] MobGroups;
        public string[] Palette;
        public int[] VolumeRle;
    }

    /// <summary>
    /// Fields are written in camelCase, and members that are null are left out, so a template
    /// without a tile set has no tileSet entry at all.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions
    {
        IncludeFields = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Names match case-insensitively, and comments and trailing commas are accepted, so
    /// hand-edited files still load.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static string Serialize(StructureTemplate t)
    {
        var d = new Doc
        {
            Key = t.Key,
            DisplayName = t.DisplayName,
            Author = t.Author,
            TileSet = t.TileSet,
            IsModule = t.IsModule,
            Size = new[] { t.Size.X, t.Size.Y, t.Size.Z },
            GroundY = t.GroundY,
            Spawns = t.Spawns,
            Zones = t.Zones,
            MobGroups = t.MobGroups,
            Palette = t.Palette,
            VolumeRle = t.VolumeRle,
        };
        return JsonSerializer.Serialize(d, WriteOptions);
    }

    /// <summary>Pełny szablon. Rzuca przy złym JSON-ie albo RLE niezgodnym z rozmiarem.</summary>
    public static StructureTemplate Deserialize(string json)
    {
        // The literal JSON text null deserializes to a null Doc, which is turned into an exception
        // here.
        var d = JsonSerializer.Deserialize<Doc>(json, ReadOptions)
            ?? throw new InvalidDataException("pusty szablon (null)");
        var size = SizeOf(d.Size);
        // Validation runs before the template is built, so a bad size or RLE throws and no
        // template is returned.
        CheckVolume(d.Palette, d.VolumeRle, size);
        return new StructureTemplate
        {
            Key = d.Key,
            DisplayName = d.DisplayName,
            Author = d.Author,
            TileSet = d.TileSet,
            IsModule = d.IsModule,
            Size = size,
            Palette = d.Palette ?? new[] { StructureVolume.NameOf(0) },
            VolumeRle = d.VolumeRle ?? Array.Empty<int>(),
            GroundY = d.GroundY,
            Spawns = d.Spawns,
            Zones = d.Zones,
            MobGroups = d.MobGroups,
        };
    }

    /// <summary>Sam nagłówek; czyta zwykle tylko początek pliku (Serialize zapisuje go najpierw).</summary>
    public static Meta DeserializeMeta(string json)
    {
        if (json == null) throw new ArgumentNullException(nameof(json));
        // A short prefix usually holds the whole header; a hand-written file with the header at the
        // end is read in full.
        const int prefixChars = 8192;
        // The prefix is read with isFinal false, so running out of data mid-token makes
        // TryReadMeta return false instead of throwing. For example, a 20000-character file with
        // its header near the top returns here; if the prefix ends before size, the full text is
        // read.
        if (json.Length > prefixChars && TryReadMeta(Encoding.UTF8.GetBytes(json.Substring(0, prefixChars)), false, out var quick))
            return quick;
        // With isFinal true, reaching the closing brace returns whatever header fields were found,
        // leaving the others at their defaults.
        if (TryReadMeta(Encoding.UTF8.GetBytes(json), true, out var full))
            return full;
        throw new InvalidDataException("nagłówek szablonu niekompletny");
    }

    private static bool TryReadMeta(byte[] utf8, bool isFinal, out Meta meta)
    {
        // A fresh Meta on every call keeps values read from the prefix attempt out of the full
        // read.
        meta = new Meta();
        var options = new JsonReaderOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        var r = new Utf8JsonReader(utf8, isFinal, new JsonReaderState(options));
        // Only key, isModule and size count toward the early return; tileSet is optional because
        // Serialize may omit it.
        bool key = false, module = false, size = false;
        if (!r.Read()) return false;
        if (r.TokenType != JsonTokenType.StartObject) throw new InvalidDataException("szablon nie jest obiektem JSON");
        while (r.Read())
        {
            if (r.TokenType == JsonTokenType.EndObject) return true;
            // A token other than a property name at this depth means the data ran out or is
            // malformed, so the caller falls back.
            if (r.TokenType != JsonTokenType.PropertyName) return false;
            string name = r.GetString() ?? "";
            if (!r.Read()) return false;
            if (name.Equals("key", StringComparison.OrdinalIgnoreCase))
            {
                meta.Key = r.TokenType == JsonTokenType.Null ? null : r.GetString();
                key = true;
            }
            else if (name.Equals("tileSet", StringComparison.OrdinalIgnoreCase))
            {
                meta.TileSet = r.TokenType == JsonTokenType.Null ? null : r.GetString();
            }
            else if (name.Equals("isModule", StringComparison.OrdinalIgnoreCase))
            {
                // Any token other than true, including false, null or a string, gives false.
                meta.IsModule = r.TokenType == JsonTokenType.True;
                module = true;
            }
            else if (name.Equals("size", StringComparison.OrdinalIgnoreCase))
            {
                if (r.TokenType != JsonTokenType.StartArray) throw new InvalidDataException("size musi być tablicą [x,y,z]");
                var v = new int[3];
                int n = 0;
                while (true)
                {
                    if (!r.Read()) return false;
                    if (r.TokenType == JsonTokenType.EndArray) break;
                    // Elements beyond the third are read and dropped, and missing ones stay zero,
                    // so [4,5] gives (4,5,0). GetInt32 throws on a non-number.
                    if (n < 3) v[n] = r.GetInt32();
                    n++;
                }
                meta.Size = new Vector3I(v[0], v[1], v[2]);
                size = true;
            }
            else if (!r.TrySkip()) return false;
            // Serialize writes tileSet (or leaves it out when null) before size, so once key, isModule
            // and size are known the rest of the file is not needed.
            if (key && module && size) return true;
        }
        // Read ran out before the closing brace, which is the usual case for a prefix that is cut
        // short.
        return false;
    }

    private static Vector3I SizeOf(int[] s)
    {
        if (s == null || s.Length != 3) throw new InvalidDataException("size musi być tablicą [x,y,z]");
        return new Vector3I(s[0], s[1], s[2]);
    }

    /// <summary>Sprawdza, że RLE pokrywa dokładnie wolumen i wskazuje tylko istniejące wpisy palety.</summary>
    private static void CheckVolume(string[] palette, int[] rle, Vector3I size)
    {
        // Zero or negative sizes are rejected before the cell count is computed.
        if (size.X <= 0 || size.Y <= 0 || size.Z <= 0)
            throw new InvalidDataException($"zły rozmiar {size.X}×{size.Y}×{size.Z}");
        // The product is computed in long, because 2000×2000×2000 is 8e9 and would overflow int.
        long total = (long)size.X * size.Y * size.Z, at = 0;
        int pal = palette?.Length ?? 0;
        if (rle != null)
        {
            // The RLE is a list of (run length, palette index) pairs. For example, with palette
            // ["a","b"] and size 2×2×2, [3,0,5,1] gives runs of 3 and 5, which cover all 8 cells.
            if (rle.Length % 2 != 0) throw new InvalidDataException("RLE ma nieparzystą długość");
            for (int k = 0; k < rle.Length; k += 2)
            {
                if (rle[k] < 0 || rle[k + 1] < 0 || rle[k + 1] >= pal)
                    throw new InvalidDataException($"RLE: zły wpis {k / 2}");
                at += rle[k];
            }
        }
        // Coverage must be exact. A null RLE leaves at at 0, and every valid size has at least one
        // cell, so it always fails here.
        if (at != total) throw new InvalidDataException($"RLE pokrywa {at} z {total} komórek");
    }
}
