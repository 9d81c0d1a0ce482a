using Godot;
using QubeQraft.World;

namespace QubeQraft.Persistence;

/// <summary>
/// Podgląd mapy do menu: widok z góry 128×128 bloków wokół punktu (wczytane kolumny),
/// zapisany jako `user://saves/<name>.map.png`.
/// </summary>
public static class WorldThumbnail
{
    private const string Dir = "user://saves";
    private const int Size = 128;

    public static void Render(World.World world, string worldName, Vector3 focus)
    {
        if (world == null) return;
        if (!DirAccess.DirExistsAbsolute(Dir)) DirAccess.MakeDirRecursiveAbsolute(Dir);
        var img = Image.CreateEmpty(Size, Size, false, Image.Format.Rgb8);
        // The focus lands at the image centre: focus X = 10 gives x0 = -54, covering -54..73.
        int x0 = Mathf.FloorToInt(focus.X) - Size / 2, z0 = Mathf.FloorToInt(focus.Z) - Size / 2;
        var empty = new Color(0.06f, 0.07f, 0.09f);
        for (int py = 0; py < Size; py++)
            for (int px = 0; px < Size; px++)
            {
                // Image columns follow world X and rows follow world Z.
                int wx = x0 + px, wz = z0 + py;
                Color col = empty;
                if (world.IsColumnLoaded(wx, wz))
                {
                    // GetSurfaceY zwraca wysokość stania, czyli blok NAD najwyższym litym.
                    int top = world.GetSurfaceY(wx, wz) - 1;
                    ushort id = world.GetBlock(wx, top, wz);
                    // The top >= 0 test covers columns with nothing solid, where top is -1.
                    if (top >= 0 && id != Blocks.Air)
                    {
                        col = Blocks.Get(id).TopColor;
                        // Cieniowanie wysokością jak na minimapie.
                        float h = Mathf.Clamp((top - 24) / 60f, -0.25f, 0.25f);
                        col = h >= 0 ? col.Lerp(Colors.White, h) : col.Lerp(Colors.Black, -h);
                    }
                }
                img.SetPixel(px, py, col);
            }
        string path = $"{Dir}/{WorldMetaStore.Sanitize(worldName)}.map.png";
        // A failed save only warns and never reaches the caller.
        if (img.SavePng(path) != Error.Ok) GD.PushWarning("WorldThumbnail: nie zapisano " + path);
    }
}
