/*
 * Adds the first skull stage to the gear list of a manufacturing machine once it activates, then
 * makes the machine load that list again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RareKnightBELBENOR;

// Lists the first stage in the dark-tech manufacturing machine of the first type.
// Ours goes in second so it shows beside the first vanilla entry.
[HarmonyPatch]
internal static class SkullMachinePatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(AccessTools.TypeByName("Hardmode.Darktech.ManufacturingMachineInteractive"), "ActivateMachine");
    }

    private static void Postfix(Component __instance)
    {
        try
        {
            if (!Plugin.ShowInMachine.Value || __instance == null) return;
            // Only machines whose _type converts to 0 are changed.
            if (Convert.ToInt32(ReflectionCache.Get<object>(__instance, "_type")) != 0) return;
            var gears = ReflectionCache.Get<List<GameResources.GearReference>>(__instance, "_gearList");
            if (gears == null) return;
            gears.RemoveAll(SkullDef.IsOurs);
            // Math.Min keeps the index valid: an empty list gets the entry first. Removing old
            // copies first stops repeated activations from stacking duplicates.
            gears.Insert(Math.Min(1, gears.Count), SkullDef.First.Reference);
            ReflectionCache.Call(__instance, "Load");
        }
        catch (Exception e) { Plugin.Log.LogError("Skull machine patch failed: " + e); }
    }
}
