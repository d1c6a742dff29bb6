/*
 * The shared start for every test: the loader's and the game's part, done once, as the host
 * example does it. The plug-in keeps static state (settings, templates, the Fx pool), so the tests
 * run one at a time and share this start. The settings file changes two values, one of them out
 * of range, so that the tests see settings read and clamped.
 */
using System;
using System.IO;
using System.Linq;
using Characters.Gear.Weapons;
using GameResources;
using Services;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RareKnightBELBENOR.Tests;

internal static class Game
{
    public static readonly string StartLog;
    public static readonly GearResource Gears;

    static Game()
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/com.rareknight.galravo.cfg", "[Balance]\nSkillSlots = 0\nDamageMultiplier = 1.5\n");
        StartLog = Capture(() => new GameObject("BepInEx_Manager").AddComponent<Plugin>());
        new LocalizationStringResource();
        Gears = new GearResource();
        Gears.Initialize();
        new GearManager().Initialize();
    }

    public static string Capture(Action action)
    {
        TextWriter old = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(old); }
        return log.ToString();
    }

    // A stage loaded the way the game loads a weapon.
    public static Weapon Load(int stage)
    {
        Gears.TryGetWeaponReferenceByName(SkullDef.Stages[stage - 1].Name, out WeaponReference reference);
        WeaponRequest request = reference.LoadAsync();
        request.WaitForCompletion();
        return request.asset;
    }

    public static T Named<T>(Weapon w, string name) where T : Component
    {
        return w.gameObject.GetComponentsInChildren<T>(true).First(c => c.name == name);
    }

    public static FxInstance[] ActiveFx()
    {
        return GameObject.Find("RareKnightBELBENOR_Fx")?.GetComponentsInChildren<FxInstance>(false) ?? new FxInstance[0];
    }
}
