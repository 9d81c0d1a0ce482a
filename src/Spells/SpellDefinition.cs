namespace QubeQraft.Spells;

using System;
using Godot;
using QubeQraft.Character;

/// <summary>Definicja czaru (data/spells/*.json, pola publiczne).</summary>
public sealed class SpellDefinition
{
    public string Key;
    public string Name;
    public string Description;
    /// <summary>Krótka etykieta na pasku.</summary>
    public string Tag;
    public string ClassKey;
    public int RequiredLevel = 1;

    /// <summary>enemy | self | party | summon.</summary>
    public string Target;
    /// <summary>Nazwa żywiołu (physical, magic, fire, ice, lightning, earth…).</summary>
    public string DamageType;
    /// <summary>Statystyka skalująca: attack | magicPower | healingPower | "" (brak).</summary>
    public string Scaling;
    public float ScaleFactor = 1f;
    public float Power;
    public float Range;
    public float Aoe;
    public float ManaCost;
    public float StaminaCost;
    public float Cooldown;
    public float CastTime;
    public bool Chargeable;
    public float MaxChargeTime;
    public float MaxChargeBonus;
    public bool Taunt;

    /// <summary>Kolor ikony/efektu [r, g, b].</summary>
    public float[] Rgb;
    /// <summary>Nadpisanie kształtu pocisku.</summary>
    public string Projectile;
    /// <summary>sky | arc | strike | ground | lob | volley.</summary>
    public string CastFx;
    /// <summary>ring | nova | quake | vines | swarm | pillar.</summary>
    public string AoeFx;
    public string SpellFxModel;

    // przywołanie
    public string SummonKey;
    public float SummonDuration;
    // osłabienie celu: slow | poison | stun
    public string DebuffKind;
    public float DebuffAmount;
    public float DebuffDuration;
    // łańcuch
    public int ChainCount;
    public float ChainRange;
    public float ChainFalloff = 0.7f;
    // światło
    public float LightSeconds;
    public float LightRadius;
    public float LightEnergy;
    public float[] LightRgb;
    // efekty na rzucającego (buffy) i przemiana
    public string EffectStat;
    public float EffectAmount;
    public string Effect2Stat;
    public float Effect2Amount;
    public float EffectDuration;
    public string ExclusiveGroup;
    public string FormOutfit;

    public Color IconColor => Rgb != null && Rgb.Length >= 3
        ? new Color(Rgb[0], Rgb[1], Rgb[2])
        : new Color(0.6f, 0.4f, 0.9f);

    public SpellTarget TargetKind =>
        Enum.TryParse(Target, ignoreCase: true, out SpellTarget t) ? t : SpellTarget.Self;

    /// <summary>Żywioł jako enum; nazwy spoza enuma (lightning, earth…) liczą się jako Magic.</summary>
    public Combat.DamageType Element =>
        string.IsNullOrEmpty(DamageType) ? Combat.DamageType.Physical
        : Enum.TryParse(DamageType, ignoreCase: true, out Combat.DamageType d) ? d
        : Combat.DamageType.Magic;

    /// <summary>Siła czaru dla postaci: Power + statystyka skalująca × ScaleFactor.</summary>
    public float Amount(CharacterStats c)
    {
        if (c == null) return Power;
        float stat = Scaling?.ToLowerInvariant() switch
        {
            "attack" => c.Attack,
            "magicpower" => c.MagicPower,
            "healingpower" => c.HealingPower,
            _ => 0f,
        };
        return Power + stat * ScaleFactor;
    }
}
