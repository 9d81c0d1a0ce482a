using System;
using System.Collections.Generic;
using Godot;

namespace QubeQraft.World;

public static class VoxelTextures
{
    /// <summary>
    /// Face layers per block id, in the order side (+X), top (+Y), bottom (−Y); BuildArray and
    /// FaceTex both index as id × 3 + face.
    /// </summary>
    public const int LayersPerBlock = 3;
    /// <summary>
    /// Edge length of every face image. Loaded sprites are resized to it and generators fill
    /// exactly this square, so all array layers agree.
    /// </summary>
    private const int TexSize = 128;
    /// <summary>
    /// Per-face thumbnails keyed by id × 3 + faceKind. Entries are never evicted, so each face is
    /// built at most once through FaceTex.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> _faceTexCache = new();

    /// <summary>
    /// Built on first use through the Array property and then shared by every material created
    /// afterwards.
    /// </summary>
    private static Texture2DArray? _array;
    /// <summary>
    /// One transparent image reused for every face of any id whose Blocks entry reports Air, in
    /// both the array and FaceTex.
    /// </summary>
    private static Image? _emptyTile;

    /// <summary>
    /// The first material creation pays for building all 1566 layers (522 ids × 3). Later calls
    /// reuse the cached array.
    /// </summary>
    private static Texture2DArray Array => _array ??= BuildArray();

    /// <summary>Fully-opaque voxel material backed by the block texture array.</summary>
    public static ShaderMaterial CreateMaterial()
    {
        Shader shader = GD.Load<Shader>("res://assets/shaders/chunk_voxel.gdshader");
        var mat = new ShaderMaterial { Shader = shader };
        mat.SetShaderParameter("albedo_tex", Array);
        return mat;
    }

    public static ShaderMaterial CreateWaterMaterial()
    {
        // Water uses the same array as solid blocks. Its shader picks the layers for the water id
        // at 3 × id + face.
        Shader shader = GD.Load<Shader>("res://assets/shaders/chunk_water.gdshader");
        var mat = new ShaderMaterial { Shader = shader };
        mat.SetShaderParameter("albedo_tex", Array);
        return mat;
    }

    public static ShaderMaterial CreateLavaMaterial()
    {
        // Same pattern as the other materials, with the lava shader.
        Shader shader = GD.Load<Shader>("res://assets/shaders/chunk_lava.gdshader");
        var mat = new ShaderMaterial { Shader = shader };
        mat.SetShaderParameter("albedo_tex", Array);
        return mat;
    }

    public static ShaderMaterial CreatePortalMaterial()
    {
        // Same pattern as the other materials, with the portal shader.
        Shader shader = GD.Load<Shader>("res://assets/shaders/chunk_portal.gdshader");
        var mat = new ShaderMaterial { Shader = shader };
        mat.SetShaderParameter("albedo_tex", Array);
        return mat;
    }

    public static ShaderMaterial CreatePlantMaterial()
    {
        // Plant cards share the array. Their procedural images leave the background fully
        // transparent (alpha 0), so the shader has cut-out texels to work with.
        Shader shader = GD.Load<Shader>("res://assets/shaders/chunk_plant.gdshader");
        var mat = new ShaderMaterial { Shader = shader };
        mat.SetShaderParameter("albedo_tex", Array);
        return mat;
    }

    /// <summary>Sprite texture names keyed by [+X, +Y (top), -Y (bottom)].</summary>
    private static (string? side, string? top, string? bottom) TextureNamesFor(BlockId id)
    {
        // Maps a block to sprite base names in (side, top, bottom) order. LoadBlockImage appends
        // ".png" under the blocks folder. A name whose file is missing still falls through to the
        // procedural face.
        switch (id)
        {
            // Grass is the one standard block with a distinct top: dirt on the sides and bottom,
            // grass_top above.
            case BlockId.Grass:   return ("dirt", "grass_top", "dirt");
            case BlockId.Dirt:    return ("dirt", "dirt", "dirt");
            case BlockId.Sand:    return ("sand", "sand", "sand");
            case BlockId.Stone:   return ("stone", "stone", "stone");
            case BlockId.Cobblestone: return ("cobblestone", "cobblestone", "cobblestone");
            case BlockId.Water:   return ("water", "water", "water");
            case BlockId.Wood:    return ("log", "log", "log");
            case BlockId.Planks:  return ("planks", "planks", "planks");
            case BlockId.Obsidian:  return ("obsidian", "obsidian", "obsidian");
            case BlockId.Snow:      return ("snow", "snow", "snow");
            case BlockId.EmberStone:  return ("ember_stone", "ember_stone", "ember_stone");
            case BlockId.FrostStone:  return ("frost_stone", "frost_stone", "frost_stone");
            case BlockId.StoneBricks: return ("stone_bricks", "stone_bricks", "stone_bricks");
            case BlockId.Ice:         return ("ice", "ice", "ice");
            case BlockId.MossyBricks: return ("mossy_bricks", "mossy_bricks", "mossy_bricks");
            case BlockId.CrackedStone: return ("cracked_stone", "cracked_stone", "cracked_stone");
            case BlockId.Marble:      return ("marble", "marble", "marble");
            case BlockId.DarkBricks:  return ("dark_bricks", "dark_bricks", "dark_bricks");
            case BlockId.Glowstone:   return ("glowstone", "glowstone", "glowstone");
            case BlockId.Crystal:     return ("crystal", "crystal", "crystal");
            case BlockId.Door:        return ("door", "door", "door");
            case BlockId.Chest:       return ("chest", "chest", "chest");
            case BlockId.Lantern:     return ("lantern", "lantern", "lantern");
            case BlockId.IronOre:     return ("iron_ore", "iron_ore", "iron_ore");
            case BlockId.GoldOre:     return ("gold_ore", "gold_ore", "gold_ore");
            case BlockId.MythrilOre:  return ("mythril_ore", "mythril_ore", "mythril_ore");
            case BlockId.GemOre:      return ("gem_ore", "gem_ore", "gem_ore");

            // Tibia-inspired blocks
            case BlockId.TibiaZiemia103:            return ("tibia_ziemia_103_side", "tibia_ziemia_103_top", "tibia_ziemia_103_bottom");
            case BlockId.TibiaPytyKamienne431:      return ("tibia_pyty_kamienne_431_side", "tibia_pyty_kamienne_431_top", "tibia_pyty_kamienne_431_bottom");
            case BlockId.TibiaSnieg799:             return ("tibia_snieg_799_side", "tibia_snieg_799_top", "tibia_snieg_799_bottom");
            case BlockId.TibiaCzerwonyMur1027:      return ("tibia_czerwony_mur_1027_side", "tibia_czerwony_mur_1027_top", "tibia_czerwony_mur_1027_bottom");
            case BlockId.TibiaBielonyMur1030:       return ("tibia_bielony_mur_1030_side", "tibia_bielony_mur_1030_top", "tibia_bielony_mur_1030_bottom");
            case BlockId.TibiaCeglanaPosadzka1152:  return ("tibia_ceglana_posadzka_1152_side", "tibia_ceglana_posadzka_1152_top", "tibia_ceglana_posadzka_1152_bottom");
            case BlockId.TibiaTrawa4526:            return ("tibia_trawa_4526_side", "tibia_trawa_4526_top", "tibia_trawa_4526_bottom");
            case BlockId.TibiaWoda4602:             return ("tibia_woda_4602_side", "tibia_woda_4602_top", "tibia_woda_4602_bottom");
            case BlockId.TibiaCiemnyBruk7599:       return ("tibia_ciemny_bruk_7599_side", "tibia_ciemny_bruk_7599_top", "tibia_ciemny_bruk_7599_bottom");
            case BlockId.TibiaJasnyBruk9487:        return ("tibia_jasny_bruk_9487_side", "tibia_jasny_bruk_9487_top", "tibia_jasny_bruk_9487_bottom");

            // Blocks not listed get three nulls. LoadBlockImage returns null for them, and
            // FaceImage uses ProceduralFace with the block's face color.
            default:
                return (null, null, null);
        }
    }

    private static Texture2DArray BuildArray()
    {
        // Layer 3i+f = face kind f for block i:
        //   0 = +X side, 1 = +Y top, 2 = -Y bottom.
        var images = new Godot.Collections.Array<Image>();
        // Walks ids 0..521 inclusive and adds side, top and bottom in that order. Layer order
        // therefore equals 3 × id + face, matching LayersPerBlock and the FaceTex key. For
        // example, id 4's top face lands at layer 13.
        for (ushort blockId = 0; blockId <= 521; blockId++)
        {
            // Each image gets its mipmap chain before insertion, so every layer carries the same
            // mip levels for the array.
            images.Add(WithMips(FaceImage((BlockId)blockId, 0)));
            images.Add(WithMips(FaceImage((BlockId)blockId, 1)));
            images.Add(WithMips(FaceImage((BlockId)blockId, 2)));
        }

        // CreateFromImages builds the array from the list in order. It relies on every image
        // sharing the 128×128 RGBA8 size and format described above.
        var arr = new Texture2DArray();
        arr.CreateFromImages(images);
        return arr;
    }

    private static Image WithMips(Image img)
    {
        // Generates mipmaps in place and returns the same instance. For the shared empty tile this
        // runs once per air layer on the same image.
        img.GenerateMipmaps();
        return img;
    }

    private static Image FaceImage(BlockId id, int faceKind)
    {
        // Looks the id up in Blocks and checks the id of the returned entry. Any id whose entry
        // reports Air, not only BlockId.Air itself, gets the transparent tile. The tile is created
        // once and reused.
        if ((ushort)Blocks.Get((ushort)id).Id == (ushort)BlockId.Air)
            return _emptyTile ??= MakeSolid(new Color(0, 0, 0, 0));

        // Ore blocks keep the shared stone sprite with a procedurally
        // generated accent, the same image on every face kind.
        if (OreAccent(id) is { } accent)
            return MakeOreTexture(id, accent);

        // The block type supplies the fallback colors: TopColor for face 1, BottomColor for face
        // 2, and SideColor for every other faceKind value.
        var type = Blocks.Get((ushort)id);
        (string? sideName, string? topName, string? bottomName) = TextureNamesFor(id);
        // The sprite wins when it loads. Otherwise the face comes from ProceduralFace, keyed by
        // id, so special blocks keep their own pattern while each face uses its own base color.
        Image img = faceKind switch
        {
            1 => LoadBlockImage(topName) ?? ProceduralFace(id, type.TopColor),
            2 => LoadBlockImage(bottomName) ?? ProceduralFace(id, type.BottomColor),
            _ => LoadBlockImage(sideName) ?? ProceduralFace(id, type.SideColor),
        };
        return img;
    }

    /// <summary>
    /// Per-face-kind thumbnail of a block (0 = +X side, 1 = +Y top, 2 = -Y
    /// bottom), mirroring the texture array layers — for HUD icons and hotbar
    /// thumbnails that need to look exactly like the 3D block. Air resolves
    /// to invisible (empty tile).
    /// </summary>
    public static Texture2D? FaceTex(BlockId id, int faceKind)
    {
        // Same index scheme as the array layers. Callers are expected to pass faceKind 0, 1 or 2,
        // because FaceImage treats any other value as a side face.
        int key = (ushort)id * 3 + faceKind;
        // The cache also stores null results, so a null entry is returned as a hit without
        // rebuilding.
        if (_faceTexCache.TryGetValue(key, out Texture2D? existing))
            return existing;

        // Rebuilds the image through the same path as BuildArray rather than reading it back from
        // the array. The generators are deterministic, so the thumbnail matches the layer, except
        // that it has no mipmaps unless it is the shared empty tile.
        Image? img = FaceImage(id, faceKind);
        // ImageTexture.CreateFromImage wraps the image as a standalone 2D texture for UI use.
        Texture2D? tex = img == null ? null : ImageTexture.CreateFromImage(img);
        _faceTexCache[key] = tex;
        return tex;
    }

    /// <summary>
    /// Accent color for the ore blocks, or null for every other block. Ores
    /// reuse the base stone sprite plus a vein color in MakeOreTexture.
    /// </summary>
    private static Color? OreAccent(BlockId id) => id switch
    {
        BlockId.IronOre => new Color(0.74f, 0.52f, 0.38f, 1f),
        BlockId.GoldOre => new Color(0.98f, 0.8f, 0.22f, 1f),
        BlockId.MythrilOre => new Color(0.5f, 0.9f, 0.94f, 1f),
        BlockId.GemOre => new Color(0.9f, 0.22f, 0.42f, 1f),
        BlockId.SporeOre => new Color(0.55f, 0.95f, 0.45f, 1f),
        BlockId.CrystalOre => new Color(0.72f, 0.5f, 0.98f, 1f),
        BlockId.BlightOre => new Color(0.62f, 0.85f, 0.24f, 1f),
        BlockId.MoonOre => new Color(0.82f, 0.84f, 0.92f, 1f),
        BlockId.VoidOre => new Color(0.55f, 0.35f, 0.85f, 1f),
        BlockId.EmberOre => new Color(0.98f, 0.55f, 0.2f, 1f),
        BlockId.FrostOre => new Color(0.6f, 0.85f, 0.98f, 1f),
        _ => null,
    };

    /// <summary>
    /// Stone sprite with scattered vein blobs in the accent color. Vein
    /// centers are hashed from the accent so each ore layout is distinct and
    /// stable across rebuilds.
    /// </summary>
    private static Image MakeOreTexture(BlockId id, Color accent)
    {
        // Vein pixels are painted over the stone sprite, or over the flat noisy stone color when
        // the sprite is absent. The ore's own Blocks colors are not used.
        Image stone = LoadBlockImage("stone")
            ?? MakeTexture(Blocks.Get(BlockId.Stone).SideColor);
        // Blits into a fresh RGBA8 canvas so the vein writes below change this image and not the
        // loaded stone image.
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        img.BlitRect(stone, new Rect2I(0, 0, TexSize, TexSize), Vector2I.Zero);

        (int veins, float radiusMin, float radiusMax, float depth) = id switch
        {
            BlockId.GoldOre    => (6, 4f, 8f, 0.55f),
            BlockId.MythrilOre => (12, 1.8f, 3.6f, 0.7f),
            BlockId.GemOre     => (5, 4f, 7f, 0.62f),
            _                  => (10, 3f, 6f, 0.42f),
        };

        // Folds the accent into an integer seed and forces it odd. For GoldOre: 0.98×911 + 0.8×523
        // + 0.22×277 ≈ 1372.12, truncated to 1372, then | 1 gives 1373. Ores with different
        // accents therefore normally hash different vein layouts.
        int salt = Mathf.Abs((int)(accent.R * 911f + accent.G * 523f + accent.B * 277f)) | 1;
        for (int v = 0; v < veins; v++)
        {
            // Hash can return exactly 1.0, which would give cx = 128. The modulo wrap below folds
            // that back into range.
            int cx = (int)(Hash(salt * 7 + v, 17) * TexSize);
            int cy = (int)(Hash(salt * 13 + v, 53) * TexSize);
            // Radius is interpolated inside the per-ore range. For the default (3, 6), a hash of
            // 0.5 gives 4.5.
            float radius = radiusMin + Hash(salt * 5 + v, 91) * (radiusMax - radiusMin);

            // The scan square reaches one pixel past the radius, because the noise term below can
            // pull a pixel's effective distance inward by up to 1.1.
            int reach = Mathf.CeilToInt(radius) + 1;
            for (int dy = -reach; dy <= reach; dy++)
            {
                for (int dx = -reach; dx <= reach; dx++)
                {
                    // Double modulo wraps negative offsets too, for example cx + dx = −3 gives
                    // ((−3 % 128) + 128) % 128 = 125. Veins therefore continue across the opposite
                    // edge, keeping the tile seamless when faces sit side by side.
                    int px = ((cx + dx) % TexSize + TexSize) % TexSize;
                    int py = ((cy + dy) % TexSize + TexSize) % TexSize;
                    // The noise is hashed from the absolute pixel, in the range ±1.1, which
                    // roughens the vein outline. The same pixel gets the same jitter in every
                    // vein.
                    float noise = (Hash(px * 3 + 1, py * 3 + 7) - 0.5f) * 2.2f;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy) + noise;
                    // Pixels beyond the radius are skipped entirely, so the stone stays untouched
                    // between veins.
                    if (dist > radius) continue;

                    // Falloff from the vein center outward: the rim darkens,
                    // the core brightens toward white.
                    float t = 1f - dist / radius;
                    // With t = 1 − dist / radius, the outer 18% of the radius forms a rim that is
                    // half-blended toward a darker accent. This outlines each vein against the
                    // stone.
                    if (t < 0.18f)
                    {
                        Color dark = accent.Darkened(0.45f);
                        img.SetPixel(px, py, img.GetPixel(px, py).Lerp(dark, 0.5f));
                    }
                    else
                    {
                        // Cores get a 60% white highlight once t exceeds 1 − depth × 1.15. For the
                        // default depth 0.42, that threshold is 0.517. GoldOre's 0.55 lowers it to
                        // 0.3675, giving wider bright cores.
                        Color vein = t > 1f - depth * 1.15f
                            ? accent.Lerp(Colors.White, 0.6f)
                            : accent;
                        Color under = img.GetPixel(px, py);
                        // Blend strength grows with t and is capped at 0.9, so some of the stone
                        // underneath always shows. For example, t = 0.5 blends 45% toward the vein
                        // color.
                        img.SetPixel(px, py, under.Lerp(vein, Mathf.Clamp(t * 0.9f, 0f, 0.9f)));
                    }
                }
            }
        }
        return img;
    }

    private static Image? LoadBlockImage(string? name)
    {
        // A null or empty name means no sprite. The caller treats null as "use the procedural
        // face".
        if (string.IsNullOrEmpty(name))
            return null;
        try
        {
            string path = "res://assets/textures/blocks/" + name + ".png";
            // Checks existence first so missing sprites return null quietly. Only real load or
            // conversion failures reach the warning below.
            if (!ResourceLoader.Exists(path))
                return null;

            // Loads through Godot's resource cache in Reuse mode. GetImage then supplies the pixel
            // data to normalise.
            Texture2D? tex = ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse);
            Image? img = tex?.GetImage();
            if (img == null)
                return null;

            // Compressed images are decompressed first, because the later convert, resize and blit
            // steps work on raw pixels.
            if (img.IsCompressed())
                img.Decompress();
            // Forces RGBA8 so sprite layers share one format with the procedural ones in the
            // array.
            if (img.GetFormat() != Image.Format.Rgba8)
                img.Convert(Image.Format.Rgba8);
            // Any other size is rescaled to 128×128 with Lanczos filtering. For example, a 16×16
            // sprite is enlarged eightfold.
            if (img.GetWidth() != TexSize || img.GetHeight() != TexSize)
                img.Resize(TexSize, TexSize, Image.Interpolation.Lanczos);

            // Copies into a new 128×128 RGBA8 image created without mipmaps. Every returned sprite
            // then starts from the same shape as the generated images before WithMips runs.
            var scratch = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
            scratch.BlitRect(img, new Rect2I(0, 0, TexSize, TexSize), Vector2I.Zero);
            return scratch;
        }
        catch (Exception e)
        {
            // Any exception is reported as a warning and turned into null, so one broken sprite
            // degrades to a colored face instead of stopping the array build.
            GD.PushWarning($"VoxelTextures: block texture '{name}' failed ({e.Message}); using colour.");
            return null;
        }
    }

    /// <summary>
    /// Procedural fallback for any block without a sprite yet. Texture detail
    /// is color variation (high-frequency noise plus soft value-noise
    /// patches); the blocky per-voxel shading and world ambient occlusion add
    /// the rest of the depth. Specific blocks keep their own detail styles.
    /// </summary>
    private static Image ProceduralFace(BlockId id, Color faceColor)
    {
        // Chooses a generator by block id. All of them take the face color chosen by FaceImage, so
        // top, side and bottom can share a pattern but differ in tint. Ids not listed get the
        // plain noisy fill from MakeTexture.
        return id switch
        {
            BlockId.Leaves => MakeFoliageTexture(faceColor),
            BlockId.Snow => MakeSnowTexture(faceColor),
            BlockId.Obsidian => MakeObsidianTexture(faceColor),
            BlockId.Glass => MakeGlassTexture(faceColor),
            BlockId.EmberStone => MakeEmberTexture(faceColor),
            BlockId.FrostStone => MakeFrostTexture(faceColor),
            BlockId.MoonStone => MakeMoonTexture(faceColor),
            BlockId.Mycelite  => MakeMyceliteTexture(faceColor),
            BlockId.Amethyst  => MakeCrystalTexture(faceColor),
            BlockId.BlightStone => MakeBlightTexture(faceColor),
            BlockId.Door => MakeDoorTexture(faceColor),
            BlockId.DoorStone => MakeDoorTexture(faceColor),
            BlockId.DoorMetal => MakeDoorTexture(faceColor),
            BlockId.LadderMetal => MakeTexture(faceColor),
            BlockId.StairsStone => MakeTexture(faceColor),
            BlockId.StairsBrick => MakeBrickTexture(faceColor, false),
            BlockId.StoneBricks => MakeBrickTexture(faceColor, false),
            BlockId.MossyBricks => MakeBrickTexture(faceColor, true),
            BlockId.DarkBricks => MakeBrickTexture(faceColor, false),
            BlockId.CrackedStone => MakeCrackedTexture(faceColor),
            BlockId.Marble => MakeMarbleTexture(faceColor),
            BlockId.Ice => MakeCrystalTexture(faceColor),
            BlockId.Crystal => MakeCrystalTexture(faceColor),
            BlockId.Glowstone => MakeGlowstoneTexture(faceColor),
            BlockId.Lava => MakeLavaTexture(faceColor),
            BlockId.TallGrass => MakePlantTexture(faceColor),
            BlockId.LeafSpray => MakeLeafSprayTexture(faceColor),
            BlockId.Flower => MakeFlowerTexture(faceColor),
            BlockId.Bush => MakeBushTexture(faceColor),
            BlockId.Fern => MakeFernTexture(faceColor),
            BlockId.Mushroom => MakeMushroomTexture(faceColor),
            BlockId.Reed => MakeReedTexture(faceColor),
            BlockId.DeadBush => MakeDeadBushTexture(faceColor),
            BlockId.BlightBloom => MakeBlightPlantTexture(faceColor),
            _ => MakeTexture(faceColor),
        };
    }

    /// <summary>
    /// Blight plant: blades that brighten from a darkened base up into an
    /// acid-green tip, with dark barbs along the stem. Hashed warp / taper
    /// per blade keeps each blade growing from the bottom edge.
    /// </summary>
    private static Image MakeBlightPlantTexture(Color baseColor)
    {
        // Plant-style generators start fully transparent and paint only the plant, so everything
        // outside the strokes stays alpha 0.
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        img.Fill(new Color(0, 0, 0, 0));

        // Stems run from a 32% darkened base up to a 20% lightened tip, interpolated by height.
        Color shade  = baseColor.Darkened(0.32f);
        Color lit    = baseColor.Lightened(0.20f);
        Color dark   = new(0.24f, 0.28f, 0.10f, 1f); // rotten olive
        Color accent = new(0.68f, 0.95f, 0.28f, 1f); // bright corrupt sap

        // Six blades, each placed by hashing its index. The image is identical on every call.
        const int blades = 6;
        for (int blade = 0; blade < blades; blade++)
        {
            // Blade base x is kept within 12%–88% of the width: a hash of 0 gives (int)(0.12 ×
            // 127) = 15.
            int xc = (int)((0.12f + Hash(blade * 13 + 1, 7) * 0.76f) * (TexSize - 1));
            float reach = 0.45f + Hash(blade * 7 + 3, 11) * 0.40f;
            // reach is the fraction of the height the blade covers. For reach 0.45, yTop =
            // (int)(0.55 × 127) = 69, so the blade spans rows 127 up to 69.
            int yTop = (int)((1f - reach) * (TexSize - 1));
            // warp lies in ±1.1 and sets how far the tip bends sideways.
            float warp = (Hash(blade * 5 + 2, 17) - 0.5f) * 2.2f;

            int lastX = xc, lastY = yTop;
            // Draws each blade from the bottom row upward. t goes from 0 at row 127 to 1 at yTop,
            // and the Max(1, …) keeps the division defined even for a zero-height span.
            for (int y = TexSize - 1; y >= yTop; y--)
            {
                float t = (float)(TexSize - 1 - y)
                          / Mathf.Max(1, TexSize - 1 - yTop);
                // The sideways offset grows with t², so the base stays planted and only the upper
                // blade curves. At t = 1 with warp 1.1, the shift is (int)(1.1 × 0.16 × 128) = 22
                // px.
                int centerX = xc + (int)(warp * t * t * 0.16f * TexSize);
                // Half-width shrinks from (int)2.56 = 2 at the base to (int)1.024 = 1 at the tip,
                // so blades are 5 px wide at the bottom and 3 px near the top.
                int halfW = Mathf.Max(0, (int)((TexSize * 0.02f) * (1f - t * 0.6f)));

                Color c = shade.Lerp(lit, t);
                for (int dx = -halfW; dx <= halfW; dx++)
                {
                    int px = centerX + dx;
                    if (px < 0 || px >= TexSize) continue;
                    img.SetPixel(px, y, c);
                }

                // A barb goes on every seventh row counted from the bottom, only in the middle
                // band 0.2 < t < 0.9. It sits one pixel outside the blade edge, on the right on
                // even rows and on the left on odd rows.
                if ((TexSize - 1 - y) % 7 == 0 && t > 0.2f && t < 0.9f)
                {
                    int barbX = centerX + (halfW + 1) * ((((y) & 1) == 0) ? 1 : -1);
                    if (barbX >= 0 && barbX < TexSize)
                        img.SetPixel(barbX, y, dark);
                }

                // After the loop these hold the topmost drawn row (yTop) and its center column,
                // which anchor the tip accent.
                lastX = centerX;
                lastY = y;
            }

            // Paints a 2×2 accent block at the tip, up and to the left of the last stem pixel.
            // Pixels off the image are skipped.
            for (int dy = -1; dy <= 0; dy++)
            for (int dx = -1; dx <= 0; dx++)
            {
                int px = lastX + dx, py = lastY + dy;
                if (px < 0 || px >= TexSize || py < 0 || py >= TexSize) continue;
                img.SetPixel(px, py, accent);
            }
        }
        return img;
    }

    /// <summary>
    /// Petal bloom: colored dot clusters perched atop short stalks. Petal
    /// color is hashed per blade.
    /// </summary>
    private static Image MakeFlowerTexture(Color baseColor)
    {
        // Starts transparent. Stems are drawn first and petal discs afterwards, so a petal covers
        // the top of its stalk.
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        img.Fill(new Color(0, 0, 0, 0));

        Color stem = baseColor.Darkened(0.25f);
        Color stemLight = baseColor.Lightened(0.15f);
        Color[] petals =
        {
            new(0.90f, 0.25f, 0.30f, 1f),
            new(0.96f, 0.82f, 0.25f, 1f),
            new(0.95f, 0.95f, 0.98f, 1f),
            new(0.58f, 0.46f, 0.90f, 1f),
            new(0.95f, 0.55f, 0.75f, 1f),
        };
        Color core = new(0.98f, 0.86f, 0.30f, 1f);

        // Seven flowers. Base x spans the full width, so some stalks can be partly clipped at the
        // edges by the bounds checks.
        const int blades = 7;
        for (int blade = 0; blade < blades; blade++)
        {
            int xc = (int)(Hash(blade * 13 + 1, 7) * (TexSize - 1));
            float reach = 0.55f + Hash(blade * 7 + 3, 11) * 0.35f;
            int yTop = (int)((1f - reach) * (TexSize - 1));
            // warp lies in ±0.6, a gentler curve than the blight blades.
            float warp = (Hash(blade * 5 + 2, 17) - 0.5f) * 1.2f;

            for (int y = TexSize - 1; y >= yTop; y--)
            {
                float t = (float)(TexSize - 1 - y)
                          / Mathf.Max(1, TexSize - 1 - yTop);
                // Stalks are a constant 3 px wide (dx −1..1) and get lighter toward the top.
                int centerX = xc + (int)(warp * t * t * 0.1f * TexSize);
                for (int dx = -1; dx <= 1; dx++)
                {
                    int px = centerX + dx;
                    if (px < 0 || px >= TexSize) continue;
                    img.SetPixel(px, y, stem.Lerp(stemLight, t));
                }
            }

            // Equals the stalk's center at t = 1, so the petal disc sits exactly on the stalk tip
            // at row yTop.
            int centroidX = xc + (int)(warp * 0.1f * TexSize);
            // The trailing modulo keeps the index valid when Hash returns exactly 1.0: 1.0 × 5 =
            // 5, and 5 % 5 = 0.
            Color petal = petals[
                (int)(Hash(blade * 23 + 9, 41) * petals.Length) % petals.Length];
            // Radius is normally 3 to 5 px. It reaches 6 only when the hash is exactly 1.0.
            int radius = 3 + (int)(Hash(blade * 3 + 4, 53) * 3f);
            for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                if (dist > radius) continue;
                int px = centroidX + dx, py = yTop + dy;
                if (px < 0 || px >= TexSize || py < 0 || py >= TexSize) continue;
                // The inner 40% of the disc takes the core color. For radius 5, pixels closer than
                // 2 px to the center are core.
                img.SetPixel(px, py, dist < radius * 0.4f ? core : petal);
            }
        }
        return img;
    }

    /// <summary>
    /// Bush sprite: many rotated elliptical lobes placed in the lower part of
    /// the sprite, so the top stays empty. Each lobe's color is a hashed blend
    /// between a darker and a lighter shade so different greens mingle.
    /// </summary>
    private static Image MakeBushTexture(Color baseColor)
    {
        // Starts transparent and stacks 40 filled ellipses. Later lobes overwrite earlier ones,
        // which mixes the hashed shades.
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        img.Fill(new Color(0, 0, 0, 0));

        Color dark  = baseColor.Darkened(0.32f);
        Color light = baseColor.Lightened(0.22f);

        const int lobes = 40;
        for (int i = 0; i < lobes; i++)
        {
            // Centers x keep to 20%–80% of the width (about 25..101 px).
            int cx = (int)((0.2f + Hash(i * 13 + 1, 7) * 0.6f) * (TexSize - 1));
            // Biased downward: y in [0.35, 0.95]*(TexSize-1), i.e. y >= 0.35H.
            int cy = (int)((0.35f + Hash(i * 7 + 3, 11) * 0.60f) * (TexSize - 1));
            // The semi-major axis ranges from 6.4 to 12.8 px, because 0.05 × 128 = 6.4.
            float a = 6.4f + Hash(i * 5 + 2, 17) * 0.05f * TexSize;
            float ang = Hash(i * 3 + 9, 23) * Mathf.Tau;
            float ca = Mathf.Cos(ang), sa = Mathf.Sin(ang);
            // b ranges from 0.5 to 0.8 and scales the minor axis to a × b. For example, a = 10
            // with b = 0.5 gives a 20×10 px lobe before rotation.
            float b = 0.5f + Hash(i * 11 + 4, 29) * 0.30f;

            // Each lobe takes one flat color, hashed between the dark and light shades.
            Color paint = dark.Lerp(light, Hash(i * 17 + 5, 31));

            // The scan square covers the full major axis plus one pixel, so the rotated ellipse
            // fits inside it whatever the angle.
            int r = Mathf.CeilToInt(a) + 1;
            for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
            {
                // Rotates the offset into the lobe's frame and divides the minor coordinate by b,
                // so the circle test below becomes an ellipse test.
                float rx =  dx * ca + dy * sa;
                float ry = (-dx * sa + dy * ca) / b;
                if (rx * rx + ry * ry > a * a) continue;
                int px = cx + dx, py = cy + dy;
                if (px < 0 || px >= TexSize || py < 0 || py >= TexSize) continue;
                img.SetPixel(px, py, paint);
            }
        }
        return img;
    }

    /// <summary>
    /// Ferny fronds: per-column stems with symmetric tapering barbs along the
    /// long axis, shorter toward tips. Alternating rows keep the texture from
    /// reading as solid.
    /// </summary>
    private static Image MakeFernTexture(Color baseColor)
    {
        // Five fronds, each a single-pixel stem with paired side barbs.
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        img.Fill(new Color(0, 0, 0, 0));

        Color shade  = baseColor.Darkened(0.28f);
        Color lit    = baseColor.Lightened(0.24f);

        const int fronds = 5;
        for (int blade = 0; blade < fronds; blade++)
        {
            int centerX = (int)((0.15f + Hash(blade * 13 + 1, 7) * 0.7f) * (TexSize - 1));
            float reach = 0.45f + Hash(blade * 7 + 3, 11) * 0.40f;
            int yTop = (int)((1f - reach) * (TexSize - 1));
            // warp lies in ±0.8, so tips bend by up to (int)(0.8 × 0.16 × 128) = 16 px.
            float warp = (Hash(blade * 5 + 2, 17) - 0.5f) * 1.6f;

            for (int y = TexSize - 1; y >= yTop; y--)
            {
                float t = (float)(TexSize - 1 - y)
                          / Mathf.Max(1, TexSize - 1 - yTop);
                int px = centerX + (int)(warp * t * t * 0.16f * TexSize);
                Color stem = shade.Lerp(lit, t);
                // The stem pixel is skipped if the bend pushes it off the image, but the barbs on
                // that row are still tried.
                if (px >= 0 && px < TexSize) img.SetPixel(px, y, stem);

                // Barbs are longest at the base and shortest at the tip: t = 0 gives 1 + 20 = 21
                // px, and t = 1 gives 1 px.
                int barb = 1 + (int)((1f - t) * 0.16f * TexSize);
                // Barbs appear only on even rows, leaving transparent gaps between them.
                if ((y & 1) == 0)
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        for (int k = 1; k <= barb; k++)
                        {
                            int bx = px + side * k;
                            // by = y + k / 2 drops one row for every two pixels outward, so barbs
                            // slant downward. Image y grows toward the bottom.
                            int by = y + k / 2;
                            if (bx < 0 || bx >= TexSize) continue;
                            if (by < 0 || by >= TexSize) continue;
                            img.SetPixel(bx, by, shade.Lerp(lit, t * 0.8f));
                        }
                    }
                }
            }
        }
        return img;
    }

    /// <summary>
    /// Hashed cap color with a speckle pattern above a thin cream stem. Caps
    /// and stems sit at hashed positions so a sheaf of mushrooms has shape.
    /// </summary>
    private static Image MakeMushroomTexture(Color baseColor)
    {
        // Three mushrooms. Each is a stem from the bottom edge up to yTop, topped by a
        // half-ellipse cap drawn above that row.
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        img.Fill(new Color(0, 0, 0, 0));

        Color stem = baseColor.Darkened(0.18f);
        Color stemLit = baseColor.Lightened(0.10f);
        Color[] caps =
        {
            new(0.78f, 0.18f, 0.16f, 1f),
            new(0.60f, 0.36f, 0.20f, 1f),
            new(0.82f, 0.52f, 0.24f, 1f),
        };
        Color speck = new(0.96f, 0.92f, 0.84f, 1f);

        const int mushrooms = 3;
        for (int i = 0; i < mushrooms; i++)
        {
            int stemCenter = (int)((0.22f + Hash(i * 13 + 1, 7) * 0.56f) * (TexSize - 1));
            // The cap height fraction is 0.30–0.60, so yTop falls between rows 88 and 50.
            float capCenter = 0.30f + Hash(i * 7 + 3, 11) * 0.30f;
            int yTop = (int)((1f - capCenter) * (TexSize - 1));
            // The stem half-width is 1 or 2, giving stems 3 or 5 px wide.
            int stemHalf = 1 + (int)(Hash(i * 5 + 2, 17) * 1.5f);

            for (int y = TexSize - 1; y >= yTop; y--)
            {
                float t = (float)(TexSize - 1 - y)
                          / Mathf.Max(1, TexSize - 1 - yTop);
                Color col = stem.Lerp(stemLit, t);
                for (int dx = -stemHalf; dx <= stemHalf; dx++)
                {
                    int px = stemCenter + dx;
                    if (px < 0 || px >= TexSize) continue;
                    img.SetPixel(px, y, col);
                }
            }

            // The modulo guards against a hash of exactly 1.0, as in the flower petals.
            Color body = caps[(int)(Hash(i * 23 + 9, 41) * caps.Length) % caps.Length];
            // The cap radius is the stem half-width plus 2 or 3, so the cap always overhangs the
            // stem.
            int capR = stemHalf + 2 + (int)(Hash(i * 3 + 4, 53) * 2f);
            // Only dy ≤ 0 is drawn, which makes a dome resting on row yTop.
            for (int dy = -capR; dy <= 0; dy++)
            for (int dx = -capR; dx <= capR; dx++)
            {
                // Scaling dy² by 1.6 flattens the dome to a height of about capR / 1.26. For capR
                // 5, that is about 4 rows.
                float ellipseDist = Mathf.Sqrt(dx * dx + dy * dy * 1.6f);
                if (ellipseDist > capR) continue;
                int px = stemCenter + dx, py = yTop + dy;
                if (px < 0 || px >= TexSize || py < 0 || py >= TexSize) continue;
                // About 14% of cap pixels (hash above 0.86) become cream specks. They are hashed
                // by absolute pixel, so each speck has a fixed place.
                bool spot = Hash(px * 7 + i, py * 5 + 3) > 0.86f;
                img.SetPixel(px, py, spot ? speck : body);
            }
        }
        return img;
    }

    /// <summary>
    /// Reed stalks: thin vertical stalks that brighten upward, some with a
    /// short brown head near the top.
    /// </summary>
    private static Image MakeReedTexture(Color baseColor)
    {
        // Six near-straight single-pixel stalks. Some get a brown head near the top.
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        img.Fill(new Color(0, 0, 0, 0));

        Color shade  = baseColor.Darkened(0.22f);
        Color lit    = baseColor.Lightened(0.26f);
        Color cap    = new(0.42f, 0.26f, 0.12f, 1f);

        const int stalks = 6;
        for (int i = 0; i < stalks; i++)
        {
            int centerX = (int)((0.12f + Hash(i * 13 + 1, 7) * 0.76f) * (TexSize - 1));
            // Stalks are tall: 75%–97% of the height. A fraction of 0.75 gives yTop = (int)(0.25 ×
            // 127) = 31.
            float headFrac = 0.75f + Hash(i * 7 + 3, 11) * 0.22f;
            int yTop = (int)((1f - headFrac) * (TexSize - 1));
            // warp lies in ±0.4 and the lean is linear in t, so stalks tilt evenly and do not bow.
            float warp = (Hash(i * 5 + 2, 17) - 0.5f) * 0.8f;

            int headY = -1;
            for (int y = TexSize - 1; y >= yTop; y--)
            {
                float t = (float)(TexSize - 1 - y)
                          / Mathf.Max(1, TexSize - 1 - yTop);
                int px = centerX + (int)(warp * t * 0.08f * TexSize);
                Color c = shade.Lerp(lit, t);
                if (px >= 0 && px < TexSize) img.SetPixel(px, y, c);
                // Records the first row, going upward, where t exceeds 0.78. That is the lower
                // edge of the head.
                if (headY < 0 && t > 0.78f) headY = y;
            }

            // About 55% of stalks (hash above 0.45) get a head. headY > 0 also requires that the
            // row was found.
            if (Hash(i * 3 + 4, 53) > 0.45f && headY > 0)
            {
                // Uses the stalk's top offset at t = 1 so the head lines up with the stalk.
                int px = centerX + (int)(warp * 0.08f * TexSize);
                // The head is 3 px wide and normally 2–4 rows tall, growing upward from headY.
                int headH = 2 + (int)(Hash(i * 11 + 6, 29) * 3f);
                for (int h = 0; h < headH; h++)
                for (int side = -1; side <= 1; side++)
                {
                    int bx = px + side;
                    int by = headY - h;
                    if (bx < 0 || bx >= TexSize) continue;
                    if (by < 0 || by >= TexSize) continue;
                    img.SetPixel(bx, by, cap);
                }
            }
        }
        return img;
    }

    /// <summary>
    /// Dead bush: thin bare branches fanning out from the bottom center at
    /// hashed angles, brightening toward the tips.
    /// </summary>
    private static Image MakeDeadBushTexture(Color baseColor)
    {
        // Branches start near the bottom center and walk one step at a time along a leaning
        // direction. They are not scanned by rows.
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        img.Fill(new Color(0, 0, 0, 0));

        Color shade = baseColor.Darkened(0.22f);
        Color lit   = baseColor.Lightened(0.20f);

        const int branches = 6;
        // Branches start from x = 64 and the bottom row 127.
        float bx = 0.5f * TexSize, bottom = TexSize - 1;
        for (int i = 0; i < branches; i++)
        {
            // lean lies in ±0.85 rad. The direction (sin lean, −cos lean) points upward and tilts
            // left or right, for example lean 0.5 moves about 0.48 px sideways per pixel up.
            float lean = (Hash(i * 13 + 1, 7) - 0.5f) * 1.7f;
            float warp = (Hash(i * 5 + 2, 17) - 0.5f) * 1.4f;
            // Branch length is 40%–85% of 128, about 51 to 108 steps.
            int steps = (int)((0.4f + Hash(i * 7 + 3, 11) * 0.45f) * TexSize);

            // The start x is jittered by up to ±12.8 px around the center.
            float x = bx + (Hash(i * 3 + 9, 23) - 0.5f) * 0.2f * TexSize;
            float y = bottom;
            float dx = Mathf.Sin(lean), dy = -Mathf.Cos(lean);
            for (int s = 0; s < steps; s++)
            {
                float t = (float)s / Mathf.Max(1, steps);
                // The warp term changes sign at the branch midpoint, so each branch bends one way
                // and then the other.
                x += dx + warp * 0.04f * (t - 0.5f);
                y += dy;
                int px = (int)x, py = (int)y;
                // A branch stops at the first step that leaves the image. The later steps are
                // dropped, not clipped.
                if (px < 0 || px >= TexSize || py < 0 || py >= TexSize) break;
                img.SetPixel(px, py, shade.Lerp(lit, t));
            }
        }
        return img;
    }

    /// <summary>
    /// Leaf spray: 32 rotated elliptical blobs scattered across the sprite,
    /// each with its own hashed lit/shaded color. Denser than Bush so falling
    /// tufts read as foliage from distance.
    /// </summary>
    private static Image MakeLeafSprayTexture(Color baseColor)
    {
        // Same rotated-ellipse technique as the bush, with 32 lobes whose centers can fall
        // anywhere on the image.
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        img.Fill(new Color(0, 0, 0, 0));

        Color dark  = baseColor.Darkened(0.16f);
        Color light = baseColor.Lightened(0.34f);

        const int lobes = 32;
        for (int i = 0; i < lobes; i++)
        {
            int cx = (int)(Hash(i * 13 + 1, 7) * (TexSize - 1));
            int cy = (int)(Hash(i * 7 + 3, 11) * (TexSize - 1));
            // The semi-major axis ranges from 10.24 to 17.92 px, larger than the bush lobes.
            float a = TexSize * 0.08f + Hash(i * 5 + 2, 17) * 0.06f * TexSize;
            float ang = Hash(i * 3 + 9, 23) * Mathf.Tau;
            float ca = Mathf.Cos(ang), sa = Mathf.Sin(ang);
            // Slight elongation so the silhouette reads as oval frond, not a roll.
            float b = 0.45f + Hash(i * 11 + 4, 29) * 0.35f;

            // A hashed blend between a 16% darkened and a 34% lightened base gives each lobe its
            // own shade.
            Color paint = dark.Lerp(light, Hash(i * 17 + 5, 31));

            int r = Mathf.CeilToInt(a) + 1;
            for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
            {
                // Rotated ellipse distance: keep frond spray variety without losing canopy body.
                float rx =  dx * ca + dy * sa;
                float ry = (-dx * sa + dy * ca) / b;
                if (rx * rx + ry * ry > a * a) continue;
                int px = cx + dx, py = cy + dy;
                if (px < 0 || px >= TexSize || py < 0 || py >= TexSize) continue;
                img.SetPixel(px, py, paint);
            }
        }
        return img;
    }

    /// <summary>
    /// Sparse leafy grass: vertical blades with per-blade bowed stems that
    /// taper as the blade nears the tip, on a see-through card.
    /// </summary>
    private static Image MakePlantTexture(Color baseColor)
    {
        // Eleven grass blades on a transparent card.
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        img.Fill(new Color(0, 0, 0, 0));

        Color shade = baseColor.Darkened(0.28f);
        Color lit   = baseColor.Lightened(0.30f);

        const int blades = 11;
        for (int blade = 0; blade < blades; blade++)
        {
            int centerX = (int)(Hash(blade * 13 + 1, 7) * (TexSize - 1));
            float reach = 0.55f + Hash(blade * 7 + 3, 11) * 0.40f;
            int yTop = (int)((1f - reach) * (TexSize - 1));
            float warp = (Hash(blade * 5 + 2, 17) - 0.5f) * 1.7f;
            // Base width ranges from 2.304 to 4.864, because 0.02 × 128 = 2.56.
            float width = 2.304f + Hash(blade * 3 + 9, 23) * 0.02f * TexSize;

            for (int y = TexSize - 1; y >= yTop; y--)
            {
                float t = (float)(TexSize - 1 - y)
                          / Mathf.Max(1, TexSize - 1 - yTop);
                // Ease-in sway: base stays anchored, tip peels toward `warp`
                // px. Reads as grass bending in the wind, not a rigid stick.
                int px = centerX + (int)(warp * t * t * 0.11f * TexSize);

                // The half-width narrows by 85% toward the tip. A width of 4 gives half 4 at the
                // base and (int)0.6 = 0 at the top, leaving a 1 px tip.
                int half = Mathf.Max(0, (int)(width * (1f - t * 0.85f)));
                Color c = shade.Lerp(lit, t);
                for (int dx = -half; dx <= half; dx++)
                {
                    int bx = px + dx;
                    if (bx < 0 || bx >= TexSize) continue;
                    img.SetPixel(bx, y, c);
                }
            }
        }
        return img;
    }

    private static Image MakeLavaTexture(Color baseColor)
    {
        // Uses a fixed dark-to-hot palette rather than the passed color.
        var dark = new Color(0.22f, 0.07f, 0.03f, 1f);
        var mid = new Color(1.0f, 0.62f, 0.12f, 1f);
        var hot = new Color(1.0f, 0.92f, 0.45f, 1f);
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        for (int y = 0; y < TexSize; y++)
        for (int x = 0; x < TexSize; x++)
        {
            // Value noise at a 10 px lattice gives the flow pattern.
            float w = Value(x * 0.1f, y * 0.1f, 13);
            // The mask peaks where the noise crosses 0.5 and is cubed to keep the bright channels
            // narrow. w = 0.5 gives 1, and w = 0.25 gives 0.5³ = 0.125.
            float mask = Mathf.Pow(Mathf.Clamp(1f - Mathf.Abs(w - 0.5f) * 2f, 0f, 1f), 3f);
            Color c = dark.Lerp(mid, mask);
            // Above a mask of 0.7 the color moves further toward the hot yellow. A mask of 0.85
            // blends halfway.
            if (mask > 0.7f) c = c.Lerp(hot, (mask - 0.7f) / 0.3f);
            float fx = (Hash(x, y) - 0.5f) * 0.05f;
            c = new Color(Mathf.Clamp(c.R + fx, 0f, 1f), Mathf.Clamp(c.G + fx, 0f, 1f),
                Mathf.Clamp(c.B + fx, 0f, 1f), 1f);
            img.SetPixel(x, y, c);
        }
        return img;
    }

    /// <summary>Brick pattern: running bond with mortar seams, optionally mossy.</summary>
    private static Image MakeBrickTexture(Color baseColor, bool mossy)
    {
        // Bricks are 32×16 px and each odd row is shifted by 16 px. Every fully visible brick
        // fits, because 128 is a multiple of both sizes.
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        for (int y = 0; y < TexSize; y++)
        for (int x = 0; x < TexSize; x++)
        {
            int row = y / 16;
            // Example: x = 20, y = 20 is in row 1, so xo = (20 + 16) % 32 = 4. That is past the 3
            // px mortar seam, so the pixel is brick.
            int xo = (x + (row % 2) * 16) % 32;
            // The first 3 rows of every course and the first 3 columns of every brick form the
            // mortar, which is darkened by 0.22.
            bool mortar = (y % 16) < 3 || xo < 3;
            float noise = (Hash(x, y) - 0.5f) * 0.08f;
            float m = mortar ? -0.22f : 0f;
            Color c = new Color(Mathf.Clamp(baseColor.R + noise + m, 0f, 1f),
                Mathf.Clamp(baseColor.G + noise + m, 0f, 1f),
                Mathf.Clamp(baseColor.B + noise + m, 0f, 1f), baseColor.A);
            if (mossy)
            {
                float moss = Value(x * 0.1f, y * 0.1f, 41);
                // Moss appears where the noise exceeds 0.6 and reaches at most 80% green at a
                // noise of 1.0. A value of 0.8 gives a 40% blend.
                if (moss > 0.6f) c = c.Lerp(new Color(0.27f, 0.45f, 0.21f, 1f), Mathf.Clamp((moss - 0.6f) / 0.4f * 0.8f, 0f, 0.8f));
            }
            img.SetPixel(x, y, c);
        }
        return img;
    }

    /// <summary>Cracked stone: stone sprite overlaid with dark fissure veins.</summary>
    private static Image MakeCrackedTexture(Color baseColor)
    {
        // Starts from the same stone sprite as the ores when it exists, otherwise from the flat
        // noisy fill.
        Image stone = LoadBlockImage("stone") ?? MakeTexture(baseColor);
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        img.BlitRect(stone, new Rect2I(0, 0, TexSize, TexSize), Vector2I.Zero);
        for (int y = 0; y < TexSize; y++)
        for (int x = 0; x < TexSize; x++)
        {
            float vein = Value(x * 0.11f, y * 0.11f, 61);
            // The ninth power keeps only a thin band around noise 0.5. The 0.2 cutoff corresponds
            // to |vein − 0.5| < about 0.082.
            float line = Mathf.Pow(Mathf.Clamp(1f - Mathf.Abs(vein - 0.5f) * 2f, 0f, 1f), 9f);
            if (line > 0.2f)
                img.SetPixel(x, y, img.GetPixel(x, y).Darkened(Mathf.Clamp(line * 0.6f, 0f, 0.6f)));
        }
        return img;
    }

    /// <summary>Marble: pale stone with sinuous grey veining.</summary>
    private static Image MakeMarbleTexture(Color baseColor)
    {
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        for (int y = 0; y < TexSize; y++)
        for (int x = 0; x < TexSize; x++)
        {
            // A diagonal low-frequency noise plus a ±0.2 higher-frequency wobble forms the vein
            // coordinate.
            float p = Value(x * 0.06f + y * 0.04f, y * 0.07f, 5) + (Value(x * 0.18f, y * 0.18f, 12) - 0.5f) * 0.4f;
            // (1 − |sin 2πp|)⁸ spikes wherever p is a multiple of 0.5, drawing thin veins that
            // darken by up to 0.18.
            float vein = Mathf.Pow(1f - Mathf.Abs(Mathf.Sin(p * 6.28318f)), 8f);
            float n = (Hash(x, y) - 0.5f) * 0.04f;
            Color c = new Color(Mathf.Clamp(baseColor.R + n - vein * 0.18f, 0f, 1f),
                Mathf.Clamp(baseColor.G + n - vein * 0.18f, 0f, 1f),
                Mathf.Clamp(baseColor.B + n - vein * 0.18f, 0f, 1f), baseColor.A);
            img.SetPixel(x, y, c);
        }
        return img;
    }

    /// <summary>Glowstone: bright core with hot specks — emissive look.</summary>
    private static Image MakeGlowstoneTexture(Color baseColor)
    {
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        for (int y = 0; y < TexSize; y++)
        for (int x = 0; x < TexSize; x++)
        {
            float v = Value(x * 0.16f, y * 0.16f, 71);
            // The squared noise brightens up to 0.35. Green and blue receive 85% and 50% of that,
            // which pushes the lit areas toward warm yellow.
            float n = Mathf.Pow(Mathf.Clamp(v, 0f, 1f), 2f) * 0.35f + (Hash(x, y) - 0.5f) * 0.05f;
            Color c = new Color(Mathf.Clamp(baseColor.R + n, 0f, 1f),
                Mathf.Clamp(baseColor.G + n * 0.85f, 0f, 1f),
                Mathf.Clamp(baseColor.B + n * 0.5f, 0f, 1f), baseColor.A);
            // Noise above 0.85 blends toward white, reaching 60% at a value of 1.0.
            if (v > 0.85f) c = c.Lerp(Colors.White, (v - 0.85f) / 0.15f * 0.6f);
            img.SetPixel(x, y, c);
        }
        return img;
    }

    /// <summary>Crystal / ice: faceted pale-blue patches with bright sparkle specks.</summary>
    private static Image MakeCrystalTexture(Color baseColor)
    {
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        for (int y = 0; y < TexSize; y++)
        for (int x = 0; x < TexSize; x++)
        {
            // Quantising the noise into five steps gives flat facets. The offset steps from −0.25
            // up to 0.15, plus ±0.02 grain.
            float facet = (Mathf.Floor(Value(x * 0.08f - y * 0.05f, x * 0.05f + y * 0.08f, 29) * 5f) / 5f - 0.5f) * 0.5f
                          + (Hash(x, y) - 0.5f) * 0.04f;
            Color c = new Color(Mathf.Clamp(baseColor.R + facet * 0.6f, 0f, 1f),
                Mathf.Clamp(baseColor.G + facet * 0.85f, 0f, 1f),
                Mathf.Clamp(baseColor.B + facet, 0f, 1f), baseColor.A);
            // About 1.5% of pixels (hash above 0.985) become near-white sparkles.
            if (Hash(x * 9 + 1, y * 9 + 4) > 0.985f) c = c.Lerp(Colors.White, 0.85f);
            img.SetPixel(x, y, c);
        }
        return img;
    }

    /// <summary>
    /// Moon stone: cratered grey surface. Each 22px cell hosts one
    /// hashed-offset crater; the interior darkens (crater shadow) while the
    /// center picks up a small highlight. Jitter keeps cells from reading as
    /// a grid.
    /// </summary>
    private static Image MakeMoonTexture(Color baseColor)
    {
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        // 128 / 22 leaves a partial last cell, which the neighbour search below still covers.
        const int cellSize = 22;
        for (int y = 0; y < TexSize; y++)
        for (int x = 0; x < TexSize; x++)
        {
            int cellX = Mathf.FloorToInt(x / (float)cellSize);
            int cellY = Mathf.FloorToInt(y / (float)cellSize);
            float shadow = 0f;
            // Checks the 3×3 neighbouring cells. Each crater center can be shifted ±7.7 px and its
            // radius reaches 9 px, so it can spill into adjacent cells. Negative cell indices at
            // the edges are fine for Hash.
            for (int ny = cellY - 1; ny <= cellY + 1; ny++)
            for (int nx = cellX - 1; nx <= cellX + 1; nx++)
            {
                float cx = nx * cellSize + cellSize / 2f
                    + (Hash(nx * 3 + 1, ny * 5 + 2) - 0.5f) * cellSize * 0.7f;
                float cy = ny * cellSize + cellSize / 2f
                    + (Hash(nx * 7 + 3, ny * 11 + 4) - 0.5f) * cellSize * 0.7f;
                float radius = 4f + Hash(nx * 13 + 5, ny * 17 + 6) * 5f;
                float dist = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                if (dist >= radius)
                    continue;

                // Overlapping craters keep the deepest shadow rather than adding up.
                shadow = Mathf.Max(shadow, 1f - dist / radius);
            }

            float noise = (Hash(x, y) - 0.5f) * 0.05f;
            // Crater interiors darken by up to 0.3. The innermost 15% (shadow above 0.85) gets
            // +0.1 back as a central highlight.
            float n = noise - shadow * 0.3f + (shadow > 0.85f ? 0.1f : 0f);
            Color c = new Color(
                Mathf.Clamp(baseColor.R + n, 0f, 1f),
                Mathf.Clamp(baseColor.G + n, 0f, 1f),
                Mathf.Clamp(baseColor.B + n * 1.05f, 0f, 1f),
                baseColor.A);
            img.SetPixel(x, y, c);
        }
        return img;
    }

    /// <summary>
    /// Mycelite: bright veins over the base color with rare green specks.
    /// Uses value noise to pull thin bright seams along ridges.
    /// </summary>
    private static Image MakeMyceliteTexture(Color baseColor)
    {
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        for (int y = 0; y < TexSize; y++)
        for (int x = 0; x < TexSize; x++)
        {
            float vein = Value(x * 0.1f + y * 0.03f, y * 0.11f - x * 0.02f, 41);
            // The fourteenth power of 1 − |sin 9v| keeps only very thin ridges, brightened up to
            // about 0.3.
            float line = Mathf.Pow(1f - Mathf.Abs(Mathf.Sin(vein * 9f)), 14f);
            float n = (Hash(x, y) - 0.5f) * 0.05f;
            Color c = new Color(
                Mathf.Clamp(baseColor.R + n + line * 0.28f, 0f, 1f),
                Mathf.Clamp(baseColor.G + n + line * 0.22f, 0f, 1f),
                Mathf.Clamp(baseColor.B + n + line * 0.3f, 0f, 1f),
                baseColor.A);
            // About 0.8% of pixels (hash above 0.992) take a 70% green speck.
            if (Hash(x * 6 + 2, y * 6 + 9) > 0.992f)
                c = c.Lerp(new Color(0.55f, 0.95f, 0.50f, 1f), 0.7f);
            img.SetPixel(x, y, c);
        }
        return img;
    }

    /// <summary>
    /// Blight stone: value-noise patches darken the base, with a sprinkling
    /// of acid-green speckle dots.
    /// </summary>
    private static Image MakeBlightTexture(Color baseColor)
    {
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        for (int y = 0; y < TexSize; y++)
        for (int x = 0; x < TexSize; x++)
        {
            // The cubed noise darkens mostly in the high-noise patches, by up to 0.22. Red and
            // blue receive 60% and 40% of that.
            float vein = Mathf.Pow(Mathf.Clamp(Value(x * 0.07f, y * 0.07f, 53), 0f, 1f), 3f);
            float n = (Hash(x, y) - 0.5f) * 0.05f - vein * 0.22f;
            Color c = new Color(
                Mathf.Clamp(baseColor.R + n * 0.6f, 0f, 1f),
                Mathf.Clamp(baseColor.G + n, 0f, 1f),
                Mathf.Clamp(baseColor.B + n * 0.4f, 0f, 1f),
                baseColor.A);
            // About 1% of pixels get an acid-green speck.
            if (Hash(x * 8 + 3, y * 8 + 5) > 0.99f)
                c = c.Lerp(new Color(0.65f, 0.9f, 0.3f, 1f), 0.6f);
            img.SetPixel(x, y, c);
        }
        return img;
    }

    /// <summary>Door: plank grain with a dark frame, a center seam and a knob dot.</summary>
    private static Image MakeDoorTexture(Color baseColor)
    {
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        // The center stile seam and the knob both use this column.
        int knobX = TexSize / 2;
        for (int y = 0; y < TexSize; y++)
        for (int x = 0; x < TexSize; x++)
        {
            // Hashing x / 2 makes each grain value cover 2 columns.
            float n = (Hash(x / 2, y) - 0.5f) * 0.10f;
            // A 3 px border on all sides is darkened by 0.16 as a frame.
            if (x < 3 || x >= TexSize - 3 || y < 3 || y >= TexSize - 3) n -= 0.16f;
            if (Mathf.Abs(x - knobX) < 2) n -= 0.14f; // center stile seam
            Color c = new Color(Mathf.Clamp(baseColor.R + n, 0f, 1f),
                Mathf.Clamp(baseColor.G + n, 0f, 1f),
                Mathf.Clamp(baseColor.B + n, 0f, 1f), baseColor.A);
            // The knob sits 6 px left of center, at (58, 64). A squared distance under 6 paints a
            // disc of about 2.4 px radius in brass.
            int kcx = knobX - 6;
            int kcy = TexSize / 2;
            if ((x - kcx) * (x - kcx) + (y - kcy) * (y - kcy) < 6)
                c = new Color(0.85f, 0.70f, 0.30f, 1f);
            img.SetPixel(x, y, c);
        }
        return img;
    }

    /// <summary>Glass: near-transparent base with a light edge frame and diagonal glints.</summary>
    private static Image MakeGlassTexture(Color baseColor)
    {
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        for (int y = 0; y < TexSize; y++)
        for (int x = 0; x < TexSize; x++)
        {
            // edge is the distance to the nearest border. For example, x = 1, y = 60 gives 1.
            int edge = Mathf.Min(Mathf.Min(x, (TexSize - 1) - x), Mathf.Min(y, (TexSize - 1) - y));
            // The outer 3 px brighten by 0.14, the next 2 px by 0.05, and the interior darkens by
            // 0.05.
            float frame = edge < 3 ? 0.14f : (edge < 5 ? 0.05f : -0.05f);
            // Diagonal bands where (x + y) % 26 is 12, 13 or 14 add a 0.10 glint. This repeats
            // every 26 px along the diagonal.
            float glint = (Mathf.Abs((x + y) % 26 - 13) < 2) ? 0.10f : 0f;
            float bg = frame + glint;
            Color c = new Color(Mathf.Clamp(baseColor.R + bg, 0f, 1f),
                Mathf.Clamp(baseColor.G + bg, 0f, 1f),
                Mathf.Clamp(baseColor.B + bg + 0.02f, 0f, 1f), baseColor.A);
            img.SetPixel(x, y, c);
        }
        return img;
    }

    /// <summary>Ember stone: volcanic rock with glowing lava veins.</summary>
    private static Image MakeEmberTexture(Color baseColor)
    {
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        for (int y = 0; y < TexSize; y++)
        for (int x = 0; x < TexSize; x++)
        {
            float vein = Value(x * 0.12f, y * 0.12f, 7);
            // Glow peaks where the noise crosses 0.5, sharpened by the sixth power and capped at
            // 0.5.
            float glow = Mathf.Pow(Mathf.Clamp(1f - Mathf.Abs(vein - 0.5f) * 2f, 0f, 1f), 6f) * 0.5f;
            // A −0.04 bias darkens the rock slightly.
            float n = (Hash(x, y) - 0.5f) * 0.05f - 0.04f;
            // Red gets 1.2× the glow, green 0.5× and blue 0.2×, so veins read as orange-red.
            Color c = new Color(
                Mathf.Clamp(baseColor.R + (glow + n) * 1.2f, 0f, 1f),
                Mathf.Clamp(baseColor.G + (glow + n) * 0.5f, 0f, 1f),
                Mathf.Clamp(baseColor.B + (glow + n) * 0.2f, 0f, 1f),
                baseColor.A);
            img.SetPixel(x, y, c);
        }
        return img;
    }

    /// <summary>Frost stone: cold grey with icy crystalline patches.</summary>
    private static Image MakeFrostTexture(Color baseColor)
    {
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        for (int y = 0; y < TexSize; y++)
        for (int x = 0; x < TexSize; x++)
        {
            // Cubed noise scaled to 0.22 makes sparse icy patches.
            float ice = Mathf.Pow(Mathf.Clamp(Value(x * 0.09f + y * 0.05f, y * 0.1f, 19), 0f, 1f), 3f) * 0.22f;
            float n = (Hash(x, y) - 0.5f) * 0.04f;
            // About 1% of pixels gain a flat +0.5 sparkle in every channel.
            float spark = (Hash(x * 5 + 1, y * 5 + 2) > 0.99f) ? 0.5f : 0f;
            Color c = new Color(
                Mathf.Clamp(baseColor.R + (ice + n) * 0.7f + spark, 0f, 1f),
                Mathf.Clamp(baseColor.G + (ice + n) * 0.85f + spark, 0f, 1f),
                Mathf.Clamp(baseColor.B + (ice + n) + spark, 0f, 1f),
                baseColor.A);
            img.SetPixel(x, y, c);
        }
        return img;
    }

    /// <summary>
    /// Obsidian: ultra-dark volcanic glass with glossy irregular flakes, so it
    /// reads as hot igneous stone rather than a flat side-tinted square.
    /// </summary>
    private static Image MakeObsidianTexture(Color baseColor)
    {
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        for (int y = 0; y < TexSize; y++)
        for (int x = 0; x < TexSize; x++)
        {
            // The fourth power keeps only strong noise peaks as flakes, brightening by up to 0.22.
            float flake = Mathf.Pow(Mathf.Clamp(Value(x * 0.1f + y * 0.06f, y * 0.12f, 31), 0f, 1f), 4f) * 0.22f;
            float n = (Hash(x, y) - 0.5f) * 0.05f;
            float v = flake + n;
            // Blue weighted 1.3× and green 0.8× give the flakes a cool sheen.
            Color c = new Color(
                Mathf.Clamp(baseColor.R + v * 1.1f, 0f, 1f),
                Mathf.Clamp(baseColor.G + v * 0.8f, 0f, 1f),
                Mathf.Clamp(baseColor.B + v * 1.3f, 0f, 1f),
                baseColor.A);
            img.SetPixel(x, y, c);
        }
        return img;
    }

    /// <summary>
    /// Foliage: value noise clusters give the leaves/grass visible
    /// chromatic variation (darker shades need to read too).
    /// </summary>
    private static Image MakeFoliageTexture(Color baseColor)
    {
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        for (int y = 0; y < TexSize; y++)
        for (int x = 0; x < TexSize; x++)
        {
            // Fine clusters at a 0.22 lattice spacing, ±0.09, plus ±0.025 per-pixel grain.
            float n = (Value(x * 0.22f, y * 0.22f, 11) - 0.5f) * 0.18f
                    + (Hash(x, y) - 0.5f) * 0.05f;
            // A slow ±0.05 bias shifts red up and blue down together, giving warm and cool patches
            // across the face.
            float bias = (Value(x * 0.05f, y * 0.05f, 37) - 0.5f) * 0.10f;
            Color c = new Color(
                Mathf.Clamp(baseColor.R + n * 0.6f + bias, 0f, 1f),
                Mathf.Clamp(baseColor.G + n, 0f, 1f),
                Mathf.Clamp(baseColor.B + n * 0.5f - bias * 0.6f, 0f, 1f),
                baseColor.A);
            img.SetPixel(x, y, c);
        }
        return img;
    }

    /// <summary>
    /// Snow: soft blue drifts with sparse hashed sparkle specks.
    /// </summary>
    private static Image MakeSnowTexture(Color baseColor)
    {
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        for (int y = 0; y < TexSize; y++)
        for (int x = 0; x < TexSize; x++)
        {
            // Soft drifts vary by only ±0.04, weighted toward blue.
            float n = (Value(x * 0.18f, y * 0.18f, 23) - 0.5f) * 0.08f;
            Color c = new Color(
                Mathf.Clamp(baseColor.R + n * 0.7f, 0f, 1f),
                Mathf.Clamp(baseColor.G + n * 0.85f, 0f, 1f),
                Mathf.Clamp(baseColor.B + n, 0f, 1f),
                baseColor.A);
            // About 0.7% of pixels (hash above 0.993) take a 55% white sparkle.
            if (Hash(x * 7 + 3, y * 7 + 5) > 0.993f)
                c = c.Lerp(Colors.White, 0.55f);
            img.SetPixel(x, y, c);
        }
        return img;
    }

    /// <summary>Flat fill color (the empty tile used for air).</summary>
    private static Image MakeSolid(Color c)
    {
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        img.Fill(c);
        return img;
    }

    private static Image MakeTexture(Color baseColor)
    {
        var img = Image.CreateEmpty(TexSize, TexSize, false, Image.Format.Rgba8);
        for (int y = 0; y < TexSize; y++)
        {
            for (int x = 0; x < TexSize; x++)
            {
                // ±0.03 per-pixel grain around the base color. This is the default face for any
                // block without a sprite or special generator.
                float n = (Hash(x, y) - 0.5f) * 0.06f;
                Color c = new Color(Mathf.Clamp(baseColor.R + n, 0f, 1f),
                    Mathf.Clamp(baseColor.G + n, 0f, 1f),
                    Mathf.Clamp(baseColor.B + n, 0f, 1f), baseColor.A);
                img.SetPixel(x, y, c);
            }
        }
        return img;
    }

    // --- noise helpers (deterministic, no FastNoiseLite dependency) ----

    /// <summary>Cheap deterministic 0..1 hash used where runtime noise is unavailable.</summary>
    private static float Hash(int x, int y)
    {
        // Integer mixing that relies on unchecked wraparound. The arithmetic >> keeps the sign
        // bit, so negative inputs work.
        unchecked
        {
            int h = x * 374761393 + y * 668265263;
            h = (h ^ (h >> 13)) * 1274126177;
            h ^= h >> 16;
            // Keeps the low 16 bits, which gives a result from 0 to 1 inclusive. Exactly 1.0
            // occurs when all 16 bits are set, which is why several callers wrap or modulo their
            // derived indices. Hash(0, 0) is 0.
            return ((h & 0xFFFF) / 65535f);
        }
    }

    private static float Value(float fx, float fy, int salt)
    {
        // Lattice cell containing the point. Floor, not truncation, so negative coordinates pick
        // the cell below.
        int ix = Mathf.FloorToInt(fx), iy = Mathf.FloorToInt(fy);
        float tx = Smooth(fx - ix), ty = Smooth(fy - iy);
        // Salt is added only to the x lattice index, so each salt samples the same hash field
        // shifted sideways.
        float h00 = Hash(ix + salt, iy);
        float h10 = Hash(ix + 1 + salt, iy);
        float h01 = Hash(ix + salt, iy + 1);
        float h11 = Hash(ix + 1 + salt, iy + 1);
        // Bilinear blend of the four corner hashes with smoothed weights, staying within 0..1. For
        // example, (0.5, 0) gives the midpoint of h00 and h10.
        return Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), ty);
    }

    /// <summary>
    /// Smoothstep 3t² − 2t³ flattens the blend at cell edges so no creases show. For example, t =
    /// 0.25 gives 0.15625.
    /// </summary>
    private static float Smooth(float t) => t * t * (3f - 2f * t);
}
