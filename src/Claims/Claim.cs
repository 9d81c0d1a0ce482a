/*
 * Describes a box-shaped claim of voxel coordinates that has an owner, extra editors, per-door
 * access sets, and a rent that grows with its size.
 */
using System.Collections.Generic;
using Godot;

namespace QubeQraft.Claims;

public sealed class Claim
{
    public int Id;

    public int OwnerPeer;

    public string OwnerName;

    public int Dimension;

    public Vector3I Min;

    public Vector3I Max;

    public readonly HashSet<int> AllowedPeers = new HashSet<int>();

    public readonly HashSet<Vector3I> PrivateDoors = new HashSet<Vector3I>();

    public readonly Dictionary<Vector3I, HashSet<int>> DoorGrants = new Dictionary<Vector3I, HashSet<int>>();

    /// <summary>
    /// Bounds are inclusive on every axis and Dimension is not checked here; a box with Min above
    /// Max on any axis contains nothing.
    /// </summary>
    public bool Contains(int x, int y, int z)
    {
        return x >= Min.X && x <= Max.X && y >= Min.Y && y <= Max.Y && z >= Min.Z && z <= Max.Z;
    }

    public bool CanEdit(int peer)
    {
        return peer == OwnerPeer || AllowedPeers.Contains(peer);
    }

    public int FloorArea => (Max.X - Min.X + 1) * (Max.Z - Min.Z + 1);

    public int Height => Max.Y - Min.Y + 1;

    /// <summary>
    /// Example: Min (0,0,0) and Max (9,4,9) give FloorArea 10*10 = 100 and Height 5, so rent is
    /// round(100 * (1 + 0.25)) = 125.
    /// </summary>
    public int Rent => Mathf.RoundToInt((float)FloorArea * (1f + 0.05f * (float)Height));
}
