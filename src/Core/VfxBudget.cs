/*
 * Counts live effects against a fixed cap.
 */
using Godot;

namespace QubeQraft.Core;

public sealed class VfxBudget
{
    private readonly int _cap;

    private int _live = 0;

    /// <summary>
    /// A negative cap becomes 0, and TryAcquire then always fails.
    /// </summary>
    public VfxBudget(int cap)
    {
        _cap = (cap < 0) ? 0 : cap;
    }

    public int Cap => _cap;

    public int Live => _live;

    public bool TryAcquire()
    {
        if (_live >= _cap)
        {
            return false;
        }
        _live++;
        return true;
    }

    /// <summary>
    /// Pair each successful TryAcquire with one Release; extra releases stop at zero. With cap 2, a
    /// third TryAcquire fails until one Release.
    /// </summary>
    public void Release()
    {
        if (_live > 0)
        {
            _live--;
        }
    }
}
