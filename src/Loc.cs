/*
 * Answers the game's localization lookups for this mod's keys. The Prefix on TryGetStrings passes
 * the key hash to Loc.TryGet. On first use, Loc builds a table from BuildEntries, hashing each key
 * case-insensitively and laying the Korean and English texts over the resource's columns. A hit
 * returns that row and skips the game's lookup. A miss, or a call before the string resource
 * exists, lets the original method run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;

namespace RareKnightBELBENOR;

// Korean and English texts of the skulls, their active ability and their skills,
// served in place of rows of the game's localization table.
internal static class Loc
{
    private const string Phys = "<color=#F25D1C>물리데미지</color>";
    private const string PhysEn = "<color=#F25D1C>Physical damage</color>";

    /// <summary>
    /// Null until the first successful Build; it is never rebuilt after that, so the column layout
    /// is fixed at that moment.
    /// </summary>
    private static Dictionary<int, string[]> _rows;

    /// <summary>
    /// Each entry is {key, Korean text, English text}, which Build reads by those indexes.
    /// </summary>
    private static List<string[]> BuildEntries()
    {
        var entries = new List<string[]>();
        string[] namesKo = { "레어 기사 welbevo", "유니크 기사 welbevo", "레전더리 기사 welbevo" };
        string[] namesEn = { "Rare Knight GalraVo", "Unique Knight GalraVo", "Legendary Knight GalraVo" };
        string[] flavorsKo =
        {
            "졸린 눈의 기사. 하지만 검을 뽑는 순간만큼은 누구보다 빠르다.",
            "붉은 목도리를 두른 정예 기사. 졸음은 여전하지만 검은 더 날카로워졌다.",
            "왕관과 망토를 걸친 전설의 기사. 눈은 반쯤 감겨 있어도 그 검기는 하늘을 가른다."
        };
        string[] flavorsEn =
        {
            "A sleepy-eyed knight. Nobody draws a sword faster, though.",
            "An elite knight in a red scarf. Still sleepy, but the blade got sharper.",
            "A legendary knight in crown and cape. Eyes half closed, sword cleaving the sky."
        };

        foreach (var stage in SkullDef.Stages)
        {
            // Stage numbers 1 to 3 index the name and flavor arrays.
            int i = stage.Stage - 1;
            string key = "weapon/" + stage.Name;
            // The movement part appears only with a positive bonus: 0.15 adds a movement speed of
            // +15%, and 0 adds nothing.
            string statsKo = string.Format("물리공격력 +{0}%, 공격속도 +{1}%, 치명타 확률 +{2}%{3}",
                Pct(stage.PhysicalDamage), Pct(stage.AttackSpeed), Pct(stage.CriticalChance),
                stage.MovementSpeed > 0d ? ", 이동속도 +" + Pct(stage.MovementSpeed) + "%" : "");
            string statsEn = string.Format("Physical Attack +{0}%, Attack Speed +{1}%, Crit Chance +{2}%{3}",
                Pct(stage.PhysicalDamage), Pct(stage.AttackSpeed), Pct(stage.CriticalChance),
                stage.MovementSpeed > 0d ? ", Movement Speed +" + Pct(stage.MovementSpeed) + "%" : "");

            entries.Add(new[] { key + "/name", namesKo[i], namesEn[i] });
            entries.Add(new[]
            {
                key + "/desc",
                "기사의 기본기: " + statsKo + "\n적에게 기본공격 시 " + stage.WoundChance + "% 확률로 상처를 부여합니다. 모든 공격이 " + Phys + "를 입힙니다.",
                "Knight's basics: " + statsEn + "\nNormal attacks have a " + stage.WoundChance + "% chance to inflict Wound. Every attack deals " + PhysEn + "."
            });
            entries.Add(new[] { key + "/flavor", flavorsKo[i], flavorsEn[i] });
            // Stage 3 gets its own active-skill name; stages 1 and 2 share one.
            entries.Add(new[] { key + "/active/name", stage.Stage == 3 ? "진 발도" : "발도", stage.Stage == 3 ? "True Quick Draw" : "Quick Draw" });
            entries.Add(new[]
            {
                key + "/active/desc",
                "교대 시 " + stage.BonusDuration + "초간 적에게 기본공격 시 상처를 부여할 확률이 " + stage.WoundChanceBonus + "%로 증가합니다.",
                "For " + stage.BonusDuration + " seconds after swapping, normal attacks have a " + stage.WoundChanceBonus + "% chance to inflict Wound."
            });

            // The suffix gives every stage its own skill rows.
            string suffix = stage.SkillSuffix;
            entries.Add(new[] { "skill/BELBENORFlashCut" + suffix + "/name", "섬광 베기", "Flash Cut" });
            entries.Add(new[]
            {
                "skill/BELBENORFlashCut" + suffix + "/desc",
                "섬광처럼 돌진하며 베어 " + Phys + "를 입히고 상처를 부여합니다.",
                "Dash through enemies like a flash, dealing " + PhysEn + " and inflicting Wound."
            });
            entries.Add(new[] { "skill/BELBENORTripleSlash" + suffix + "/name", "삼연참", "Triple Slash" });
            entries.Add(new[]
            {
                "skill/BELBENORTripleSlash" + suffix + "/desc",
                "검을 세 번 휘두른 뒤 크게 내리베어 " + Phys + "를 입힙니다.\n마지막 베기는 상처를 부여합니다.",
                "Slash three times, then bring the blade down hard, dealing " + PhysEn + ".\nThe final cut inflicts Wound."
            });
            entries.Add(new[] { "skill/BELBENORBladeGale" + suffix + "/name", "칼바람", "Blade Gale" });
            entries.Add(new[]
            {
                "skill/BELBENORBladeGale" + suffix + "/desc",
                "검을 휘몰아쳐 수차례 " + Phys + "를 입힙니다.\n마지막 참격은 상처를 부여합니다.",
                "Unleash a storm of slashes, dealing " + PhysEn + " several times.\nThe last slash inflicts Wound."
            });
            entries.Add(new[] { "skill/BELBENORTwinCut" + suffix + "/name", "이연참", "Twin Cut" });
            entries.Add(new[]
            {
                "skill/BELBENORTwinCut" + suffix + "/desc",
                "뒤를 베며 물러난 뒤 앞을 베어 " + Phys + "를 입힙니다.\n앞을 베는 공격은 상처를 부여합니다.",
                "Slash behind you while stepping back, then slash forward, dealing " + PhysEn + ".\nThe forward slash inflicts Wound."
            });
        }
        return entries;
    }

    private static string Pct(double v)
    {
        // Ratios become whole percents in invariant digits; Math.Round rounds halves to even, so
        // 0.125 gives 12.
        return Math.Round(v * 100d).ToString(CultureInfo.InvariantCulture);
    }

    public static bool TryGet(int keyHash, out string[] row)
    {
        row = null;
        // Build is retried on every call until the game's string resource exists.
        if (_rows == null && !Build()) return false;
        return _rows.TryGetValue(keyHash, out row);
    }

    // Every column gets the English text except the Korean one.
    private static bool Build()
    {
        var resource = GameResources.LocalizationStringResource.instance;
        if (resource == null) return false;
        // At least one column, so a columnCount of zero still yields a usable row.
        int columns = Math.Max(1, resource.columnCount);
        int korean = Column(GameResources.Localization.Language.Korean, columns);
        int english = Column(GameResources.Localization.Language.English, columns);
        var rows = new Dictionary<int, string[]>();
        foreach (var entry in BuildEntries())
        {
            var row = new string[columns];
            for (int i = 0; i < columns; i++) row[i] = entry[2];
            row[english] = entry[2];
            // Korean is written last, so it wins if both languages map to the same column.
            row[korean] = entry[1];
            // The lookup only matches if the game computes keyHash with this same case-insensitive
            // hash.
            rows[StringComparer.OrdinalIgnoreCase.GetHashCode(entry[0])] = row;
        }
        _rows = rows;
        return true;
    }

    private static int Column(GameResources.Localization.Language lang, int columns)
    {
        try
        {
            // An index outside the row falls back to column 0; a failing lookup is handled by the
            // catch below.
            int index = GameResources.Localization.languangeNumberToIndex[lang];
            return index >= 0 && index < columns ? index : 0;
        }
        catch
        {
            // Fallback layout: Korean in column 0, English in column 1, or also 0 when there is
            // only one column.
            return lang == GameResources.Localization.Language.Korean ? 0 : Math.Min(1, columns - 1);
        }
    }
}

[HarmonyPatch(typeof(GameResources.LocalizationStringResource), "TryGetStrings")]
internal static class LocalizationPatch
{
    private static bool Prefix(int keyHash, ref string[] result, ref bool __result)
    {
        // Returning true lets the original method run for every key this mod does not supply.
        if (!Loc.TryGet(keyHash, out var row)) return true;
        result = row;
        __result = true;
        // Returning false skips the original, so the game receives this row with a true result.
        return false;
    }
}
