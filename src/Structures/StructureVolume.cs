using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using QubeQraft.World;

namespace QubeQraft.Structures;

/// <summary>
/// Gęsty wolumen szablonu (ushort id bloku na komórkę) ↔ paleta nazw bloków + RLE. Czysty kod,
/// bezpieczny poza głównym wątkiem.
/// </summary>
public static class StructureVolume
{
    /// <summary>Indeks komórki: warstwami Y, w warstwie wierszami Z, X najszybciej.</summary>
    public static int Index(int x, int y, int z, Vector3I size) => (y * size.Z + z) * size.X + x;

    /// <summary>
    /// Koduje wolumen: paleta nazw bloków (indeks 0 = „Air”) i pary (długość serii, indeks palety).
    /// </summary>
    public static void Encode(ushort[] dense, out string[] palette, out int[] rle)
    {
        var names = new List<string> { NameOf(0) };
        var slot = new Dictionary<ushort, int> { [0] = 0 };
        var runs = new List<int>();
        int i = 0;
        while (i < dense.Length)
        {
            ushort id = dense[i];
            int j = i + 1;
            while (j < dense.Length && dense[j] == id) j++;
            if (!slot.TryGetValue(id, out int p))
            {
                p = names.Count;
                slot[id] = p;
                names.Add(NameOf(id));
            }
            runs.Add(j - i);
            runs.Add(p);
            i = j;
        }
        palette = names.ToArray();
        rle = runs.ToArray();
    }

    /// <summary>Odwrotność <see cref="Encode"/>. Nieznana nazwa bloku = powietrze.</summary>
    /// <exception cref="InvalidDataException">RLE nie pokrywa dokładnie wolumenu albo zły indeks palety.</exception>
    public static ushort[] Decode(string[] palette, int[] rle, Vector3I size)
    {
        if (size.X <= 0 || size.Y <= 0 || size.Z <= 0)
            throw new InvalidDataException($"zły rozmiar wolumenu {size.X}×{size.Y}×{size.Z}");
        long total = (long)size.X * size.Y * size.Z;
        if (total > int.MaxValue) throw new InvalidDataException("wolumen za duży");
        var ids = new ushort[palette?.Length ?? 0];
        for (int p = 0; p < ids.Length; p++) ids[p] = IdOf(palette[p]);
        var dense = new ushort[total];
        int at = 0;
        if (rle != null)
        {
            if (rle.Length % 2 != 0) throw new InvalidDataException("RLE ma nieparzystą długość");
            for (int k = 0; k < rle.Length; k += 2)
            {
                int run = rle[k], p = rle[k + 1];
                if (run < 0 || at + (long)run > total) throw new InvalidDataException("RLE wychodzi poza wolumen");
                if (p < 0 || p >= ids.Length) throw new InvalidDataException($"indeks palety {p} poza paletą");
                if (ids[p] != 0) Array.Fill(dense, ids[p], at, run);
                at += run;
            }
        }
        if (at != total) throw new InvalidDataException($"RLE pokrywa {at} z {total} komórek");
        return dense;
    }

    /// <summary>Nazwa bloku w palecie: nazwa <see cref="BlockId"/> (liczba dla id spoza enuma).</summary>
    public static string NameOf(ushort id) => ((BlockId)id).ToString();

    /// <summary>Nazwa z palety → id: liczba albo nazwa <see cref="BlockId"/> (bez wielkości liter); inaczej 0.</summary>
    private static ushort IdOf(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return 0;
        if (ushort.TryParse(name, out ushort n)) return n;
        return Enum.TryParse(name.Trim(), true, out BlockId id) ? (ushort)id : (ushort)0;
    }

    /// <summary>
    /// Obrót wolumenu wokół Y o <paramref name="yaw"/> ćwierćobrotów (0..3); komórka (x, z) przechodzi
    /// na (size.Z − 1 − z, x) przy każdym ćwierćobrocie. Zwraca nową tablicę i jej rozmiar.
    /// </summary>
    public static ushort[] RotateY(ushort[] dense, Vector3I size, int yaw, out Vector3I rotated)
    {
        int q = ((yaw % 4) + 4) % 4;
        rotated = q % 2 == 0 ? size : new Vector3I(size.Z, size.Y, size.X);
        if (q == 0) return dense;
        var outp = new ushort[dense.Length];
        for (int y = 0; y < size.Y; y++)
            for (int z = 0; z < size.Z; z++)
                for (int x = 0; x < size.X; x++)
                {
                    var r = RotateCell(x, z, size, q);
                    outp[Index(r.X, y, r.Y, rotated)] = dense[Index(x, y, z, size)];
                }
        return outp;
    }

    /// <summary>Komórka (x, z) wolumenu o rozmiarze <paramref name="size"/> po q ćwierćobrotach (wynik: X, Z).</summary>
    public static Vector2I RotateCell(int x, int z, Vector3I size, int q)
    {
        int sx = size.X, sz = size.Z;
        for (int k = 0; k < q; k++)
        {
            (x, z) = (sz - 1 - z, x);
            (sx, sz) = (sz, sx);
        }
        return new Vector2I(x, z);
    }
}
