/*
 * Stand-in for the game's character and gear components that the plug-in rewrites: the weapon and
 * its base gear, skills, the wound passive, attacks with their hit and hit-stop data, effect
 * spawners, the character animation and the dropped-gear object. Plain data, set by the stand-in
 * game's base skull (VanillaSkulls) and read back through the public getters.
 */
using System;
using System.Collections.Generic;
using FX;
using GameResources;
using Level;
using UnityEngine;

public enum Rarity { Common, Rare, Unique, Legendary }

namespace Characters
{
    public sealed class Stat
    {
        public enum Category { Constant, Percent, PercentPoint }
        public enum Kind { PhysicalAttackDamage, MagicAttackDamage, BasicAttackSpeed, SkillAttackSpeed, CriticalChance, MovementSpeed }

        public sealed class Value
        {
            public Value(Category category, Kind kind, double value) { this.category = category; this.kind = kind; this.value = value; }
            public readonly Category category;
            public readonly Kind kind;
            public readonly double value;
            public override string ToString() { return kind + " " + category + " " + value; }
        }

        public sealed class Values
        {
            public Values(params Value[] values) { this.values = values; }
            public readonly Value[] values;
        }
    }

    public sealed class CharacterAnimation : MonoBehaviour { }
}

namespace Characters.Gear
{
    public class Gear : MonoBehaviour
    {
        public enum Tag { None, Omen }

        internal Rarity _rarity;
        internal Tag _gearTag;
        internal Stat.Values _stat;
        public bool obtainable = true;
        public bool needUnlock;
        public DroppedGear dropped;

        public Rarity rarity => _rarity;
        public Tag gearTag => _gearTag;
        public Stat.Values stat => _stat;
    }
}

namespace Characters.Gear.Weapons
{
    public sealed class Weapon : Gear
    {
        public enum Category { Balance, Power, Speed, Magic }

        internal Category _category;
        internal int _skillSlots;
        public WeaponReference nextLevelReference;

        public Category category => _category;
        public int skillSlots => _skillSlots;
    }

    public sealed class SkillInfo : MonoBehaviour
    {
        internal string _key;
        public string key => _key;
    }
}

namespace Characters.Abilities
{
    // The passive: basic attacks wound at a chance, raised for a while after swapping.
    public sealed class WoundPassive : MonoBehaviour
    {
        internal WoundAbility _ability;
        public WoundAbility ability => _ability;
    }

    [Serializable]
    public sealed class WoundAbility
    {
        internal int _chance;
        internal int _chanceWithBonus;
        internal float _bonusDuration;
        public override string ToString() { return _chance + "% (" + _chanceWithBonus + "% for " + _bonusDuration + " s)"; }
    }
}

namespace Characters.Operations
{
    [Serializable]
    public sealed class HitInfo
    {
        public enum Attribute { Physical, Magical }

        public HitInfo(Attribute attribute, float damageMultiplier) { _attribute = attribute; _damageMultiplier = damageMultiplier; }
        internal Attribute _attribute;
        internal float _damageMultiplier;
        public Attribute attribute => _attribute;
        public float damageMultiplier => _damageMultiplier;
    }

    // Slows time for the target or the attacker: the hit-stop.
    [Serializable]
    public sealed class ChronoInfo
    {
        internal float _timeScale = 1f;
        internal float _duration;
        public override string ToString() { return _duration > 0f ? "x" + _timeScale + " for " + _duration + " s" : "none"; }
    }

    public abstract class AttackOperation : MonoBehaviour
    {
        internal HitInfo _hitInfo;
        internal ChronoInfo _chronoToTarget;
        internal ChronoInfo _chronoToOwner;
        public HitInfo hitInfo => _hitInfo;
        public ChronoInfo chronoToTarget => _chronoToTarget;
        public ChronoInfo chronoToOwner => _chronoToOwner;
    }

    public sealed class InstantAttack : AttackOperation { }
    public sealed class SweepAttack : AttackOperation { }

    // A run of hits kept in a nested object and in a list rather than in a _hitInfo field.
    public sealed class ComboAttack : MonoBehaviour
    {
        internal HitSequence _sequence;
        internal List<HitInfo> _hits;
        public HitSequence sequence => _sequence;
        public List<HitInfo> hits => _hits;
    }

    [Serializable]
    public sealed class HitSequence
    {
        internal HitInfo _first;
        public HitInfo first => _first;
    }

    public sealed class SpawnEffect : MonoBehaviour
    {
        internal EffectInfo _info;
        public EffectInfo info => _info;
    }
}

namespace FX
{
    [Serializable]
    public sealed class EffectInfo
    {
        public int hue;
    }
}

namespace Level
{
    public sealed class DroppedGear : MonoBehaviour
    {
        public SpriteRenderer spriteRenderer;
    }
}
