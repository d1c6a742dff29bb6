/*
 * The rules that the jobs rest on, related cases grouped: sampling, cue parsing, sprite cutting,
 * text columns, repeated registration, hitbox spans, hit tuning, recolouring, the machine's limits,
 * skill slots and the effect pool.
 */
using System.Linq;
using Characters.Gear.Weapons;
using Characters.Operations;
using GameResources;
using Hardmode.Darktech;
using HarmonyLib;
using Services;
using UnityEngine;
using Xunit;
using L = GameResources.Localization;

namespace RareKnightBELBENOR.Tests;

/// <summary>
/// All tests share one static start. Any test that changes cues, text rows or settings therefore
/// puts them back in a finally block.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Makes a whole 4x4 texture into a sprite at 32 pixels per unit, named so that Sample and At
    /// results can be told apart.
    /// </summary>
    private static Sprite Blank(string name)
    {
        return ModAssets.MakeSprite(new Texture2D(4, 4, TextureFormat.RGBA32, false), 0, 0, 4, 4, new Vector2(0f, 0f), 32f, name);
    }

    private static void Near(float x, float y, Vector2 actual)
    {
        Assert.Equal(x, actual.x, 4);
        Assert.Equal(y, actual.y, 4);
    }

    [Fact]
    public void Sampling_wraps_looping_time_clamps_other_time_and_finds_the_frame()
    {
        // Looping wraps the time, so 1.7 and 1.2 land on different frames. Without looping, 1.2
        // clamps to the last frame and -0.5 to the first.
        var anim = new SpriteAnim { Loop = true, Starts = new[] { 0f, 0.5f }, Sprites = new[] { Blank("a"), Blank("b") } };
        Assert.Equal("b", anim.Sample(1.7f).name);
        Assert.Equal("a", anim.Sample(1.2f).name);
        anim.Loop = false;
        Assert.Equal("b", anim.Sample(1.2f).name);
        Assert.Equal("a", anim.Sample(-0.5f).name);

        // Ends are cumulative end times, so 0.15 lies between 0.1 and 0.2 and gives frame 1. With
        // looping, 0.55 wraps by Length 0.4 to 0.15 and again gives frame 1. Without looping it
        // clamps to the last frame, 2.
        var fx = new FxAnim { Frames = new[] { Blank("0"), Blank("1"), Blank("2") }, Ends = new[] { 0.1f, 0.2f, 0.4f }, Length = 0.4f };
        Assert.Equal("1", fx.At(0.15f, false).name);
        Assert.Equal("1", fx.At(0.55f, true).name);
        Assert.Equal("2", fx.At(0.55f, false).name);
    }

    [Fact]
    public void Cue_lines_skip_comments_short_and_bad_lines_and_file_each_stage_digit()
    {
        Assert.NotNull(Game.StartLog);
        // The comment and blank lines are skipped, and the three-field line is too short to be
        // kept. The line with stage field 23 is filed under both stage 2 and stage 3, and its last
        // field sets FlipY. The line with time x is skipped with a warning that quotes it only up
        // to its time field.
        string log = Game.Capture(() => FxCues.Load(
            "# comment\n\nSlash 1 0.5 slash\nSlash 23 0.25 slash 4 8 1 0 0 0 1\nSlash 1 x slash 4 8 1 0 0 0 0\n"));
        try
        {
            Assert.Contains("[Warning:RareKnightGalraVo] fx_cues.txt: skipped bad line: Slash 1 x", log);
            // Count is 1 even though the one accepted line is filed under two stages.
            Assert.Equal(1, FxCues.Count);
            Assert.Empty(FxCues.For(1, "Slash"));
            FxCue cue = FxCues.For(3, "Slash").Single();
            Assert.Equal(0.25f, cue.T);
            Assert.True(cue.FlipY);
            Assert.Single(FxCues.For(2, "Slash"));
        }
        finally { FxCues.Load(ModAssets.LoadText("fx_cues.txt")); }
    }

    [Fact]
    public void Sprites_are_cut_with_y_measured_from_the_top()
    {
        // On a texture 256 pixels high, a 32-pixel cut at top-measured y 0 becomes rect y 256 - 0
        // - 32 = 224 in Unity's bottom-up coordinates.
        Sprite s = ModAssets.MakeSprite(new Texture2D(64, 256, TextureFormat.RGBA32, false), 8, 0, 16, 32, new Vector2(0f, 0f), 32f, "x");
        Assert.Equal(new Rect(8, 224, 16, 32), s.rect);
    }

    [Fact]
    public void Text_columns_fall_back_to_the_first_when_out_of_range()
    {
        // _rows is the private static text table. Setting it to null makes the next
        // LocalizationStringResource build it again.
        var rows = AccessTools.Field(typeof(Loc), "_rows");
        try
        {
            rows.SetValue(null, null);
            // Column 1 is out of range for these rows, so each row holds only the first column's
            // text.
            new LocalizationStringResource(1);
            Assert.True(Loc.TryGet(L.Hash("weapon/RareKnight_GalraVo_3/name"), out string[] row));
            Assert.Equal(new[] { "레전더리 기사 welbevo" }, row);
        }
        finally
        {
            // Clears the table again and rebuilds it with the default column so later text tests
            // see the normal rows.
            rows.SetValue(null, null);
            new LocalizationStringResource();
        }
    }

    [Fact]
    public void Registering_again_replaces_the_entries_without_duplicates()
    {
        // Initializing the resource and the manager again repeats registration. The counts stay at
        // 3 stages and 6 weapons, so the entries are replaced rather than appended.
        Game.Gears.Initialize();
        new GearManager().Initialize();
        Assert.Equal(3, Game.Gears.weapons.Count(SkullDef.IsOurs));
        Assert.Equal(6, Game.Gears.weapons.Count);
    }

    [Fact]
    public void Reach_boxes_cover_the_stage_rectangle_whatever_their_scale()
    {
        Weapon w = Game.Load(2);
        BoxCollider2D finisher = Game.Named<BoxCollider2D>(w, "AtkCCollider");
        Near(5.6f, 2.7f, finisher.size);
        Near(2.5f, -0.05f, finisher.offset);
        // Under a transform scaled by 2 the local size is halved.
        Near(2.85f, 1.3f, Game.Named<BoxCollider2D>(w, "TriplePierce_Collider").size);
        // Stage 3 mirrors the jump attack's box under a flipped transform.
        Near(-1.9f, 0.25f, Game.Named<BoxCollider2D>(Game.Load(3), "JumpAttack_Collider").offset);
    }

    [Fact]
    public void Damage_is_scaled_once_per_hit_object_and_existing_hit_stops_are_kept()
    {
        Weapon w = Game.Load(1);
        InstantAttack a = Game.Named<InstantAttack>(w, "AtkA");
        // AtkA and AtkB share one HitInfo object, and its multiplier is expected to be 1.2. A
        // shared object must therefore be scaled once, not once for each attack that uses it.
        Assert.Same(a.hitInfo, Game.Named<InstantAttack>(w, "AtkB").hitInfo);
        Assert.Equal(1.2f, a.hitInfo.damageMultiplier, 4);
        ComboAttack combo = Game.Named<ComboAttack>(w, "TriplePierce");
        // Each combo hit and the sequence's first hit hold their own multiplier, checked after
        // rounding to four places.
        Assert.Equal(new[] { 0.75f, 0.75f, 2.1f }, combo.hits.Select(h => (float)System.Math.Round(h.damageMultiplier, 4)));
        Assert.Equal(0.9f, combo.sequence.first.damageMultiplier, 4);
        // The hit stops are checked on the target for AtkA and AtkC and on the owner for Dash.
        Assert.Equal("x0.05 for 0.04 s", a.chronoToTarget.ToString());
        Assert.Equal("x0.1 for 0.2 s", Game.Named<InstantAttack>(w, "AtkC").chronoToTarget.ToString());
        Assert.Equal("x0.15 for 0.05 s", Game.Named<InstantAttack>(w, "Dash").chronoToOwner.ToString());
    }

    [Fact]
    public void Only_skill_effects_take_the_stage_hue()
    {
        Weapon w = Game.Load(3);
        // At stage 3 the skill effect ThawSlash takes hue 45, while the basic-attack effect keeps
        // hue 10.
        Assert.Equal(45, Game.Named<SpawnEffect>(w, "ThawSlash").info.hue);
        Assert.Equal(10, Game.Named<SpawnEffect>(w, "Attacks").info.hue);
    }

    [Fact]
    public void Other_machines_and_the_setting_off_leave_the_list_alone()
    {
        // An Item machine gets no stage inserted even with ShowInMachine on.
        var items = JobTests.Machine(ManufacturingMachineInteractive.Type.Item);
        items.ActivateMachine();
        Assert.DoesNotContain(items._gearList, SkullDef.IsOurs);
        // ShowInMachine is static and shared, so it is restored in finally.
        Plugin.ShowInMachine.Value = false;
        try
        {
            var skulls = JobTests.Machine(ManufacturingMachineInteractive.Type.Skull);
            skulls.ActivateMachine();
            Assert.DoesNotContain(skulls._gearList, SkullDef.IsOurs);
        }
        finally { Plugin.ShowInMachine.Value = true; }
    }

    [Fact]
    public void Skill_slots_are_clamped_and_set_on_the_first_stage_only()
    {
        // The configured 0 is clamped to 1 and applied to stage 1 only. Stage 2 keeps its own 2.
        Assert.Equal(1, Game.Load(1).skillSlots);
        Assert.Equal(2, Game.Load(2).skillSlots);
    }

    [Fact]
    public void Effects_are_pooled_and_moving_ones_fade_before_they_retire()
    {
        Assert.NotNull(Game.StartLog);
        // Ninety steps of 1/30 s make 3 s, time for effects left by earlier tests to finish, so
        // the single-active checks below count only this test's effects.
        foreach (var _ in Enumerable.Range(0, 90)) PlayerLoop.Step(1f / 30f);
        // After 0.06 s the wave has moved 0.6 units, which is 10 units per second, and its alpha
        // has dropped to 0.5. Another 0.05 s retires it.
        Fx.Spawn(2, new FxCue(0f, "wave", 0f, 0f, 1f, 0f, 10f, 1f), Vector3.zero, 1, 1f);
        FxInstance wave = Game.ActiveFx().Single();
        PlayerLoop.Step(0.06f);
        Assert.Equal(0.6f, wave.transform.position.x, 3);
        Assert.Equal(0.5f, wave.Renderer.color.a, 3);
        PlayerLoop.Step(0.05f);
        Assert.Empty(Game.ActiveFx());
        // The next spawn reuses the retired instance, and its alpha is reset to 1, so a pooled
        // instance is reset when it is reused.
        Fx.Spawn(2, "spark", Vector3.zero, 1, 0f, 0f);
        Assert.Same(wave, Game.ActiveFx().Single());
        Assert.Equal(1f, wave.Renderer.color.a);

        Plugin.ExtraEffects.Value = false;
        try
        {
            // With ExtraEffects off this spawn adds nothing. The one active effect is still the
            // earlier spark.
            Fx.Spawn(2, "spark", Vector3.zero, 1, 0f, 0f);
            Assert.Single(Game.ActiveFx());
        }
        finally { Plugin.ExtraEffects.Value = true; }
    }
}
