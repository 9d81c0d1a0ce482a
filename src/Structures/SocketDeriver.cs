using System.Text;
using Godot;

namespace QubeQraft.Structures
{
    /// <summary>
    /// Derywuje sockety ścian structure template z jego wolumenu voxel: dla każdej ściany ciąg
    /// pełne/puste komórek.
    /// </summary>
    public static class SocketDeriver
    {
        /// <summary>Sockety wszystkich ścian: NegX, PosX, NegY, PosY, NegZ, PosZ — indeks odpowiada
        /// <see cref="Dir6"/>.</summary>
        public static string[] FaceSockets(ushort[] dense, Vector3I size)
        {
            // Slot i is FaceSocket for (Dir6)i, so the order follows Dir6's numbering.
            var sockets = new string[6];
            for (int i = 0; i < 6; i++)
                sockets[i] = FaceSocket(dense, size, (Dir6)i);
            return sockets;
        }

        /// <summary>
        /// Jeden socket ściany: [yMax, zMax] dla ściany X (oś poprzeczna = Z pozioma, Y pionowo), analogicznie
        /// [xMax, zMax] dla ściany Y i [xMax, yMax] dla ściany Z. Wartość elementu to 1 dla niepustego, 0 dla powietrza.
        /// </summary>
        public static string FaceSocket(ushort[] dense, Vector3I size, Dir6 dir)
        {
            var sb = new StringBuilder();
            switch (dir)
            {
                case Dir6.NegX:
                case Dir6.PosX:
                {
                    // PosX reads the slab at x = size.X - 1 and NegX reads x = 0; NegY and NegZ
                    // read index 0. So the X faces follow the same rule as Y and Z.
                    int wallX = dir == Dir6.PosX ? size.X - 1 : 0;
                    for (int y = 0; y < size.Y; y++)
                        for (int z = 0; z < size.Z; z++)
                            Append(sb, dense[StructureVolume.Index(wallX, y, z, size)]);
                    break;
                }
                case Dir6.NegY:
                case Dir6.PosY:
                {
                    int wallY = dir == Dir6.PosY ? size.Y - 1 : 0;
                    // For Y faces, x is the outer loop and z the inner one.
                    for (int x = 0; x < size.X; x++)
                        for (int z = 0; z < size.Z; z++)
                            Append(sb, dense[StructureVolume.Index(x, wallY, z, size)]);
                    break;
                }
                default:
                {
                    int wallZ = dir == Dir6.PosZ ? size.Z - 1 : 0;
                    // For Z faces, x is the outer loop and y the inner one.
                    for (int x = 0; x < size.X; x++)
                        for (int y = 0; y < size.Y; y++)
                            Append(sb, dense[StructureVolume.Index(x, y, wallZ, size)]);
                    break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Czy dana ściana ma wolną komórkę (chociaż jedną dziurę).
        /// </summary>
        public static bool FaceIsOpen(ushort[] dense, Vector3I size, Dir6 dir)
        {
            switch (dir)
            {
                case Dir6.NegX:
                case Dir6.PosX:
                {
                    // The same slab choice as FaceSocket, so the two methods agree on which side
                    // is which.
                    int wallX = dir == Dir6.PosX ? size.X - 1 : 0;
                    for (int y = 0; y < size.Y; y++)
                        for (int z = 0; z < size.Z; z++)
                            if (dense[StructureVolume.Index(wallX, y, z, size)] == 0) return true;
                    // An empty face (size 0 on an axis) has no cells and is reported as closed.
                    return false;
                }
                case Dir6.NegY:
                case Dir6.PosY:
                {
                    int wallY = dir == Dir6.PosY ? size.Y - 1 : 0;
                    for (int x = 0; x < size.X; x++)
                        for (int z = 0; z < size.Z; z++)
                            if (dense[StructureVolume.Index(x, wallY, z, size)] == 0) return true;
                    return false;
                }
                default:
                {
                    int wallZ = dir == Dir6.PosZ ? size.Z - 1 : 0;
                    for (int x = 0; x < size.X; x++)
                        for (int y = 0; y < size.Y; y++)
                            if (dense[StructureVolume.Index(x, y, wallZ, size)] == 0) return true;
                    return false;
                }
            }
        }

        private static void Append(StringBuilder sb, ushort id)
        {
            sb.Append(id == 0 ? '0' : '1');
            // Every entry, including the last, is followed by a comma, so sockets of equal size
            // compare directly as strings.
            sb.Append(',');
        }
    }
}
