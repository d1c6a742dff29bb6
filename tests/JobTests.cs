/*
 * One short test per job of the plug-in, each run through the plug-in as the loader starts it and
 * the stand-in game's own calls.
 */
using System.Linq;
using Characters.Gear.Weapons;
using Characters.Operations;
using GameResources;
using Hardmode.Darktech;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Xunit;
using L = GameResources.Localization;

namespace RareKnightBELBENOR.Tests;

/// <summary>
/// Each test relies on Game's one shared start, which its static constructor runs on first use, and
/// checks one job through the same calls the game makes.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Builds a machine of the given type whose list holds every registered weapon except the
    /// plug-in's stages, so a test can see exactly what ActivateMachine inserts.
    /// </summary>
    internal static ManufacturingMachineInteractive Machine(ManufacturingMachineInteractive.Type type)
    {
        var machine = new GameObject("Machine").AddComponent<ManufacturingMachineInteractive>();
        machine._type = type;
        machine._gearList = Game.Gears.weapons.Where(w => !SkullDef.IsOurs(w)).Cast<GearReference>().ToList();
        return machine;
    }

    [Fact]
    public void Start_binds_the_settings_and_logs_the_animation_count()
    {
        // Reading Game.StartLog runs Game's static constructor, which writes the config file and
        // adds Plugin, so this line must come from that start.
        Assert.Contains("[Info:RareKnightGalraVo] RareKnightGalraVo 1.0.0 loaded (30 animations).", Game.StartLog);
        // The config file sets SkillSlots to 0, so the expected 1 shows the value clamped.
        // DamageMultiplier is read from the file as 1.5. ShowInMachine is not in the file and
        // keeps its default of true.
        Assert.Equal(1, Plugin.SkillSlots.Value);
        Assert.Equal(1.5f, Plugin.DamageMultiplier.Value);
        Assert.True(Plugin.ShowInMachine.Value);
    }

    [Fact]
    public void Assets_are_cut_into_anims_icons_effects_and_cues()
    {
        // StartLog is read only to run Game's start before ModAssets and FxLibrary are queried.
        Assert.NotNull(Game.StartLog);
        SpriteAnim idle = ModAssets.Anim(3, "Idle");
        Assert.True(idle.Loop);
        Assert.StartsWith("BELBENOR3_", idle.Sample(0f).name);
        Assert.NotNull(ModAssets.Icon("s2_hud_main"));
        Assert.NotNull(FxLibrary.Get(3, "aura"));
        // Stage 1 has no wave effect and no Idle cues, while stage 3's Idle has exactly one cue,
        // the aura.
        Assert.Null(FxLibrary.Get(1, "wave"));
        Assert.Equal("aura", FxCues.For(3, "Idle").Single().Fx);
        Assert.Empty(FxCues.For(1, "Idle"));
    }

    [Fact]
    public void Registration_adds_the_stages_to_every_table()
    {
        foreach (StageDef s in SkullDef.Stages)
        {
            // Every stage must be in the weapon list, in the GUID lookup and in the thumbnail
            // table. The thumbnail is named from the stage number, so stage 2 gives
            // BELBENOR_s2_thumbnail.
            Assert.Contains(s.Reference, Game.Gears.weapons);
            Assert.True(Game.Gears.TryGetWeaponReferenceByGuid(s.Guid, out _));
            Assert.Equal("BELBENOR_s" + s.Stage + "_thumbnail", Game.Gears.GetGearThumbnail(s.Name).name);
        }
        Assert.NotNull(Game.Gears.GetSkillIcon("BELBENORTwinCut_3"));
    }

    [Fact]
    public void Loading_a_stage_goes_through_addressables_and_an_unknown_key_fails()
    {
        Weapon w = Game.Load(2);
        Assert.Equal("RareKnight_GalraVo_2", w.name);
        // A key with the plug-in's prefix that names no stage must end Failed with a null result.
        var unknown = Addressables.LoadAssetAsync<GameObject>("BELBENOR:Unknown");
        Assert.Equal(AsyncOperationStatus.Failed, unknown.Status);
        Assert.Null(unknown.Result);
    }

    [Fact]
    public void The_stage_skull_is_rewritten_from_the_base_skull()
    {
        Weapon w = Game.Load(2);
        Assert.Equal(Rarity.Unique, w.rarity);
        Assert.Equal(Weapon.Category.Balance, w.category);
        Assert.False(w.obtainable);
        // Stage 2 links to stage 3 as its next level, and its skill keys carry the suffix _2.
        Assert.Equal("RareKnight_GalraVo_3", w.nextLevelReference.name);
        Assert.Equal("BELBENOR_s2_dropped", w.dropped.spriteRenderer.sprite.name);
        Assert.Equal(new[] { "BELBENORFlashCut_2", "BELBENORTripleSlash_2", "BELBENORBladeGale_2", "BELBENORTwinCut_2" },
            w.gameObject.GetComponentsInChildren<SkillInfo>(true).Select(s => s.key));
        Assert.Equal("15% (40% for 4 s)", w.gameObject.GetComponentInChildren<Characters.Abilities.WoundPassive>(true).ability.ToString());
        Assert.Contains("MovementSpeed PercentPoint 0.05", w.stat.values.Select(v => v.ToString()));
        Assert.Equal(HitInfo.Attribute.Physical, Game.Named<InstantAttack>(w, "AtkA").hitInfo.attribute);
        Assert.Equal(2, w.gameObject.GetComponentInChildren<SkullAnimator>(true).stage);
        // A second load of the same stage must hand back the same instance, so every later load
        // sees the one already rewritten.
        Assert.Same(w, Game.Load(2));
    }

    [Fact]
    public void Texts_answer_in_the_current_language_and_leave_other_keys_to_the_game()
    {
        // Localization.language is static and shared, so the test sets English again before it
        // checks the remaining keys.
        L.language = L.Language.Korean;
        Assert.Equal("레어 기사 welbevo", L.GetLocalizedString("weapon/RareKnight_GalraVo/name"));
        L.language = L.Language.English;
        // The upper-case prefix still resolves, so keys match regardless of case.
        Assert.Equal("Rare Knight GalraVo", L.GetLocalizedString("WEAPON/RareKnight_GalraVo/name"));
        Assert.Equal("Blade Gale", L.GetLocalizedString("skill/BELBENORBladeGale_3/name"));
        // A key that is not the plug-in's is answered by the game's own text.
        Assert.Equal("Swordsman", L.GetLocalizedString("weapon/Swordsman/name"));
    }

    [Fact]
    public void Skull_machine_lists_the_first_stage_second_once()
    {
        var machine = Machine(ManufacturingMachineInteractive.Type.Skull);
        // The machine is activated twice so that Assert.Single can show the stage is not inserted
        // again. It must sit at index 1, and the offer at index 1 must be the first stage.
        machine.ActivateMachine();
        machine.ActivateMachine();
        Assert.Same(SkullDef.First.Reference, machine._gearList[1]);
        Assert.Single(machine._gearList, SkullDef.IsOurs);
        Assert.Equal("RareKnight_GalraVo", machine.offers[1].name);
    }

    [Fact]
    public void A_live_stage_draws_its_frames_and_fires_its_cues()
    {
        // Instantiating with no parent gives a live copy whose Animator and effects advance with
        // PlayerLoop.Step.
        GameObject player = Object.Instantiate(Game.Load(3).gameObject, null);
        Animator animator = player.GetComponentInChildren<Animator>(true);
        SpriteRenderer body = animator.GetComponent<SpriteRenderer>();
        animator.Play("TriplePierce");
        // Twenty steps of 1/30 s advance about 0.67 s. The active effect names are collected at
        // every step because an effect may retire before the last one.
        string[] fired = Enumerable.Range(0, 20).SelectMany(_ =>
        {
            PlayerLoop.Step(1f / 30f);
            return Game.ActiveFx().Select(fx => fx.Renderer.sprite.name);
        }).ToArray();
        // 20 frames of the 0.9 s clip reach its fourth sprite, a spark and the sword wave.
        Assert.Equal("BELBENOR3_frame_26", body.sprite.name);
        Assert.Contains(fired, n => n.StartsWith("KJBfx3_spark_"));
        Assert.Contains(fired, n => n.StartsWith("KJBfx3_wave_"));
        // The copy is deactivated so it stops playing during the steps that later tests run.
        player.SetActive(false);
    }
}
