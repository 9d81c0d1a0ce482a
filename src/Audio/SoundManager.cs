/*
 * Plays game and interface sound effects through two small round-robin pools of AudioStreamPlayer
 * children. _Ready loads every sample named in the bank table, synthesizes the footstep noise and
 * the interface tones, creates six game players and three interface players, and hooks each button
 * added to the scene tree afterwards so that hovering or pressing it plays a tone. Play sends
 * interface effects to the synthesized tones. It sends game effects to a random loaded sample,
 * trying one related effect when none loaded, then applies the settings volume and a random pitch
 * spread. Play needs _Ready to have run first, because the player arrays are created there.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace QubeQraft.Audio;

public partial class SoundManager : Node
{
    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only while it still refers to this node.
    /// </summary>
    public static SoundManager Instance { get; private set; }

    /// <summary>
    /// Keyed by sample name and storing null for absent files, so each file is checked once and
    /// names shared by several banks, such as creature_hurt_01, load once.
    /// </summary>
    private readonly Dictionary<string, AudioStream> _cache = new();
    /// <summary>
    /// Membership in this table is what sends an effect down the interface path in Play.
    /// </summary>
    private readonly Dictionary<Sfx, AudioStreamWav> _uiBank = new();
    private readonly Random _rng = new();
    /// <summary>
    /// Built lazily per effect on its first pick; empty lists are kept too, so an effect with no
    /// loaded files stays silent or falls back without checking the files again.
    /// </summary>
    private readonly Dictionary<Sfx, List<AudioStream>> _bankAvail = new();

    public enum Sfx
    {
        Dig, Place, Step, Hurt, Attack, MobHurt, MobDie, Pickup, Spell,
        UiHover, UiClick, UiToggle, UiOpen, UiClose, UiError, UiSuccess,
        DoorOpen, DoorClose, ChestOpen, LadderStep,
        PortalEnter, LevelUp, QuestComplete, Eat, Drink, BowShoot, ArrowHit,
        SwingLight, SwingHeavy, HitFlesh, ShieldBlock,
        Splash, LavaBurn, Extinguish,
        CraftSuccess, EquipArmor, ToolBreak,
        PlayerDeath, BossRoar, FallDamage,
        SpellFire, SpellIce, SpellHoly, SpellPoison, SpellArcane, SpellFail,
        Heal, ChestClose, CritHit, BlockBreak, DigDirt,
        BucketFill, BucketPour,
        MobPigIdle, MobPigHurt, MobChickenIdle,
        MobWolfIdle, MobSkeletonIdle, MobSpiderIdle
    }

    /// <summary>
    /// Sample names per effect, one chosen at random per play; names whose file is absent are
    /// skipped.
    /// </summary>
    private static readonly Dictionary<Sfx, string[]> Banks = new()
    {
        [Sfx.Dig]           = new[] { "stones_01", "stones_02", "stones_03", "stones_04" },
        [Sfx.Place]         = new[] { "item_wood_01", "item_stone_01", "wood_03" },
        [Sfx.Hurt]          = new[] { "creature_hurt_01", "creature_hurt_02" },
        [Sfx.Attack]        = new[] { "blade_01", "blade_02", "blade_03" },
        [Sfx.MobHurt]       = new[] { "creature_hurt_01", "creature_hurt_02", "creature_misc_03" },
        [Sfx.MobDie]        = new[] { "creature_die_01", "creature_roar_01", "creature_roar_02" },
        [Sfx.Pickup]        = new[] { "item_misc_01", "item_misc_02", "item_coins_01" },
        [Sfx.Spell]         = new[] { "spell_01", "spell_02" },
        [Sfx.DoorOpen]      = new[] { "door_open_01", "door_open_02", "door_open_03" },
        [Sfx.DoorClose]     = new[] { "door_close_01", "door_close_02" },
        [Sfx.ChestOpen]     = new[] { "chest_open_01", "chest_open_02" },
        [Sfx.LadderStep]    = new[] { "ladder_climb_01", "ladder_climb_02", "ladder_climb_03", "ladder_climb_04" },
        [Sfx.PortalEnter]   = new[] { "portal_enter_ogrebane" },
        [Sfx.LevelUp]       = new[] { "level_up_01", "level_up_02" },
        [Sfx.QuestComplete] = new[] { "quest_complete_01", "quest_complete_02" },
        [Sfx.Eat]           = new[] { "eat_01", "eat_02", "eat_03" },
        [Sfx.Drink]         = new[] { "drink_01", "drink_02", "drink_03" },
        [Sfx.BowShoot]      = new[] { "bow_shoot_01", "bow_shoot_02", "bow_shoot_03", "bow_shoot_04", "bow_shoot_05", "bow_shoot_06", "bow_shoot_07" },
        [Sfx.ArrowHit]      = new[] { "arrow_hit_01", "arrow_hit_02" },
        [Sfx.SwingLight]    = new[] { "melee_swing_light_01", "melee_swing_light_02", "melee_swing_light_03" },
        [Sfx.SwingHeavy]    = new[] { "melee_swing_heavy_01", "melee_swing_heavy_02", "melee_swing_heavy_03" },
        [Sfx.HitFlesh]      = new[] { "melee_hit_flesh_01", "melee_hit_flesh_02", "melee_hit_flesh_03" },
        [Sfx.ShieldBlock]   = new[] { "shield_block_01", "shield_block_02" },
        [Sfx.Splash]        = new[] { "water_splash_01", "water_splash_02", "water_splash_03" },
        [Sfx.LavaBurn]      = new[] { "lava_burn_01", "lava_burn_02" },
        [Sfx.Extinguish]    = new[] { "fire_extinguish_01", "fire_extinguish_02" },
        [Sfx.CraftSuccess]  = new[] { "craft_success_01", "craft_success_02" },
        [Sfx.EquipArmor]    = new[] { "equip_armor_01", "equip_armor_02" },
        [Sfx.ToolBreak]     = new[] { "tool_break_01", "tool_break_02" },
        [Sfx.PlayerDeath]   = new[] { "death_player_01", "death_player_02" },
        [Sfx.BossRoar]      = new[] { "boss_roar_01", "boss_roar_02" },
        [Sfx.FallDamage]    = new[] { "fall_damage_01", "fall_damage_02" },
        [Sfx.SpellFire]     = new[] { "spell_cast_fire_01", "spell_cast_fire_02", "spell_fire_01", "spell_fire_02", "spell_fire_03", "spell_fire_04", "spell_fire_05", "spell_fire_06", "spell_fire_07" },
        [Sfx.SpellIce]      = new[] { "spell_cast_ice_01", "spell_cast_ice_02", "spell_cast_ice_03" },
        [Sfx.SpellHoly]     = new[] { "spell_cast_holy_01", "spell_cast_holy_02", "spell_cast_holy_03" },
        [Sfx.SpellPoison]   = new[] { "spell_cast_poison_01", "spell_cast_poison_02", "spell_cast_poison_03" },
        [Sfx.SpellArcane]   = new[] { "spell_cast_arcane_01", "spell_cast_arcane_02", "spell_cast_arcane_03" },
        [Sfx.SpellFail]     = new[] { "spell_fail_01", "spell_fail_02" },
        [Sfx.Heal]          = new[] { "heal_cast_01", "heal_cast_02" },
        [Sfx.ChestClose]    = new[] { "chest_close_01" },
        [Sfx.CritHit]       = new[] { "crit_hit_01" },
        [Sfx.BlockBreak]    = new[] { "block_break_01" },
        [Sfx.DigDirt]       = new[] { "dig_dirt_01" },
        [Sfx.BucketFill]    = new[] { "bucket_fill_01" },
        [Sfx.BucketPour]    = new[] { "bucket_pour_01", "bucket_pour_02", "bucket_pour_03" },
        [Sfx.MobPigIdle]    = new[] { "pig_idle_01", "pig_idle_02", "pig_idle_03" },
        [Sfx.MobPigHurt]    = new[] { "pig_hurt_01" },
        [Sfx.MobChickenIdle]= new[] { "chicken_idle_01" },
        [Sfx.MobWolfIdle]   = new[] { "wolf_idle_01", "wolf_idle_02", "wolf_idle_03", "wolf_idle_04" },
        [Sfx.MobSkeletonIdle] = new[] { "skeleton_idle_01", "skeleton_idle_02", "skeleton_idle_03", "skeleton_idle_04" },
        [Sfx.MobSpiderIdle] = new[] { "spider_idle_01", "spider_idle_02", "spider_idle_03", "spider_idle_04" },
    };

    /// <summary>
    /// Followed one level only: when an effect yields no stream, its mapped effect is tried once,
    /// and mapping to Step lands on the procedural noise, which always exists.
    /// </summary>
    private static readonly Dictionary<Sfx, Sfx> Fallbacks = new()
    {
        [Sfx.SpellFire] = Sfx.Spell, [Sfx.SpellIce] = Sfx.Spell, [Sfx.SpellHoly] = Sfx.Spell,
        [Sfx.SpellPoison] = Sfx.Spell, [Sfx.SpellArcane] = Sfx.Spell, [Sfx.Heal] = Sfx.Spell,
        [Sfx.SwingLight] = Sfx.Attack, [Sfx.SwingHeavy] = Sfx.Attack, [Sfx.BowShoot] = Sfx.Attack,
        [Sfx.HitFlesh] = Sfx.MobHurt, [Sfx.LadderStep] = Sfx.Step, [Sfx.FallDamage] = Sfx.Step,
        [Sfx.MobPigHurt] = Sfx.MobHurt,
    };

    /// <summary>
    /// Generated once, so every Step plays the same waveform, varied only by pitch.
    /// </summary>
    private AudioStreamWav _stepProc;
    /// <summary>
    /// Sample rate of every synthesized sound, also used to turn seconds into sample counts.
    /// </summary>
    private const int MixRate = 22050;
    /// <summary>
    /// Default ±5% pitch spread, used when Play gets a negative pitchVar.
    /// </summary>
    private const float DefaultPitchVar = 0.05f;
    private AudioStreamPlayer[] _players;
    private AudioStreamPlayer[] _uiPlayers;
    /// <summary>
    /// Next pool slot, wrapping modulo the pool size; a seventh game sound reuses the player from
    /// six calls earlier and restarts it with the new stream.
    /// </summary>
    private int _next, _uiNext;
    private ulong _lastHoverMs;

    public override void _Ready()
    {
        Instance = this;
        // Preloading here means later picks only read the cache.
        foreach (var bank in Banks)
            foreach (var key in bank.Value)
                LoadSample(key);

        _stepProc = Noise(0.06f, 30f, 0.25f);
        BuildUiBank();

        _players = new AudioStreamPlayer[6];
        for (int i = 0; i < _players.Length; i++)
        {
            _players[i] = new AudioStreamPlayer();
            AddChild(_players[i]);
        }
        _uiPlayers = new AudioStreamPlayer[3];
        for (int i = 0; i < _uiPlayers.Length; i++)
        {
            _uiPlayers[i] = new AudioStreamPlayer();
            AddChild(_uiPlayers[i]);
        }
        // Only nodes added after this subscription are seen, so buttons already in the tree are
        // not hooked by this handler.
        GetTree().NodeAdded += OnNodeAdded;
    }

    public override void _ExitTree()
    {
        // During shutdown the tree may no longer be valid, so it is checked before unsubscribing.
        if (GodotObject.IsInstanceValid(GetTree()))
            GetTree().NodeAdded -= OnNodeAdded;
        if (Instance == this)
            Instance = null;
    }

    private void OnNodeAdded(Node node)
    {
        if (node is not BaseButton btn)
            return;
        // The hooked marker stops a removed and re-added button, which raises NodeAdded again,
        // from getting a second pair of handlers.
        if (btn.HasMeta(NoUiSfxMeta) || btn.HasMeta("_qq_uihooked"))
            return;
        btn.SetMeta("_qq_uihooked", true);
        // Disabled is read when the event fires, not when the button was hooked.
        btn.MouseEntered += () => { if (!btn.Disabled) Play(Sfx.UiHover); };
        btn.Pressed += () => { if (!btn.Disabled) Play(btn.ToggleMode ? Sfx.UiToggle : Sfx.UiClick); };
    }

    /// <summary>
    /// Must be set before the button enters the tree; once hooked, its handlers stay attached.
    /// </summary>
    public const string NoUiSfxMeta = "_qq_nouisfx";

    private AudioStream LoadSample(string name)
    {
        if (_cache.TryGetValue(name, out var cached))
            return cached;
        var path = "res://assets/sfx/" + name + ".ogg";
        // Missing files are recorded as null instead of being loaded.
        AudioStream stream = ResourceLoader.Exists(path)
            ? ResourceLoader.Load<AudioStream>(path, null, ResourceLoader.CacheMode.Reuse)
            : null;
        _cache[name] = stream;
        return stream;
    }

    private AudioStream PickFromBank(Sfx sfx)
    {
        if (!_bankAvail.TryGetValue(sfx, out var avail))
        {
            avail = new List<AudioStream>();
            if (Banks.TryGetValue(sfx, out var key)) foreach (var k in key) { var stream = LoadSample(k); if (stream != null) avail.Add(stream); }
            _bankAvail[sfx] = avail;
        }
        if (avail.Count == 0)
            return null;
        // Next(count) returns 0 to count-1, so each loaded sample is equally likely.
        return avail[_rng.Next(avail.Count)];
    }

    /// <summary>
    /// Looks only at the effect's own bank, so Step, interface tones and fallbacks report false;
    /// the call also builds the cached list.
    /// </summary>
    public bool HasBank(Sfx sfx) => PickFromBank(sfx) != null;

    private AudioStream StreamFor(Sfx sfx)
    {
        // Step has no bank entry and always uses the synthesized noise.
        return sfx == Sfx.Step ? _stepProc : PickFromBank(sfx);
    }

    /// <param name="pitchVar">Random pitch spread (±) of game effects; negative = the default
    /// spread, 0 = always the recorded pitch.</param>
    public void Play(Sfx sfx, float volumeDb = 0f, float pitchVar = -1f)
    {
        // Interface tones play without pitch variation and 4 dB below game effects.
        if (_uiBank.TryGetValue(sfx, out var uiStream))
        {
            if (sfx == Sfx.UiHover)
            {
                var now = Time.GetTicksMsec();
                // Hover calls within 40 ms of the last accepted one are dropped, which thins the
                // burst of hovers from a quick sweep across a row of buttons.
                if (now - _lastHoverMs < 40) return;
                _lastHoverMs = now;
            }
            var up = _uiPlayers[_uiNext];
            _uiNext = (_uiNext + 1) % _uiPlayers.Length;
            up.Stream = uiStream;
            up.VolumeDb = volumeDb - 4f + Core.Settings.ToDb(Core.Settings.SfxVolume);
            up.Play();
            return;
        }

        var stream = StreamFor(sfx);
        // Only tried when the effect's own bank produced nothing.
        if (stream == null && Fallbacks.TryGetValue(sfx, out var fb)) stream = StreamFor(fb);
        if (stream == null)
            return;

        var player = _players[_next];
        _next = (_next + 1) % _players.Length;
        player.Stream = stream;
        player.VolumeDb = volumeDb + Core.Settings.ToDb(Core.Settings.SfxVolume);
        float spread = pitchVar < 0f ? DefaultPitchVar : pitchVar;
        // The random factor lies in [-1, 1), so the default spread gives a pitch scale from 0.95
        // up to just under 1.05, and a pitchVar of 0 gives exactly 1.
        player.PitchScale = 1f + ((float)_rng.NextDouble() * 2f - 1f) * spread;
        player.Play();
    }

    private void BuildUiBank()
    {
        // Arguments are duration, start and end frequency, amplitude, attack, second-partial
        // weight and its frequency multiple; rising sweeps are used for open and success, falling
        // ones for close and error.
        _uiBank[Sfx.UiHover]   = Tone(0.025f, 1300f, 1300f, 0.10f, 0.001f);
        _uiBank[Sfx.UiClick]   = Tone(0.050f, 520f, 480f, 0.22f, 0.002f, 0.50f, 2.6f);
        _uiBank[Sfx.UiToggle]  = Tone(0.050f, 700f, 660f, 0.20f, 0.002f, 0.40f, 2.4f);
        _uiBank[Sfx.UiOpen]    = Tone(0.130f, 380f, 660f, 0.20f, 0.004f, 0.18f);
        _uiBank[Sfx.UiClose]   = Tone(0.120f, 660f, 360f, 0.18f, 0.004f, 0.15f);
        _uiBank[Sfx.UiError]   = Tone(0.170f, 200f, 168f, 0.28f, 0.002f, 0.70f, 1.5f);
        _uiBank[Sfx.UiSuccess] = Tone(0.180f, 600f, 950f, 0.22f, 0.004f, 0.25f, 3f);
    }

    // Procedural interface tone: fast attack, exponential decay, mild partial.
    private static AudioStreamWav Tone(float seconds, float freqStart, float freqEnd, float amp,
        float attack = 0.004f, float partial2 = 0f, float partialMul = 2f)
    {
        // For example 0.025 s at 22050 Hz gives 551 samples.
        int count = (int)(seconds * MixRate);
        float[] samples = new float[count];
        double phase = 0, phase2 = 0;
        for (int i = 0; i < count; i++)
        {
            float t = i / (float)MixRate;
            // Runs from 0 to 1 across the tone; a one-sample tone would divide by zero, so it gets
            // 0.
            float frac = (count > 1) ? i / (float)(count - 1) : 0f;
            float f = Mathf.Lerp(freqStart, freqEnd, frac);
            // Phase is accumulated per sample so the frequency sweep stays continuous instead of
            // jumping.
            phase += 2 * Math.PI * f / MixRate;
            phase2 += 2 * Math.PI * f * partialMul / MixRate;
            // Linear ramp over the attack time times exp(-5·frac), so every tone ends at about
            // 0.7% of its peak whatever its length; the 0.0001 floor avoids dividing by a zero
            // attack.
            float env = Mathf.Min(1f, t / Mathf.Max(0.0001f, attack)) * Mathf.Exp(-5f * frac);
            float s = (float)Math.Sin(phase) + partial2 * (float)Math.Sin(phase2);
            // With UiClick the sum peaks near 0.22 × 1.5 = 0.33, well inside the clamp in ToWav.
            samples[i] = s * amp * env;
        }
        return ToWav(samples);
    }

    private static AudioStreamWav Noise(float seconds, float decay, float amp)
    {
        // 0.06 s gives 1323 samples; with decay 30 the envelope ends at exp(-1.8), about 0.17.
        int count = (int)(seconds * MixRate);
        float[] samples = new float[count];
        var rng = new Random();
        for (int i = 0; i < count; i++)
        {
            float env = Mathf.Exp(-decay * i / MixRate);
            samples[i] = (float)(rng.NextDouble() * 2d - 1d) * amp * env;
        }
        return ToWav(samples);
    }

    private static AudioStreamWav ToWav(float[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            // Clamped to [-1, 1] and scaled to signed 16-bit, then written low byte first.
            short v = (short)(Mathf.Clamp(samples[i], -1f, 1f) * 32767);
            bytes[i * 2] = (byte)(v & 0xFF);
            bytes[i * 2 + 1] = (byte)((v >> 8) & 0xFF);
        }
        // Mono 16-bit data at MixRate, the layout the byte loop above produces.
        return new AudioStreamWav
        {
            Format = AudioStreamWav.FormatEnum.Format16Bits,
            MixRate = MixRate,
            Stereo = false,
            Data = bytes,
        };
    }
}
