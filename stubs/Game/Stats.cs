// Stand-in for the game's stat system: CharacterStat with modifiers, status effects.
using System.Collections.Generic;

public enum StatModType
{
    Flat,
    PercentAdd,
    PercentMultiply,
    Factor
}

public class StatModifier
{
    public float Value;
    public StatModType Type;
    public string SourceID;

    public StatModifier(float value, StatModType type, string sourceID)
    {
        Value = value;
        Type = type;
        SourceID = sourceID;
    }
}

/// <summary>A base value changed by modifiers: (base + flat) × (1 + percent adds) × Π(1 + percent multiplies) × (1 + factors).</summary>
public class CharacterStat
{
    public float _baseValue;
    public readonly List<StatModifier> _statModifiers = new List<StatModifier>();

    public CharacterStat(float baseValue)
    {
        _baseValue = baseValue;
    }

    public float Value
    {
        get
        {
            float flat = 0f, percent = 0f, multiply = 1f, factor = 0f;
            foreach (StatModifier m in _statModifiers)
            {
                switch (m.Type)
                {
                    case StatModType.Flat: flat += m.Value; break;
                    case StatModType.PercentAdd: percent += m.Value; break;
                    case StatModType.PercentMultiply: multiply *= 1f + m.Value; break;
                    case StatModType.Factor: factor += m.Value; break;
                }
            }
            return (_baseValue + flat) * (1f + percent) * multiply * (1f + factor);
        }
    }

    public void AddModifier(StatModifier modifier)
    {
        _statModifiers.Add(modifier);
    }

    public bool RemoveAllModifiersFromSource(string source)
    {
        return _statModifiers.RemoveAll(m => m.SourceID == source) > 0;
    }
}

/// <summary>The first four values are the wire order the plug-in relies on.</summary>
public enum StatusEffectType
{
    Poison = 0,
    Burn = 1,
    Frozen = 2,
    Slow = 3
}

public class StatusEffectData
{
    public StatusEffectType Type;
    public float Chance;
    public float Value;
    public float Duration;
    public WeaponDataSO.WeaponType WeaponType;
}
