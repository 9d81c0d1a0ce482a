namespace QubeQraft.Structures;

/// <summary>Sześć ścian wolumenu; kolejność odpowiada indeksom <see cref="SocketDeriver.FaceSockets"/>.</summary>
public enum Dir6
{
    NegX,
    PosX,
    NegY,
    PosY,
    NegZ,
    PosZ,
}
