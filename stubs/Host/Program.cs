/*
 * Host example, a stand-in for the loader and the game: it starts the plug-in the way the loader
 * does, then makes the calls that the game makes and that the plug-in's patches hook, printing
 * what the plug-in's code produced. Settings come from BepInEx/config/com.rareknight.galravo.cfg
 * under the working directory when that file is there.
 */
using System;
using System.Linq;
using Characters;
using Characters.Abilities;
using Characters.Gear.Weapons;
using Characters.Operations;
using GameResources;
using Hardmode.Darktech;
using RareKnightBELBENOR;
using Services;
using UnityEngine;
using UnityEngine.AddressableAssets;
using L = GameResources.Localization;

// 1. The loader: the plug-in's component on a game object (Awake binds, loads and patches).
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// 2. The game's boot.
new LocalizationStringResource();
var gears = new GearResource();
gears.Initialize();
new GearManager().Initialize();
Console.WriteLine("\n== Registry: " + string.Join(", ", gears.weapons.Select(w => w.name)));
string[] names = { "RareKnight_GalraVo", "RareKnight_GalraVo_2", "RareKnight_GalraVo_3" };
foreach (string name in names)
{
    bool byName = gears.TryGetWeaponReferenceByName(name, out WeaponReference reference);
    Console.WriteLine($"{name}: by name {byName}, by guid {gears.TryGetWeaponReferenceByGuid(reference?.guid ?? "", out _)}, thumbnail {gears.GetGearThumbnail(name)}, hud {gears.GetWeaponHudMainIcon(name)} / {gears.GetWeaponHudSubIcon(name)}");
}
Console.WriteLine("skill icons: " + string.Join(", ", new[] { "BELBENORFlashCut", "BELBENORTwinCut_2", "BELBENORBladeGale_3" }.Select(k => k + "=" + gears.GetSkillIcon(k))));

// 3. Loading each stage as the game loads a weapon.
Weapon live = null;
foreach (string name in names)
{
    gears.TryGetWeaponReferenceByName(name, out WeaponReference reference);
    WeaponRequest request = reference.LoadAsync();
    request.WaitForCompletion();
    Weapon w = request.asset;
    GameObject go = w.gameObject;
    Console.WriteLine($"\n== {w.name}: {w.rarity}, {w.category}, tag {w.gearTag}, {w.skillSlots} skill slots, obtainable {w.obtainable}, needUnlock {w.needUnlock}, next '{w.nextLevelReference.name}'");
    Console.WriteLine("stats: " + string.Join("; ", w.stat.values.Select(v => v.ToString())));
    Console.WriteLine("dropped sprite: " + w.dropped.spriteRenderer.sprite);
    Console.WriteLine("skills: " + string.Join(", ", go.GetComponentsInChildren<SkillInfo>(true).Select(s => s.key)));
    Console.WriteLine("passive: " + go.GetComponentInChildren<WoundPassive>(true).ability);
    foreach (BoxCollider2D box in go.GetComponentsInChildren<BoxCollider2D>(true))
        Console.WriteLine($"box {box.name}: offset {box.offset} size {box.size}");
    foreach (AttackOperation a in go.GetComponentsInChildren<AttackOperation>(true))
        Console.WriteLine($"attack {a.name} ({a.GetType().Name}): {a.hitInfo.attribute} x{a.hitInfo.damageMultiplier:0.###}, hit-stop target {a.chronoToTarget}, owner {a.chronoToOwner?.ToString() ?? "none"}");
    foreach (ComboAttack c in go.GetComponentsInChildren<ComboAttack>(true))
        Console.WriteLine($"combo {c.name}: x{c.sequence.first.damageMultiplier:0.###} then " + string.Join(", ", c.hits.Select(h => "x" + h.damageMultiplier.ToString("0.###"))));
    Console.WriteLine("effect hues: " + string.Join(", ", go.GetComponentsInChildren<SpawnEffect>(true).Select(e => e.name + "=" + e.info.hue)));
    Console.WriteLine("animator stage: " + go.GetComponentInChildren<CharacterAnimation>(true).GetComponent<SkullAnimator>().stage);
    live = w;
}
var unknown = Addressables.LoadAssetAsync<GameObject>("BELBENOR:Unknown");
Console.WriteLine($"\nunknown key: {unknown.Status} ({unknown.OperationException?.Message})");

// 4. Texts, through the game's own lookup.
foreach (L.Language language in new[] { L.Language.Korean, L.Language.English })
{
    L.language = language;
    Console.WriteLine($"\n== Texts in {language}");
    foreach (string name in names)
        Console.WriteLine(L.GetLocalizedString($"weapon/{name}/name") + ": " + L.GetLocalizedString($"weapon/{name}/desc").Replace("\n", " / "));
    Console.WriteLine("skill: " + L.GetLocalizedString("skill/BELBENORBladeGale_2/name") + "; vanilla: " + L.GetLocalizedString("weapon/Swordsman/name"));
}

// 5. The skull machines.
ManufacturingMachineInteractive Machine(ManufacturingMachineInteractive.Type type)
{
    var machine = new GameObject("Machine").AddComponent<ManufacturingMachineInteractive>();
    machine._type = type;
    machine._gearList = gears.weapons.Where(w => !w.name.StartsWith("RareKnight")).Cast<GearReference>().ToList();
    return machine;
}
var skulls = Machine(ManufacturingMachineInteractive.Type.Skull);
var items = Machine(ManufacturingMachineInteractive.Type.Item);
Console.WriteLine();
foreach (var (label, machine) in new[] { ("skull machine", skulls), ("skull machine again", skulls), ("item machine", items) })
{
    machine.ActivateMachine();
    Console.WriteLine(label + " offers: " + string.Join(", ", machine.offers.Select(g => g.name)));
}

// 6. The last stage live: two clips played frame by frame.
GameObject player = UnityEngine.Object.Instantiate(live.gameObject, null);
player.transform.position = new Vector3(2f, 0f, 0f);
player.transform.localScale = new Vector3(-1f, 1f, 1f);
var animator = player.GetComponentInChildren<Animator>(true);
var body = animator.GetComponent<SpriteRenderer>();
foreach (var (clip, frames) in new[] { ("Idle", 40), ("TriplePierce", 30) })
{
    animator.Play(clip);
    Console.WriteLine($"\n== {clip}");
    string drawn = null, shown = null;
    for (int i = 0; i < frames; i++)
    {
        // Moves the game on by one frame of 1/30 s by hand; in Unity the engine runs each frame's
        // updates itself, and no call like this steps it.
        PlayerLoop.Step(1f / 30f);
        if (body.sprite?.name != drawn) Console.WriteLine($"frame {i}: drew {drawn = body.sprite?.name}");
        var active = GameObject.Find("RareKnightBELBENOR_Fx")?.GetComponentsInChildren<SpriteRenderer>(false) ?? new SpriteRenderer[0];
        string fxLine = string.Join("; ", active.Select(fx => $"{fx.sprite.name} at {fx.transform.position} tint {fx.color.a:0.##}"));
        if (fxLine != shown) Console.WriteLine($"  frame {i} fx: {shown = fxLine}");
    }
}
Console.WriteLine("pooled effects: " + GameObject.Find("RareKnightBELBENOR_Fx").GetComponentsInChildren<SpriteRenderer>(true).Length);
