/*
 * Adds the skull stages to the game's weapon registry. The Postfix on GearResource.Initialize
 * calls Inject. Inject registers the Addressables bridge, rewrites the weapon array and its
 * read-only view, and fills the name and guid lookups and the icon tables through reflection. The
 * Prefix on GearManager.Initialize calls Inject again only if the registry holds none of this
 * mod's weapons yet.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using HarmonyLib;

namespace RareKnightBELBENOR;

// New entries are appended; none of the vanilla entries move.
[HarmonyPatch(typeof(GameResources.GearResource), "Initialize")]
internal static class GearResourcePatch
{
    private static void Postfix(GameResources.GearResource __instance)
    {
        // Logged, not rethrown, so a failure here does not abort the game's own Initialize.
        try { Inject(__instance); }
        catch (Exception e) { Plugin.Log.LogError("Could not register the skulls: " + e); }
    }

    internal static void Inject(GameResources.GearResource gear)
    {
        if (gear == null) return;
        AddressablesBridge.EnsureRegistered();
        var list = (ReflectionCache.Get<GameResources.WeaponReference[]>(gear, "_weapons") ?? new GameResources.WeaponReference[0]).ToList();
        // Dropping earlier copies first keeps Inject repeatable: a second run replaces the entries
        // instead of listing them twice.
        list.RemoveAll(SkullDef.IsOurs);
        list.AddRange(SkullDef.Stages.Select(s => s.Reference));
        var array = list.ToArray();
        ReflectionCache.Set(gear, "_weapons", array);
        // The public view wraps the old array, so it is rebuilt around the new one or it would not
        // show the added entries.
        ReflectionCache.Set(gear, "<weapons>k__BackingField", new ReadOnlyCollection<GameResources.WeaponReference>(array));

        var byName = ReflectionCache.Get<Dictionary<string, GameResources.WeaponReference>>(gear, "_weaponDictionaryByName");
        var byGuid = ReflectionCache.Get<Dictionary<string, GameResources.WeaponReference>>(gear, "_weaponDictionaryByGuid");
        foreach (var s in SkullDef.Stages)
        {
            // These lookups are not null-checked; if one is missing the exception ends Inject and
            // the caller logs it.
            byName[s.Name] = s.Reference;
            byGuid[s.Guid] = s.Reference;
            SetIcon(gear, "_gearThumbnailDictionary", s.Name, ModAssets.Icon("s" + s.Stage + "_thumbnail"));
            SetIcon(gear, "_weaponHudMainIconDictionary", s.Name, ModAssets.Icon("s" + s.Stage + "_hud_main"));
            SetIcon(gear, "_weaponHudSubIconDictionary", s.Name, ModAssets.Icon("s" + s.Stage + "_hud_sub"));
            // Every skill base key gets a stage variant; its icon name is the base key without its
            // first three characters.
            foreach (var baseKey in SkullDef.SkillBase.Values)
                SetIcon(gear, "_skillIconDictionary", baseKey + s.SkillSuffix, ModAssets.Icon("skill_" + baseKey.Substring(3)));
        }

        Plugin.Log.LogInfo("Registered " + SkullDef.Stages.Length + " evolution stages of 'RareKnight_GalraVo'.");
    }

    private static void SetIcon(GameResources.GearResource gear, string dictField, string key, UnityEngine.Sprite sprite)
    {
        // A missing sprite or dictionary is skipped, leaving whatever icon the key already had.
        if (sprite == null) return;
        var dict = ReflectionCache.Get<Dictionary<string, UnityEngine.Sprite>>(gear, dictField);
        if (dict != null) dict[key] = sprite;
    }
}

[HarmonyPatch(typeof(Services.GearManager), "Initialize")]
internal static class GearManagerPatch
{
    private static void Prefix()
    {
        try
        {
            var gear = GameResources.GearResource.instance;
            // Skips the work when the Postfix already added the stages; otherwise registers them
            // before GearManager sets up.
            if (gear == null || gear.weapons.Any(SkullDef.IsOurs)) return;
            GearResourcePatch.Inject(gear);
        }
        catch (Exception e) { Plugin.Log.LogError(e); }
    }
}
