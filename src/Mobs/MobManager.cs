/*
 * Runs every creature on the host: each mob is a record in a dictionary keyed by an id that only
 * ever rises, advanced once per physics tick, with results pushed to clients through the network
 * object passed to Setup. The tick takes a fixed order: refresh chunk data, ambient spawn, spawner
 * tick, per-mob AI (pets follow their own path), dev pinning, separation, far despawn, ground-item
 * pickup, then a state broadcast every 0.1 s. Damage comes in through Damage, DamageTyped,
 * DamageArea and the debuffs. A kill removes the mob, pays out exp, gold and loot, and lowers the
 * dungeon counter opened by BeginDungeon, whose callback runs when the last tracked mob dies.
 * Ground drops and spawner configs also live here, and spawners are saved to one JSON file per
 * world. Until Setup has supplied both the world and the network object, the tick does nothing.
 */
using Godot;
using System.Collections.Generic;
using QubeQraft.Core;
using QubeQraft.Net;
using QubeQraft.World;
using QubeQraft.Combat;
using QubeQraft.Audio;

namespace QubeQraft.Mobs;

/// <summary>
/// Serwerowy system stworów: spawn, prosty AI (zbliżanie, wędrówka, powrót do domu), obrażenia graczom,
/// otrzymywanie obrażeń, śmierć + exp, broadcast stanu.
/// Tylko host. Efekty dla graczy idą przez NetSync.
/// </summary>
public partial class MobManager : Node
{
    /// <summary>
    /// Only TrySpawn checks this cap, but it counts every mob in the dictionary, pets and dungeon
    /// mobs included. Dungeon, spawner, breeding, summon and pet spawns never check it.
    /// </summary>
    private const int MaxMobs = 8;

    /// <summary>
    /// The world whose Dimension decides which players and spawners are active; set only by Setup.
    /// </summary>
    private World.World _world;
    private NetSync _net;
    /// <summary>
    /// Every live mob, pets included, keyed by id. Removing an entry is how a mob dies or despawns,
    /// so all checks of "still alive" are ContainsKey or TryGetValue lookups.
    /// </summary>
    private readonly Dictionary<int, MobState> _mobs = new();
    /// <summary>
    /// Starts at 1 and only grows, so an id is never reused and 0 can mean "no mob" in
    /// SpawnerState.MobId.
    /// </summary>
    private int _nextId = 1;
    /// <summary>
    /// Shared source for loot rolls, ambient spawn placement, wander choices and monster selection.
    /// </summary>
    private readonly System.Random _rng = new();

    /// <summary>Dev: gdy ustawione, wszystkie moby patrzą na ten punkt i stoją w miejscu.</summary>
    public Vector3? DevFaceTarget;
    /// <summary>Dev: wyłącza losowy spawn w otoczeniu graczy.</summary>
    public bool DevNoAmbientSpawn;

    /// <summary>
    /// Seconds a hit mob keeps targeting its attacker, even outside its aggro range. Each new hit
    /// resets it.
    /// </summary>
    private const float RetaliateDuration = 8f;
    /// <summary>
    /// Horizontal speed, in units per second, given to a mob pushed away from its attacker.
    /// </summary>
    private const float KnockbackSpeed = 5f;
    /// <summary>
    /// Fed into a Lerp toward zero with factor min(1, 8·dt). At 60 ticks per second that removes
    /// about 13% of the remaining knockback each tick.
    /// </summary>
    private const float KnockbackDecay = 8f;
    /// <summary>
    /// Extra seconds of stun immunity added on top of the stun itself, so a new stun is refused
    /// until both have run out.
    /// </summary>
    private const float StunImmunityAfter = 6f;
    /// <summary>
    /// Horizontal pickup radius. Height is checked separately with a 2.5 unit limit.
    /// </summary>
    private const float PickupRange = 1.4f;
    /// <summary>
    /// Seconds after a drop appears during which no player can claim it.
    /// </summary>
    private const double PickupGrace = 0.6;
    /// <summary>
    /// Seconds after which an unclaimed drop is removed and clients are told.
    /// </summary>
    private const double DropLifetime = 180.0;

    // Fallback gdy właściwy def jest niedostępny
    private static readonly MonsterDefinition FallbackHostile = new()
    {
        Key = "_fallback", DisplayName = "Creature", Behavior = "hostile",
        MaxHealth = 30, Armor = 0, ContactDamage = 5, MoveSpeed = 2.8f, ExpReward = 12,
        Color = new float[] { 0.75f, 0.2f, 0.2f },
    };

    /// <summary>
    /// Mutable per-mob state. It is a class, so the copied lists used while iterating still change
    /// the stored mob. Timers are in seconds and count down by the tick's dt.
    /// </summary>
    private sealed class MobState
    {
        public int Id;
        public MonsterDefinition Def;
        public string DefKey;
        public Vector3 Pos;
        public Vector3 Home;
        public float Yaw;
        /// <summary>
        /// Current health. The maximum is never stored; it is always recomputed as def.MaxHealth ×
        /// Scale, with a floor of 1.
        /// </summary>
        public int Health;
        public float Scale = 1f;
        public Vector3 WanderDir;
        public double WanderTimer;
        public double DamageCooldown;
        public Vector3 Knockback;
        /// <summary>
        /// -1 means no retaliation target. Only positive peer ids are ever written here.
        /// </summary>
        public int RetaliateTarget = -1;
        public float RetaliateTimer;
        public float LoveTimer;
        public float BreedCooldown;
        /// <summary>
        /// Peer picked when a windup starts, or -1. It is cleared when the strike resolves, whether
        /// or not it lands.
        /// </summary>
        public int StrikePlayer = -1;
        public float StrikeTimer;
        /// <summary>
        /// Multiplier on walking speed. ApplyDebuff clamps it to 0.15–1, and it goes back to 1 when
        /// the slow expires.
        /// </summary>
        public float SlowFactor = 1f;
        public float SlowRemaining;
        public float PoisonDps;
        public float PoisonRemaining;
        /// <summary>
        /// Fractional poison damage carried from tick to tick until it reaches a whole point.
        /// </summary>
        public double PoisonAccum;
        public int PoisonOwner;
        public float StunRemaining;
        public float StunImmune;
        /// <summary>
        /// 0 means the mob belongs to no dungeon. Any non-zero value also keeps it from being
        /// despawned by distance.
        /// </summary>
        public int DungeonId;
        public float FlyBob;
        public bool IsPet;
        public int OwnerPeer;
        public int PetDamage = 1;
        /// <summary>
        /// -1 means no expiry. Only UpdatePet counts this down, so it matters only for pets.
        /// </summary>
        public float Lifetime = -1f;
        public bool BossSpawn;
        /// <summary>
        /// When set, each tick puts the mob back at Home with this yaw after the AI has run. It
        /// also exempts the mob from far despawn.
        /// </summary>
        public float? PinYaw;
        public BossMechanics Boss;
        /// <summary>
        /// -1 before any phase is reached. Phases are taken in index order and only move forward.
        /// </summary>
        public int BossPhase = -1;
        public float BossSpeedMult = 1f;
        public float BossCdMult = 1f;
        public double BossCombatTime;
        public bool BossEnraged;
        /// <summary>
        /// One entry per boss ability: seconds until that ability is ready again.
        /// </summary>
        public double[] BossAbilityCd;
        /// <summary>
        /// Index of the ability whose telegraph is running, or -1.
        /// </summary>
        public int BossPendingAbility = -1;
        public double BossTelegraphLeft;
        public Vector3 BossPendingTarget;
        public ThreatTable Threat = new();
    }

    // Wspólny licznik postępu konkretnego wejścia do sali (ile żywych przywołanych mobów zostało)
    private sealed class DungeonTrack
    {
        /// <summary>
        /// Live mobs spawned with this dungeon id. Boss summons added later raise it as well.
        /// </summary>
        public int Remaining;
        public System.Action<int> OnClear; // peerId gracza, który zabił ostatniego moba
    }
    /// <summary>
    /// An entry is removed when its last mob dies or on DespawnAll, and after that its callback can
    /// no longer run.
    /// </summary>
    private readonly Dictionary<int, DungeonTrack> _dungeons = new();
    private int _nextDungeonId = 1;

    /// <summary>
    /// Opens a counter at zero. Only a tracked mob's death lowers it, so a dungeon that never gets
    /// a SpawnForDungeon call never fires onClear.
    /// </summary>
    public int BeginDungeon(System.Action<int> onClear)
    {
        int id = _nextDungeonId++;
        _dungeons[id] = new DungeonTrack { Remaining = 0, OnClear = onClear };
        return id;
    }

    /// <summary>
    /// The shared spawn path, also used by spawners, breeding, boss summons and dev spawns. An
    /// unknown key falls back to the built-in hostile definition. Health scales with size:
    /// MaxHealth 30 at scale 0.7 gives RoundToInt(21) = 21. The result is never below 1.
    /// </summary>
    public int SpawnForDungeon(string defKey, Vector3 pos, float scale, int dungeonId, bool bossSpawn = false)
    {
        var def = MonsterDb.Get(defKey) ?? FallbackHostile;
        int id = _nextId++;
        _mobs[id] = new MobState
        {
            Id = id, Def = def, DefKey = def.Key,
            Pos = pos, Home = pos, Yaw = 0f,
            Health = Mathf.Max(1, Mathf.RoundToInt(def.MaxHealth * scale)),
            Scale = scale, DungeonId = dungeonId,
            BossSpawn = bossSpawn,
        };
        // Boss mechanics are attached only when bossSpawn is set and the boss database has an
        // entry for the key. Otherwise the flag still halves stuns, travels in the broadcast and
        // is passed to the kill notification.
        if (bossSpawn)
        {
            var bm = BossMechanicsDb.Get(def.Key);
            if (bm != null)
            {
                var st = _mobs[id];
                st.Boss = bm;
                // Three abilities start at 2.0, 3.5 and 5.0 seconds, so the first casts come one
                // by one.
                st.BossAbilityCd = new double[bm.Abilities.Count];
                // Rozłóż startowe cooldowny zdolności — nie odpalają wszystkie naraz na wejściu
                for (int i = 0; i < bm.Abilities.Count; i++) st.BossAbilityCd[i] = 2.0 + i * 1.5;
            }
        }
        // If the dungeon id is unknown, the mob keeps that id and so is still excluded from far
        // despawn, but no counter goes up.
        if (dungeonId != 0 && _dungeons.TryGetValue(dungeonId, out var track))
            track.Remaining++;
        return id;
    }

    /// <summary>
    /// Dev: przywołaj konkretnego mobka w konkretnym miejscu z ustawionym obrotem. Brak limitu
    /// puli, brak udziału w liczniku sali (DungeonId=0), i `Home=pos` — wander nie ucieknie.
    /// </summary>
    public void DevSpawnPinned(string defKey, Vector3 pos, float yaw, bool boss = false)
    {
        // Dungeon id 0 keeps the mob out of every counter, and scale 1 gives it its base health.
        int id = SpawnForDungeon(defKey, pos, 1f, 0, boss);
        // Setting PinYaw is what makes the tick keep restoring this position and facing.
        if (_mobs.TryGetValue(id, out var m)) { m.Yaw = yaw; m.PinYaw = yaw; }
    }

    /// <summary>Dev: lista mobów obecnie istniejących na serwerze (bez petów).</summary>
    public List<(string Key, Vector3 Pos, float Yaw, bool Boss)> DevSnapshotMobs()
    {
        // Pets are skipped. Position and yaw are taken as they are at the moment of the call.
        var result = new List<(string, Vector3, float, bool)>();
        foreach (var m in _mobs.Values)
        {
            if (m.IsPet) continue;
            result.Add((m.DefKey, m.Pos, m.Yaw, m.BossSpawn));
        }
        return result;
    }

    // ---------------- spawnery -------------
    // Config trzymany w RAM, zapis do `.spawners.json` wywoływany jawnie przy zapisie serwera.
    public sealed class SpawnerDef
    {
        /// <summary>
        /// Public get/set properties are what System.Text.Json uses, so each one is written to and
        /// read from the spawner file.
        /// </summary>
        public int Dim { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public string[] Keys { get; set; } = System.Array.Empty<string>();
        /// <summary>
        /// Seconds between spawns. AddSpawner never stores less than 1.
        /// </summary>
        public float Interval { get; set; } = 60f;
    }
    /// <summary>
    /// Runtime state only: the current mob and the countdown. Neither is saved.
    /// </summary>
    private sealed class SpawnerState
    {
        public SpawnerDef Def;
        /// <summary>
        /// 0 means no live mob is linked to this spawner.
        /// </summary>
        public int MobId;
        public float Timer;
    }
    private readonly List<SpawnerState> _spawners = new();
    private readonly System.Random _spawnerRng = new();
    /// <summary>
    /// Also used by TrySpawn as the radius for counting nearby players when scaling group spawns.
    /// </summary>
    private const float SpawnerActivateRange = 40f; // nie spawnujemy gdy wszyscy gracze dalej

    /// <summary>Dev: dodaj spawner w świecie. Odstęp co najmniej 1 s.</summary>
    public void AddSpawner(int dim, Vector3 pos, string[] keys, float intervalSec)
    {
        // A spawner with no keys could never choose a mob, so it is never stored.
        if (keys == null || keys.Length == 0) return;
        // Nie duplikuj tej samej pozycji — zastąp istniejący.
        foreach (var s in _spawners)
        {
            // A spawner in the same dimension within 0.6 units is updated in place. Its timer and
            // current mob are kept.
            if (s.Def.Dim == dim && new Vector3(s.Def.X, s.Def.Y, s.Def.Z).DistanceTo(pos) < 0.6f)
            { s.Def.Keys = keys; s.Def.Interval = Mathf.Max(1f, intervalSec); return; }
        }
        // A new spawner starts at zero, so it spawns on its first tick with a player within range.
        _spawners.Add(new SpawnerState
        {
            Def = new SpawnerDef { Dim = dim, X = pos.X, Y = pos.Y, Z = pos.Z, Keys = keys, Interval = Mathf.Max(1f, intervalSec) },
            Timer = 0f,
        });
    }

    public int SpawnerCount => _spawners.Count;

    /// <summary>Ile spawnerów w AABB [min,max] w wymiarze.</summary>
    public int SpawnersIn(int dim, Vector3 min, Vector3 max)
    {
        int n = 0;
        // Bounds are inclusive on every axis. If any min is greater than its max, nothing matches.
        foreach (var s in _spawners)
            if (s.Def.Dim == dim && s.Def.X >= min.X && s.Def.X <= max.X && s.Def.Y >= min.Y && s.Def.Y <= max.Y && s.Def.Z >= min.Z && s.Def.Z <= max.Z) n++;
        return n;
    }

    /// <summary>Dev: usuń wszystkie spawnery z AABB w wymiarze. Zwraca ile usunięto.</summary>
    public int RemoveSpawnersIn(int dim, Vector3 min, Vector3 max) =>
        _spawners.RemoveAll(s => s.Def.Dim == dim && s.Def.X >= min.X && s.Def.X <= max.X && s.Def.Y >= min.Y && s.Def.Y <= max.Y && s.Def.Z >= min.Z && s.Def.Z <= max.Z);

    /// <summary>
    /// Called about once a second with the real elapsed time as dt, not the per-frame delta.
    /// </summary>
    private void TickSpawners(List<(int PeerId, Vector3 Pos)> players, float dt)
    {
        foreach (var s in _spawners)
        {
            // Spawners in other dimensions are frozen: their timers do not run.
            if (s.Def.Dim != _world.Dimension) continue; // tylko aktywny wymiar

            // Spawn ma sens dopiero gdy MobId jest wolny (mob zdechł lub nigdy nie powstał)
            if (s.MobId != 0 && !_mobs.ContainsKey(s.MobId)) s.MobId = 0;
            // Each spawner has at most one live mob. The timer is set when that mob spawns, but it
            // only counts down while the slot is free, so Interval is measured from when the mob
            // is gone.
            if (s.MobId != 0) continue;

            // When the timer runs out it stays at or below zero until a player is close enough.
            if (s.Timer > 0f) { s.Timer -= dt; continue; }

            var at = new Vector3(s.Def.X, s.Def.Y, s.Def.Z);
            // Sprawdź czy przynajmniej jeden gracz jest blisko
            float mind = float.MaxValue;
            // The tick leaves early when there are no players, so the list here is never empty and
            // mind always ends up finite.
            foreach (var p in players) mind = Mathf.Min(mind, at.DistanceTo(p.Pos));
            if (mind > SpawnerActivateRange) continue;

            // Every key in the list has the same chance.
            string key = s.Def.Keys[_spawnerRng.Next(s.Def.Keys.Length)];
            // Spawner mobs have dungeon id 0, so a far despawn frees the slot just as a death
            // does.
            s.MobId = SpawnForDungeon(key, at, 1f, 0);
            s.Timer = s.Def.Interval;
        }
    }

    /// <summary>
    /// Turns a world name into a file name. Null becomes "world". Any character that is not a
    /// letter, digit, '-' or '_' becomes '_', so "My World:2" becomes "My_World_2". An empty input
    /// leaves the builder empty and also gives "world".
    /// </summary>
    private static string SanitizeWorld(string world)
    {
        // Godot FileAccess nie lubi `:`/`"`/backslash w ścieżce — wycinamy znaki „niefajne dla pliku".
        var sb = new System.Text.StringBuilder();
        foreach (var c in (world ?? "world"))
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.Length > 0 ? sb.ToString() : "world";
    }

    public void SaveSpawners(string world)
    {
        // Creates the save folder on first use so that opening the file for writing can succeed.
        if (!DirAccess.DirExistsAbsolute("user://saves")) DirAccess.MakeDirRecursiveAbsolute("user://saves");
        string path = "user://saves/" + SanitizeWorld(world) + ".spawners.json";
        var defs = new List<SpawnerDef>(_spawners.Count);
        // Only the definitions are written. Timers and linked mob ids start fresh on load.
        foreach (var s in _spawners) defs.Add(s.Def);
        string json = System.Text.Json.JsonSerializer.Serialize(defs);
        using var fa = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Write);
        // If the file cannot be opened, nothing is written and no error is raised.
        if (fa == null) return;
        fa.StoreString(json);
    }

    /// <summary>
    /// A missing file leaves the current list as it is. Clear runs only after deserializing
    /// succeeds, so an unreadable file also leaves the list untouched and just logs a warning. A
    /// file holding null empties the list.
    /// </summary>
    public void LoadSpawners(string world)
    {
        string path = "user://saves/" + SanitizeWorld(world) + ".spawners.json";
        if (!Godot.FileAccess.FileExists(path)) return;
        try
        {
            using var fa = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read);
            string json = fa.GetAsText();
            var defs = System.Text.Json.JsonSerializer.Deserialize<List<SpawnerDef>>(json);
            _spawners.Clear();
            if (defs == null) return;
            foreach (var d in defs)
                if (d?.Keys is { Length: > 0 }) _spawners.Add(new SpawnerState { Def = d, Timer = 0f });
        }
        catch (System.Exception ex) { GD.PushWarning("MobManager: spawnery nieczytelne (" + ex.Message + ") — start bez nich."); }
    }

    /// <summary>
    /// Does nothing if the key is unknown or the owner is not in the current dimension. Any pet the
    /// owner already has is removed first, so each owner has at most one. A petHealth of 0 or less
    /// means the definition's maximum. A duration of 0 or less makes the pet last until it dies or
    /// its owner leaves.
    /// </summary>
    public void SummonPet(int ownerPeer, string defKey, float duration, int petDamage, int petHealth = 0)
    {
        if (_world == null || _net == null) return;
        var def = MonsterDb.Get(defKey);
        if (def == null) return;
        // Znajdź pozycję właściciela
        Vector3 center = new Vector3();
        bool found = false;
        // The owner is looked up among players in the world's active dimension, so an owner
        // elsewhere gets no pet.
        foreach (var p in _net.PlayerPositionsInDim(_world.Dimension))
        { if (p.Key == ownerPeer) { center = p.Value; found = true; break; } }
        if (!found) return;
        // Jeśli ktoś już ma pet — zastąp
        foreach (var kv in new List<KeyValuePair<int, MobState>>(_mobs))
        {
            // The loop runs over a copied list because it removes from the dictionary.
            if (kv.Value.IsPet && kv.Value.OwnerPeer == ownerPeer)
            {
                _mobs.Remove(kv.Key);
                _net.PushMobRemove(kv.Key);
            }
        }
        // The pet appears 1.2 units along +X from its owner at the owner's height. It is not
        // snapped to the ground.
        var pos = center + new Vector3(1.2f, 0f, 0f);
        int id = _nextId++;
        _mobs[id] = new MobState
        {
            Id = id, Def = def, DefKey = def.Key,
            Pos = pos, Home = pos,
            Health = Mathf.Max(1, petHealth > 0 ? petHealth : def.MaxHealth), Scale = 1f,
            IsPet = true, OwnerPeer = ownerPeer, PetDamage = Mathf.Max(1, petDamage),
            Lifetime = duration > 0f ? duration : -1f,
        };
    }

    /// <summary>
    /// Must run before the tick or any network-touching method does anything useful.
    /// </summary>
    public void Setup(World.World world, NetSync net)
    {
        _world = world;
        _net = net;
    }

    /// <summary>
    /// Each accumulator gates one periodic job inside _PhysicsProcess, independent of the frame
    /// rate.
    /// </summary>
    private double _dataAccum;
    private double _spawnAccum;
    private double _broadcastAccum;
    private double _spawnerAccum;

    /// <summary>
    /// Each stage depends on the one before: movement first, then pin overrides, then separation,
    /// then distance despawn, so the broadcast sends final positions.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        if (_world == null || _net == null) return;
        // While paused, mobs, drops, timers and broadcasts all stop.
        if (SimPause.Active) return;

        var players = new List<(int PeerId, Vector3 Pos)>();
        foreach (var kv in _net.PlayerPositionsInDim(_world.Dimension))
            players.Add((kv.Key, kv.Value));
        // With no players in the active dimension, all simulation stops, including debuffs, pet
        // lifetimes and drop ageing.
        if (players.Count == 0) return;

        float dt = (float)delta;

        // Upewnij się że dane chunków wokół graczy są załadowane
        _dataAccum += delta;
        // Every 0.5 s the world data around each player is made available, so block lookups used
        // for stepping and spawning have something to read.
        if (_dataAccum >= 0.5)
        {
            _dataAccum = 0;
            foreach (var p in players) _world.EnsureDataAround(p.Pos, 1);
        }

        // Spawn (nie w trybie budowniczego)
        _spawnAccum += delta;
        // One ambient spawn attempt every 3 s, and each attempt adds at most one mob.
        if (_spawnAccum >= 3.0)
        {
            _spawnAccum = 0;
            if (!GameConfig.BuilderMode && !DevNoAmbientSpawn) TrySpawn(players);
        }

        // Spawnery
        _spawnerAccum += delta;
        // Passes the real accumulated time, for example 1.016 s, so spawner timers do not lose the
        // part beyond one second.
        if (_spawnerAccum >= 1.0) { TickSpawners(players, (float)_spawnerAccum); _spawnerAccum = 0; }

        // Update mobów
        foreach (var m in new List<MobState>(_mobs.Values))
            UpdateMob(m, players, dt);

        // Dev: wymuś kierunek wszystkich mobów na jeden punkt i zamroź pozycje (jedynie obrót żywy).
        // Używane do debugowania modelu i wyrównania kierunku patrzenia — bez wpływu na grę.
        if (DevFaceTarget is Vector3 faceTarget)
        {
            // Runs after the AI, so its position and yaw changes overwrite anything UpdateMob did
            // this tick.
            foreach (var m in _mobs.Values)
            {
                // Putting the mob back at Home cancels this tick's AI movement. Only the facing
                // changes.
                m.Pos = m.Home; // AI rusza pozycją — przywracamy co tick
                var to = faceTarget - m.Pos;
                // Yaw is Atan2(x, z): a target straight along +Z gives 0 and one along +X gives
                // π/2. Targets within 0.1 units keep their old yaw.
                if (to.LengthSquared() > 0.01f) m.Yaw = Mathf.Atan2(to.X, to.Z);
            }
        }

        // Dev: per-instancja stała orientacja. Przywracamy home / yaw po AI żeby nie ruszyło.
        foreach (var m in _mobs.Values)
        {
            // Runs after the face-target override, so a pinned yaw wins over DevFaceTarget.
            if (m.PinYaw is float py) { m.Pos = m.Home; m.Yaw = py; }
        }

        // Runs after pinning, so it can nudge a pinned mob, but the next tick moves it back to
        // Home.
        SeparateMobs();

        // Despawn odległych mobów (poza salami)
        RemoveFarMobs(players);

        // Pickups run on the same frame delta and player list as the mobs.
        TickPickups(players, delta);

        // Broadcast stanu
        _broadcastAccum += delta;
        // Each mob's state is sent every 0.1 s whether or not it changed.
        if (_broadcastAccum >= 0.1)
        {
            _broadcastAccum = 0;
            foreach (var m in _mobs.Values)
            {
                // The maximum uses the same formula as the spawn. Health 15 against a maximum of
                // 21 sends 0.714. A pet created with petHealth above its definition's maximum is
                // clamped to 1 here.
                int maxHp = Mathf.Max(1, Mathf.RoundToInt(m.Def.MaxHealth * m.Scale));
                float frac = Mathf.Clamp((float)m.Health / maxHp, 0f, 1f);
                // Clients get the monster's index in MonsterDb instead of its key.
                _net.PushMobState(m.Id, MonsterDb.IndexOf(m.DefKey), m.Pos, m.Yaw, frac, m.BossSpawn);
            }
        }
    }

    /// <summary>Obrażenia obszarowe (host) — trafia wszystkie moby w promieniu, z mitigacją i knockbackiem.</summary>
    public void DamageArea(Vector3 center, float radius, int amount, int type, int peer)
    {
        // Compares squared 3D distance, so the radius covers height too. Pets owned by the
        // attacker are skipped. The list is copied because DamageTyped removes the mobs it kills.
        float r2 = radius * radius;
        foreach (var m in new List<MobState>(_mobs.Values))
            if (!(m.IsPet && m.OwnerPeer == peer) && m.Pos.DistanceSquaredTo(center) <= r2) DamageTyped(m.Id, peer, amount, type);
    }

    /// <summary>Spowolnienie / otrucie / ogłuszenie (host).</summary>
    public void ApplyDebuff(int mobId, string kind, float amount, float duration, int ownerPeer)
    {
        // Unknown mob ids and unknown kinds are ignored. A repeated slow or poison replaces the
        // previous one and does not stack.
        if (!_mobs.TryGetValue(mobId, out var m)) return;
        // Amount is the fraction of speed taken away: 0.3 gives a factor of 0.7, and 0.9 is
        // clamped to 0.15.
        if (kind == "slow") { m.SlowFactor = Mathf.Clamp(1f - amount, 0.15f, 1f); m.SlowRemaining = duration; }
        else if (kind == "poison") { m.PoisonDps = amount; m.PoisonRemaining = duration; m.PoisonOwner = ownerPeer; }
        else if (kind == "stun")
        {
            // Po ogłuszeniu krótka odporność; bossy i duże moby dostają połowę czasu.
            if (m.StunImmune > 0f) return;
            // A 4 s stun on a boss or a mob of scale 2 or more becomes 2 s, and immunity is set to
            // 2 + 6 = 8 s from that moment. Both count down together.
            float stun = duration * (m.BossSpawn || m.Scale >= 2f ? 0.5f : 1f);
            m.StunRemaining = stun; m.StunImmune = stun + StunImmunityAfter;
        }
    }

    /// <summary>Aktualna pozycja mobka (host).</summary>
    public bool TryGetMobPos(int mobId, out Vector3 pos)
    {
        // Returns false with a zero position when the mob is gone, for example because it died
        // this tick.
        if (_mobs.TryGetValue(mobId, out var m)) { pos = m.Pos; return true; }
        pos = Vector3.Zero;
        return false;
    }

    /// <summary>Prowokuj (host) — ściągnij mobka na gracza, ustawiając go na szczycie threatu.</summary>
    public void Taunt(int mobId, int peer)
    {
        // Taunt only reorders threat. If the taunter is out of the threat range check, the mob's
        // normal target choice still applies.
        if (_mobs.TryGetValue(mobId, out var m)) m.Threat.ForceTop(peer, ThreatRules.TauntLead);
    }

    /// <summary>Zredukuj threat gracza u mobka (host).</summary>
    public void ReduceThreat(int mobId, int peer, float amount)
    {
        if (_mobs.TryGetValue(mobId, out var m)) m.Threat.Reduce(peer, amount);
    }

    /// <summary>
    /// Returns false when poison has killed the mob, so UpdateMob stops before using a mob that is
    /// no longer in the dictionary.
    /// </summary>
    private bool TickDebuffs(MobState m, float dt)
    {
        if (m.StunRemaining > 0) m.StunRemaining -= dt;
        if (m.StunImmune > 0) m.StunImmune -= dt;
        if (m.SlowRemaining > 0)
        {
            m.SlowRemaining -= dt;
            if (m.SlowRemaining <= 0f) m.SlowFactor = 1;
        }
        if (m.PoisonRemaining > 0)
        {
            // Poison damage piles up fractionally: 2.5 per second at dt 0.1 adds 0.25 per tick and
            // reaches 1.0 after four ticks.
            m.PoisonRemaining -= dt; m.PoisonAccum += m.PoisonDps * dt;
            if (m.PoisonAccum >= 1.0)
            {
                // Only the whole part is dealt and the fraction is kept. Because DamageTyped
                // applies resistances and a floor of 1, each tick deals at least 1.
                int tick = (int)m.PoisonAccum; m.PoisonAccum -= tick;
                // Poison goes through the full damage path, so its owner becomes the retaliation
                // target, gains threat and gets the kill rewards, only without knockback.
                DamageTyped(m.Id, m.PoisonOwner, tick, (int)DamageType.Poison, knockback: false);
                if (!_mobs.ContainsKey(m.Id)) return false; // zdechł od trucizny
            }
        }
        return true;
    }

    /// <summary>
    /// Samples the line between the two points, each raised by 1 unit, every 0.2 units, and skips
    /// both ends. For a length of 1.5, steps is 8 and samples sit at 0.2 to 1.4. Points less than
    /// 0.01 apart never count as blocked.
    /// </summary>
    private bool BlockedByWall(Vector3 a, Vector3 b)
    {
        if (_world == null) return false;
        Vector3 o = a + new Vector3(0, 1f, 0), t = b + new Vector3(0, 1f, 0) - o;
        float len = t.Length(); if (len < 0.01f) return false;
        Vector3 d = t / len * 0.2f; int steps = Mathf.CeilToInt(len / 0.2f);
        Vector3 p = o;
        for (int i = 1; i < steps; i++)
        {
            p += d;
            if (Blocks.IsSolid(_world.GetBlock(Mathf.FloorToInt(p.X), Mathf.FloorToInt(p.Y), Mathf.FloorToInt(p.Z)))) return true;
        }
        return false;
    }

    /// <summary>
    /// Plain physical damage with knockback. The crit flag only travels to clients in the damage
    /// message.
    /// </summary>
    public void Damage(int mobId, int attackerPeerId, int dmg, bool crit = false)
    {
        DamageTyped(mobId, attackerPeerId, dmg, (int)DamageType.Physical, true, crit);
    }

    /// <summary>
    /// The single path for damage to non-pet mobs, and for pets hit by players or pets. Mitigation
    /// is by damage type, then an elemental multiplier, then a floor of 1. Threat, retaliation, the
    /// client message, and death or knockback all follow from the final number. Unknown ids are
    /// ignored.
    /// </summary>
    public void DamageTyped(int mobId, int attackerPeerId, int amount, int type, bool knockback = true, bool crit = false)
    {
        if (!_mobs.TryGetValue(mobId, out var m)) return;

        // Zraniony mob zapamiętuje napastnika jako cel odwetu na pewien czas
        if (attackerPeerId > 0)
        {
            // Only positive attacker ids count as players. Calls with 0 or a negative id skip
            // retaliation, threat and knockback.
            m.RetaliateTarget = attackerPeerId;
            m.RetaliateTimer = RetaliateDuration;
        }

        var dt = (DamageType)type;
        // Physical damage is reduced by Armor. Every other type is reduced by the definition's
        // magic resist.
        float mitigated = dt == DamageType.Physical
            ? Combat.Combat.Mitigate(amount, m.Def.Armor)
            : Combat.Combat.Mitigate(amount, m.Def.EffectiveMagicResist);
        float elem = 1f;
        // The resistance key is the lowercased enum name. A value of 0.5 halves the damage, and a
        // missing key leaves it at 1.
        if (m.Def.Resistances != null && m.Def.Resistances.TryGetValue(dt.ToString().ToLowerInvariant(), out float r)) elem = r;
        // A hit always deals at least 1, even when fully mitigated or when the multiplier is 0.
        int dmg = Mathf.Max(1, Mathf.RoundToInt(mitigated * elem));
        m.Health -= dmg;

        if (attackerPeerId > 0)
            m.Threat.Add(attackerPeerId, ThreatRules.FromDamage(dmg));
        // The damage message goes out before the death check, so clients see the killing blow.
        _net.PushMobDamage(mobId, dmg, type, crit);

        // Removal comes first, so anything that reacts to the death below no longer finds this
        // mob.
        if (m.Health <= 0)
        {
            m.Threat.Clear();
            _mobs.Remove(mobId);
            _net.PushMobDeath(mobId);
            // Rewards scale with size: ExpReward 12 at scale 1.5 gives 18. Exp and gold go to
            // whatever attacker id came in, including 0 or a negative id.
            _net.AwardExpShared(attackerPeerId, Mathf.Max(1, Mathf.RoundToInt(m.Def.ExpReward * m.Scale)));
            if (m.Def.GoldReward > 0)
                _net.AwardGold(attackerPeerId, Mathf.Max(1, Mathf.RoundToInt(m.Def.GoldReward * m.Scale)));
            _net.NotifyMobKilled(attackerPeerId, m.DefKey, m.BossSpawn);
            DropLoot(m.Def, m.Pos);
            // Only a mob whose dungeon id still has a counter lowers it.
            if (m.DungeonId != 0 && _dungeons.TryGetValue(m.DungeonId, out var track))
            {
                track.Remaining--;
                if (track.Remaining <= 0)
                {
                    // The counter is removed before the callback, so a callback that begins a new
                    // dungeon does not clash with it.
                    _dungeons.Remove(m.DungeonId);
                    track.OnClear?.Invoke(attackerPeerId);
                }
            }
        }
        else if (knockback && attackerPeerId > 0)
        {
            // Only mobs that survive a player's hit are knocked back.
            ApplyKnockback(m, attackerPeerId);
        }
    }

    /// <summary>
    /// The attacker must be in the active dimension. The push is horizontal, and an attacker almost
    /// straight above or below leaves the old knockback unchanged.
    /// </summary>
    private void ApplyKnockback(MobState m, int attackerPeerId)
    {
        Vector3 attackerPos = default;
        bool found = false;
        foreach (var kv in _net.PlayerPositionsInDim(_world.Dimension))
        {
            if (kv.Key == attackerPeerId) { attackerPos = kv.Value; found = true; break; }
        }
        if (!found) return;
        var away = m.Pos - attackerPos;
        away.Y = 0;
        if (away.LengthSquared() > 0.0001f)
            m.Knockback = away.Normalized() * KnockbackSpeed;
    }

    /// <summary>
    /// Each loot entry is rolled on its own, so one kill can drop several stacks. A Chance of 0.25
    /// passes when the roll is at or below 0.25.
    /// </summary>
    private void DropLoot(MonsterDefinition def, Vector3 pos)
    {
        if (def?.Loot == null) return;
        foreach (var drop in def.Loot)
        {
            if (_rng.NextDouble() > drop.Chance) continue;
            // Random.Next excludes its upper bound, hence Max + 1: Min 1 and Max 3 give 1, 2 or 3.
            // If Max is not above Min, Min is used as is.
            int count = drop.Max > drop.Min ? _rng.Next(drop.Min, drop.Max + 1) : drop.Min;
            if (count <= 0) continue;
            DropItemStack(drop.ItemId, count, pos);
        }
    }

    /// <summary>Upuść stos przedmiotów na ziemię (host). Bez sieci (net == null) nic się nie dzieje.</summary>
    public void DropItemStack(int itemId, int count, Vector3 pos)
    {
        // Nothing is created without a network object, so clients never see a drop the host does
        // not track.
        if (count <= 0 || _net == null) return;
        // Drop ląduje na podłodze pod pozycją — nie wisi w powietrzu
        if (_world != null)
        {
            // The drop only ever moves down to the floor found below it, never up. A negative
            // result means no floor was found and the height is kept.
            int fy = _world.FloorBelow(Mathf.FloorToInt(pos.X), Mathf.FloorToInt(pos.Z), Mathf.FloorToInt(pos.Y));
            if (fy >= 0 && fy < pos.Y) pos.Y = fy;
        }
        // Drop ids come from their own counter, separate from mob ids.
        int id = _nextDropId++;
        _drops[id] = new GroundDrop { Id = id, ItemId = itemId, Count = count, Pos = pos, Age = 0 };
        _net.PushGroundItemSpawn(id, itemId, count, pos);
    }

    /// <summary>
    /// Ages every drop, then each drop is either claimed, expired or written back. A drop is never
    /// both claimed and expired in the same tick.
    /// </summary>
    private void TickPickups(List<(int PeerId, Vector3 Pos)> players, double dt)
    {
        if (_drops.Count == 0) return;
        // Iterates over a copy because entries are removed or replaced inside the loop.
        foreach (var drop in new List<GroundDrop>(_drops.Values))
        {
            var d = drop;
            d.Age += dt;
            int claimedBy = -1;
            // During the grace time no one can claim the drop, so a player standing on a kill does
            // not grab it at once.
            if (d.Age >= PickupGrace)
            {
                foreach (var p in players)
                {
                    var dv = p.Pos - d.Pos;
                    // A player more than 2.5 units above or below cannot claim it, whatever the
                    // horizontal distance.
                    if (Mathf.Abs(dv.Y) > 2.5f) continue;
                    var flat = new Vector2(dv.X, dv.Z);
                    // The first player in list order within range gets the whole stack.
                    if (flat.Length() <= PickupRange) { claimedBy = p.PeerId; break; }
                }
            }
            if (claimedBy != -1)
            {
                _net.AwardItem(claimedBy, d.ItemId, d.Count);
                _drops.Remove(d.Id);
                _net.PushGroundItemRemove(d.Id);
                // The sound plays on the host's own sound manager, if there is one.
                SoundManager.Instance?.Play(SoundManager.Sfx.Pickup);
            }
            else if (d.Age >= DropLifetime)
            {
                _drops.Remove(d.Id);
                _net.PushGroundItemRemove(d.Id);
            }
            else
            {
                // GroundDrop is a struct, so d is a copy and the new Age is lost unless the copy
                // is stored back.
                _drops[d.Id] = d; // GroundDrop to struct — zapis z powrotem
            }
        }
    }

    /// <summary>
    /// Chooses a random player, then a point 8–16 units away at a random angle, and places the mob
    /// on the surface of that column. Any failed check ends the attempt with nothing spawned.
    /// </summary>
    private void TrySpawn(List<(int PeerId, Vector3 Pos)> players)
    {
        if (_mobs.Count >= MaxMobs) return;
        var anchor = players[_rng.Next(players.Count)].Pos;
        float ang = (float)(_rng.NextDouble() * Mathf.Tau);
        float dist = 8f + (float)_rng.NextDouble() * 8f;
        int tx = Mathf.FloorToInt(anchor.X + Mathf.Cos(ang) * dist);
        int tz = Mathf.FloorToInt(anchor.Z + Mathf.Sin(ang) * dist);
        // Makes sure block data for the target column is loaded before reading its surface height.
        _world.EnsureDataAround(new Vector3(tx, 0, tz), 0);
        int surfY = _world.GetSurfaceY(tx, tz);
        // A surface at height 1 or below counts as no usable ground.
        if (surfY <= 1) return;
        if (SafeZoneDb.Contains(_world.Dimension, tx, surfY, tz)) return;

        // Only the overworld has per-column biomes. Other world themes use the theme name as the
        // biome.
        string biome = _world.Theme == WorldTheme.Overworld
            ? _world.BiomeAt(tx, tz)
            : _world.Theme.ToString().ToLowerInvariant();

        // Wybór rodzaju mobka: losowanie ważone dla biomu, z filtrem odległości od spawnu.
        float distFromSpawn = Mathf.Sqrt((float)tx * tx + (float)tz * tz);
        // Distance from the origin filters monster choice only in the overworld. Elsewhere -1
        // turns the filter off.
        float distArg = _world.Theme == WorldTheme.Overworld ? distFromSpawn : -1f;
        // Tries the biome with the distance filter, then the biome alone, then any monster, and
        // last the built-in fallback.
        var def = MonsterDb.WeightedRandom(_rng, biome, distArg) ?? MonsterDb.WeightedRandom(_rng, biome, -1f) ?? MonsterDb.WeightedRandom(_rng) ?? FallbackHostile;

        // Size grows with distance from the origin: 200 units gives 1.5, and 800 or more is capped
        // at 3.
        float scale = Mathf.Min(3.0f, 1f + distFromSpawn / 400f);
        int count = 0;
        var spawnTarget = new Vector3(tx, 0, tz);
        foreach (var p in players)
        {
            var d = p.Pos; d.Y = 0;
            // Counts players within 40 units of the target column horizontally, including the
            // anchor player if they are close enough.
            if (d.DistanceTo(spawnTarget) <= SpawnerActivateRange) count++;
        }
        // Each extra nearby player adds 20%: three players at scale 1.5 give 1.5 × 1.4 = 2.1, with
        // an overall cap of 5.
        if (count > 1) scale = Mathf.Min(5f, scale * (1f + 0.2f * (count - 1)));

        int id = _nextId++;
        // The mob stands at the centre of the block, with its feet at the surface height.
        Vector3 spawnPos = new Vector3(tx + 0.5f, surfY, tz + 0.5f);
        // Ambient mobs have dungeon id 0, so RemoveFarMobs can remove them once every player is
        // far away.
        _mobs[id] = new MobState
        {
            Id = id, Def = def, DefKey = def.Key,
            Pos = spawnPos, Home = spawnPos,
            Health = Mathf.Max(1, Mathf.RoundToInt(def.MaxHealth * scale)),
            Scale = scale,
        };
    }

    /// <summary>Karmienie (host): niewrogie zwierzę dostaje tryb miłości i może wydać młode z partnerem.</summary>
    public void FeedMob(int mobId, int peer)
    {
        // Only non-hostile, non-pet mobs with a definition can be fed. Unknown ids are ignored.
        if (!_mobs.TryGetValue(mobId, out var m) || m.Def == null || m.Def.IsHostile || m.IsPet) return;
        // Feeding does nothing while love mode or the breeding cooldown is still running.
        if (m.LoveTimer > 0f || m.BreedCooldown > 0f) return;
        m.LoveTimer = 30f;
    }

    /// <summary>
    /// Takes the first other mob of the same key that is also in love mode, is not cooling down and
    /// is within 3 units. Both parents lose love mode and get 120 s of cooldown, and the young one
    /// appears between them at scale 1.
    /// </summary>
    private void TryBreed(MobState m)
    {
        MobState partner = null;
        foreach (var o in _mobs.Values)
        {
            if (o == m || o.LoveTimer <= 0f || o.BreedCooldown > 0f || o.DefKey != m.DefKey) continue;
            if (m.Pos.DistanceTo(o.Pos) <= 3f) { partner = o; break; }
        }
        if (partner == null) return;
        m.LoveTimer = 0f; partner.LoveTimer = 0f;
        m.BreedCooldown = 120f; partner.BreedCooldown = 120f;
        // The offspring goes through the shared spawn path with dungeon id 0, so it can be
        // despawned by distance and never counts toward a dungeon.
        SpawnForDungeon(m.DefKey, (m.Pos + partner.Pos) * 0.5f + Vector3.Up * 0.2f, 1f, 0);
    }

    /// <summary>
    /// Order matters: debuffs, threat decay, a pending strike, breeding, target choice, movement
    /// intent, boss logic, then velocity and collision. A stunned mob still runs the strike and
    /// breeding steps. Pets go through UpdatePet instead.
    /// </summary>
    private void UpdateMob(MobState m, List<(int PeerId, Vector3 Pos)> players, float dt)
    {
        if (m.IsPet) { UpdatePet(m, players, dt); return; }
        // Debuffy najpierw — mob może zdechnąć od trucizny zanim się ruszy
        if (!TickDebuffs(m, dt)) return;
        // Threat powoli wygasa
        m.Threat.Decay(dt, ThreatRules.DecayRate);

        // Zamach (windup) — po upływie czasu uderza, jeśli gracz nadal jest w zasięgu
        if (m.StrikeTimer > 0)
        {
            // A strike whose windup ends lands only if that same player is still within 1.9 units,
            // not in creative mode and not behind a solid block.
            m.StrikeTimer -= dt;
            if (m.StrikeTimer <= 0 && m.StrikePlayer != -1)
            {
                foreach (var p in players)
                {
                    if (p.PeerId == m.StrikePlayer && m.Pos.DistanceTo(p.Pos) <= 1.9f && !_net.IsPeerCreative(p.PeerId) && !BlockedByWall(m.Pos, p.Pos))
                    {
                        int dmg = Mathf.Max(1, Mathf.RoundToInt(m.Def.ContactDamage * m.Scale));
                        _net.DamagePlayer(p.PeerId, dmg, (int)m.Def.ContactElement, m.Pos);
                        break;
                    }
                }
                // The attack animation is broadcast whether or not the strike lands.
                _net.BroadcastMobAttack(m.Id);
                m.StrikePlayer = -1;
            }
        }

        // Love mode and the breeding cooldown only run down for non-pet mobs updated here.
        if (m.BreedCooldown > 0) m.BreedCooldown -= dt;
        if (m.LoveTimer > 0)
        {
            m.LoveTimer -= dt;
            // Pairing is tried on every tick of love mode, so a partner that arrives later still
            // counts.
            TryBreed(m);
        }

        Vector3 desiredDir = Vector3.Zero;
        int targetId = -1;
        float bestDist = float.MaxValue;
        Vector3 targetPos = default;

        // Finds the nearest player not in creative mode, by 3D distance. If all players are in
        // creative mode, there is no nearest player.
        foreach (var p in players)
        {
            if (_net.IsPeerCreative(p.PeerId)) continue; // tryb creative — mob nie atakuje
            float d = m.Pos.DistanceTo(p.Pos);
            if (d < bestDist)
            {
                bestDist = d;
                targetId = p.PeerId;
                targetPos = p.Pos;
            }
        }

        float homeDist = m.Pos.DistanceTo(m.Home);
        // A LeashRange of 0 or less turns off leash returning.
        bool shouldReturn = m.Def.LeashRange > 0f && homeDist > m.Def.LeashRange;

        // Odwet — zraniony mob reaguje na napastnika mimo aggroRange, dopóki nie upłynie RetaliateTimer,
        // mob nie odejdzie za daleko od domu albo gracz nie stoi w safe zone.
        int retaliatedAt = -1;
        Vector3 retaliatedPos = default;
        // The timer counts down only while it is positive. The attacker must be in this dimension
        // and not in creative mode to count.
        if (m.RetaliateTimer > 0f)
        {
            m.RetaliateTimer -= dt;
            foreach (var p in players)
            {
                if (p.PeerId == m.RetaliateTarget && !_net.IsPeerCreative(p.PeerId))
                {
                    retaliatedAt = p.PeerId;
                    retaliatedPos = p.Pos;
                    break;
                }
            }
            // Retaliation is dropped when the mob is more than 1.6 times its leash from home (a
            // leash of 20 gives 32) or when the attacker stands in a safe zone.
            if (retaliatedAt != -1 && (
                (m.Def.LeashRange > 0f && homeDist > m.Def.LeashRange * 1.6f) ||
                SafeZoneDb.Contains(_world.Dimension, retaliatedPos.X, retaliatedPos.Y, retaliatedPos.Z)))
                retaliatedAt = -1;
        }

        // Wybór celu w tym ticku:
        // (1) najbliższy gracz w aggroRange (tylko wrogie moby)
        // (2) odwet na napastniku, jeśli bliżej
        // (3) gracz na szczycie threatu, jeśli w zasięgu
        int chosenId = -1;
        Vector3 chosenPos = default;

        // Mobs with neither contact damage nor a ranged attack never pick a target. They can only
        // flee, return home or wander.
        bool hasDamageRange = m.Def.ContactDamage > 0 || m.Def.IsRanged;
        // First choice: the nearest player, for hostile mobs only, within aggro range, with the
        // mob not past its leash and the player not in a safe zone.
        if (m.Def.IsHostile && targetId != -1 && bestDist <= m.Def.AggroRange && !shouldReturn
            && !SafeZoneDb.Contains(_world.Dimension, targetPos.X, targetPos.Y, targetPos.Z))
        {
            chosenId = targetId; chosenPos = targetPos;
        }
        // Retaliation wins when the attacker is at least as close as the nearest player. bestDist
        // is that player's distance even if they were not chosen in the first step.
        if (retaliatedAt != -1 && hasDamageRange)
        {
            if (chosenId == -1 || m.Pos.DistanceTo(retaliatedPos) <= bestDist) { chosenId = retaliatedAt; chosenPos = retaliatedPos; }
        }
        // Top threat wins over both earlier choices, but only if that player is within 1.5× aggro
        // range and not in a safe zone.
        if (hasDamageRange && !shouldReturn && m.Threat.Top(out int topId))
        {
            foreach (var p in players)
            {
                if (p.PeerId != topId || _net.IsPeerCreative(p.PeerId)) continue;
                if (m.Pos.DistanceTo(p.Pos) <= m.Def.AggroRange * 1.5f
                    && !SafeZoneDb.Contains(_world.Dimension, p.Pos.X, p.Pos.Y, p.Pos.Z))
                { chosenId = topId; chosenPos = p.Pos; }
                // Only the top-threat player is checked. If they fail the test, the earlier choice
                // stays.
                break; // tylko ten gracz albo nic
            }
        }

        // Walka z petami — wrogie moby atakują najbliższego peta, jeśli jest bliżej niż wybrany gracz.
        MobState chosenPet = null;
        // Hostile mobs look for the nearest pet within aggro range. A chosen player at least as
        // close as that pet cancels the pet choice.
        if (m.Def.IsHostile && hasDamageRange && !shouldReturn)
        {
            float range = m.Def.AggroRange;
            foreach (var other in _mobs.Values)
            {
                if (!other.IsPet) continue;
                float pd = m.Pos.DistanceTo(other.Pos);
                if (pd <= range) { range = pd; chosenPet = other; }
            }
            if (chosenPet != null && chosenId != -1 && m.Pos.DistanceTo(chosenPos) <= range) chosenPet = null;
        }

        // Only the wander branch sets this, so only a wandering mob picks a new direction when it
        // gets stuck.
        bool freeMove = false;
        // Ogłuszony mob stoi w miejscu
        if (m.StunRemaining > 0f)
            desiredDir = Vector3.Zero;
        // Pet ma pierwszeństwo przed pościgiem za graczem
        else if (chosenPet != null)
            desiredDir = EngagePet(m, chosenPet, dt);
        else if (chosenId != -1)
            desiredDir = EngagePlayer(m, chosenId, chosenPos, m.Pos.DistanceTo(chosenPos), dt);
        else if (retaliatedAt != -1 && !hasDamageRange)
        {
            // Mob bez ataku ucieka od napastnika
            desiredDir = FlatDir(m.Pos - retaliatedPos);
        }
        else if (m.Def.LeashRange > 0f && homeDist > 1.5f)
            desiredDir = FlatDir(m.Home - m.Pos);
        else
        {
            // Wander also covers walking back home once the mob is past 0.7× its leash but still
            // within 1.5 units of home is not true.
            desiredDir = Wander(m, dt);
            freeMove = true;
        }

        // Moduł bossa (faza, cooldowny, telegraph) — przed wyliczeniem prędkości
        if (m.Boss != null && m.StunRemaining <= 0f)
            UpdateBoss(m, players, chosenId, chosenPos, dt);

        // Speed combines the definition, the slow factor, the dimension's factor and the boss
        // phase factor. Stunned or idle mobs have a zero direction, and knockback is added on top.
        var velocity = desiredDir * (m.Def.MoveSpeed * m.SlowFactor * DimMobSpeed() * m.BossSpeedMult);
        // Knockback moves even a stunned mob, and it fades each tick through the decay Lerp.
        if (m.Knockback.LengthSquared() > 0.0001f)
        {
            velocity = velocity + m.Knockback;
            m.Knockback = m.Knockback.Lerp(Vector3.Zero, Mathf.Min(1f, KnockbackDecay * dt));
        }

        // Horizontal target for this tick. Height is worked out separately for flying and walking
        // mobs.
        var step = m.Pos + velocity * dt;
        // Flying mobs skip block collision. Only their height is steered, toward a target height.
        if (m.Def.Flying)
        {
            // Latające moby unoszą się nad podłożem (albo na wysokości celu) z lekkim kołysaniem
            m.FlyBob += dt * 2.4f;
            int gx = Mathf.FloorToInt(step.X), gz = Mathf.FloorToInt(step.Z);
            // The floor search starts two cells above the current height, so a floor just above
            // the mob still counts.
            int surfY = _world.FloorBelow(gx, gz, Mathf.FloorToInt(m.Pos.Y) + 2);
            // In combat the mob aims 1.3 above its target. Otherwise it aims 2.6 above the floor,
            // or keeps its height when no floor is found.
            float wantY = chosenId != -1 ? chosenPos.Y + 1.3f : (surfY >= 0 ? surfY + 2.6f : m.Pos.Y);
            // Never below 1.4 above the floor, even when the target is lower.
            if (surfY >= 0) wantY = Mathf.Max(wantY, surfY + 1.4f);
            wantY += Mathf.Sin(m.FlyBob) * 0.18f;
            // Height moves toward the wanted value by min(1, 4·dt) of the gap each tick, which
            // gives a smooth glide.
            step.Y = Mathf.Lerp(m.Pos.Y, wantY, Mathf.Min(1f, 4f * dt));
            m.Pos = step;
        }
        else
        {
            // Walking mobs try the full step, then X only, then Z only, which lets them slide
            // along walls. If every attempt fails they do not move.
            int curFeet = Mathf.FloorToInt(m.Pos.Y);
            int height = MobHeightCells(m);
            int newCX = Mathf.FloorToInt(step.X), newCZ = Mathf.FloorToInt(step.Z);
            int curCX = Mathf.FloorToInt(m.Pos.X), curCZ = Mathf.FloorToInt(m.Pos.Z);
            // TryStep returns the new floor height, so the mob goes up or down a step with its
            // horizontal move.
            if (TryStep(newCX, newCZ, curFeet, height, out int fy))
            {
                step.Y = fy;
                m.Pos = step;
            }
            else if (newCX != curCX && TryStep(newCX, curCZ, curFeet, height, out int fx))
            {
                m.Pos = new Vector3(step.X, fx, m.Pos.Z);
            }
            else if (newCZ != curCZ && TryStep(curCX, newCZ, curFeet, height, out int fz))
            {
                m.Pos = new Vector3(m.Pos.X, fz, step.Z);
            }
            else if (freeMove && desiredDir != Vector3.Zero)
            {
                // Utknął na ścianie podczas wędrówki — wylosuj nowy kierunek
                float newAng = (float)(_rng.NextDouble() * Mathf.Tau);
                // Only reached while wandering. The new direction lasts 1–3 s, then normal wander
                // decisions take over.
                m.WanderDir = new Vector3(Mathf.Cos(newAng), 0f, Mathf.Sin(newAng));
                m.WanderTimer = 1.0 + _rng.NextDouble() * 2.0;
            }
        }

        // Yaw moves 20% of the remaining angle each tick. LerpAngle takes the shorter way around
        // the circle.
        if (desiredDir != Vector3.Zero)
        {
            float targetYaw = Mathf.Atan2(desiredDir.X, desiredDir.Z);
            // Płynny obrót w stronę kierunku ruchu
            m.Yaw = Mathf.LerpAngle(m.Yaw, targetYaw, 0.2f);
        }
    }

    /// <summary>
    /// Pets expire by lifetime, vanish when their owner is not in this dimension, attack the
    /// nearest hostile within 12 units and otherwise follow their owner. They ignore debuffs,
    /// threat and knockback.
    /// </summary>
    private void UpdatePet(MobState m, List<(int PeerId, Vector3 Pos)> players, float dt)
    {
        if (m.Lifetime >= 0f)
        {
            m.Lifetime -= dt;
            if (m.Lifetime <= 0f) { Despawn(m.Id); return; }
        }
        Vector3 ownerPos = default;
        bool found = false;
        foreach (var p in players)
            if (p.PeerId == m.OwnerPeer) { ownerPos = p.Pos; found = true; break; }
        // An owner who leaves or changes dimension takes the pet away with them.
        if (!found) { Despawn(m.Id); return; }

        MobState closestHostile = null;
        // Starts at 12 and shrinks as closer hostiles are found, so the result is the nearest one
        // within 12 units.
        float cd = 12f;
        foreach (var o in _mobs.Values)
        {
            if (o.IsPet || o.Def == null || !o.Def.IsHostile) continue;
            float dd = m.Pos.DistanceTo(o.Pos);
            if (dd <= cd) { cd = dd; closestHostile = o; }
        }

        // A pet with no move speed works like a turret: it turns and fires but never follows.
        bool nonMoving = m.Def.MoveSpeed <= 0f;
        // Ranged pets use their range with a floor of 2. Melee pets strike within 1.6.
        float attackRange = m.Def.IsRanged ? Mathf.Max(2f, m.Def.RangedRange) : 1.6f;

        Vector3 desired = Vector3.Zero;
        if (closestHostile != null)
        {
            var to = closestHostile.Pos - m.Pos; to.Y = 0;
            if (to.Length() > 0.01f) m.Yaw = Mathf.Atan2(to.X, to.Z);
            if (cd <= attackRange)
            {
                desired = Vector3.Zero;
                // The cooldown only runs down while a target is in range.
                m.DamageCooldown -= dt;
                if (m.DamageCooldown <= 0)
                {
                    if (m.Def.IsRanged) _net.BroadcastMobShotAt(m.Pos + Vector3.Up * 0.8f, closestHostile.Pos + Vector3.Up * 0.5f, (int)m.Def.RangedDamageType);
                    // Damage is credited to the owner, so the owner gets the retaliation, threat,
                    // exp and loot from pet kills.
                    DamageTyped(closestHostile.Id, m.OwnerPeer, m.PetDamage, m.Def.IsRanged ? (int)m.Def.RangedDamageType : (int)DamageType.Physical);
                    m.DamageCooldown = m.Def.IsRanged ? m.Def.RangedCooldown : 1.0;
                }
            }
            else if (!nonMoving) desired = FlatDir(to);
        }
        else
        {
            if (nonMoving) return;
            var toOwner = m.Pos.DistanceTo(ownerPos);
            // An owner more than 40 units away pulls the pet straight to their position.
            if (toOwner > 40f) { m.Pos = ownerPos; return; }
            // The pet stays still within 3 units of its owner.
            desired = toOwner > 3f ? FlatDir(ownerPos - m.Pos) : Vector3.Zero;
            if (desired != Vector3.Zero) m.Yaw = Mathf.Atan2(desired.X, desired.Z);
        }

        // Pets use only the dimension's speed factor. Slows and boss multipliers do not apply to
        // them.
        var vel = desired * (m.Def.MoveSpeed * DimMobSpeed());
        var step = m.Pos + vel * dt;
        int feet = Mathf.FloorToInt(m.Pos.Y);
        // Pets try only the full step, with no sliding along one axis.
        if (TryStep(Mathf.FloorToInt(step.X), Mathf.FloorToInt(step.Z), feet, MobHeightCells(m), out int fy))
        {
            step.Y = fy;
            m.Pos = step;
        }
    }

    /// <summary>
    /// Clients are told only when something was actually removed.
    /// </summary>
    private void Despawn(int id)
    {
        if (_mobs.Remove(id)) _net.PushMobRemove(id);
    }

    // ---------------- boss mechanics (faza, zdolności, telegraph) -------------

    private void UpdateBoss(MobState m, List<(int PeerId, Vector3 Pos)> players, int targetId, Vector3 targetPos, float dt)
    {
        // Works through enrage, HP phases, then one ability at a time: choose the first ready one,
        // broadcast a telegraph, resolve the hit when it ends. Nothing here runs while the boss is
        // stunned.
        var bm = m.Boss;
        // A boss counts as in combat only while it has a chosen player. Fighting a pet does not
        // count.
        bool inCombat = targetId != -1;
        if (inCombat) m.BossCombatTime += dt;

        // Enrage po określonym czasie walki
        if (!m.BossEnraged && bm.EnrageSeconds > 0f && m.BossCombatTime >= bm.EnrageSeconds)
            m.BossEnraged = true;

        // Fazy przechodzą tylko naprzód, gdy HP spada poniżej progu. SummonKey przywołuje sługi.
        int maxHp = Mathf.Max(1, Mathf.RoundToInt(m.Def.MaxHealth * m.Scale));
        // Recomputed from the stored scale so it matches the broadcast health fraction.
        float frac = (float)m.Health / maxHp;
        // Several phases can start in one tick if health drops past more than one threshold. Each
        // one's multipliers and summons then apply in order.
        for (int i = 0; i < bm.Phases.Count; i++)
        {
            if (i <= m.BossPhase) continue;
            // A phase starts once the health fraction is below HpBelow. At 0.49 a phase at 0.5
            // starts.
            if (frac >= bm.Phases[i].HpBelow) continue;
            m.BossPhase = i;
            var ph = bm.Phases[i];
            // A value of 0 or less in a phase leaves the previous multiplier in place.
            if (ph.SpeedMult > 0f) m.BossSpeedMult = ph.SpeedMult;
            if (ph.AbilityCdMult > 0f) m.BossCdMult = ph.AbilityCdMult;
            if (!string.IsNullOrEmpty(ph.SummonKey))
                for (int s = 0; s < System.Math.Max(1, ph.SummonCount); s++)
                {
                    // Summons line up 1.6 apart along X (index 0 at −0.8, index 1 at +0.8), 1.6
                    // forward and 1 up. They get 0.7× the boss's scale and its dungeon id, so they
                    // must die too before the dungeon clears.
                    var off = new Vector3((s - 0.5f) * 1.6f, 1f, 1.6f);
                    SpawnForDungeon(ph.SummonKey, m.Pos + off, m.Scale * 0.7f, m.DungeonId);
                }
        }

        // Phases and enrage advance even out of combat, but abilities need a target.
        if (!inCombat || bm.Abilities.Count == 0) return;

        // Telegraph w toku — po upływie czasu host rozstrzyga trafienie
        if (m.BossTelegraphLeft > 0)
        {
            // While a telegraph runs, ability cooldowns are frozen.
            m.BossTelegraphLeft -= dt;
            if (m.BossTelegraphLeft <= 0 && m.BossPendingAbility >= 0)
            {
                ResolveBossAbility(m, players, bm.Abilities[m.BossPendingAbility]);
                m.BossPendingAbility = -1;
            }
            // Leaving here keeps a new ability from being chosen in the same tick one resolves.
            return;
        }

        int chosen = -1;
        // Every cooldown still running goes down. Only the first one already at zero is used, so
        // lower indexes go first.
        for (int i = 0; i < m.BossAbilityCd.Length; i++)
        {
            if (m.BossAbilityCd[i] > 0) m.BossAbilityCd[i] -= dt;
            else if (chosen < 0) chosen = i; // pierwsza gotowa (deterministyczna kolejność)
        }
        if (chosen < 0) return;

        var ab = bm.Abilities[chosen];
        m.BossPendingAbility = chosen;
        m.BossTelegraphLeft = ab.TelegraphSec;
        // The aim point is fixed when the telegraph starts, so players can move out before it
        // resolves.
        m.BossPendingTarget = targetPos;
        // The cooldown is scaled by the current phase's factor when the ability is cast.
        m.BossAbilityCd[chosen] = ab.Cooldown * m.BossCdMult;
        // Targeted areas are drawn at the player. All other kinds are drawn at the boss.
        Vector3 tgtAnchor = ab.Kind == "targeted_aoe" ? targetPos : m.Pos;
        // Cones and volleys show their range. Area kinds show their radius.
        float tgtRadius = ab.Kind == "cone" || ab.Kind == "ranged_volley" ? ab.Range : ab.Radius;
        _net.BroadcastBossTelegraph(tgtAnchor.X, tgtAnchor.Y, tgtAnchor.Z, tgtRadius, ab.TelegraphSec);
    }

    /// <summary>
    /// Checks every player in the active dimension, including those in creative mode, and damages
    /// each one inside the ability's shape at once.
    /// </summary>
    private void ResolveBossAbility(MobState m, List<(int PeerId, Vector3 Pos)> players, BossAbility ab)
    {
        // Damage scales with size and with the enrage multiplier once enraged: 20 × 1.5 × 1.25
        // gives 37.5, rounded to 38.
        int baseDmg = Mathf.Max(1, Mathf.RoundToInt(ab.Damage * m.Scale * (m.BossEnraged ? m.Boss.EnrageDamageMult : 1f)));
        int elType = (int)ab.ElementType;
        Vector3 origin = m.Pos, aim = m.BossPendingTarget;
        foreach (var p in players)
        {
            // Cone: the flattened offset to the player must be non-zero and within Range, and its
            // angle to the flattened aim direction must be at most half of Cone, so a Cone of 90
            // covers 45° each side. The assignment inside the pattern flattens d and is always 0.
            bool hit = ab.Kind switch
            {
                "targeted_aoe" => p.Pos.DistanceTo(aim) <= ab.Radius,
                "ranged_volley" => p.Pos.DistanceTo(origin) <= ab.Range,
                "cone" => (p.Pos - origin) is var d && (d.Y = 0) == 0 && d.Length() <= ab.Range && d.Length() > 0.01f
                          && ((aim - origin) with { Y = 0 }).Length() > 0.01f
                          && Mathf.RadToDeg(d.AngleTo((aim - origin) with { Y = 0 })) <= ab.Cone * 0.5f,
                _ => p.Pos.DistanceTo(origin) <= ab.Radius, // area_aoe
            };
            // Damage is sent with the boss's position as its source.
            if (hit) _net.DamagePlayer(p.PeerId, baseDmg, elType, origin);
        }
        Vector3 resolveAnchor = ab.Kind == "targeted_aoe" ? aim : origin;
        float resRadius = ab.Kind == "cone" || ab.Kind == "ranged_volley" ? ab.Range : ab.Radius;
        // A short 0.25 s marker shows where the ability landed.
        _net.BroadcastBossTelegraph(resolveAnchor.X, resolveAnchor.Y, resolveAnchor.Z, resRadius, 0.25f);
    }

    /// <summary>
    /// Returns a unit vector in the horizontal plane, or zero for offsets shorter than 0.01.
    /// </summary>
    private static Vector3 FlatDir(Vector3 v)
    {
        v.Y = 0;
        return v.LengthSquared() > 0.0001f ? v.Normalized() : Vector3.Zero;
    }

    /// <summary>AI walki z graczem (host): rusz w kierunku, zadaj obrażenia w zasięgu z cooldownem.</summary>
    private Vector3 EngagePlayer(MobState m, int playerId, Vector3 playerPos, float dist, float dt)
    {
        // The mob turns to face the player before deciding whether to move or attack.
        var toP = playerPos - m.Pos;
        toP.Y = 0;
        if (toP.Length() > 0.01f) m.Yaw = Mathf.Atan2(toP.X, toP.Z);

        if (m.Def.IsRanged)
        {
            float range = m.Def.RangedRange;
            Vector3 steer;
            // Ranged mobs keep their distance: with a range of 10 they approach beyond 10, back
            // off below 5.5, and hold still between.
            if (dist > range) steer = FlatDir(toP);
            else if (dist < range * 0.55f) steer = -FlatDir(toP); // zbyt blisko — cofnij się, wciąż celując
            else steer = Vector3.Zero;
            if (dist <= range)
            {
                // The cooldown runs down only while the player is within range. Each shot deals
                // scaled ranged damage and broadcasts the projectile and animation.
                m.DamageCooldown -= dt;
                if (m.DamageCooldown <= 0)
                {
                    int dmg = Mathf.Max(1, Mathf.RoundToInt(m.Def.RangedHit * m.Scale));
                    _net.DamagePlayer(playerId, dmg, (int)m.Def.RangedDamageType, m.Pos);
                    _net.BroadcastMobShot(m.Pos.X, m.Pos.Y + 0.6f, m.Pos.Z, playerId, (int)m.Def.RangedDamageType);
                    _net.BroadcastMobAttack(m.Id);
                    m.DamageCooldown = m.Def.RangedCooldown;
                }
            }
            return steer;
        }

        // Melee mobs stop moving within 1.1 units. Contact damage applies within 1.6.
        var steerDir = dist > 1.1f ? FlatDir(toP) : Vector3.Zero;
        if (dist < 1.6f && m.Def.ContactDamage > 0)
        {
            m.DamageCooldown -= dt;
            // No new attack starts while a windup is still running.
            if (m.DamageCooldown <= 0 && m.StrikeTimer <= 0)
            {
                // With a windup the hit is delayed and checked again later in UpdateMob. Without
                // one, damage lands at once.
                if (m.Def.WindupSec > 0f)
                {
                    m.StrikeTimer = m.Def.WindupSec;
                    m.StrikePlayer = playerId;
                    _net.BroadcastMobWindup(m.Id, m.Def.WindupSec); // clients play the telegraph
                }
                else
                {
                    int dmg = Mathf.Max(1, Mathf.RoundToInt(m.Def.ContactDamage * m.Scale));
                    _net.DamagePlayer(playerId, dmg, (int)m.Def.ContactElement, m.Pos);
                    _net.BroadcastMobAttack(m.Id);
                }
                // One second of cooldown follows both a started windup and a direct hit.
                m.DamageCooldown = 1.0;
                return steerDir;
            }
        }
        else
        {
            // Leaving melee range resets the cooldown, so the first hit after coming back in range
            // is immediate.
            m.DamageCooldown = 0;
        }
        return steerDir;
    }

    /// <summary>
    /// The same approach and contact rules as against a player, but with no windup, no broadcast
    /// attack animation and no ranged attack.
    /// </summary>
    private Vector3 EngagePet(MobState m, MobState pet, float dt)
    {
        var toP = pet.Pos - m.Pos; toP.Y = 0;
        float d = toP.Length();
        if (d > 0.01f) m.Yaw = Mathf.Atan2(toP.X, toP.Z);
        var steer = d > 1.1f ? FlatDir(toP) : Vector3.Zero;
        if (d < 1.6f && m.Def.ContactDamage > 0)
        {
            m.DamageCooldown -= dt;
            if (m.DamageCooldown <= 0)
            {
                // Uses scaled contact damage through DamagePet, which skips mitigation and
                // rewards.
                DamagePet(pet, Mathf.Max(1, Mathf.RoundToInt(m.Def.ContactDamage * m.Scale)));
                m.DamageCooldown = 1.0;
            }
        }
        else m.DamageCooldown = 0;
        return steer;
    }

    /// <summary>
    /// Health goes down without armor or resistance. A killed pet gives no exp, loot or threat, and
    /// clients just see damage and death.
    /// </summary>
    private void DamagePet(MobState pet, int dmg)
    {
        pet.Health -= dmg;
        _net.PushMobDamage(pet.Id, dmg, 0, false);
        if (pet.Health <= 0)
        {
            _mobs.Remove(pet.Id);
            _net.PushMobDeath(pet.Id);
        }
    }

    /// <summary>
    /// The main dimension, index 0, always moves at full speed. Other dimensions use their
    /// definition's factor, or 1 when no definition is found.
    /// </summary>
    private float DimMobSpeed()
    {
        int d = _world?.Dimension ?? 0;
        if (d == 0) return 1f; // wymiar główny: pełna prędkość
        // Inne wymiary: mnożnik prędkości z definicji wymiaru
        return DimensionDb.ByIndex(d)?.MobSpeedFactor ?? 1f;
    }

    /// <summary>Wander (host): blisko domu → losowy kierunek albo postój. Daleko → powrót do Home.</summary>
    private Vector3 Wander(MobState m, float dt)
    {
        // Za daleko od domu — wracaj
        float leash = m.Def.LeashRange > 0 ? m.Def.LeashRange * 0.7f : float.MaxValue;
        // Past 0.7× the leash, the mob walks straight home and rechecks after 0.5–1.5 s. Without a
        // leash this never happens.
        if (m.Pos.DistanceTo(m.Home) > leash)
        {
            m.WanderTimer = 0.5 + _rng.NextDouble(); // krótki timer — szybka ponowna decyzja
            m.WanderDir = FlatDir(m.Home - m.Pos);
            return m.WanderDir;
        }

        m.WanderTimer -= dt;
        if (m.WanderTimer <= 0)
        {
            // Dłuższy odstęp między decyzjami
            m.WanderTimer = 2.0 + _rng.NextDouble() * 3.0;

            // Stoi / chodzi — strażnicy częściej stoją
            double idleChance = m.Def.IsGuard ? 0.7 : 0.4;
            // Guards stand still 70% of the time and other mobs 40%. Each decision lasts 2–5 s.
            if (_rng.NextDouble() < idleChance)
                m.WanderDir = Vector3.Zero;
            else
            {
                float ang = (float)(_rng.NextDouble() * Mathf.Tau);
                m.WanderDir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            }
        }
        return m.WanderDir;
    }

    /// <summary>Reset walki (restart poziomu): usunięcie wszystkich mobów i dropów.</summary>
    public void DespawnAll()
    {
        // Iterates over a copy of the keys while removing each mob and telling clients.
        foreach (var id in new List<int>(_mobs.Keys))
        {
            _mobs.Remove(id);
            _net.PushMobRemove(id);
        }
        // Dungeon counters are dropped, so their callbacks never run after a reset.
        _dungeons.Clear();
        foreach (var d in new List<GroundDrop>(_drops.Values))
            _net.PushGroundItemRemove(d.Id);
        // Every drop is removed from clients before the local table is cleared.
        _drops.Clear();
    }

    /// <summary>Moby bez kolizji między sobą nachodziłyby na siebie — mały wzajemny odpych w dwóch przebiegach.</summary>
    private void SeparateMobs()
    {
        // Two passes over every pair push overlapping mobs apart horizontally, each by half the
        // overlap.
        var list = new List<MobState>(_mobs.Values);
        for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < list.Count; i++)
                for (int j = i + 1; j < list.Count; j++)
                {
                    var a = list[i]; var b = list[j];
                    // Adds a 0.12 gap: two default mobs of width 0.8 keep 0.4 + 0.4 + 0.12 = 0.92
                    // apart.
                    float min = MobRadius(a) + MobRadius(b) + 0.12f;
                    var delta = b.Pos - a.Pos; delta.Y = 0;
                    float d = delta.Length();
                    if (d >= min) continue;
                    // Moby dokładnie w tym samym miejscu nie mają kierunku — stały offset w osi X
                    Vector3 push = d > 0.001f ? delta.Normalized() * ((min - d) * 0.5f) : new Vector3(0.3f + 0.07f * (i % 4), 0, 0);
                    // Cofnij przesunięcie, jeśli wepchnęłoby moba w blok
                    var oldA = a.Pos; var oldB = b.Pos;
                    // Each mob's move is undone on its own if it would put its body in a solid
                    // block.
                    a.Pos -= push; b.Pos += push;
                    if (!BodyBandClear(Mathf.FloorToInt(a.Pos.X), Mathf.FloorToInt(a.Pos.Z), Mathf.FloorToInt(a.Pos.Y), MobHeightCells(a))) a.Pos = oldA;
                    if (!BodyBandClear(Mathf.FloorToInt(b.Pos.X), Mathf.FloorToInt(b.Pos.Z), Mathf.FloorToInt(b.Pos.Y), MobHeightCells(b))) b.Pos = oldB;
                }
    }

    /// <summary>
    /// Half the definition's width, 0.4 by default, and never less than 0.3.
    /// </summary>
    private static float MobRadius(MobState m)
    {
        float w = m.Def?.Size != null && m.Def.Size.Length >= 1 ? m.Def.Size[0] : 0.8f;
        return Mathf.Max(0.3f, w * 0.5f);
    }

    /// <summary>Wysokość moba w komórkach — pionowy zasięg kolumny, którą zajmuje (def.Size[1]).</summary>
    private static int MobHeightCells(MobState m)
    {
        float tall = m.Def?.Size != null && m.Def.Size.Length >= 2 ? m.Def.Size[1] : 1f;
        return Mathf.Max(1, Mathf.CeilToInt(tall)); // ceil — przy wysokości 1.2 mob zajmuje dwie komórki
    }

    /// <summary>
    /// True when every cell from the feet up through the body's height in that column is non-solid.
    /// </summary>
    private bool BodyBandClear(int cx, int cz, int feetY, int h)
    {
        for (int y = feetY; y < feetY + h; y++)
            if (Blocks.IsSolid(_world.GetBlock(cx, y, cz))) return false;
        return true;
    }

    /// <summary>Próba kroku do komórki: podłoże najwyżej 1 wyżej, bez zamkniętych drzwi i z wolnym miejscem na całą wysokość ciała.</summary>
    private bool TryStep(int cx, int cz, int curFeet, int h, out int floorY)
    {
        // The floor search starts one cell above the current feet, which lets a mob step up at
        // most one block.
        floorY = _world.FloorBelow(cx, cz, curFeet + 1);
        if (floorY < 0) { return false; }
        // A floor more than one block up is too high. Any drop down is allowed.
        if (floorY - curFeet > 1) { return false; }
        // A closed door at the current feet height in the target column blocks the move.
        if (Blocks.IsClosedDoor(_world.GetBlock(cx, curFeet, cz))) { return false; }
        return BodyBandClear(cx, cz, floorY, h);
    }

    /// <summary>
    /// Removes ambient and spawner mobs more than 48 units from every player. Dungeon mobs, pets
    /// and pinned mobs always stay.
    /// </summary>
    private void RemoveFarMobs(List<(int PeerId, Vector3 Pos)> players)
    {
        List<int> remove = null;
        foreach (var m in _mobs.Values)
        {
            if (m.DungeonId != 0 || m.IsPet || m.PinYaw != null) continue; // moby sal, pety i przypięte zostają
            float dMin = float.MaxValue;
            foreach (var p in players) dMin = Mathf.Min(dMin, m.Pos.DistanceTo(p.Pos));
            // The removal list is only created when needed, so the usual case allocates nothing.
            if (dMin > 48f) (remove ??= new List<int>()).Add(m.Id);
        }
        if (remove == null) return;
        foreach (var id in remove)
        {
            _mobs.Remove(id);
            _net.PushMobRemove(id);
        }
    }

    // ---------------- GroundDrop lootu (podnoszenie, wygasanie) -------------
    // Ground items — host owns state, clients just show meshes from replicated spawn/remove packets.
    // Pickup: first player within radius (after a short grace period since the drop) wins.
    private struct GroundDrop
    {
        /// <summary>
        /// A value type, so changes to a copy must be written back into the dictionary.
        /// </summary>
        public int Id;
        public int ItemId;
        public int Count;
        public Vector3 Pos;
        public double Age;
    }
    /// <summary>
    /// Host-side drops keyed by their own id. Clients learn of changes only through the spawn and
    /// remove messages.
    /// </summary>
    private readonly Dictionary<int, GroundDrop> _drops = new();
    /// <summary>
    /// Starts at 1 and only grows, separate from mob ids.
    /// </summary>
    private int _nextDropId = 1;
}
