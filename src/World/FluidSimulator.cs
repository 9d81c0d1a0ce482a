using System.Collections.Generic;
using Godot;

namespace QubeQraft.World;

/// <summary>
/// Block-based water and lava flow, with no physics bodies. It reads and writes
/// blocks only through <see cref="IFluidGrid"/>.
/// <code>
///   source     placed fluid, never decays
///   fall       fluid above a cell feeds it at full level
///   spread     a horizontal neighbour feeds its level - 1; a flowing
///              neighbour spreads only while it rests on solid ground
///   refill     two water sources beside a cell make it a water source
///   harden     lava touching water: source -> obsidian, flowing -> cobblestone
///   drying     flowing cells with no supply turn back into air
/// </code>
/// </summary>
public sealed class FluidSimulator
{
    public System.Action<Vector3I, ushort, bool>? OnSpawn;
    private readonly IFluidGrid _grid;
    private readonly ushort _air, _water, _lava, _obsidian, _cobblestone;
    private readonly int _waterMax, _lavaMax;
    private readonly int _minY, _maxY;

    // Flow levels of the non-source fluid cells. _queue holds the cells waiting
    // to be re-evaluated. _lavaQueue holds the cells that StepRing forwarded to
    // the lava pass.
    private readonly Dictionary<Vector3I, byte> _level = [];
    private readonly Queue<Vector3I> _queue = new();
    private readonly Queue<Vector3I> _lavaQueue = new();
    private readonly HashSet<Vector3I> _queued = [];
    private static readonly Vector3I[] Horizontal =
    [
        new(1, 0, 0), new(-1, 0, 0), new(0, 0, 1), new(0, 0, -1),
    ];
    private static readonly Vector3I[] AllSix =
    [
        new(1, 0, 0), new(-1, 0, 0), new(0, 0, 1), new(0, 0, -1), new(0, 1, 0), new(0, -1, 0),
    ];

    /// <summary>
    /// <paramref name="waterRange"/> and <paramref name="lavaRange"/> are the
    /// horizontal spread in blocks. A source holds the range + 1.
    /// </summary>
    public FluidSimulator(IFluidGrid grid, ushort air, ushort water, ushort lava,
                          ushort obsidian, ushort cobblestone,
                          int minY, int maxY, int waterRange = 7, int lavaRange = 3)
    {
        _grid = grid; _air = air; _water = water; _lava = lava;
        _obsidian = obsidian; _cobblestone = cobblestone;
        // Example: with the default waterRange of 7 a source holds 8, so flow reaches 7 cells
        // before its level hits 0.
        _waterMax = waterRange + 1; _lavaMax = lavaRange + 1;
        _minY = minY; _maxY = maxY;
    }

    public int PendingCount => _queue.Count + _lavaQueue.Count;
    public int FlowCellCount => _level.Count;

    public bool IsSource(int x, int y, int z)
    {
        ushort id = _grid.GetBlock(x, y, z);
        return IsLiquid(id) && !_level.ContainsKey(new Vector3I(x, y, z));
    }

    public void Clear()
    {
        _level.Clear();
        _queue.Clear();
        _lavaQueue.Clear();
        _queued.Clear();
    }

    /// <summary>
    /// Schedules a re-check for the cell and its six neighbours. It is called
    /// after an external block change next to fluid, so the flow reacts.
    /// </summary>
    public void Touch(int x, int y, int z)
    {
        Enqueue(x, y, z);
        Enqueue(x + 1, y, z); Enqueue(x - 1, y, z);
        Enqueue(x, y, z + 1); Enqueue(x, y, z - 1);
        Enqueue(x, y + 1, z); Enqueue(x, y - 1, z);
    }

    /// <summary>
    /// Re-evaluates up to <paramref name="budget"/> queued cells. The water
    /// queue is drained before the lava queue. Neighbours are queued again only
    /// when a cell changes. Returns the number of cells processed.
    /// </summary>
    public int Step(int budget)
    {
        int done = 0;
        while (done < budget && (_queue.Count > 0 || _lavaQueue.Count > 0))
        {
            // Water always goes first, so lava cells wait until the water queue is empty.
            var p = (_queue.Count > 0 ? _queue : _lavaQueue).Dequeue();
            _queued.Remove(p);
            UpdateCell(p);
            done++;
        }
        return done;
    }

    public int StepRing(int maxCells) => StepRing(maxCells, false);

    /// <summary>
    /// Drains up to <paramref name="maxCells"/> cells from one queue: the lava
    /// queue when <paramref name="lavaPass"/> is set, otherwise the water queue.
    /// A dequeued cell whose kind does not match the pass is forwarded to the
    /// other queue. Returns the number of cells re-evaluated.
    /// </summary>
    public int StepRing(int maxCells, bool lavaPass)
    {
        var own = lavaPass ? _lavaQueue : _queue;
        var other = lavaPass ? _queue : _lavaQueue;
        // The budget is fixed at the start, so cells forwarded from the other queue or added by
        // updates wait for a later call.
        int budget = own.Count < maxCells ? own.Count : maxCells;
        int done = 0;
        for (int i = 0; i < budget && own.Count > 0; i++)
        {
            var p = own.Dequeue();
            _queued.Remove(p);
            if (IsLavaCell(p) != lavaPass)
            {
                // A forwarded cell is marked queued again, so Enqueue will not add it a second
                // time.
                if (_queued.Add(p)) other.Enqueue(p);
                continue;
            }
            UpdateCell(p);
            done++;
        }
        return done;
    }

    /// <summary>True for lava, and for air whose strongest inflow is lava.</summary>
    private bool IsLavaCell(Vector3I p)
    {
        ushort id = Get(p);
        if (id == _lava) return true;
        // Air counts as lava only when lava would win BestInflow, so the pass that fills it
        // matches the liquid it gets.
        return id == _air && BestInflow(p).type == _lava;
    }

    private void Enqueue(int x, int y, int z)
    {
        // Cells outside [_minY, _maxY) are never queued, so the flow stops at the vertical bounds.
        if (y < _minY || y >= _maxY) return;
        var p = new Vector3I(x, y, z);
        // _queued keeps each cell in the queues at most once, however many times it is touched.
        if (_queued.Add(p)) _queue.Enqueue(p);
    }

    private void TouchNeighbours(Vector3I p) => Touch(p.X, p.Y, p.Z);

    private bool IsLiquid(ushort id) => id == _water || id == _lava;

    private bool HasAdjacent(Vector3I p, ushort id)
    {
        foreach (var d in AllSix)
            if (Get(new Vector3I(p.X + d.X, p.Y + d.Y, p.Z + d.Z)) == id) return true;
        return false;
    }

    /// <summary>Counts the horizontal neighbours that hold a source of the liquid.</summary>
    private int CountHorizontalSources(Vector3I p, ushort liquid)
    {
        int count = 0;
        foreach (var d in Horizontal)
        {
            var n = new Vector3I(p.X + d.X, p.Y, p.Z + d.Z);
            if (Get(n) == liquid && !_level.ContainsKey(n)) count++;
        }
        return count;
    }

    /// <summary>Top level of a liquid: 8 for water (7 spread + 1), 4 for lava (3 + 1).</summary>
    private int MaxOf(ushort liquid) => liquid == _water ? _waterMax : _lavaMax;

    private ushort Get(Vector3I p) => _grid.GetBlock(p.X, p.Y, p.Z);

    /// <summary>Maps a flow level to a 0-255 drop. A full level gives 0, and
    /// lower levels give a deeper surface.</summary>
    private byte DropFor(ushort type, int level)
    {
        int max = type == _lava ? _lavaMax : _waterMax;
        if (max <= 0) return 0;
        float frac = (float)level / max;
        // Example: water level 4 of 8 gives frac 0.5 and a drop of 127. Level 8 gives 0.
        int drop = (int)((1f - frac) * 255f);
        return (byte)(drop < 0 ? 0 : drop > 255 ? 255 : drop);
    }

    /// <summary>
    /// One cell's decision. Lava touching water hardens. Two water sources make
    /// a new source. Other source cells are left alone. Air takes its
    /// strongest inflow, and a flowing cell follows its current inflow or dries
    /// away.
    /// </summary>
    private void UpdateCell(Vector3I p)
    {
        ushort cur = Get(p);
        if (cur != _air && !IsLiquid(cur)) { _level.Remove(p); return; }
        // A cell is flowing exactly when it has an entry in _level. A liquid cell with no entry is
        // treated as a source.
        bool flowing = _level.ContainsKey(p);

        // Lava touching water hardens: a source turns to obsidian, a flowing
        // cell to cobblestone.
        if (cur == _lava && HasAdjacent(p, _water))
        {
            // The hardened block is not liquid, so its _level entry must go, or it would count as
            // flowing fluid.
            _grid.SetFluidBlock(p.X, p.Y, p.Z, flowing ? _cobblestone : _obsidian, 0);
            _level.Remove(p);
            TouchNeighbours(p);
            return;
        }

        // Two water sources beside an air or flowing-water cell make it a
        // water source.
        if (cur == _air || (cur == _water && flowing))
        {
            if (CountHorizontalSources(p, _water) >= 2)
            {
                // A flowing-water cell already holds water, so only its _level entry is dropped to
                // make it a source.
                if (cur != _water)
                {
                    // If the grid refuses the write, the cell stays air and nothing is recorded.
                    if (!_grid.SetFluidBlock(p.X, p.Y, p.Z, _water, 0)) return;
                }
                _level.Remove(p);
                TouchNeighbours(p);
                return;
            }
        }

        if (IsLiquid(cur) && !flowing) return;   // a source stays put

        if (cur == _air)
        {
            var (type, inflow) = BestInflow(p);
            // The level is recorded only when the grid accepts the block, so _level never names a
            // cell that is not fluid.
            if (inflow > 0 && _grid.SetFluidBlock(p.X, p.Y, p.Z, type, DropFor(type, inflow)))
            {
                _level[p] = (byte)inflow;
                // Reports whether the new cell is fed from above.
                OnSpawn?.Invoke(p, type, Get(new Vector3I(p.X, p.Y + 1, p.Z)) == type);
                TouchNeighbours(p);
            }
            return;
        }

        // Flowing water/lava: re-evaluate against the current neighbours.
        int inflow2 = InflowOf(p, cur);
        // With no inflow the flowing cell dries to air, and its neighbours are queued so the
        // drying spreads downstream.
        if (inflow2 <= 0)
        {
            _level.Remove(p);
            _grid.SetFluidBlock(p.X, p.Y, p.Z, _air, 0);
            TouchNeighbours(p);
            return;
        }
        // Neighbours are only touched when the level really changes, so a settled flow leaves the
        // queues empty.
        if (_level[p] != (byte)inflow2)
        {
            _level[p] = (byte)inflow2;
            _grid.SetFluidBlock(p.X, p.Y, p.Z, cur, DropFor(cur, inflow2));
            TouchNeighbours(p);
        }
    }

    /// <summary>
    /// The strongest supply for an air cell. Water is checked first, and lava
    /// wins only with a strictly higher inflow.
    /// </summary>
    private (ushort type, int inflow) BestInflow(Vector3I p)
    {
        ushort type = _air;
        int best = 0;
        int w = InflowOf(p, _water);
        // Water is tested first with a strict comparison, so a tie in inflow goes to water.
        if (w > best) { best = w; type = _water; }
        int l = InflowOf(p, _lava);
        if (l > best) { best = l; type = _lava; }
        return (type, best);
    }

    private int InflowOf(Vector3I p, ushort liquid)
    {
        int max = MaxOf(liquid);
        // Fluid directly above feeds a full level.
        if (Get(new Vector3I(p.X, p.Y + 1, p.Z)) == liquid) return max;

        // A horizontal neighbour feeds its level minus one, and a source counts
        // as a full level.
        int best = 0;
        foreach (var d in Horizontal)
        {
            var n = new Vector3I(p.X + d.X, p.Y, p.Z + d.Z);
            if (Get(n) != liquid) continue;
            bool source = !_level.TryGetValue(n, out byte lv);
            if (!source)
            {
                // A flowing cell spreads sideways only while it rests on
                // solid ground.
                ushort below = Get(new Vector3I(n.X, n.Y - 1, n.Z));
                // A flowing cell over air or fluid feeds only downward, which stops it spreading
                // sideways in midair.
                if (below == _air || IsLiquid(below)) continue;
            }
            // Example: a water source feeds 7, a level-3 flowing neighbour feeds 2, and level 1
            // feeds 0, which is no inflow.
            int inflow = (source ? max : lv) - 1;
            if (inflow > best) best = inflow;
        }
        return best;
    }
}
