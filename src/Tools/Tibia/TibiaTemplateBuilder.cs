/*
 * Converts a selection of OTBM map tiles into a voxel StructureTemplate. Build keeps only the
 * tiles that carry items and maps each OTBM floor Z to a stack of voxel layers, with higher Z
 * placed lower and Z=7 marking ground. It places blocks by tile role through bounds-checked
 * Put/Get closures over one dense array. It then runs FillBelow, FillUndergroundRock, DedupUps and
 * CarveConnectors in that order, so the passages are cut through material the fills have just
 * added. PZ tiles become rectangular zones, spawn points are moved into voxel coordinates, and an
 * optional worldScale widens everything in X and Z before the volume is encoded as a palette plus
 * RLE.
 */
using System;
using System.Collections.Generic;
using Godot;
using QubeQraft.Structures;
using QubeQraft.World;

namespace QubeQraft.Tools.Tibia
{
    /// <summary>Zestaw otbm → StructureTemplate (paleta + RLE + spawny + strefy PZ).</summary>
    public static class TibiaTemplateBuilder
    {
        /// <summary>
        /// Block id for an empty cell; Get also returns it for any coordinate outside the volume.
        /// </summary>
        private const ushort Air = 0;

        /// <summary>
        /// Throws ArgumentException when no tile carries items, or when the scaled volume would
        /// exceed 24,000,000 cells.
        /// </summary>
        public static StructureTemplate Build(IReadOnlyList<OtbmMap.Tile> tiles, TibiaItemMap map,
            string key, string displayName, int[] floorHeights, bool isModule, string tileSet,
            List<TibiaSpawns.Point> spawnPoints = null, int worldScale = 1)
        {
            // tylko kafle z itemami; pusta selekcja = błąd
            List<OtbmMap.Tile> src = new List<OtbmMap.Tile>();
            // A null tile list behaves like an empty one and ends in the exception below.
            if (tiles != null) foreach (var t in tiles) if (t.Items != null && t.Items.Count > 0) src.Add(t);
            if (src.Count == 0) throw new ArgumentException("no tiles to import (empty selection)");

            // The bounds are taken only over tiles with items, so empty tiles at the edge of the
            // selection do not widen the volume.
            int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
            foreach (var t in src)
            {
                if (t.X < minX) minX = t.X; if (t.Y < minY) minY = t.Y; if (t.Z < minZ) minZ = t.Z;
                if (t.X > maxX) maxX = t.X; if (t.Y > maxY) maxY = t.Y; if (t.Z > maxZ) maxZ = t.Z;
            }
            // OTBM X becomes voxel x and OTBM Y becomes voxel z; each OTBM Z level becomes one
            // floor. For example, minZ=6 and maxZ=8 give 3 floors.
            int w = maxX - minX + 1, l = maxY - minY + 1;
            int floors = maxZ - minZ + 1;
            var heights = FloorHeights(floorHeights, floors);
            var baseY = new int[floors];
            // Floors are stacked cumulatively. With heights [3,4,4], baseY is [0,3,7] and totalH
            // is 11.
            for (int i = 1; i < floors; i++) baseY[i] = baseY[i - 1] + heights[i - 1];
            int totalH = 0; foreach (int ht in heights) totalH += ht;

            int scale = Math.Max(1, worldScale);
            // The product is computed in long so a large selection cannot overflow int before the
            // limit check. For example, w=100, l=100, totalH=12 and scale 2 give 200*12*200 =
            // 480,000 cells.
            long scaled = (long)w * scale * totalH * ((long)l * scale);
            if (scaled > 24_000_000L)
                throw new ArgumentException(
                    $"Obszar za duży: {scaled / 1_000_000L} mln komórek (limit {24 * 1_000_000L / 1_000_000L} mln, " +
                    $"rozmiar {w * scale}×{totalH}×{l * scale} po skali ×{scale}). Zaznacz mniejszy fragment, zmniejsz skalę albo wysokość pięter.");

            // The volume is built unscaled here; scaling to w*scale by l*scale happens only after
            // all filling and carving.
            var size = new Vector3I(w, totalH, l);
            var dense = new ushort[w * totalH * l];

            // Writes outside the volume are silently dropped, so tree crowns, stair runs or door
            // strips that reach past an edge are simply clipped.
            void Put(int vx, int vy, int vz, ushort id)
            {
                if (vx >= 0 && vx < w && vy >= 0 && vy < totalH && vz >= 0 && vz < l)
                    dense[StructureVolume.Index(vx, vy, vz, size)] = id;
            }

            // Reads outside the volume return Air. Neighbour and exit checks at the edge therefore
            // see empty space.
            ushort Get(int vx, int vy, int vz) =>
                vx >= 0 && vx < w && vy >= 0 && vy < totalH && vz >= 0 && vz < l
                    ? dense[StructureVolume.Index(vx, vy, vz, size)]
                    : Air;

            // schody/drabiny (w górę) i dziury (w dół) do wycięcia przejść po wypełnieniu skałą:
            var ups = new List<(int x, int z, int prevFloor, bool ladder, ushort auxLoc)>();
            // Holes are only recorded here; CarveConnectors opens them after the fills have run.
            var downs = new List<(int x, int z, int newFloor)>();
            // Per kolumna (xi, zi): kafle per floor; używane przez FillBelow do dopełnienia materiału
            // pod każdą podłogą.
            var colTiles = new Dictionary<(int, int), List<(int t, ushort block, TibiaRole role)>>();
            // Kafle obecne w OTBM (po rozpoznaniu roli), używane przez FillUndergroundRock.
            var tilePresent = new HashSet<(int x, int z, int t)>();
            // Maska tile'i PZ (Z OTBM wpisany w tile.Pz), używana do generowania stref PZ.
            var pzTilesMask = new HashSet<(int x, int z, int t)>();

            foreach (var t in src)
            {
                // The PZ mask is recorded before role resolution, so a PZ tile still counts toward
                // a zone even when it places no block below.
                if (t.Pz) pzTilesMask.Add((t.X - minX, t.Y - minY, maxZ - t.Z));
                // Tiles with base id 0 or role Unknown contribute nothing to the volume, colTiles
                // or tilePresent.
                var (baseId, role) = map.ResolveTile(t.Items, out ushort loc);
                if (baseId == 0 || role == TibiaRole.Unknown) continue;
                // The floor index flips the OTBM Z order. With maxZ=8, a tile at Z=8 gets t_top=0
                // (bottom) and a tile at Z=6 gets t_top=2.
                int x = t.X - minX, z = t.Y - minY, t_top = maxZ - t.Z;
                // The lowest voxel layer of the tile's floor, where its floor-level block goes.
                int baseTopYHere = baseY[t_top];
                if (!colTiles.TryGetValue((x, z), out var colList)) colTiles[(x, z)] = colList = new List<(int, ushort, TibiaRole)>();
                // Meble i drzewa liczą się w kolumnie jako podłoga z id samego itemu.
                bool columnIsFloor = role != TibiaRole.Furniture && role != TibiaRole.Tree;
                // Furniture and trees are stored with their loc id and role Floor. FillBelow
                // therefore fills under them like ordinary floor, and ComputeOpenReach treats them
                // as open.
                colList.Add(columnIsFloor ? (t_top, baseId, role) : (t_top, loc, TibiaRole.Floor));
                tilePresent.Add((x, z, t_top));

                if (role == TibiaRole.Wall)
                {
                    // ściana na całą wysokość piętra
                    int H = heights[t_top];
                    // A wall occupies the whole floor span; with baseY 3 and height 4 it fills y 3
                    // to 6.
                    for (int k = 0; k < H; k++) Put(x, baseY[t_top] + k, z, baseId);
                }
                else if (role == TibiaRole.Door)
                {
                    // drzwi na podłodze, nad nimi blok bazowy (gdy piętro ma ≥2)
                    Put(x, baseTopYHere, z, loc);
                    // On a floor of height 1 only the door cell itself is placed.
                    if (heights[t_top] >= 2) Put(x, baseY[t_top] + 1, z, baseId);
                }
                else if (role == TibiaRole.Furniture)
                {
                    Put(x, baseTopYHere, z, loc);
                    if (heights[t_top] >= 2) Put(x, baseY[t_top] + 1, z, baseId);
                }
                else if (role == TibiaRole.Tree)
                {
                    Put(x, baseTopYHere, z, loc);
                    // The trunk is heights-1 clamped to the range 1..2. Height 3 gives trunk 2 at
                    // baseY+1 and baseY+2 and a crown at baseY+3, which is the next floor's base
                    // layer.
                    int trunk = Math.Min(2, Math.Max(1, heights[t_top] - 1));
                    for (int k = 1; k <= trunk; k++) Put(x, baseY[t_top] + k, z, baseId);
                    // korona: jeden blok nad pniem, jeśli miejsce wolne
                    int crownY = baseY[t_top] + trunk + 1;
                    // The Air check only sees blocks from tiles processed earlier in src order, so
                    // a later tile can still overwrite the crown.
                    if (Get(x, crownY, z) == Air) Put(x, crownY, z, 6);
                }
                else if (role == TibiaRole.Stairs || role == TibiaRole.Ladder)
                {
                    Put(x, baseTopYHere, z, loc);
                    // The tile's base id travels with the entry and becomes the ladder or step
                    // block in CarveConnectors when Blocks accepts it.
                    ups.Add((x, z, t_top, role == TibiaRole.Ladder, baseId));
                }
                else // Floor
                {
                    // Hole tiles also get a floor block here; CarveConnectors clears it later.
                    Put(x, baseTopYHere, z, baseId);
                    // dziura — przejście w dół, wycinane w CarveConnectors
                    if (role == TibiaRole.Hole) downs.Add((x, z, t_top));
                }
            }

            // FillBelow runs before the rock fill, and both run before carving, so the connectors
            // are cut through the filled material rather than being buried by it.
            FillBelow(Get, Put, colTiles, baseY, heights);
            FillUndergroundRock(Get, Put, tilePresent, baseY, heights, floors, maxZ, w, l);
            // Deduplication sorts and filters ups before carving, so suppressed stairs cut no
            // passage.
            ups = DedupUps(ups, heights);
            CarveConnectors(Get, Put, ups, downs, baseY, heights, floors);

            // ground = y piętra Z=7 (poziom gruntu w OTBM); 0 gdy całość nad gruntem, szczyt gdy całość pod nim
            int groundY = maxZ < 7 ? 0 : (minZ > 7 ? totalH : baseY[maxZ - 7]);

            // spawny rozwiązane do kluczy
            TemplateSpawn[] spawnsArr = null;
            // Each spawn is clipped to the imported area and floor range, and it is dropped when
            // its name resolves to no keys.
            if (spawnPoints != null && spawnPoints.Count > 0)
            {
                var list = new List<TemplateSpawn>();
                foreach (var sp in spawnPoints)
                {
                    int sx = sp.X - minX, sz = sp.Y - minY;
                    if (sx < 0 || sx >= w || sz < 0 || sz >= l) continue;
                    if (sp.Z < minZ || sp.Z > maxZ) continue;
                    var keys = TibiaSpawns.Resolve(sp.Name);
                    if (keys == null || keys.Length == 0) continue;
                    // The spawn's OTBM Z is mapped to a floor index the same way as the tiles, and
                    // Y is set one layer above that floor's base layer.
                    int sz2 = maxZ - sp.Z;
                    list.Add(new TemplateSpawn { X = sx, Y = baseY[sz2] + 1, Z = sz, Keys = keys, Interval = sp.Interval });
                }
                // The result is null rather than an empty array when no spawn survives.
                spawnsArr = list.Count > 0 ? list.ToArray() : null;
            }

            // Zones are built in unscaled tile coordinates and stretched further down when scale >
            // 1.
            var zones = BuildPzZones(pzTilesMask, baseY, heights, key);

            // skalowanie w XZ: każdy kafel → scale×scale kolumn, Y bez skali.
            if (scale > 1)
            {
                // Y is never scaled; only x and z grow by the factor.
                int nw = w * scale, nl = l * scale;
                var bigSize = new Vector3I(nw, totalH, nl);
                var bigDense = new ushort[nw * totalH * nl];
                for (int z = 0; z < l; z++)
                    for (int y = 0; y < totalH; y++)
                        for (int x = 0; x < w; x++)
                        {
                            // Air cells are skipped because the new array already holds zeros.
                            ushort id = dense[StructureVolume.Index(x, y, z, size)];
                            if (id == 0) continue;
                            // Point props get one column per tile instead of a scale×scale block.
                            if (IsPointProp(id))
                            {
                                // propsy punktowe: jeden blok w środku kafla; drzwi jako pas przez kafel
                                // w poprzek przejścia (kierunek z sąsiadów w X/Z).
                                if (IsDoorLike(id))
                                {
                                    // Get still reads the unscaled array here because dense is
                                    // only reassigned after the loop. A non-air neighbour along x
                                    // sets nsOpen, and a non-air neighbour along z sets ewOpen.
                                    bool nsOpen = Get(x + 1, y, z) != 0 || Get(x - 1, y, z) != 0;
                                    bool ewOpen = Get(x, y, z + 1) != 0 || Get(x, y, z - 1) != 0;
                                    // The strip runs along x when there is an x neighbour or when
                                    // there is no z neighbour; otherwise it runs along z. With no
                                    // neighbours at all it defaults to x.
                                    bool acrossEw = nsOpen || !ewOpen;
                                    for (int k = 0; k < scale; k++)
                                    {
                                        // Example with scale 3 and tile (2,1) running along x:
                                        // cells x 6, 7, 8 at z 4.
                                        int bx = acrossEw ? x * scale + k : x * scale + scale / 2;
                                        int bz = acrossEw ? z * scale + scale / 2 : z * scale + k;
                                        bigDense[StructureVolume.Index(bx, y, bz, bigSize)] = id;
                                    }
                                }
                                else
                                    bigDense[StructureVolume.Index(x * scale + scale / 2, y, z * scale + scale / 2, bigSize)] = id;
                            }
                            else
                                for (int kx = 0; kx < scale; kx++)
                                    for (int kz = 0; kz < scale; kz++)
                                        bigDense[StructureVolume.Index(x * scale + kx, y, z * scale + kz, bigSize)] = id;
                        }
                // From here on dense and size describe the scaled volume, and these are what gets
                // encoded.
                dense = bigDense; size = bigSize;
                // Spawns move to the centre column of their scaled tile; x=2 with scale 3 becomes
                // 7.
                if (spawnsArr != null)
                    foreach (var sp in spawnsArr) { sp.X = sp.X * scale + scale / 2; sp.Z = sp.Z * scale + scale / 2; }
                if (zones != null)
                    foreach (var z in zones)
                    {
                        z.MinX *= scale; z.MinZ *= scale;
                        // The inclusive max covers the whole scaled tile; MaxX=2 with scale 3
                        // becomes 8 and MinX=2 becomes 6.
                        z.MaxX = z.MaxX * scale + scale - 1; z.MaxZ = z.MaxZ * scale + scale - 1;
                    }
            }

            // The palette and RLE are derived from the final (possibly scaled) dense array.
            StructureVolume.Encode(dense, out string[] palette, out int[] rle);

            // The display name falls back to the key when it is null or empty.
            return new StructureTemplate
            {
                Key = key,
                DisplayName = string.IsNullOrEmpty(displayName) ? key : displayName,
                Author = "tibia_import",
                TileSet = tileSet,
                IsModule = isModule,
                Size = size,
                Palette = palette,
                VolumeRle = rle,
                GroundY = groundY,
                Spawns = spawnsArr,
                Zones = zones,
            };
        }

        /// <summary>
        /// Strefy PZ z maski kafli PZ: zachłanne prostokąty per piętro (najpierw wzdłuż X, potem Z),
        /// każdy na pełną wysokość piętra; limit 512 stref na template.
        /// </summary>
        private static TemplateZone[] BuildPzZones(HashSet<(int x, int z, int t)> pzMask, int[] baseY, int[] heights, string key)
        {
            // Returns null, not an empty array, when no PZ tiles were marked.
            if (pzMask.Count == 0) return null;
            var zones = new List<TemplateZone>();
            var covered = new HashSet<(int, int, int)>();
            // Kolejność: piętro, potem Z, potem X.
            var cells = new List<(int x, int z, int t)>(pzMask);
            // Sorting by floor, then z, then x means every rectangle starts at its lowest-z,
            // lowest-x uncovered cell.
            cells.Sort((a, b) => a.t != b.t ? a.t.CompareTo(b.t) : a.z != b.z ? a.z.CompareTo(b.z) : a.x.CompareTo(b.x));
            foreach (var (x, z, t) in cells)
            {
                // Cells already inside an earlier rectangle start no new one.
                if (covered.Contains((x, z, t))) continue;
                // rozciągnij w prawo
                int x1 = x;
                while (pzMask.Contains((x1 + 1, z, t)) && !covered.Contains((x1 + 1, z, t))) x1++;
                // rozciągnij w dół w siatce
                int z1 = z;
                // A row is added only if every cell from x to x1 in the next z row is PZ and
                // uncovered. Example on one floor: cells (0,0), (1,0), (2,0), (0,1), (1,1) give
                // the zone x 0..2, z 0..0, then the zone x 0..1, z 1..1.
                while (true)
                {
                    bool allOk = true;
                    for (int xx = x; xx <= x1 && allOk; xx++)
                        if (!pzMask.Contains((xx, z1 + 1, t)) || covered.Contains((xx, z1 + 1, t))) allOk = false;
                    if (!allOk) break;
                    z1++;
                }
                // Cells are marked covered even when the cap below keeps their zone from being
                // added.
                for (int zz = z; zz <= z1; zz++)
                    for (int xx = x; xx <= x1; xx++)
                        covered.Add((xx, zz, t));
                // Beyond 512 zones, further rectangles are dropped silently apart from the log
                // line below.
                if (zones.Count < 512) // cap strefa/template
                {
                    // The zone spans the floor's full voxel height, from baseY[t] to
                    // baseY[t]+heights[t]-1.
                    zones.Add(new TemplateZone {
                        Name = $"{key} PZ {zones.Count + 1}",
                        MinX = x, MaxX = x1, MinZ = z, MaxZ = z1,
                        MinY = baseY[t], MaxY = baseY[t] + heights[t] - 1,
                    });
                }
            }
            // A console notice is written when the covered count is below the mask size or the
            // zone cap was reached.
            if (covered.Count < pzMask.Count || zones.Count >= 512)
                Console.WriteLine($"[tibia] PZ: maska {pzMask.Count} kafli → {zones.Count} stref (limit {512}).");
            return zones.ToArray();
        }

        /// <summary>Propsy stawiane przy skalowaniu pojedynczo (nie rozlewane na scale×scale kolumn).</summary>
        private static bool IsPointProp(ushort id) => (BlockId)id switch
        {
            BlockId.Torch or BlockId.Lantern or BlockId.Barrel or BlockId.Sign or
            BlockId.FenceGate or BlockId.FenceGateOpen or
            BlockId.Door or BlockId.DoorOpen or
            BlockId.DoorStone or BlockId.DoorStoneOpen or
            BlockId.DoorMetal or BlockId.DoorMetalOpen or
            BlockId.Ladder or BlockId.LadderMetal => true,
            _ => false,
        };

        /// <summary>Door-like props: on scale they are stretched into a strip across the passage.</summary>
        private static bool IsDoorLike(ushort id) => (BlockId)id switch
        {
            BlockId.Door or BlockId.DoorOpen or
            BlockId.FenceGate or BlockId.FenceGateOpen or
            BlockId.DoorStone or BlockId.DoorStoneOpen or
            BlockId.DoorMetal or BlockId.DoorMetalOpen => true,
            _ => false,
        };

        /// <summary>Piętra pod gruntem (Z ≥ 8): komórki bez żadnego kafla w OTBM dostają skałę
        /// na całą wysokość piętra (tylko tam, gdzie jest jeszcze powietrze).</summary>
        private static void FillUndergroundRock(Func<int, int, int, ushort> get, Action<int, int, int, ushort> put,
            HashSet<(int x, int z, int t)> tilePresent, int[] baseY, int[] heights, int floors, int zMax, int w, int l)
        {
            // Floor index t corresponds to OTBM Z = zMax - t, so t ≤ zMax-8 selects Z ≥ 8. For
            // zMax=10 that is t 0..2. When zMax < 8 the bound is negative and the loop does
            // nothing.
            int floorToTop = zMax - 8; // najwyższy indeks piętra leżącego pod gruntem
            for (int t = 0; t <= floorToTop && t < floors; t++)
            {
                int yBase = baseY[t];
                for (int z = 0; z < l; z++)
                    for (int x = 0; x < w; x++)
                    {
                        // Any column that had a resolved tile on this floor is left alone, even
                        // where its cells are still air.
                        if (tilePresent.Contains((x, z, t))) continue;
                        for (int dy = 0; dy < heights[t]; dy++)
                        {
                            // Only air is replaced with block id 1, so walls, props and FillBelow
                            // output from earlier steps survive.
                            if (get(x, yBase + dy, z) == 0) put(x, yBase + dy, z, 1);
                        }
                    }
            }
        }

        /// <summary>
        /// The set of block ids that FillBelow treats as natural ground when deciding whether to
        /// fill a lower floor's interior.
        /// </summary>
        private static bool IsNaturalSolid(ushort block) =>
            block == 1 || block == 2 || block == 3 || block == 4 || block == 13 || block == 258;

        /// <summary>
        /// Expands the per-floor height spec to one entry per floor.
        /// </summary>
        private static int[] FloorHeights(int[] spec, int floors)
        {
            // A null or empty spec defaults to 3 layers per floor.
            var s = (spec != null && spec.Length > 0) ? spec : new[] { 3 };
            var r = new int[floors];
            for (int t = 0; t < floors; t++)
            {
                // Floors beyond the spec reuse its last value, and values below 1 are raised to 1.
                // Spec {4,2} over 4 floors gives [4,2,2,2].
                int h = t < s.Length ? s[t] : s[s.Length - 1];
                r[t] = Math.Max(1, h);
            }
            return r;
        }

        /// <summary>
        /// Uzupełnia materiał pod każdą podłogą kolumny aż do najbliższego niższego kafla w TEJ SAMEJ
        /// kolumnie (albo do y=0, gdy niżej nic nie ma). Gdy obie podłogi są naturalnym gruntem, a niższa
        /// nie jest osiągalna z otwartej przestrzeni, wypełniane jest też wnętrze niższego piętra.
        /// </summary>
        private static void FillBelow(Func<int, int, int, ushort> get, Action<int, int, int, ushort> put,
            Dictionary<(int x, int z), List<(int t, ushort block, TibiaRole role)>> colTiles, int[] baseY, int[] heights)
        {
            // Reachability is computed once from the tile lists, not from the volume, so it
            // ignores blocks placed by role.
            var openReach = ComputeOpenReach(colTiles);

            foreach (var kv in colTiles)
            {
                var (x, z) = kv.Key;
                // pierwszy kafel per piętro
                var colMap = new Dictionary<int, (ushort block, TibiaRole role)>();
                // TryAdd keeps the first tile listed for each floor, so that tile alone decides
                // what lies below for the floors above it.
                foreach (var (t, block, role) in kv.Value) colMap.TryAdd(t, (block, role));
                foreach (var (t, block, role) in kv.Value)
                {
                    // Skipping holes keeps their shaft open, because nothing is filled under them.
                    if (t == 0 || role == TibiaRole.Hole) continue;   // floor 0 nie ma nic pod sobą; Hole to
                                                                         // otwarta dziura — NIE wypełniamy.
                    int yBelow = 0; // brak niższego kafla: do samego dołu
                    // Walks down to the nearest floor with a tile in this column; if none exists,
                    // the fill reaches y=0.
                    for (int tb = t - 1; tb >= 0; tb--)
                    {
                        if (colMap.TryGetValue(tb, out var pbBelow))
                        {
                            bool belowNatural = IsNaturalSolid(block)
                                && pbBelow.role == TibiaRole.Floor
                                && IsNaturalSolid(pbBelow.block);
                            // Despite its name, reach is true when the column is not in the lower
                            // floor's reach set, including floors with no set at all.
                            bool reach = !openReach.TryGetValue(tb, out var reached) || !reached.Contains((x, z));
                            // Normally the fill stops at the top of the lower floor's span,
                            // baseY[tb]+heights[tb]. Natural ground over natural ground that is
                            // not reached fills down to baseY[tb] instead. Example: heights 3,
                            // baseY [0,3,6], tile at t=2 and lower tile at t=0: y 3..5 normally,
                            // or y 0..5 when the interior is closed off.
                            yBelow = belowNatural && reach ? baseY[tb] : baseY[tb] + heights[tb];
                            break;
                        }
                    }
                    // Only air is replaced, so when several tiles share a floor in the column, the
                    // first one processed supplies the material.
                    for (int yPut = yBelow; yPut < baseY[t]; yPut++)
                        if (get(x, yPut, z) == 0) put(x, yPut, z, block);
                }
            }
        }

        /// <summary>
        /// Per piętro: kolumny osiągalne z otwartej przestrzeni — flood fill po kolumnach bez ściany,
        /// startując od kolumn, które nie mają nic wyżej, oraz od schodów/drabin (to i wyższe piętro)
        /// i dziur (to i niższe piętro).
        /// </summary>
        private static Dictionary<int, HashSet<(int x, int z)>> ComputeOpenReach(Dictionary<(int x, int z), List<(int t, ushort block, TibiaRole role)>> colTiles)
        {
            // Floor index to the columns holding a non-wall tile on that floor; only these can be
            // flooded.
            var openCols = new Dictionary<int, HashSet<(int x, int z)>>();
            // For each column, the highest floor index on which it has a tile.
            var colUpMax = new Dictionary<(int, int), int>();
            var seedCols = new Dictionary<int, HashSet<(int x, int z)>>();

            void Seed(int floor, (int x, int z) col)
            {
                if (!seedCols.TryGetValue(floor, out var set)) seedCols[floor] = set = new();
                set.Add(col);
            }

            foreach (var kv in colTiles)
            {
                var key = kv.Key;
                foreach (var (t, _, role) in kv.Value)
                {
                    // Keeps the maximum floor index seen for the column.
                    if (!colUpMax.TryGetValue(key, out int m) || t > m) colUpMax[key] = t;
                    if (role != TibiaRole.Wall)
                    {
                        if (!openCols.TryGetValue(t, out var set)) openCols[t] = set = new();
                        set.Add(key);
                    }
                    if (role == TibiaRole.Stairs || role == TibiaRole.Ladder)
                    {
                        // Stairs and ladders open both their own floor and the one above, and
                        // holes open their own floor and the one below. A seed only matters if
                        // that column is also open on the seeded floor.
                        Seed(t, key);
                        Seed(t + 1, key);
                    }
                    else if (role == TibiaRole.Hole)
                    {
                        Seed(t, key);
                        Seed(t - 1, key);
                    }
                }
            }
            var cell = new Dictionary<int, HashSet<(int x, int z)>>();
            // Flood fill per piętro.
            foreach (var kv in openCols)
            {
                int t = kv.Key;
                var openSet = kv.Value;
                var reach = new HashSet<(int x, int z)>();
                var queue = new Queue<(int, int)>();
                // Seeds may be absent for a floor; the null check below covers that.
                seedCols.TryGetValue(t, out var seeds);
                foreach (var k in openSet)
                {
                    int tm = colUpMax[k];
                    // Because the column has a tile on floor t, tm is at least t, so tm ≤ t means
                    // nothing lies above it: the column is open to the sky.
                    if (tm <= t || (seeds != null && seeds.Contains(k)))
                    {
                        if (reach.Add((k.x, k.z))) queue.Enqueue((k.x, k.z));
                    }
                }
                while (queue.Count > 0)
                {
                    var (xx, zz) = queue.Dequeue();
                    foreach (var (dx, dz) in Dirs)
                    {
                        var nb = (xx + dx, zz + dz);
                        // Spreads over 4-neighbour columns that are open on the same floor. Floors
                        // with no open columns never get an entry, and FillBelow then counts them
                        // as not reached.
                        if (openSet.Contains(nb) && reach.Add(nb)) queue.Enqueue((nb.Item1, nb.Item2));
                    }
                }
                cell[t] = reach;
            }
            return cell;
        }

        /// <summary>
        /// The four horizontal neighbour offsets in x and z. Their order also settles ties when
        /// CarveConnectors picks a stair direction, since the first lowest score wins.
        /// </summary>
        private static readonly (int, int)[] Dirs = { (1, 0), (-1, 0), (0, 1), (0, -1) };

        /// <summary>Usuwa schody, które w pobliżu kontynuują schody z piętra niżej (w promieniu
        /// wysokości piętra + 1); drabiny zostają wszystkie.</summary>
        private static List<(int x, int z, int prevFloor, bool ladder, ushort auxLoc)> DedupUps(List<(int x, int z, int prevFloor, bool ladder, ushort auxLoc)> ups, int[] heights)
        {
            // Lower floors come first, so each stair is compared only against connectors already
            // kept from the floor below.
            ups.Sort((a, b) => a.prevFloor.CompareTo(b.prevFloor)); // najpierw niższe piętra
            var seen = new List<(int x, int z, int prevFloor, bool ladder, ushort auxLoc)>();
            foreach (var u in ups)
            {
                if (u.ladder) { seen.Add(u); continue; } // drabiny nie deduplikujemy
                bool dup = false;
                foreach (var s in seen)
                {
                    // The radius is the lower entry's floor height + 1, checked separately on x
                    // and z. Height 3 gives 4: a kept stair at (10,10) on floor 0 suppresses one
                    // at (13,12) on floor 1 but not one at (15,10).
                    int d = (s.prevFloor >= 0 && s.prevFloor < heights.Length ? heights[s.prevFloor] : 1) + 1;
                    // Kept ladders are in seen too, so a ladder below can also suppress a nearby
                    // stair.
                    if (s.prevFloor == u.prevFloor - 1 && Math.Abs(s.x - u.x) <= d && Math.Abs(s.z - u.z) <= d)
                    { dup = true; break; }
                }
                // Suppressed stairs are removed from the result and so never cut a passage.
                if (!dup) seen.Add(u);
            }
            return seen;
        }

        /// <summary>Wycina przejścia między piętrami: nad schodami/drabiną czyści pion do płyty wyższego
        /// piętra; drabina wypełnia pion szczeblami, schody dostają bieg stopni w kierunku z najlepszym
        /// wyjściem. Dziury czyszczą dwie komórki od podłogi w górę.</summary>
        private static void CarveConnectors(Func<int, int, int, ushort> get, Action<int, int, int, ushort> put,
            List<(int x, int z, int prevFloor, bool ladder, ushort auxLoc)> ups, List<(int x, int z, int newFloor)> downs, int[] baseY, int[] heights, int floors)
        {
            // A cell counts as standable when it is solid and the cell above it is air. Note that
            // the argument order is x, z, y.
            bool Walkable(int vx, int vz, int vy) => get(vx, vy, vz) != 0 && get(vx, vy + 1, vz) == 0;
            foreach (var (vx, vz, prevFloor, ladder, auxLoc) in ups)
            {
                int t = prevFloor, newFloor = prevFloor + 1;
                // A connector on the topmost floor has nowhere to lead and is skipped.
                if (newFloor >= floors) continue;
                int yt = baseY[t];
                int top = baseY[newFloor];
                // pion czyszczony do 2 ponad płytę wyższego piętra
                for (int y = yt + 1; y <= top + 2; y++) put(vx, y, vz, 0);
                if (ladder)
                {
                    // The tile's own id is used when Blocks accepts it as a ladder; otherwise the
                    // default ladder block is used.
                    ushort lad = Blocks.IsLadder(auxLoc) ? auxLoc : (ushort)BlockId.Ladder;
                    // Rungs run up to one layer above the upper base layer, leaving only the top
                    // cleared cell empty.
                    for (int ly = yt + 1; ly <= top + 1; ly++) put(vx, ly, vz, lad);
                    continue;
                }
                int H = heights[t];
                // An exit is the cell at the upper base layer one step past the end of an H-step
                // run, which is where a player leaving the last step would land.
                bool ExitOk(int ddx, int ddz) => get(vx + ddx * (H + 1), top, vz + ddz * (H + 1)) != 0;
                var (dx, dz, score) = (1, 0, int.MaxValue);
                foreach (var (ddx, ddz) in Dirs)
                {
                    // A missing exit costs 2 and a non-standable first cell costs 1, so a good
                    // exit outweighs a good start. Direction (1,0) is used when all four
                    // directions score the same.
                    int sc = (ExitOk(ddx, ddz) ? 0 : 2) + (Walkable(vx + ddx, vz + ddz, yt) ? 0 : 1);
                    if (sc < score) { score = sc; dx = ddx; dz = ddz; }
                }
                ushort step = Blocks.IsStairs(auxLoc) ? auxLoc : (ushort)BlockId.Stairs;
                for (int s = 1; s <= heights[t]; s++)
                {
                    // Step s rises one layer per step. With yt=0 and height 3, steps sit at y 1,
                    // 2, 3, so the last one is level with the upper base layer at top=3.
                    int sx = vx + dx * s, sz = vz + dz * s, sy = yt + s;
                    put(sx, sy, sz, step);
                    // nad stopniem czyścimy aż do płyty wyższego piętra
                    for (int y = sy + 1; y <= top + 2; y++) put(sx, y, sz, 0);
                }
            }
            foreach (var (vx, vz, newFloor) in downs)
            {
                // Holes on floor 0 have no floor below them and are skipped.
                if (newFloor == 0) continue;
                int yt = baseY[newFloor];
                // This clears the hole's floor block and the layer above it; nothing is cleared in
                // the floor beneath.
                put(vx, yt, vz, 0);
                put(vx, yt + 1, vz, 0);
            }
        }
    }
}
