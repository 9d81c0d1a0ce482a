using System;

namespace QubeQraft.World;

/// <summary>
/// Hub portali w Overworldzie: rząd gotowych portali wzdłuż +X, po jednym na każdy wymiar
/// z DimensionDb, każdy w ramie ze swojego bloku ramy na marmurowym placyku. Bez zapisanej
/// pozycji hub stoi przy spawnie. Portal, który już stoi, nie jest stawiany ponownie.
/// </summary>
public static class SpawnPortalHub
{
    /// <summary>Odstęp między początkami sąsiednich ram (rama 4 + przerwa 2).</summary>
    private const int Spacing = 6;

    public static void Build(Net.NetSync net, World world, int? hubX, int? hubZ)
    {
        if (net == null || world == null || world.Dimension != 0) return;
        int hx = hubX ?? World.HubX - 6;
        int hz = hubZ ?? World.HubZ + 6;
        int i = 0;
        world.BeginBulkEdit();
        try
        {
            foreach (var def in DimensionDb.All())
            {
                int px = hx + i * Spacing;
                i++;
                int ground = 0;
                for (int x = px; x <= px + 3; x++) ground = Math.Max(ground, world.GroundSurfaceY(x, hz));
                int feet = ReturnPortalBuilder.SafeFeetY(ground, world.Theme);
                // The lower-left portal cell tells an already standing gate.
                if (world.EditAtInDim(0, px + 1, feet, hz) == Blocks.ReturnPortal) continue;
                ReturnPortalBuilder.BuildGate((x, y, z, id) => net.ForceEditInDim(0, x, y, z, id),
                    px, hz, feet, ReturnPortalBuilder.FrameId(def), (ushort)BlockId.Marble,
                    px - 1, px + 4, hz - 1, hz + 1);
            }
        }
        finally { world.EndBulkEdit(); }
    }
}
