/*
 * The skull's own data: its three evolution stages, each with the name, guid and Addressables key
 * that tie it to the game, its rarity, stats, passive values, skill-key suffix and sword-light hue,
 * and the next stage it grows into. SkullDef also maps the base skull's skill keys to this skull's
 * skill names and tells whether a gear reference is one of these stages.
 */
using System.Collections.Generic;
using System.Linq;
using GameResources;

namespace RareKnightBELBENOR;

internal sealed class StageDef
{
    public int Stage;
    public string Name;
    public string Guid;
    public Rarity Rarity;
    public bool Obtainable;
    // Every stage is a rewritten copy of this vanilla skull.
    public string BaseWeapon = "Swordsman";
    public StageDef Next;
    // Ratios: 0.15 is +15%. A zero movement speed adds no stat and no text.
    public double PhysicalDamage, AttackSpeed, CriticalChance, MovementSpeed;
    public int WoundChance, WoundChanceBonus;
    public float BonusDuration;
    public string SkillSuffix;
    public int EffectHue;

    private WeaponReference _reference;

    public string AssetKey => "BELBENOR:" + Name;

    // Made once, so the registry, the machine and the previous stage's next-level link all hold the
    // same object.
    public WeaponReference Reference => _reference ??= new WeaponReference { name = Name, guid = Guid, prefabLocation = AssetKey };
}

internal static class SkullDef
{
    public static readonly StageDef[] Stages =
    {
        new StageDef
        {
            Stage = 1, Name = "RareKnight_GalraVo", Guid = "b3e1c0de-5a1f-4c7e-9b21-0a6f3d9e1001", Rarity = Rarity.Rare, Obtainable = true,
            PhysicalDamage = 0.15, AttackSpeed = 0.1, CriticalChance = 0.05, MovementSpeed = 0,
            WoundChance = 10, WoundChanceBonus = 30, BonusDuration = 3f, SkillSuffix = "", EffectHue = 220
        },
        new StageDef
        {
            Stage = 2, Name = "RareKnight_GalraVo_2", Guid = "b3e1c0de-5a1f-4c7e-9b21-0a6f3d9e1002", Rarity = Rarity.Unique,
            PhysicalDamage = 0.25, AttackSpeed = 0.15, CriticalChance = 0.08, MovementSpeed = 0.05,
            WoundChance = 15, WoundChanceBonus = 40, BonusDuration = 4f, SkillSuffix = "_2", EffectHue = 195
        },
        new StageDef
        {
            Stage = 3, Name = "RareKnight_GalraVo_3", Guid = "b3e1c0de-5a1f-4c7e-9b21-0a6f3d9e1003", Rarity = Rarity.Legendary,
            PhysicalDamage = 0.4, AttackSpeed = 0.2, CriticalChance = 0.12, MovementSpeed = 0.1,
            WoundChance = 20, WoundChanceBonus = 50, BonusDuration = 5f, SkillSuffix = "_3", EffectHue = 45
        }
    };

    // The base skull's skill keys and the names that this skull's skills and texts use instead.
    public static readonly Dictionary<string, string> SkillBase = new Dictionary<string, string>
    {
        ["Dash"] = "BELBENORFlashCut",
        ["TriplePierce"] = "BELBENORTripleSlash",
        ["ThawSlash"] = "BELBENORBladeGale",
        ["BackSlash"] = "BELBENORTwinCut"
    };

    static SkullDef()
    {
        for (int i = 0; i + 1 < Stages.Length; i++) Stages[i].Next = Stages[i + 1];
    }

    public static StageDef First => Stages[0];

    public static StageDef ByKey(string assetKey) { return Stages.FirstOrDefault(s => s.AssetKey == assetKey); }

    // Matched by guid, so a copy of one of our references counts too.
    public static bool IsOurs(GearReference gear) { return gear != null && Stages.Any(s => s.Guid == gear.guid); }
}
