/*
 * Builds a procedural dungeon by writing blocks straight through NetSync and spawning its mobs
 * under one dungeon session. Build chains the entrance segment, weighted middle picks and the boss
 * segment along +X. It carves each room and the doorways between rooms, then puts the boss and a
 * loot chest in the last room. FloorYFor, through GroundMedian, gives the floor height before
 * Build runs. AlreadyBuilt looks for an existing entrance floor. Layout, mob picks and chest loot
 * come from one RNG seeded by the world seed and the origin; reward items use a separate unseeded
 * RNG.
 */
namespace QubeQraft.Dungeons;

using Godot;
using System.Collections.Generic;
using QubeQraft.Items;
using QubeQraft.Mobs;
using QubeQraft.Net;
using QubeQraft.World;

/// <summary>
/// Proceduralny generator lochu. Ukłąda w rzędzie wzdłuż X segment wejściowy, losowe segmenty środkowe
/// i segment bossowy, z przejściami między nimi. Bloki stawiane są od razu przez serwer.
/// Na końcu spawnuje bossa i skrzynię skarbu; za oczyszczenie lochu gracz dostaje nagrodę.
/// "surface": fundament od terenu do podłogi i drzwi wejściowe; opcjonalnie szyb z pierwszego pokoju na powierzchnię.
/// </summary>
public static class DungeonGenerator
{
	/// <summary>Buduje loch od rogu (ox, oy, oz). Zwraca liczbę postawionych bloków i granice lochu.</summary>
	public static int Build(NetSync net, World world, MobManager mobs, DungeonDefinition def, int ox, int oy, int oz, int surfaceY, out Vector3I boundsMin, out Vector3I boundsMax)
	{
		boundsMin = boundsMax = new Vector3I(ox, oy, oz);
		if (net == null || world == null || def == null) return 0;
		var entrance = DungeonDb.GetSegment(def.EntranceSegment);
		var boss = DungeonDb.GetSegment(def.BossSegment);
		if (entrance == null || boss == null) return 0;

		// Mob scale grows by 0.06 per level above 1: level 1 gives 1.0, level 11 gives 1.6, and
		// level 35 (3.04) is capped at 3.
		float mobScale = Mathf.Clamp(1f + (def.RecommendedLevel - 1) * 0.06f, 1f, 3f);
		// The same world seed and origin reproduce the same layout, mob positions and chest loot.
		var rng = new System.Random((int)world.BaseSeed ^ ox * 73856093 ^ oy * 19349663 ^ oz * 83492791);
		int minN = System.Math.Max(2, def.MinSegments);
		int maxN = System.Math.Max(minN, def.MaxSegments);
		// This total includes the entrance and boss and is at least 2. MinSegments 4 and
		// MaxSegments 8 give 4 to 8; a MaxSegments below MinSegments collapses to MinSegments.
		int middleCount = minN + rng.Next(maxN - minN + 1);

		// 1) Ustal listę segmentow
		int middlePicks = System.Math.Max(0, middleCount - 2);
		var chain = new List<DungeonSegment> { entrance };
		// A total of 6 yields 4 middle picks; when the pool has no registered segment, the
		// entrance segment fills the slot.
		for (int i = 0; i < middlePicks; i++) chain.Add(PickMiddle(def, rng) ?? entrance);
		chain.Add(boss);

		// 2) Otworz sesje mobów
		int session = mobs?.BeginDungeon(peer => GrantReward(net, def.Reward, peer)) ?? 0;
		int dim = world.Dimension;
		int cells = 0;

		// 3) Rozmieść pokoje i zbuduj segmenty
		var rooms = new List<(int x0, int z0, int w, int l)>(chain.Count);
		// Each next room starts on the previous room's last column, so neighbours share one wall:
		// widths 7 and 9 place rooms at ox and ox+6, and the next at ox+14.
		int cursor = ox;
		foreach (var seg in chain)
		{
			rooms.Add((cursor, oz, System.Math.Max(3, seg.Width), System.Math.Max(3, seg.Length)));
			cursor += System.Math.Max(1, seg.Width - 1);
		}
		if (def.Placement == "surface")
			cells += FillFoundations(net, world, dim, rooms, oy);

		DungeonSegment prev = null;
		for (int i = 0; i < chain.Count; i++)
		{
			var seg = chain[i];
			int x0 = rooms[i].x0;
			// The doorway is cut after this room is carved, because its west wall sits on the
			// shared column and would otherwise close the opening again.
			cells += Carve(net, dim, seg, x0, oy, oz);
			if (prev != null) cells += CarveDoorway(net, dim, x0, oy, oz, prev, seg, def.Placement == "surface");
			if (mobs != null && session != 0) SpawnSegmentMobs(mobs, seg, x0, oy, oz, session, mobScale, rng);
			prev = seg;
		}
		var lastRoom = rooms[rooms.Count - 1];
		{
			int bx = lastRoom.x0 + lastRoom.w / 2;
			// The boss stands at the last room's centre (width 9 gives x0+4). Its scale is
			// mobScale×2.4 clamped to 2.2–4, so 1.6 gives 3.84 and 3 gives 4.
			int bz = lastRoom.z0 + lastRoom.l / 2;
			// 4) Boss + skrzynia na końcu
			if (mobs != null && session != 0 && boss.MonsterKeys != null && boss.MonsterKeys.Length > 0)
				mobs.SpawnForDungeon(boss.MonsterKeys[0], new Vector3(bx + .5f, oy + 1, bz + .5f), Mathf.Clamp(mobScale * 2.4f, 2.2f, 4f), session, true);
			// The chest sits in the inner corner of the last room, one block above the floor, and
			// counts as one placed cell.
			net.PlaceLootChest(dim, lastRoom.x0 + 1, oy + 1, lastRoom.z0 + 1, RollChestLoot(def.Reward, rng));
			cells++;

			// 5) Szyb wejściowy (pierwszy pokój → powierzchnia), drzwi wejściowe
			if (def.SurfaceEntrance && surfaceY > oy + entrance.Height)
				cells += CarveShaft(net, dim, ox, oz, entrance, oy, surfaceY);
			if (def.Placement == "surface") cells += CarveEntranceDoor(net, dim, ox, oy, oz, entrance);
		}
		// granice lochu
		int maxX = ox, maxZ = oz;
		foreach (var rm in rooms) { maxX = System.Math.Max(maxX, rm.x0 + rm.w - 1); maxZ = System.Math.Max(maxZ, rm.z0 + rm.l - 1); }
		int maxH = 3;
		foreach (var seg in chain) maxH = System.Math.Max(maxH, System.Math.Max(3, seg.Height));
		// For surface dungeons the lower bound drops to the lowest ground under any room, so the
		// foundations fall inside the bounds.
		int groundMin = oy;
		if (def.Placement == "surface")
			foreach (var rm in rooms)
				for (int o = 0; o < rm.w; o++)
					for (int q = 0; q < rm.l; q++)
						groundMin = System.Math.Min(groundMin, world.GroundSurfaceY(rm.x0 + o, rm.z0 + q));
		boundsMin = new Vector3I(ox, System.Math.Max(0, groundMin), oz);
		// The top covers the tallest room or the surface, so the shaft is included, capped at 63;
		// the bottom is clamped to 0.
		boundsMax = new Vector3I(maxX, System.Math.Min(63, System.Math.Max(oy + maxH, surfaceY)), maxZ);
		return cells;
	}

	/// <summary>Mediana powierzchni gruntu pod AABB pierwszego segmentu.</summary>
	public static int GroundMedian(World world, DungeonDefinition def, int ox, int oz)
	{
		var seg = DungeonDb.GetSegment(def?.EntranceSegment);
		int w = System.Math.Max(3, seg?.Width ?? 7), l = System.Math.Max(3, seg?.Length ?? 7);
		var ys = new List<int>(w * l);
		for (int o = 0; o < w; o++)
			for (int q = 0; q < l; q++)
				ys.Add(world.GroundSurfaceY(ox + o, oz + q));
		ys.Sort();
		// Index Count/2 is the median for odd counts (49 samples pick index 24) and the upper
		// middle for even counts.
		return ys[ys.Count / 2];
	}

	/// <summary>Y podłogi pierwszego segmentu: powierzchnia lub Depth pod lokalną powierzchnią.</summary>
	public static int FloorYFor(World world, DungeonDefinition def, int ox, int oz, out int surfaceY)
	{
		surfaceY = GroundMedian(world, def, ox, oz);
		// A surface of 40 with Depth 18 gives floor 22; a surface of 10 gives 2, the lower limit.
		return def.Placement == "surface" ? surfaceY : System.Math.Max(2, surfaceY - def.Depth);
	}

	/// <summary>Drzwi w ścianie wejściowej pierwszego segmentu.</summary>
	static int CarveEntranceDoor(NetSync net, int dim, int ox, int oy, int oz, DungeonSegment entrance)
	{
		// Length 7 puts the door at oz+3; the block above it is cleared to make a two-high
		// opening.
		int zC = oz + System.Math.Max(1, entrance.Length / 2);
		net.ForceEditInDim(dim, ox, oy + 1, zC, (ushort)BlockId.Door);
		net.ForceEditInDim(dim, ox, oy + 2, zC, (ushort)BlockId.Air);
		return 2;
	}

	/// <summary>Ścieżka z pierwszego pokoju do powierzchni: pionowy szyb 2×2 z powietrza.</summary>
	static int CarveShaft(NetSync net, int dim, int ox, int oz, DungeonSegment entrance, int oy, int surfaceY)
	{
		// Width 7 gives columns ox+2 and ox+3. The shaft runs from above the floor through
		// surfaceY inclusive and cuts the ceiling, so surfaceY = oy+10 clears 40 blocks.
		int xC = ox + System.Math.Max(1, entrance.Width / 2 - 1);
		int zC = oz + System.Math.Max(1, entrance.Length / 2 - 1);
		int n = 0;
		for (int y = oy + 1; y <= surfaceY; y++)
			for (int dx = 0; dx < 2; dx++)
				for (int dz = 0; dz < 2; dz++)
				{
					net.ForceEditInDim(dim, xC + dx, y, zC + dz, (ushort)BlockId.Air);
					n++;
				}
		return n;
	}

	/// <summary>Fundament z kamienia od terenu do podłogi pod wszystkimi pokojami.</summary>
	static int FillFoundations(NetSync net, World world, int dim, List<(int x0, int z0, int w, int l)> rooms, int oy)
	{
		ushort stone = (ushort)BlockId.Stone;
		int n = 0;
		foreach (var rm in rooms)
			for (int dx = 0; dx < rm.w; dx++)
				for (int dz = 0; dz < rm.l; dz++)
				{
					int x = rm.x0 + dx, z = rm.z0 + dz;
					// Stone fills from the column's ground height up to just below the floor;
					// where the ground is at or above oy, nothing is placed.
					int top = world.GroundSurfaceY(x, z);
					for (int y = top; y < oy; y++)
					{
						net.ForceEditInDim(dim, x, y, z, stone);
						n++;
					}
				}
		return n;
	}

	/// <summary>Moby z MonsterKeys segmentu w losowych pozycjach wewnątrz segmentu.</summary>
	static void SpawnSegmentMobs(MobManager mobs, DungeonSegment seg, int x0, int y0, int z0, int dungeonId, float scale, System.Random rng)
	{
		if (seg.MonsterKeys == null || seg.MonsterKeys.Length == 0 || seg.MaxMonsters <= 0) return;
		int lo = System.Math.Max(0, seg.MinMonsters), hi = System.Math.Max(lo, seg.MaxMonsters);
		// The count is uniform over MinMonsters..MaxMonsters inclusive: 2 to 4 gives 2, 3 or 4.
		int count = lo + rng.Next(hi - lo + 1);
		for (int i = 0; i < count; i++)
		{
			string key = seg.MonsterKeys[rng.Next(seg.MonsterKeys.Length)];
			// Width 7 places mobs between x0+1.5 and x0+5.5, inside the walls at offsets 0 and 6,
			// one block above the floor.
			float px = x0 + 1.5f + (float)rng.NextDouble() * System.Math.Max(1, seg.Width - 3);
			float pz = z0 + 1.5f + (float)rng.NextDouble() * System.Math.Max(1, seg.Length - 3);
			mobs.SpawnForDungeon(key, new Vector3(px, y0 + 1, pz), scale, dungeonId, false);
		}
	}

	/// <summary>Losuje zawartość skrzyni (27 slotów) z przedmiotów nagrody.</summary>
	static ItemStack[] RollChestLoot(DungeonReward r, System.Random rng)
	{
		var slots = new ItemStack[27];
		for (int i = 0; i < slots.Length; i++) slots[i] = ItemStack.Empty;
		if (r?.Items == null) return slots;
		int idx = 0;
		foreach (var d in r.Items)
		{
			if (idx >= slots.Length) break;
			// A Chance of 1 always passes and 0.25 passes about a quarter of the time. The amount
			// is Min..Max inclusive, or Min when Max does not exceed it.
			if (rng.NextDouble() > d.Chance) continue;
			int n = d.Max > d.Min ? rng.Next(d.Min, d.Max + 1) : d.Min;
			if (n > 0) slots[idx++] = ItemStack.Of((ItemId)(ushort)d.ItemId, n);
		}
		return slots;
	}

	/// <summary>
	/// Runs as the callback given to BeginDungeon. Items are rolled again, independently of the
	/// chest, so chest contents and granted items can differ.
	/// </summary>
	static void GrantReward(NetSync net, DungeonReward r, int peer)
	{
		if (net == null || r == null) return;
		net.SendToast(peer, "Loch wyczyszczony! Nagroda zdobyta.");
		if (r.Exp > 0) net.AwardExpShared(peer, r.Exp);
		if (r.Gold > 0) net.AwardGold(peer, r.Gold);
		if (r.Marks > 0) net.AwardCurrency(peer, "marks", r.Marks);
		if (r.Items != null)
			foreach (var d in r.Items)
			{
				if (RewardRng.NextDouble() > d.Chance) continue;
				int n = d.Max > d.Min ? RewardRng.Next(d.Min, d.Max + 1) : d.Min;
				if (n > 0) net.AwardItem(peer, d.ItemId, n);
			}
	}

	static readonly System.Random RewardRng = new System.Random();

	// -------- Segment construction (helpers) --------

	/// <summary>Buduje box segmentu: podłoga, ściany, strop i światło w wymiarze 'dim'.</summary>
	static int Carve(NetSync net, int dim, DungeonSegment seg, int x0, int y0, int z0)
	{
		// Block names match BlockId case-insensitively; empty or unknown names use the fallback,
		// and a light fallback of Air means no light.
		ushort floor = (ushort)Resolve(seg.FloorBlock, BlockId.Cobblestone);
		ushort wall = (ushort)Resolve(seg.WallBlock, BlockId.Stone);
		ushort ceil = (ushort)Resolve(seg.CeilingBlock, BlockId.Stone);
		ushort light = (ushort)Resolve(seg.LightBlock, BlockId.Air);
		bool lightO = light != (ushort)BlockId.Air;
		// Every size is at least 3, which leaves at least one interior air cell; a 7×5×7 room
		// writes 245 cells.
		int w = System.Math.Max(3, seg.Width), h = System.Math.Max(3, seg.Height), l = System.Math.Max(3, seg.Length);
		int cells = 0;
		for (int ox = 0; ox < w; ox++)
			for (int oy = 0; oy < h; oy++)
				for (int oz = 0; oz < l; oz++)
				{
					ushort bt;
					// Floor and ceiling take precedence over walls, so the top and bottom layers
					// are solid across the whole footprint.
					if (oy == 0) bt = floor;
					else if (oy == h - 1) bt = ceil;
					else if (ox == 0 || ox == w - 1 || oz == 0 || oz == l - 1) bt = wall;
					else bt = (ushort)BlockId.Air;
					// światło tylko w suficie
					if (lightO && oy == h - 1 && ox > 1 && ox < w - 1 && oz > 1 && oz < l - 1 && (ox % 4 == 2 && oz % 4 == 2)) bt = light;
					// Lights replace ceiling cells strictly inside whose offsets are 2 mod 4: a
					// 7×7 room gets one at (2,2), an 11×11 room gets four.
					net.ForceEditInDim(dim, x0 + ox, y0 + oy, z0 + oz, bt);
					cells++;
				}
		return cells;
	}

	/// <summary>
	/// Przejście między poprzednim a tym segmentem na wspólnej ścianie (sharedX), w środku krótszego z nich.
	/// placeDoor=true (surface) stawia drzwi w dolnym bloku, inaczej otwór z powietrza.
	/// </summary>
	static int CarveDoorway(NetSync net, int dim, int sharedX, int y0, int z0, DungeonSegment prev, DungeonSegment seg, bool placeDoor)
	{
		// A previous length of 7 and a current length of 9 put the opening at z0+3, two blocks
		// high above the floor.
		int z = z0 + System.Math.Min(prev.Length, seg.Length) / 2;
		net.ForceEditInDim(dim, sharedX, y0 + 1, z, placeDoor ? (ushort)BlockId.Door : (ushort)BlockId.Air);
		net.ForceEditInDim(dim, sharedX, y0 + 2, z, (ushort)BlockId.Air);
		return 2;
	}

	/// <summary>
	/// Weights 1 and 3 sum to 4; a roll of 2.5 leaves 1.5 after the first and −1.5 after the
	/// second, which picks the second. Weights have a floor of 0.0001, a key listed twice counts
	/// twice, and the last entry covers rounding.
	/// </summary>
	static DungeonSegment PickMiddle(DungeonDefinition def, System.Random rng)
	{
		if (def.SegmentPool == null || def.SegmentPool.Length == 0) return null;
		var weights = new List<DungeonSegment>();
		double sum = 0;
		foreach (var k in def.SegmentPool) { var s = DungeonDb.GetSegment(k); if (s != null) { weights.Add(s); sum += System.Math.Max(0.0001f, s.Weight); } }
		if (weights.Count == 0) return null;
		double pick = rng.NextDouble() * sum;
		foreach (var s in weights) { pick -= System.Math.Max(0.0001f, s.Weight); if (pick <= 0) return s; }
		return weights[weights.Count - 1];
	}

	static BlockId Resolve(string name, BlockId fallback) =>
		string.IsNullOrEmpty(name) || !System.Enum.TryParse(name, true, out BlockId id) ? fallback : id;

	/// <summary>
	/// The origin counts as built when the entrance centre (width 7 gives ox+3) has the segment's
	/// floor block at oy and a non-solid block above it.
	/// </summary>
	public static bool AlreadyBuilt(World world, DungeonDefinition def, int ox, int oy, int oz)
	{
		if (world == null || def == null) return false;
		var entrance = DungeonDb.GetSegment(def.EntranceSegment);
		if (entrance == null) return false;
		// środek wejścia: podłoga z bloku segmentu i wolne miejsce nad nią = loch już zbudowany
		int x = ox + System.Math.Max(1, System.Math.Max(3, entrance.Width) / 2);
		int z = oz + System.Math.Max(1, System.Math.Max(3, entrance.Length) / 2);
		ushort floor = (ushort)Resolve(entrance.FloorBlock, BlockId.Cobblestone);
		return world.GetBlock(x, oy, z) == floor && !Blocks.IsSolid(world.GetBlock(x, oy + 1, z));
	}
}
