/*
 * Rebuilds the per-chunk layer of prop meshes, sign labels and box colliders as children of a
 * chunk body. Populate first frees the earlier group-tagged children, then scans every cell of the
 * 16×64×16 chunk and hands each prop id to Spawn. Spawn picks a procedural fence, ladder or stairs
 * builder, or a loaded glTF model with a box fallback, which it places and turns for tiles and
 * doors. The neighbour-aware builders read adjacent blocks through the World when one is given;
 * without it they read only the chunk, so cells outside it never connect. Every node added to the
 * chunk body joins the "chunk_prop" group so the next Populate can remove it, and loaded scenes
 * are cached by model name across calls.
 */
using Godot;
using System;
using System.Collections.Generic;
using QubeQraft.Core;

namespace QubeQraft.World;

/// <summary>
/// Builds the meshes of non-block props stored in a chunk (see Blocks.IsProp): glTF models
/// from <see cref="BlockType.PropModel"/> with a procedural fallback, door and gate panels,
/// tiles, signs, ladders, stairs and slim wood fences that connect to their neighbours.
/// </summary>
public static class PropRenderer
{
    /// <summary>
    /// Group tag marking the nodes Populate owns, so a rebuild removes only these and leaves the
    /// chunk body's other children alone.
    /// </summary>
    private const string GroupName = "chunk_prop";
    /// <summary>
    /// Keyed by model name; it also stores null for names with no loadable scene, so a missing file
    /// is looked up only once.
    /// </summary>
    private static readonly Dictionary<string, PackedScene> _cache = new();
    private static readonly Color FenceWood = new(0.52f, 0.37f, 0.20f);
    private static readonly Color SteelGrey = new(0.46f, 0.48f, 0.54f);
    private static readonly Color StoneGrey = new(0.50f, 0.50f, 0.52f);
    private static readonly Color BrickGrey = new(0.47f, 0.47f, 0.49f);
    /// <summary>
    /// Horizontal neighbour offsets as (dx, dz) in the order +X, -X, +Z, -Z; the ladder and stair
    /// scans break on the first match, so this order decides ties.
    /// </summary>
    private static readonly (int, int)[] Dirs4 = { (1, 0), (-1, 0), (0, 1), (0, -1) };

    /// <summary>Recreate the whole prop/collision layer for a chunk body.</summary>
    public static void Populate(Node3D chunkBody, Chunk chunk, World? world = null)
    {
        if (chunkBody == null || chunk == null) return;

        // QueueFree defers deletion to the end of the frame, so the old and new prop nodes briefly
        // exist side by side.
        foreach (Node child in chunkBody.GetChildren())
        {
            if (child is Node3D n && n.IsInGroup(GroupName))
                n.QueueFree();
        }

        // Chunk bounds are fixed here at 16 wide and 64 tall; the other bounds checks in this
        // class use the same numbers.
        for (int y = 0; y < 64; y++)
        for (int z = 0; z < 16; z++)
        for (int x = 0; x < 16; x++)
        {
            ushort id = chunk.GetBlock(x, y, z);
            if (Blocks.IsProp(id)) Spawn(chunkBody, chunk, world, x, y, z, id);
        }
    }

    private static void Spawn(Node3D chunkBody, Chunk chunk, World? world, int x, int y, int z, ushort id)
    {
        var bt = Blocks.Get(id);
        bool isTile = id == (ushort)BlockId.Tile;
        bool isRobotTile = id == (ushort)BlockId.TileRobot;
        bool isRunway = Blocks.IsClosedDoor(id);
        bool isGate = Blocks.IsOpenDoor(id);
        // Robot tiles, open doors, poles, signs and ladders get no box collider; Spawn returns
        // before building one.
        bool noCollision = isRobotTile || isGate || id == (ushort)BlockId.Pole || id == (ushort)BlockId.Sign
                           || Blocks.IsLadder(id);

        Node3D? mesh;
        if (id == (ushort)BlockId.Fence)
            mesh = BuildFence(chunk, world, x, y, z);
        else if (Blocks.IsLadder(id))
            mesh = BuildLadder(chunk, world, x, y, z, id);
        else if (Blocks.IsStairs(id))
            mesh = BuildStairs(chunk, world, x, y, z, id);
        else if (isRunway || isGate || isTile || isRobotTile)
        {
            // Tiles follow their run of neighbours; doors turn to face the walls beside them.
            float yaw = isTile || isRobotTile ? RunYaw(chunk, world, x, y, z) : WallYaw(chunk, world, x, y, z);
            // Open doors and robot tiles get an extra quarter turn inside the hinge node, on top
            // of the yaw.
            bool turned = isGate || isRobotTile;
            // Closed and open doors are fitted to two blocks high; tiles are fitted to one.
            bool tall = isRunway || isGate;
            var model = LoadModel(bt.PropModel) ?? BoxFallback(bt);
            if (tall && id != 20 && id != 21)
                TintModel(model, bt.TopColor);
            ModelFit.ToHeight(model, tall ? 2f : 1f);
            // The +0.45 shift on the model and the -0.45 on its parent cancel when there is no
            // turn. With the quarter turn, the model's (0.45,0,0) maps to (0,0,-0.45), so the
            // panel ends up at (-0.45,0,-0.45), swung about an edge of the cell.
            model.Position += new Vector3(0.45f, 0f, 0f);
            var local = new Node3D { Position = new Vector3(-0.45f, 0f, 0f) };
            if (turned) local.RotateY(Mathf.Pi / 2f);
            local.AddChild(model);
            // The outer node sits at the cell's bottom centre in chunk-local space and carries the
            // yaw, so both the hinge turn and the yaw pivot on the cell.
            var rot = new Node3D { Position = new Vector3(x + 0.5f, y, z + 0.5f) };
            rot.RotateY(yaw);
            rot.AddChild(local);
            mesh = rot;
        }
        else
        {
            mesh = LoadModel(bt.PropModel) ?? BoxFallback(bt);
            ModelFit.ToHeight(mesh, 1f);
            // Adds to whatever position the model has after fitting, rather than replacing it.
            mesh.Position += new Vector3(x + 0.5f, y, z + 0.5f);
        }
        mesh.AddToGroup(GroupName);
        chunkBody.AddChild(mesh);

        if (id == (ushort)BlockId.Sign && world != null && world.Signs != null)
        {
            // Sign text is stored by world position, so chunk-local x and z are offset by the
            // chunk origin; y is used as is.
            string text = world.Signs.Get(new Vector3I(chunk.OriginX + x, y, chunk.OriginZ + z));
            if (!string.IsNullOrEmpty(text))
            {
                // A fixed, non-billboard label sitting 0.08 in front of the cell centre on the +Z
                // side, about three quarters up the block.
                var label = new Label3D
                {
                    Text = text,
                    Position = new Vector3(x + 0.5f, y + 0.78f, z + 0.58f),
                    FontSize = 40,
                    PixelSize = 0.0042f,
                    Width = 190f,
                    Modulate = new Color(0.16f, 0.10f, 0.05f),
                    AutowrapMode = TextServer.AutowrapMode.WordSmart,
                    Billboard = BaseMaterial3D.BillboardModeEnum.Disabled
                };
                label.AddToGroup(GroupName);
                chunkBody.AddChild(label);
            }
        }

        if (noCollision) return;
        // Open doors have already returned above, so in practice only closed doors get the
        // two-block collider.
        float blockHeight = isRunway || isGate ? 2f : 1f;
        // The collider is 0.9 wide and centred in the cell with its bottom on the block's floor; a
        // closed door's box is centred at y+1.
        var col = new CollisionShape3D
        {
            Shape = new BoxShape3D { Size = new Vector3(0.9f, blockHeight, 0.9f) },
            Position = new Vector3(x + 0.5f, y + blockHeight * 0.5f, z + 0.5f)
        };
        col.AddToGroup(GroupName);
        chunkBody.AddChild(col);
    }

    /// <summary>
    /// Material colour for procedural props; any id not listed, fences included, gets the wood
    /// colour.
    /// </summary>
    private static Color PropColor(ushort id) => (BlockId)id switch
    {
        BlockId.LadderMetal => SteelGrey,
        BlockId.StairsStone => StoneGrey,
        BlockId.StairsBrick => BrickGrey,
        _ => FenceWood
    };

    // Walk the tree for MeshInstance3Ds and multiply each one's own material to tint it.
    private static void TintModel(Node3D root, Color tint)
    {
        // The last argument, owned=false, also matches nodes that came from an instantiated scene
        // and have no owner set; the root itself is not among the results.
        foreach (Node node in root.FindChildren("*", "MeshInstance3D", true, false))
        {
            if (node is not MeshInstance3D mi || mi.Mesh == null) continue;
            for (int s = mi.Mesh.GetSurfaceCount(), i = 0; i < s; i++)
            {
                // Only StandardMaterial3D surfaces are tinted; surfaces with other material types
                // keep their look.
                if (mi.GetActiveMaterial(i) is not StandardMaterial3D m) continue;
                // The material is duplicated before it is changed, so the original material
                // resource keeps its colour. The copy is set as a per-surface override on this
                // instance only.
                var copy = (StandardMaterial3D)m.Duplicate();
                // Keep the material's own alpha.
                copy.AlbedoColor = new Color(
                    Mathf.Clamp(m.AlbedoColor.R * tint.R * 2f, 0f, 1f),
                    Mathf.Clamp(m.AlbedoColor.G * tint.G * 2f, 0f, 1f),
                    Mathf.Clamp(m.AlbedoColor.B * tint.B * 2f, 0f, 1f),
                    m.AlbedoColor.A);
                // The doubled multiply makes a tint channel of 0.5 neutral: for example, an albedo
                // of 0.8 with a tint of 0.4 gives 0.64, and results are clamped to 1.
                mi.SetSurfaceOverrideMaterial(i, copy);
            }
        }
        // The root itself may be a MeshInstance3D (e.g. the box fallback)
        if (root is MeshInstance3D pmi && pmi.Mesh != null)
        {
            // On the root the albedo is replaced by the tint outright rather than multiplied.
            for (int i = 0; i < pmi.Mesh.GetSurfaceCount(); i++)
            {
                if (pmi.GetActiveMaterial(i) is not StandardMaterial3D m) continue;
                var copy = (StandardMaterial3D)m.Duplicate();
                copy.AlbedoColor = tint;
                pmi.SetSurfaceOverrideMaterial(i, copy);
            }
        }
    }

    /// <summary>Slim fence whose rails connect to adjacent props/solid blocks.</summary>
    private static Node3D BuildFence(Chunk chunk, World? world, int x, int y, int z)
    {
        // The root sits at the cell's corner, so parts use 0..1 offsets within the cell.
        var root = new Node3D { Position = new Vector3(x, y, z) };
        StandardMaterial3D mat = new() { AlbedoColor = FenceWood };

        bool Connects(int dx, int dz)
        {
            int nx = x + dx, nz = z + dz;
            if (world == null)
            {
                // Without a world, neighbours outside the chunk count as not connecting, so no
                // rail is drawn toward the chunk edge.
                if (nx < 0 || nz < 0 || nx >= 16 || nz >= 16) return false;
                ushort inner = chunk.GetBlock(nx, y, nz);
                return Blocks.IsProp(inner) || Blocks.IsSolid(inner);
            }
            ushort b = world.GetBlock(chunk.OriginX + nx, y, chunk.OriginZ + nz);
            return Blocks.IsProp(b) || Blocks.IsSolid(b);
        }

        void Box(Vector3 center, Vector3 size)
        {
            var mi = new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = size },
                Position = center,
                MaterialOverride = mat
            };
            root.AddChild(mi);
        }

        // Centre post plus rails towards each connecting neighbour, two rails per direction
        Box(new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0.2f, 1.0f, 0.2f));
        // At each height every rail runs half a cell from the post to the shared face, so two
        // connected fences meet rail to rail.
        foreach (float railY in new float[] { 0.38f, 0.72f })
        {
            if (Connects(1, 0)) Box(new Vector3(0.75f, railY, 0.5f), new Vector3(0.5f, 0.10f, 0.10f));
            if (Connects(-1, 0)) Box(new Vector3(0.25f, railY, 0.5f), new Vector3(0.5f, 0.10f, 0.10f));
            if (Connects(0, 1)) Box(new Vector3(0.5f, railY, 0.75f), new Vector3(0.10f, 0.10f, 0.5f));
            if (Connects(0, -1)) Box(new Vector3(0.5f, railY, 0.25f), new Vector3(0.10f, 0.10f, 0.5f));
        }
        return root;
    }

    private static ushort NeighborBlock(Chunk c, World? world, int x, int y, int z,
                                        int dx, int dy, int dz)
    {
        int nx = x + dx, ny = y + dy, nz = z + dz;
        // With a world there is no bounds check here; the world coordinates go straight to
        // World.GetBlock.
        if (world != null) return world.GetBlock(c.OriginX + nx, ny, c.OriginZ + nz);
        // Without a world, any cell outside the chunk reads as 0.
        if (nx < 0 || nz < 0 || nx >= 16 || nz >= 16 || ny < 0 || ny >= 64) return 0;
        return c.GetBlock(nx, ny, nz);
    }

    /// <summary>Metal ladder: two side rails with thin rungs, set against the first adjacent
    /// solid wall found (-Z if there is none).</summary>
    private static Node3D BuildLadder(Chunk chunk, World? world, int x, int y, int z, ushort id)
    {
        (int dx, int dz) = (0, -1);
        // The first solid non-prop neighbour in Dirs4 order picks the wall; if there is none, the
        // default -Z is kept.
        foreach ((int ndx, int ndz) in Dirs4)
        {
            ushort b = NeighborBlock(chunk, world, x, y, z, ndx, 0, ndz);
            if (Blocks.IsSolid(b) && !Blocks.IsProp(b))
            {
                (dx, dz) = (ndx, ndz);
                break;
            }
        }
        var root = new Node3D { Position = new Vector3(x, y, z) };
        StandardMaterial3D mat = new() { AlbedoColor = PropColor(id) };
        void Box(Vector3 center, Vector3 size)
        {
            var mi = new MeshInstance3D { Mesh = new BoxMesh { Size = size }, Position = center, MaterialOverride = mat };
            root.AddChild(mi);
        }
        // Pushes the rails 0.42 toward the wall; a wall at -Z gives pz = 0.08.
        float px = 0.5f + dx * 0.42f, pz = 0.5f + dz * 0.42f; // rails sit against the wall
        // A wall on a Z side puts the rails at x 0.22 and 0.78; a wall on an X side puts them at z
        // 0.22 and 0.78.
        bool zAxis = dz != 0;
        var rail = new Vector3(zAxis ? 0.08f : 0.06f, 1.0f, zAxis ? 0.06f : 0.08f);
        Box(new Vector3(zAxis ? 0.22f : px, 0.5f, zAxis ? pz : 0.22f), rail);
        Box(new Vector3(zAxis ? 0.78f : px, 0.5f, zAxis ? pz : 0.78f), rail);
        // Gives four rungs at 0.14, 0.38, 0.62 and 0.86.
        for (float rungY = 0.14f; rungY < 1.0f; rungY += 0.24f)
            Box(new Vector3(zAxis ? 0.5f : px, rungY, zAxis ? pz : 0.5f),
                new Vector3(zAxis ? 0.56f : 0.06f, 0.06f, zAxis ? 0.06f : 0.56f));
        return root;
    }

    /// <summary>Stairs: step geometry climbing along the adjacent run of stairs,
    /// worked out by scanning the neighbours.</summary>
    private static Node3D BuildStairs(Chunk chunk, World? world, int x, int y, int z, ushort id)
    {
        ushort Nb(int ddx, int ddy, int ddz) => NeighborBlock(chunk, world, x, y, z, ddx, ddy, ddz);
        // Furthest distance, in cells, that the run scans look along a direction.
        const int Up = 3;

        // True when cells 1..k-1 along d are all stairs; k = 1 is always true.
        bool RunTo((int, int) d, int k)
        {
            for (int i = 1; i < k; i++) if (!Blocks.IsStairs(Nb(d.Item1 * i, 0, d.Item2 * i))) return false;
            return true;
        }

        var run = ((int, int))(1, 0);
        int runLen = 0;
        // First pass: a stair one level up at distance k, reached over a level stair run, sets the
        // climb direction and runLen = k.
        for (int k = 1; k <= Up && runLen == 0; k++)
            foreach (var d in Dirs4)
                if (RunTo(d, k) && Blocks.IsStairs(Nb(d.Item1 * k, 1, d.Item2 * k))) { run = d; runLen = k; break; }

        bool usesRun = runLen > 0;
        // Second pass: a stair one level down makes the stairs climb away from it. runLen stays 0,
        // so the block is one full-height step.
        for (int k = 1; k <= Up && !usesRun; k++)
            foreach (var d in Dirs4)
                if (RunTo(d, k) && Blocks.IsStairs(Nb(d.Item1 * k, -1, d.Item2 * k)))
                { run = (-d.Item1, -d.Item2); usesRun = true; break; }

        // Third pass: a solid block one level up along a stair run is treated like a higher stair.
        for (int k = 1; k <= Up && runLen == 0 && !usesRun; k++)
            foreach (var d in Dirs4)
                if (RunTo(d, k) && Blocks.IsSolid(Nb(d.Item1 * k, 1, d.Item2 * k)))
                { run = d; runLen = k; break; }
        usesRun |= runLen > 0;

        // With no run found, the stairs face away from the first adjacent solid wall; otherwise
        // the default (1,0) direction stays.
        if (!usesRun)
            foreach (var d in Dirs4)
            {
                ushort nb = Nb(d.Item1, 0, d.Item2);
                if (Blocks.IsSolid(nb) && !Blocks.IsProp(nb)) { run = (-d.Item1, -d.Item2); break; }
            }

        int extraBelow = 0;
        if (runLen > 0)
            for (int k = 1; k <= 3 - runLen && Blocks.IsStairs(Nb(-run.Item1 * k, 0, -run.Item2 * k)); k++)
                extraBelow++;

        int segments = runLen > 0 ? runLen + extraBelow : 1;
        // Example: runLen 2 and extraBelow 1 give 3 segments, topH 0.667 and bottomH 0.333. runLen
        // 1 and extraBelow 2 give topH 1 and bottomH 0.667.
        float topH = runLen > 0 ? 1.0f - (runLen - 1f) / segments : 1.0f;
        float bottomH = topH - 1f / segments;

        var root = new Node3D { Position = new Vector3(x + 0.5f, y, z + 0.5f) };
        // Rotating by Atan2(-dx, -dz) maps local -Z onto the run direction (dx, dz).
        root.RotateY(Mathf.Atan2(-run.Item1, -run.Item2));
        StandardMaterial3D mat = new() { AlbedoColor = PropColor(id) };
        void Box(Vector3 center, Vector3 size)
        {
            var mi = new MeshInstance3D { Mesh = new BoxMesh { Size = size }, Position = center, MaterialOverride = mat };
            root.AddChild(mi);
        }

        // Rotated -Z: in step-local space -Z is the front (high, lip) side, +Z the low back side.
        float midH = (bottomH + topH) * 0.5f;
        // Lower slab over the full cell up to the halfway height; the upper box fills only the
        // front half up to topH. With one segment both boxes are 0.5 tall.
        Box(new Vector3(0f, midH * 0.5f, 0f), new Vector3(1f, midH, 1f));
        Box(new Vector3(0f, midH + (topH - midH) * 0.5f, -0.25f), new Vector3(1f, topH - midH, 0.5f));
        return root;
    }

    // Quarter turn only for a clear run of neighbours along X; otherwise no turn.
    private static float RunYaw(Chunk c, World? world, int x, int y, int z)
    {
        bool Conn(int dx, int dz)
        {
            if (world == null)
            {
                int nx = x + dx, nz = z + dz;
                if (nx < 0 || nz < 0 || nx >= 16 || nz >= 16) return false;
                ushort v = c.GetBlock(nx, y, nz);
                return Blocks.IsProp(v) || Blocks.IsSolid(v);
            }
            ushort b = world.GetBlock(c.OriginX + x + dx, y, c.OriginZ + z + dz);
            return Blocks.IsProp(b) || Blocks.IsSolid(b);
        }
        // A neighbour connects if it is a prop or a solid block; without a world, cells outside
        // the chunk never connect.
        bool xRun = Conn(1, 0) || Conn(-1, 0);
        bool zRun = Conn(0, 1) || Conn(0, -1);
        // Any Z-side connection keeps the yaw at zero, even when X neighbours connect as well.
        if (!xRun || zRun) return 0f;
        return Mathf.Pi / 2f;
    }

    // Counts wall blocks (solid non-props, doors) over two levels on the X and Z sides;
    // turns a quarter only when the Z sides hold more wall.
    private static float WallYaw(Chunk c, World? world, int x, int y, int z)
    {
        int Wall(int dx, int dz)
        {
            int count = 0;
            // Checks the neighbour at the prop's level and one above, so each side scores 0 to 2.
            for (int y2 = 0; y2 <= 1; y2++)
            {
                ushort b;
                if (world == null)
                {
                    int nx = x + dx, nz = z + dz;
                    if (nx < 0 || nz < 0 || nx >= 16 || nz >= 16) continue;
                    b = c.GetBlock(nx, y + y2, nz);
                }
                else b = world.GetBlock(c.OriginX + x + dx, y + y2, c.OriginZ + z + dz);
                if ((Blocks.IsSolid(b) && !Blocks.IsProp(b))
                    || Blocks.IsClosedDoor(b) || Blocks.IsOpenDoor(b)) count++;
            }
            return count;
        }
        int x2 = Wall(1, 0) + Wall(-1, 0);
        int z2 = Wall(0, 1) + Wall(0, -1);
        // Ties, including no walls at all, keep the yaw at zero.
        if (z2 <= x2) return 0f;
        return Mathf.Pi / 2f;
    }

    private static Node3D BoxFallback(BlockType bt)
    {
        var mi = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.2f, 1.0f, 0.2f) },
            Position = new Vector3(0f, 0.5f, 0f)
        };
        // Thin 0.2-wide post in the block's side colour; light-emitting types also glow in their
        // light colour.
        StandardMaterial3D mat = new() { AlbedoColor = bt.SideColor };
        if (bt.LightLevel > 0f)
        {
            mat.EmissionEnabled = true;
            mat.Emission = bt.LightColor;
            mat.EmissionEnergyMultiplier = 1.5f;
        }
        mi.MaterialOverride = mat;
        return mi;
    }

    private static Node3D? LoadModel(string name)
    {
        // An empty model name gives null, so Spawn falls back to BoxFallback.
        if (string.IsNullOrEmpty(name)) return null;
        if (!_cache.TryGetValue(name, out PackedScene? scene))
        {
            try
            {
                string path = "res://assets/models/props/" + name + ".gltf";
                scene = ResourceLoader.Exists(path)
                    ? ResourceLoader.Load<PackedScene>(path)
                    : null;
            }
            catch (Exception e)
            {
                GD.PushWarning($"PropRenderer: prop '{name}' failed ({e.Message}).");
                scene = null;
            }
            // A failed or missing load is stored as null, so it is not retried on later calls.
            _cache[name] = scene!;
        }
        // Each call returns a fresh instance of the cached scene, or null when it has none.
        return scene?.Instantiate<Node3D>();
    }
}
