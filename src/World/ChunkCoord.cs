/*
 * Immutable chunk key. North and South step Z by one, East and West step X by one, and
 * ChebyshevDistance from (0,0) to (3,-5) is 5.
 */
using System;

namespace QubeQraft.World;

/// <summary>Współrzędne chunka (X, Z) w siatce 16×16; klucz słowników streamingu.</summary>
public readonly record struct ChunkCoord(int X, int Z)
{
    public ChunkCoord North => new ChunkCoord(X, Z - 1);
    public ChunkCoord South => new ChunkCoord(X, Z + 1);
    public ChunkCoord East => new ChunkCoord(X + 1, Z);
    public ChunkCoord West => new ChunkCoord(X - 1, Z);

    public int ChebyshevDistance(ChunkCoord other) => Math.Max(Math.Abs(X - other.X), Math.Abs(Z - other.Z));
}
