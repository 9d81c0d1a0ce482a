namespace QubeQraft.Character;

using System;
using System.Collections.Generic;
using QubeQraft.Core;
using QubeQraft.Items;
using QubeQraft.Spells;

/// <summary>
/// Postać gracza: tożsamość, poziom i PD, statystyki (baza klasy + przyrost na poziom + ekwipunek
/// + drzewko + buffy, liczone w Recompute), zdrowie/mana/kondycja, buffy, portfel i reputacja.
/// Wersja Lite: powyżej poziomu Entitlements.LiteLevelCap PD się odkładają (Exp rośnie ponad
/// ExpToNext) i wchodzą dopiero po zakupie pełnej wersji (ApplyBankedExp).
/// </summary>
public sealed class CharacterStats
{
    public const int MaxLevel = 50;

    /// <summary>Buff czasowy (czar, mikstura, efekt krainy).</summary>
    public sealed class TimedBuff
    {
        public string Stat;
        public float Amount;
        public float Remaining;
        public float Duration;
        /// <summary>Źródło buffa (klucz czaru / mikstury).</summary>
        public string SpellKey;
        /// <summary>Buffy z tej samej grupy wykluczają się (nowy zastępuje stary).</summary>
        public string ExclusiveGroup;
    }

    // ---- tożsamość
    public string Name;
    public string ClassKey;
    string _className;
    public string ClassName
    {
        get => _className ?? ClassDb.Get(ClassKey)?.DisplayName ?? ClassKey;
        set => _className = value;
    }
    public string OutfitKey;
    /// <summary>Zapis postaci nie przeszedł weryfikacji podpisu.</summary>
    public bool Untrusted;
    public HashSet<string> OwnedOutfits = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, long> Wallet = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> NpcRep = new(StringComparer.OrdinalIgnoreCase);

    // ---- postęp
    public int Level = 1;
    /// <summary>PD zdobyte w bieżącym poziomie.</summary>
    public long Exp;
    public int SkillPoints;
    public HashSet<string> UnlockedNodes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>PD potrzebne do następnego poziomu; 0 = poziom maksymalny.</summary>
    public long ExpToNext => ExpForLevel(Level);

    public event Action LevelUp;
    /// <summary>Wersja Lite zatrzymała awans na poziomie limitu.</summary>
    public event Action LiteCapReached;

    // ---- zasoby
    public int Health, MaxHealth;
    public int Mana, MaxMana;
    public float Stamina, MaxStamina;
    /// <summary>Regeneracja na sekundę.</summary>
    public float HealthRegen, ManaRegen, StaminaRegen;

    // ---- walka
    public float Attack, MagicPower, Armor, MagicResist, HealingPower;
    /// <summary>Szansa na trafienie krytyczne (ułamek 0..1).</summary>
    public float CritChance;
    public float MovementSpeed;
    /// <summary>Mnożnik otrzymywanych obrażeń wg żywiołu (klucz małymi literami, 1 = bez zmian).</summary>
    public Dictionary<string, float> Resistances = new(StringComparer.OrdinalIgnoreCase);

    public List<TimedBuff> Buffs = new();
    public Equipment Equipment = new();

    float _sinceHit = 999f;
    float _hpAcc, _mpAcc;

    /// <summary>Statystyki postaci bez klasy ani danych.</summary>
    static readonly Dictionary<string, float> Defaults = new()
    {
        ["maxhealth"] = 100f, ["maxmana"] = 50f, ["maxstamina"] = 100f,
        ["attack"] = 5f, ["magicpower"] = 5f, ["armor"] = 0f, ["magicresist"] = 0f,
        ["healingpower"] = 0f, ["critchance"] = 0.05f, ["movementspeed"] = 5f,
        ["healthregen"] = 1f, ["manaregen"] = 1.5f, ["staminaregen"] = 12f,
    };

    static long ExpForLevel(int level)
        => level >= MaxLevel ? 0 : (long)Math.Round(100.0 * Math.Pow(Math.Max(1, level), 1.5));

    public static CharacterStats CreateForClass(string classKey, string name)
    {
        var c = new CharacterStats { Name = name, ClassKey = classKey };
        c.Recompute(full: true);
        return c;
    }

    /// <summary>Klucz statystyki: małe litery bez podkreśleń, z aliasami ("health" → "maxhealth").</summary>
    static string NormStat(string key)
    {
        if (string.IsNullOrEmpty(key)) return "";
        string k = key.Replace("_", "").Replace(" ", "").ToLowerInvariant();
        return k switch
        {
            "health" or "hp" => "maxhealth",
            "mana" or "mp" => "maxmana",
            "stamina" => "maxstamina",
            "healing" => "healingpower",
            "crit" => "critchance",
            "speed" => "movementspeed",
            _ => k,
        };
    }

    static void AddAll(Dictionary<string, float> into, Dictionary<string, float> from, float mul = 1f)
    {
        if (from == null) return;
        foreach (var kv in from)
        {
            string k = NormStat(kv.Key);
            into.TryGetValue(k, out float v);
            into[k] = v + kv.Value * mul;
        }
    }

    /// <summary>
    /// Przelicza statystyki: baza klasy + przyrost × (poziom − 1) + założony ekwipunek + węzły
    /// drzewka + buffy. full = zdrowie, mana i kondycja do pełna; inaczej tylko przycięte do maksimum.
    /// </summary>
    public void Recompute(bool full = false)
    {
        var cls = ClassDb.Get(ClassKey);
        var s = new Dictionary<string, float>(Defaults);
        if (cls?.BaseStats != null)
            foreach (var kv in cls.BaseStats) s[NormStat(kv.Key)] = kv.Value;
        AddAll(s, cls?.GrowthPerLevel, Math.Max(0, Level - 1));
        foreach (var slot in EquipmentSlots.All)
        {
            var st = Equipment.Get(slot);
            if (!st.IsEmpty) AddAll(s, st.Type?.StatBonuses);
        }
        foreach (var key in UnlockedNodes) AddAll(s, SkillTreeDb.Get(key)?.Bonuses);
        foreach (var b in Buffs)
        {
            string k = NormStat(b.Stat);
            if (k.Length == 0) continue;
            s.TryGetValue(k, out float v);
            s[k] = v + b.Amount;
        }

        MaxHealth = Math.Max(1, (int)Math.Round(s["maxhealth"]));
        MaxMana = Math.Max(0, (int)Math.Round(s["maxmana"]));
        MaxStamina = Math.Max(0f, s["maxstamina"]);
        Attack = Math.Max(0f, s["attack"]);
        MagicPower = Math.Max(0f, s["magicpower"]);
        Armor = s["armor"];
        MagicResist = s["magicresist"];
        HealingPower = Math.Max(0f, s["healingpower"]);
        CritChance = Math.Clamp(s["critchance"], 0f, 1f);
        MovementSpeed = Math.Max(0f, s["movementspeed"]);
        HealthRegen = Math.Max(0f, s["healthregen"]);
        ManaRegen = Math.Max(0f, s["manaregen"]);
        StaminaRegen = Math.Max(0f, s["staminaregen"]);

        Resistances.Clear();
        if (cls?.Resistances != null)
            foreach (var kv in cls.Resistances) Resistances[kv.Key.ToLowerInvariant()] = kv.Value;

        if (full)
        {
            Health = MaxHealth;
            Mana = MaxMana;
            Stamina = MaxStamina;
        }
        else
        {
            Health = Math.Min(Health, MaxHealth);
            Mana = Math.Min(Mana, MaxMana);
            Stamina = Math.Min(Stamina, MaxStamina);
        }
    }

    // ---- PD i poziomy

    /// <summary>
    /// Dodaje PD i awansuje. W zablokowanej wersji Lite na poziomie limitu PD się odkładają
    /// (Exp rośnie ponad ExpToNext), a LiteCapReached pada, gdy pasek się zapełni.
    /// </summary>
    public void AddExp(long amount)
    {
        if (amount <= 0) return;
        long need = ExpToNext;
        bool wasFull = need > 0 && Exp >= need;
        Exp += amount;
        if (Entitlements.LiteCapped && Level >= Entitlements.LiteLevelCap)
        {
            if (!wasFull && need > 0 && Exp >= need) LiteCapReached?.Invoke();
            return;
        }
        LevelUpWhileFull();
    }

    /// <summary>
    /// Po odblokowaniu pełnej wersji: odłożone PD dają zaległe awanse. True, gdy był awans.
    /// </summary>
    public bool ApplyBankedExp()
    {
        if (Entitlements.LiteCapped) return false;
        return LevelUpWhileFull();
    }

    bool LevelUpWhileFull()
    {
        bool leveled = false;
        long need;
        while ((need = ExpToNext) > 0 && Exp >= need)
        {
            if (Entitlements.LiteCapped && Level >= Entitlements.LiteLevelCap)
            {
                LiteCapReached?.Invoke();
                break;
            }
            Exp -= need;
            Level++;
            SkillPoints++;
            leveled = true;
            Recompute(full: true);
            LevelUp?.Invoke();
        }
        // Na poziomie maksymalnym nadmiar PD przepada.
        if (ExpToNext <= 0) Exp = 0;
        return leveled;
    }

    // ---- zasoby, regeneracja, obrażenia

    /// <summary>Regeneracja (mnożniki poziomu trudności; zdrowie dopiero po przerwie od ostatniego trafienia) i upływ buffów.</summary>
    public void RegenTick(float dt)
    {
        if (dt <= 0f) return;
        bool expired = false;
        for (int i = Buffs.Count - 1; i >= 0; i--)
        {
            Buffs[i].Remaining -= dt;
            if (Buffs[i].Remaining <= 0f) { Buffs.RemoveAt(i); expired = true; }
        }
        if (expired) Recompute(full: false);

        var diff = Difficulty.Current;
        _sinceHit += dt;
        if (Health > 0 && Health < MaxHealth && _sinceHit >= diff.HealthRegenHitDelay)
        {
            _hpAcc += HealthRegen * diff.HealthRegenMul * dt;
            int whole = (int)_hpAcc;
            if (whole > 0) { Health = Math.Min(MaxHealth, Health + whole); _hpAcc -= whole; }
        }
        else _hpAcc = 0f;
        if (Mana < MaxMana)
        {
            _mpAcc += ManaRegen * diff.ManaRegenMul * dt;
            int whole = (int)_mpAcc;
            if (whole > 0) { Mana = Math.Min(MaxMana, Mana + whole); _mpAcc -= whole; }
        }
        else _mpAcc = 0f;
        if (Stamina < MaxStamina)
            Stamina = Math.Min(MaxStamina, Stamina + StaminaRegen * diff.StaminaRegenMul * dt);
    }

    /// <summary>Trafienie: regeneracja zdrowia czeka od nowa.</summary>
    public void OnDamaged() => _sinceHit = 0f;

    /// <summary>Mnożnik obrażeń danego żywiołu (1 = bez zmian).</summary>
    public float ResistanceTo(Combat.DamageType type)
        => Resistances.TryGetValue(type.ToString().ToLowerInvariant(), out float r) ? r : 1f;

    // ---- buffy

    /// <summary>
    /// Dodaje buff. Ten sam czar na tę samą statystykę odświeża buff zamiast go kumulować;
    /// buff z grupą wykluczającą usuwa inne buffy tej grupy.
    /// </summary>
    public void AddBuff(string stat, float amount, float seconds, string sourceKey, string exclusiveGroup = null)
    {
        if (string.IsNullOrEmpty(stat) || seconds <= 0f) return;
        Buffs.RemoveAll(b =>
            (b.SpellKey == sourceKey && string.Equals(b.Stat, stat, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrEmpty(exclusiveGroup) && b.ExclusiveGroup == exclusiveGroup && b.SpellKey != sourceKey));
        Buffs.Add(new TimedBuff
        {
            Stat = stat, Amount = amount, Remaining = seconds, Duration = seconds,
            SpellKey = sourceKey, ExclusiveGroup = exclusiveGroup,
        });
        Recompute(full: false);
    }

    public bool HasBuffFrom(string sourceKey)
    {
        if (sourceKey == null) return false;
        foreach (var b in Buffs)
            if (b.SpellKey == sourceKey) return true;
        return false;
    }

    // ---- ekwipunek i czary

    public bool CanEquip(ItemType t)
    {
        if (t == null) return false;
        if (Level < t.RequiredLevel) return false;
        return string.IsNullOrEmpty(t.RequiredClass)
               || string.Equals(t.RequiredClass, ClassKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Czar znany: odblokowany węzłem drzewka albo czar własnej klasy z wystarczającym poziomem,
    /// którego żaden węzeł nie uczy.
    /// </summary>
    public bool Knows(string spellKey)
    {
        var sp = SpellDb.Get(spellKey);
        if (sp == null) return false;
        foreach (var key in UnlockedNodes)
            if (string.Equals(SkillTreeDb.Get(key)?.UnlockSpell, sp.Key, StringComparison.OrdinalIgnoreCase))
                return true;
        return string.Equals(sp.ClassKey, ClassKey, StringComparison.OrdinalIgnoreCase)
               && Level >= sp.RequiredLevel
               && !SkillTreeDb.UnlocksSpell(sp.Key);
    }

    public IEnumerable<string> KnownSpellKeys()
    {
        var list = new List<string>();
        foreach (var sp in SpellDb.All)
            if (Knows(sp.Key)) list.Add(sp.Key);
        return list;
    }

    // ---- portfel

    public long Balance(string currency)
        => currency != null && Wallet.TryGetValue(currency, out long v) ? v : 0;

    public bool TrySpend(string currency, int amount)
    {
        if (amount <= 0) return true;
        long have = Balance(currency);
        if (have < amount) return false;
        Wallet[currency] = have - amount;
        return true;
    }

    public void AddCurrency(string currency, int amount)
    {
        if (string.IsNullOrEmpty(currency) || amount == 0) return;
        Wallet[currency] = Math.Max(0, Balance(currency) + amount);
    }

    // ---- reputacja u kupców

    const int RepPerLevel = 20;
    const int MaxRepLevel = 5;

    public void AddNpcRep(string npcKey, int amount = 1)
    {
        if (string.IsNullOrEmpty(npcKey) || amount == 0) return;
        NpcRep.TryGetValue(npcKey, out int v);
        NpcRep[npcKey] = Math.Max(0, v + amount);
    }

    /// <summary>Poziom reputacji 0..5 (co 20 punktów).</summary>
    public int NpcRepLevel(string npcKey)
    {
        if (string.IsNullOrEmpty(npcKey) || !NpcRep.TryGetValue(npcKey, out int v)) return 0;
        return Math.Min(MaxRepLevel, v / RepPerLevel);
    }

    /// <summary>Zniżka u kupca: 3% za poziom reputacji (do 15%).</summary>
    public float NpcDiscount(string npcKey) => NpcRepLevel(npcKey) * 0.03f;

    // ---- stroje

    /// <summary>Strój kupiony albo darmowy.</summary>
    public bool OwnsOutfit(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        if (OwnedOutfits.Contains(key)) return true;
        var o = Cosmetics.OutfitDb.Get(key);
        return o != null && o.Price <= 0;
    }
}
