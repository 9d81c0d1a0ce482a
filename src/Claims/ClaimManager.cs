/*
 * Keeps land claims and still-open corner posts per dimension, and decides who may edit blocks or
 * use doors inside a claim. A peer's first post in a dimension waits in the post list; a second
 * post either closes a box around both or is refused with a message while the first stays. Edit
 * and door checks look up the first claim containing the position. The server persists both lists
 * with Save and Load, while a client overwrites them from flat integer arrays through LoadReplica.
 */
using System;
using System.Collections.Generic;
using Godot;
using QubeQraft.Persistence;

namespace QubeQraft.Claims;

/// <summary>
/// Działki graczy. Akt własności stawia słupy: pierwszy słup to narożnik, drugi (w tym samym
/// wymiarze) przeciwległy narożnik — wtedy działka się zamyka. Słup postawiony drugi raz w tym
/// samym miejscu zostaje zdjęty. Serwer trzyma stan i zapisuje go w `user://saves/<w>.claims`;
/// klienci dostają replikę (LoadReplica).
/// </summary>
public sealed class ClaimManager
{
    private const string Dir = "user://saves";
    private const uint Magic = 0x51_51_43_4C; // 'QQCL'
    private const uint Version = 1;
    /// <summary>Działka sięga tyle bloków pod najniższy słup…</summary>
    private const int DepthBelow = 24;
    /// <summary>…i tyle nad najwyższy.</summary>
    private const int HeightAbove = 40;
    /// <summary>Najdłuższy bok działki w blokach.</summary>
    private const int MaxSide = 64;

    /// <summary>
    /// Claims in creation or load order; lookups scan it linearly and take the first match.
    /// </summary>
    private readonly List<Claim> _claims = new();
    /// <summary>Słupy jeszcze niezamkniętej działki: właściciel → (wymiar, pozycja).</summary>
    private readonly List<(int Owner, int Dim, Vector3I Pos)> _posts = new();
    /// <summary>
    /// Load raises this past the highest loaded Id, so claims created afterwards get higher Ids.
    /// </summary>
    private int _nextId = 1;

    public IEnumerable<Claim> All => _claims;

    public IEnumerable<(int dim, Vector3I post)> AllPostsWithDim()
    {
        foreach (var p in _posts) yield return (p.Dim, p.Pos);
    }

    public IEnumerable<Vector3I> AllPostsIn(int dim)
    {
        foreach (var p in _posts) if (p.Dim == dim) yield return p.Pos;
    }

    public IEnumerable<Claim> ClaimsIn(int dim)
    {
        foreach (var c in _claims) if (c.Dimension == dim) yield return c;
    }

    public Claim ClaimAt(int dim, int x, int y, int z)
    {
        foreach (var c in _claims)
            if (c.Dimension == dim && c.Contains(x, y, z)) return c;
        return null;
    }

    /// <summary>
    /// Unclaimed blocks are editable by every peer; inside a claim, the claim's own CanEdit
    /// decides.
    /// </summary>
    public bool CanEdit(int peer, int dim, int x, int y, int z)
    {
        var c = ClaimAt(dim, x, y, z);
        return c == null || c.CanEdit(peer);
    }

    public bool HasPosts(int peer, int dim)
    {
        foreach (var p in _posts) if (p.Owner == peer && p.Dim == dim) return true;
        return false;
    }

    public void RemoveClaim(Claim claim)
    {
        if (claim != null) _claims.Remove(claim);
    }

    /// <summary>
    /// Stawia albo zdejmuje słup. Zwraca tekst dla gracza; completed ≠ null, gdy drugi słup
    /// zamknął działkę (słupy znikają, działka zostaje dodana).
    /// </summary>
    public string AddOrTogglePost(int peer, int dim, int x, int y, int z, out Claim completed)
    {
        completed = null;
        var pos = new Vector3I(x, y, z);
        // The same peer, dimension and spot withdraws the post; this runs before the ownership
        // check, so a peer can always take back its own post.
        int mine = _posts.FindIndex(p => p.Owner == peer && p.Dim == dim && p.Pos == pos);
        if (mine >= 0)
        {
            _posts.RemoveAt(mine);
            return "Słup zdjęty.";
        }
        var here = ClaimAt(dim, x, y, z);
        // Only the clicked block is tested against others' claims here; the whole box is tested
        // once it is built.
        if (here != null && here.OwnerPeer != peer) return "Ten teren należy już do kogoś innego.";

        // A post is only stored when none is pending, so this method leaves at most one open post
        // per peer and dimension.
        int first = _posts.FindIndex(p => p.Owner == peer && p.Dim == dim);
        if (first < 0)
        {
            _posts.Add((peer, dim, pos));
            return "Pierwszy narożnik postawiony — postaw drugi słup w przeciwległym rogu.";
        }

        Vector3I a = _posts[first].Pos;
        // Example: corners (10,70,5) and (30,60,40) give min (10,36,5) and max (30,110,40); a
        // lower post at Y 10 would clamp min Y to 0 instead of -14.
        var min = new Vector3I(Math.Min(a.X, x), Math.Max(0, Math.Min(a.Y, y) - DepthBelow), Math.Min(a.Z, z));
        var max = new Vector3I(Math.Max(a.X, x), Math.Max(a.Y, y) + HeightAbove, Math.Max(a.Z, z));
        // Sides count blocks inclusively: X 10..30 is 21 blocks, 0..63 passes and 0..64 is
        // refused. On any refusal the first post stays and the second is not stored.
        if (max.X - min.X + 1 > MaxSide || max.Z - min.Z + 1 > MaxSide)
            return $"Za duża działka — najwyżej {MaxSide}×{MaxSide} pól.";
        // The peer's own claims may overlap the new box; only other owners' claims in this
        // dimension block it.
        foreach (var c in ClaimsIn(dim))
            if (c.OwnerPeer != peer && Overlaps(c, min, max))
                return "Działka zachodzi na cudzy teren.";

        _posts.RemoveAt(first);
        completed = new Claim
        {
            Id = _nextId++,
            OwnerPeer = peer,
            OwnerName = OwnerLabel(peer),
            Dimension = dim,
            Min = min,
            Max = max,
        };
        _claims.Add(completed);
        return $"Działka założona: {completed.FloorArea} pól.";
    }

    /// <summary>
    /// Inclusive test on all three axes: boxes sharing a single layer, such as max X 10 against min
    /// X 10, count as overlapping.
    /// </summary>
    private static bool Overlaps(Claim c, Vector3I min, Vector3I max)
        => min.X <= c.Max.X && max.X >= c.Min.X
        && min.Y <= c.Max.Y && max.Y >= c.Min.Y
        && min.Z <= c.Max.Z && max.Z >= c.Min.Z;

    private static string OwnerLabel(int peer) => "gracz #" + peer;

    /// <summary>Drzwi poza działką są wspólne; w działce — domownicy, a prywatne tylko właściciel
    /// (i osoby z kluczem do tych drzwi).</summary>
    public bool CanUseDoor(int peer, int dim, Vector3I pos)
    {
        var c = ClaimAt(dim, pos.X, pos.Y, pos.Z);
        // Order matters: unclaimed ground and the owner pass first, then a per-door grant, which
        // also opens a private door; private doors then refuse everyone else, and other doors open
        // for AllowedPeers.
        if (c == null || c.OwnerPeer == peer) return true;
        if (c.DoorGrants.TryGetValue(pos, out var granted) && granted.Contains(peer)) return true;
        if (c.PrivateDoors.Contains(pos)) return false;
        return c.AllowedPeers.Contains(peer);
    }

    /// <summary>Przełącza tryb drzwi; null, gdy pytający nie jest właścicielem działki.</summary>
    public bool? ToggleDoorPrivate(int peer, int dim, Vector3I pos)
    {
        var c = ClaimAt(dim, pos.X, pos.Y, pos.Z);
        if (c == null || c.OwnerPeer != peer) return null;
        // A successful Remove means the door was private and is now shared; the return value is
        // always the door's new private state.
        if (c.PrivateDoors.Remove(pos)) return false;
        c.PrivateDoors.Add(pos);
        return true;
    }

    /// <summary>Replika klienta — odwrotność NetSync.SerializeClaims: 9 liczb na działkę
    /// (Id, OwnerPeer, Dimension, Min.xyz, Max.xyz), 4 na słup (wymiar, x, y, z).</summary>
    public void LoadReplica(int[] claimData, int[] postData)
    {
        // Both lists are wiped first, so the replica replaces local state rather than merging into
        // it.
        _claims.Clear();
        _posts.Clear();
        // Only complete records are read: a 20-int claim array yields two claims and its last two
        // ints are ignored; posts work the same way with four ints.
        if (claimData != null)
            for (int i = 0; i + 9 <= claimData.Length; i += 9)
                _claims.Add(new Claim
                {
                    Id = claimData[i],
                    OwnerPeer = claimData[i + 1],
                    OwnerName = OwnerLabel(claimData[i + 1]),
                    Dimension = claimData[i + 2],
                    Min = new Vector3I(claimData[i + 3], claimData[i + 4], claimData[i + 5]),
                    Max = new Vector3I(claimData[i + 6], claimData[i + 7], claimData[i + 8]),
                });
        // Właściciel słupów nie jest przesyłany; klient tylko je rysuje.
        if (postData != null)
            for (int i = 0; i + 4 <= postData.Length; i += 4)
                _posts.Add((0, postData[i], new Vector3I(postData[i + 1], postData[i + 2], postData[i + 3])));
    }

    private static string PathFor(string world) => $"{Dir}/{WorldMetaStore.Sanitize(world)}.claims";

    public void Save(string world)
    {
        if (!DirAccess.DirExistsAbsolute(Dir)) DirAccess.MakeDirRecursiveAbsolute(Dir);
        string path = PathFor(world);
        // Data is written under a temp path and moved over the real file by SaveIo.ReplaceAtomic
        // only after the using block has closed it.
        string tmp = SaveIo.TempPath(path);
        using (var f = FileAccess.Open(tmp, FileAccess.ModeFlags.Write))
        {
            // An unopenable temp file returns before ReplaceAtomic, so the existing claims file is
            // left as it was.
            if (f == null) return;
            // Layout: magic, version, claim count; per claim Id, owner, owner name, dimension,
            // Min, Max, then counted lists of allowed peers, private doors and door grants; then
            // counted posts with owner, dimension and position. Load reads the same order.
            f.Store32(Magic);
            f.Store32(Version);
            f.Store32((uint)_claims.Count);
            foreach (var c in _claims)
            {
                f.Store32((uint)c.Id);
                f.Store32((uint)c.OwnerPeer);
                f.StorePascalString(c.OwnerName ?? "");
                f.Store32((uint)c.Dimension);
                StoreV(f, c.Min);
                StoreV(f, c.Max);
                f.Store32((uint)c.AllowedPeers.Count);
                foreach (int p in c.AllowedPeers) f.Store32((uint)p);
                f.Store32((uint)c.PrivateDoors.Count);
                foreach (var d in c.PrivateDoors) StoreV(f, d);
                f.Store32((uint)c.DoorGrants.Count);
                foreach (var kv in c.DoorGrants)
                {
                    StoreV(f, kv.Key);
                    f.Store32((uint)kv.Value.Count);
                    foreach (int p in kv.Value) f.Store32((uint)p);
                }
            }
            f.Store32((uint)_posts.Count);
            foreach (var p in _posts)
            {
                f.Store32((uint)p.Owner);
                f.Store32((uint)p.Dim);
                StoreV(f, p.Pos);
            }
        }
        SaveIo.ReplaceAtomic(tmp, path);
    }

    public void Load(string world)
    {
        _claims.Clear();
        _posts.Clear();
        _nextId = 1;
        string path = PathFor(world);
        if (!FileAccess.FileExists(path)) return;
        try
        {
            using var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
            // A missing file, one that cannot be opened or one without the magic number all load
            // as no claims and no posts.
            if (f == null || f.Get32() != Magic) return;
            // The version is read only to move past it; every file is parsed with the current
            // layout.
            f.Get32(); // version
            int n = (int)f.Get32();
            for (int i = 0; i < n; i++)
            {
                var c = new Claim
                {
                    Id = (int)f.Get32(),
                    OwnerPeer = (int)f.Get32(),
                    OwnerName = f.GetPascalString(),
                    Dimension = (int)f.Get32(),
                    Min = ReadV(f),
                    Max = ReadV(f),
                };
                int allowed = (int)f.Get32();
                for (int k = 0; k < allowed; k++) c.AllowedPeers.Add((int)f.Get32());
                int priv = (int)f.Get32();
                for (int k = 0; k < priv; k++) c.PrivateDoors.Add(ReadV(f));
                int grants = (int)f.Get32();
                for (int k = 0; k < grants; k++)
                {
                    var door = ReadV(f);
                    var set = new HashSet<int>();
                    int m = (int)f.Get32();
                    for (int j = 0; j < m; j++) set.Add((int)f.Get32());
                    c.DoorGrants[door] = set;
                }
                _claims.Add(c);
                // Loaded Ids 3 and 7 leave _nextId at 8.
                _nextId = Math.Max(_nextId, c.Id + 1);
            }
            int posts = (int)f.Get32();
            for (int i = 0; i < posts; i++)
            {
                int owner = (int)f.Get32();
                int dim = (int)f.Get32();
                _posts.Add((owner, dim, ReadV(f)));
            }
        }
        catch (Exception ex)
        {
            // Any exception while reading discards what was read so far, so the world starts empty
            // rather than with a partial set.
            GD.PushError($"Działki świata '{world}' uszkodzone — pomijam ({ex.Message}).");
            _claims.Clear();
            _posts.Clear();
        }
    }

    private static void StoreV(FileAccess f, Vector3I v)
    {
        // Negative coordinates survive the round trip: -5 is stored as the uint 4294967291, and
        // the int cast in ReadV turns it back into -5.
        f.Store32((uint)v.X); f.Store32((uint)v.Y); f.Store32((uint)v.Z);
    }

    private static Vector3I ReadV(FileAccess f) => new((int)f.Get32(), (int)f.Get32(), (int)f.Get32());
}
