using System.Collections.Generic;
using System.Text.Json;
using QubeQraft.Data;
using QubeQraft.Combat;

namespace QubeQraft.Mobs
{
    // JSON-defined boss encounter mechanics. A boss has abilities, phase
    // transitions, summons and an enrage timer.

    /// <summary>One telegraphed boss ability.</summary>
    public sealed class BossAbility
    {
        public string Key;
        public string Name;
        /// <summary>targeted_aoe | ranged_volley | cone; any other kind (aoe_self) hits around the boss.</summary>
        public string Kind = "aoe_self";
        /// <summary>
        /// Seconds of warning before the ability lands.
        /// </summary>
        public float TelegraphSec = 1.2f;
        public float Cooldown = 10f;
        public int Damage = 40;
        /// <summary>Same vocabulary as the DamageType enum; unknown values
        /// fall back to physical.</summary>
        public string Element = "physical";
        public float Radius = 4f;
        /// <summary>Reach for cone / single_target / aoe_at (ignored for aoe_self).</summary>
        public float Range = 18f;
        /// <summary>Full angle (degrees) of the frontal arc for a cone (half on each side of the aim).</summary>
        public float Cone = 50f;

        /// <summary>
        /// Case-insensitive, so "Fire" and "fire" match the same member; null or unknown text falls
        /// back to Physical.
        /// </summary>
        public DamageType ElementType =>
            System.Enum.TryParse(Element, ignoreCase: true, out DamageType t) ? t : DamageType.Physical;
    }

    public sealed class BossPhase
    {
        public string SummonKey;
        /// <summary>Fires when HP fraction drops to/below this.</summary>
        public float HpBelow = 0.5f;
        public float SpeedMult = 1f;
        /// <summary>
        /// Multiplies ability cooldowns; 0.5 turns a 10 s cooldown into 5 s.
        /// </summary>
        public float AbilityCdMult = 1f;
        public int SummonCount = 1;
    }

    public sealed class BossMechanics
    {
        public string Key;
        /// <summary>Seconds of fighting before the boss enrages.</summary>
        public float EnrageSeconds;
        public float EnrageDamageMult = 2f;

        public List<BossPhase> Phases = new List<BossPhase>();
        public List<BossAbility> Abilities = new List<BossAbility>();
    }

    public static class BossMechanicsDb
    {
        /// <summary>
        /// Keys ignore case, so "Golem" and "golem" are one boss.
        /// </summary>
        private static readonly Dictionary<string, BossMechanics> _byKey =
            new Dictionary<string, BossMechanics>(System.StringComparer.OrdinalIgnoreCase);

        public static void Register(BossMechanics b)
        {
            // Entries with a null or empty Key are skipped silently; a repeated key replaces the
            // earlier entry, so the last file loaded wins.
            if (!string.IsNullOrEmpty(b?.Key))
                _byKey[b.Key] = b;
        }

        public static void Clear() => _byKey.Clear();

        /// <summary>
        /// Returns null for a null key or an unknown boss, never throws.
        /// </summary>
        public static BossMechanics Get(string key) => key != null && _byKey.TryGetValue(key, out var b) ? b : null;
    }

    public sealed class BossMechanicsRegistry : IContentRegistry
    {
        public string Category => "bosses";
        public void Clear() => BossMechanicsDb.Clear();
        /// <summary>
        /// IncludeFields is required because every boss type uses public fields, not properties;
        /// without it every value keeps its default.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            IncludeFields = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        public void LoadFromJson(string json, string sourcePath)
        {
            var list = JsonSerializer.Deserialize<List<BossMechanics>>(json, Options);
            // A JSON literal null yields nothing; malformed JSON still throws from Deserialize.
            if (list == null) return;
            foreach (var b in list)
                BossMechanicsDb.Register(b);
        }
    }
}
