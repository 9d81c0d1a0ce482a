namespace QubeQraft.World;

/// <summary>Siatka bloków, po której płyną woda i lawa (FluidSimulator).</summary>
public interface IFluidGrid
{
    ushort GetBlock(int x, int y, int z);
    /// <summary>Zapis bloku płynu z opadaniem poziomu; false = komórka niedostępna.</summary>
    bool SetFluidBlock(int x, int y, int z, ushort id, byte drop);
}
