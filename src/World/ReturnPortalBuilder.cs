using System;
using Godot;

namespace QubeQraft.World;

/// <summary>
/// Portal powrotny w wymiarze: rama 4×5 z bloku ramy wymiaru w płaszczyźnie z = 11
/// (x 7..10), wnętrze 2×3 z bloków portalu, pod spodem plac z bloku ramy na całym chronionym
/// prostokącie hubu (x 6..11, z 6..12) z wolnym miejscem nad nim, więc gracz z
/// FindSafeSpawn(8, 8) staje przed portalem. Deterministyczne i bez silnika: host i serwer
/// liczą to samo miejsce z ziarna, a <see cref="ProbeCell"/> zawiera
/// <see cref="Blocks.ReturnPortal"/>, gdy portal już stoi.
/// </summary>
public static class ReturnPortalBuilder
{
    private const int FrameX0 = 7, FrameZ = 11;
    private const int PadX0 = World.HubX - 2, PadX1 = World.HubX + 3, PadZ0 = World.HubZ - 2, PadZ1 = World.HubZ + 4;
    /// <summary>Wolne komórki nad placem (stopy, głowa i jeszcze dwie).</summary>
    internal const int Clearance = 4;

    /// <summary>Wysokość stóp przy portalu wymiaru def dla ziarna Overworldu baseSeed.</summary>
    public static int FeetY(long baseSeed, DimensionDefinition def)
    {
        var theme = WorldGenerator.ThemeFromKey(def?.Generator);
        long seed = baseSeed ^ (def?.SeedSalt ?? 0L);
        // The same generator World.SwitchDimension builds, so this equals GroundSurfaceY(8, 8).
        var gen = new WorldGenerator((int)seed, theme);
        return SafeFeetY(gen.SurfaceHeight(World.HubX, World.HubZ) + 1, theme);
    }

    /// <summary>Stopy nad morzem wody, lawy lub lodu motywu i tak, by rama zmieściła się w chunku.</summary>
    public static int SafeFeetY(int groundY, WorldTheme theme)
    {
        int feet = groundY;
        int fluidTop = WorldGenerator.FluidTop(theme, WorldParams.SeaLevel);
        if (fluidTop >= 0) feet = Math.Max(feet, fluidTop + 1);
        return Math.Clamp(feet, 2, Chunk.HeightBlocks - 1 - Clearance);
    }

    /// <summary>Dolna lewa komórka wnętrza portalu.</summary>
    public static Vector3I ProbeCell(int feetY) => new Vector3I(FrameX0 + 1, feetY, FrameZ);

    /// <summary>Blok ramy wymiaru; nieznana nazwa = obsydian.</summary>
    public static ushort FrameId(DimensionDefinition def)
    {
        ushort id = Blocks.IdFromName(def?.FrameBlock);
        return id != 0 ? id : (ushort)BlockId.Obsidian;
    }

    public static void Build(Action<int, int, int, ushort> set, int feetY, ushort frameId)
        => BuildGate(set, FrameX0, FrameZ, feetY, frameId, frameId, PadX0, PadX1, PadZ0, PadZ1);

    /// <summary>
    /// Plac padId (x padX0..padX1, z padZ0..padZ1) na feetY−1 z powietrzem nad nim, a na nim
    /// rama frameId x x0..x0+3 w płaszczyźnie z, wnętrze z bloków portalu.
    /// </summary>
    internal static void BuildGate(Action<int, int, int, ushort> set, int x0, int z, int feetY, ushort frameId,
        ushort padId, int padX0, int padX1, int padZ0, int padZ1)
    {
        for (int px = padX0; px <= padX1; px++)
            for (int pz = padZ0; pz <= padZ1; pz++)
            {
                // The frame's own column cells are written below, once.
                if (pz == z && px >= x0 && px <= x0 + 3) continue;
                set(px, feetY - 1, pz, padId);
                for (int y = feetY; y < feetY + Clearance; y++) set(px, y, pz, Blocks.Air);
            }
        for (int dx = 0; dx <= 3; dx++)
            for (int dy = -1; dy <= 3; dy++)
            {
                bool edge = dx == 0 || dx == 3 || dy == -1 || dy == 3;
                set(x0 + dx, feetY + dy, z, edge ? frameId : Blocks.ReturnPortal);
            }
    }
}
