/*
 * Pins down the pure rules without a running game. It covers the stage thresholds and resistances
 * built by AdaptationSettings, and how MahoragaAdaptationSystem classifies a hit and turns raw
 * damage or a stun into effective damage, wheel steps, heals and adaptation. It also covers when
 * CoordinatedShovelStrike reports a kill, how moon rarity text is parsed, and where HuntLogic
 * switches between inside and outside. Each test builds a fresh system, because exposure counts,
 * carried fractions and stun streams persist between calls on one instance.
 */
using System.Collections.Generic;
using System.Linq;
using MahoragaLC.AI;
using MahoragaLC.Config;
using Xunit;

namespace MahoragaLC.Tests;

// Rules the damage, adaptation, stun, shovel-strike, spawn-weight and hunt code rests on.
public class RulesTests
{
    /// <summary>
    /// Default progressive settings, which the traced figures below assume: one exposure per stage,
    /// resistances of 0.4, 0.7 and 0.95 for stages 1 to 3, and a full-adaptation heal of 0.2 of max
    /// HP.
    /// </summary>
    private static AdaptationSettings Defaults => AdaptationSettings.CreateProgressive();

    [Fact]
    public void Settings_StageEveryHitsPerStage_ResistancesNeverFall()
    {
        // Two exposures per stage puts the stages at 2, 4 and 6 exposures. The requested 0.3 for
        // stage 2 sits under stage 1's 0.4, so it is lifted to 0.4.
        var p = AdaptationSettings.CreateProgressive(hitsPerStage: 2, stage2Resistance: 0.3f);
        // Stage is the exposure count divided by hitsPerStage, rounded down: 5 exposures gives
        // stage 2.
        Assert.Equal(new[] { 0, 0, 1, 1, 2, 2, 3, 3 }, Enumerable.Range(0, 8).Select(p.StageForExposures));
        // Stage 0 resists nothing, and stages past the last one repeat its 0.95.
        Assert.Equal(new[] { 0f, 0.4f, 0.4f, 0.95f, 0.95f }, Enumerable.Range(0, 5).Select(p.ResistanceForStage));
    }

    [Theory]
    [InlineData(-1f, 0.95f)] // unset: the final stage's resistance
    [InlineData(0.5f, 0.7f)] // never below the second-last stage
    [InlineData(0.8f, 0.8f)]
    public void Settings_MissileResistanceAppliesOnlyToMissilesAtFullStage(float requested, float expected)
    {
        // The missile-only value is raised to at least the second-last stage's 0.7, and a negative
        // value falls back to the final stage's 0.95.
        var s = AdaptationSettings.CreateProgressive(oldBirdMissileFullResistance: requested);
        Assert.Equal(expected, s.ResistanceFor(AdaptationCategory.OldBirdMissile, 3));
        // Below the full stage, missiles use the ordinary table, so stage 2 gives 0.7 whatever was
        // requested.
        Assert.Equal(0.7f, s.ResistanceFor(AdaptationCategory.OldBirdMissile, 2));
        // Other categories at stage 3 keep the final 0.95, so the override touches missiles only.
        Assert.Equal(0.95f, s.ResistanceFor(AdaptationCategory.Explosion, 3));
    }

    /// <summary>
    /// The rows show the order of checks. Hit ID 331 outranks the explosion and missile flags. A
    /// held shotgun or melee weapon outranks the explosion flag. With an attacker and nothing held,
    /// hit ID 5 still counts as Melee, but hit ID 0 falls to Other even with the enemy flag set.
    /// Without an attacker, explosion outranks enemy, and an unidentified hit is Other once
    /// allowUnidentified is false.
    /// </summary>
    [Theory]
    [InlineData(331, 6, false, false, false, true, true, false, true, AdaptationCategory.VehicleImpact)]
    [InlineData(-1, 6, false, false, false, true, true, false, true, AdaptationCategory.OldBirdMissile)]
    [InlineData(-1, 6, true, false, false, true, true, false, true, AdaptationCategory.OldBirdMissile)]
    [InlineData(-1, 3, true, false, true, true, true, false, true, AdaptationCategory.Shotgun)]
    [InlineData(1, 1, true, true, false, true, false, false, true, AdaptationCategory.Melee)]
    [InlineData(0, 1, false, false, false, true, false, true, true, AdaptationCategory.Explosion)]
    [InlineData(-1, 6, false, false, false, false, false, true, true, AdaptationCategory.Explosion)]
    [InlineData(5, 1, true, false, false, false, false, false, true, AdaptationCategory.Melee)]
    [InlineData(-1, 3, true, false, false, false, false, false, false, AdaptationCategory.Other)]
    [InlineData(0, 1, false, false, false, false, false, true, true, AdaptationCategory.EnemyMelee)]
    [InlineData(0, 1, true, false, false, false, false, true, true, AdaptationCategory.Other)]
    public void ClassifyDamage_FollowsPrecedence(int hitID, int force, bool attacker, bool meleeHeld, bool shotgunHeld,
        bool explosion, bool missile, bool enemy, bool allowUnidentified, AdaptationCategory expected) =>
        Assert.Equal(expected, MahoragaAdaptationSystem.ClassifyDamage(hitID, force, attacker, meleeHeld, shotgunHeld,
            explosion, missile, enemy, allowUnidentified));

    [Fact]
    public void Damage_FractionCarriesPerCategory()
    {
        var a = new MahoragaAdaptationSystem();
        var dealt = new[] { AdaptationCategory.Melee, AdaptationCategory.Shotgun, AdaptationCategory.Melee,
                AdaptationCategory.Shotgun, AdaptationCategory.Melee }
            // Adapting armor: 10 x 0.25 = 2.5 a hit.
            .Select(c => a.EvaluateDamage(c, 10, 100, 100, true, Defaults, 0f).EffectiveDamage).ToArray();
        // A leftover fraction carries only into the next hit of its own category. Melee 2.5 deals
        // 2 and keeps 0.5, and Shotgun does the same on its own. The next Melee hit is 2.5 + 0.5 =
        // 3, so it deals 3 with nothing left. The fifth hit starts again at 2.5 and deals 2.
        Assert.Equal(new[] { 2, 2, 3, 3, 2 }, dealt);
        Assert.Equal(0, a.GetExposureCount(AdaptationCategory.Melee)); // no exposure while adapting
    }

    [Theory]
    [InlineData(3, 18, 0, 5, true, 3, 15, false)]   // minimum damage beats armor, capped at the raw force
    [InlineData(10, 8, 5, 0, false, 3, 5, false)]   // the floor stops the hit
    [InlineData(10, 4, 5, 10, false, 0, 4, false)]  // already under the floor: nothing
    [InlineData(10, 8, 0, 0, false, 10, 0, true)]
    public void Damage_HpFloorAndMinimumDamage(int raw, int hp, int floor, int minimum, bool adapting,
        int effective, int finalHP, bool lethal)
    {
        var a = new MahoragaAdaptationSystem();
        // Max HP is 18 and the category is at stage 0, so only the floor, the minimum and the
        // adapting armor change the raw figure. In the last row, 10 exceeds the 8 HP left, so the
        // hit is lethal and FinalHP stops at 0.
        var e = a.EvaluateDamage(AdaptationCategory.OldBirdMissile, raw, hp, 18, adapting, Defaults, 0f, floor, minimum);
        Assert.Equal((effective, finalHP, lethal), (e.EffectiveDamage, e.FinalHP, e.IsLethal));
        // A killing blow adds no exposure and leaves the stage at 0.
        if (lethal) Assert.Equal((0, 0), (a.GetExposureCount(e.Category), e.StageAfter));
    }

    [Fact]
    public void Damage_StagesClickThenFullAdaptationHealsAndDeflects()
    {
        var a = new MahoragaAdaptationSystem();
        int hp = 18;
        var log = new List<(int dealt, int hp, int stage, bool click, bool adapted, int heal)>();
        for (int i = 0; i < 4; i++)
        {
            // Hits are one second apart. Each call takes the HP the previous one left, so the
            // carried fractions and the heal show up in FinalHP.
            var e = a.EvaluateDamage(AdaptationCategory.Melee, 4, hp, 18, false, Defaults, i);
            hp = e.FinalHP;
            log.Add((e.EffectiveDamage, hp, e.StageAfter, e.TriggeredWheelClick, e.TriggeredAdaptation, e.HealAmount));
        }
        // 4, then 4 x 0.6 = 2.4, then 4 x 0.3 + 0.4 carried = 1.6, then 4 x 0.05 + 0.6 = 0.8.
        // Full adaptation heals round(18 x 0.2) = 4.
        Assert.Equal(new[] { (4, 14, 1, true, false, 0), (2, 12, 2, true, false, 0), (1, 15, 3, false, true, 4),
            (0, 15, 3, false, false, 0) }, log);
        Assert.True(a.IsAdapted(AdaptationCategory.Melee));
        // The fourth, already-adapted hit added no exposure and no wheel step, leaving three of
        // each after four hits, with Melee as the one adapted category.
        Assert.Equal((3, 3, 1), (a.WheelStepCount, a.GetExposureCount(AdaptationCategory.Melee), a.AdaptedCategoryCount));
        // Later Melee hits are flagged as already adapted.
        Assert.True(a.EvaluateDamage(AdaptationCategory.Melee, 4, hp, 18, false, Defaults, 9f).WasAlreadyAdapted);
        // Adaptation is per category: a Knife hit at stage 0 still deals the full 4.
        Assert.Equal(4, a.EvaluateDamage(AdaptationCategory.Knife, 4, hp, 18, false, Defaults, 9f).EffectiveDamage);

        // One exposure that crosses two thresholds turns the wheel twice.
        var b = new MahoragaAdaptationSystem();
        // The thresholds 1, 1, 2 put stages 1 and 2 both at one exposure, so this single hit
        // reaches stage 2 and gains two wheel steps at once.
        var jump = b.EvaluateDamage(AdaptationCategory.Shotgun, 1, 18, 18, false,
            new AdaptationSettings(new[] { 1, 1, 2 }, new[] { .4f, .7f, .95f }, .2f), 0f);
        Assert.Equal((2, 2, true), (jump.WheelStepsGained, b.WheelStepCount, jump.TriggeredWheelClick));
    }

    [Fact]
    public void Stun_ShrinksByStage_AdaptsOnThird_HealCappedAtMax()
    {
        var a = new MahoragaAdaptationSystem();
        // Stuns are ten seconds apart, so each is a separate exposure; HP starts at 17 of 18.
        var r = Enumerable.Range(0, 4)
            .Select(i => a.EvaluateStun(AdaptationCategory.StunGrenade, 17, 18, false, Defaults, i * 10f))
            .Select(e => (e.StunTimeMultiplier, e.Negated, e.TriggeredWheelClick, e.TriggeredAdaptation, e.FinalHP,
                e.ExposureIncremented)).ToArray();
        // The multiplier is one minus the resistance held before the stun: 1 first, then 0.6 at
        // stage 1. The third exposure adapts, negates the stun and heals 17 + 4 up to the cap of
        // 18. The fourth is negated without counting or healing.
        Assert.Equal(new[] { (1f, false, true, false, 17, true), (0.6f, false, true, false, 17, true),
            (0f, true, false, true, 18, true), (0f, true, false, false, 17, false) }, r);
    }

    [Fact]
    public void ZapStun_CountsOncePerThreeSecondsInAStream_FreshAfterAGap()
    {
        var a = new MahoragaAdaptationSystem();
        // Shocks one second apart form one stream, which counts only at 0 and at 3. The shock at 5
        // follows a two-second silence and counts as a fresh stream, although it comes only two
        // seconds after the count at 3.
        var counted = new[] { 0f, 1f, 2f, 3f, 5f }
            .Select(t => a.EvaluateStun(AdaptationCategory.ZapGun, 18, 18, false, Defaults, t)).ToArray();
        Assert.Equal(new[] { true, false, false, true, true }, counted.Select(e => e.ExposureIncremented));
        // After the first count the zap gun is at stage 1, so the next shock lasts 0.6 of its
        // time.
        Assert.Equal(0.6f, counted[1].StunTimeMultiplier);
        // Counts at 0, 3 and 5 make the three exposures that full adaptation needs by default.
        Assert.True(counted[4].TriggeredAdaptation);
    }

    [Fact]
    public void SustainedZapBeam_CountsEveryThreeSecondsUntilAdapted()
    {
        var a = new MahoragaAdaptationSystem();
        var counted = new List<float>();
        StunEvaluation last = default;
        // Samples one continuous beam every 0.25 s from 0 to 9 s.
        for (int i = 0; i <= 36; i++)
        {
            last = a.EvaluateSustainedZapBeam(18, 18, false, Defaults, i * 0.25f);
            if (last.ExposureIncremented) counted.Add(i * 0.25f);
            if (i == 13) Assert.Equal(0.6f, last.StunTimeMultiplier); // reads the zap gun's stage
        }
        // The beam counts each time three seconds of it have passed, not on its first tick. So 0
        // is absent and 9 is the third count.
        Assert.Equal(new[] { 3f, 6f, 9f }, counted);
        Assert.True(last.TriggeredAdaptation && last.Negated);
        Assert.True(a.EvaluateSustainedZapBeam(18, 18, false, Defaults, 9.25f).WasAlreadyAdapted);
    }

    [Theory]
    [InlineData(0, "1@0 2@.1 3@.2 4@.9", false)]       // late fourth player
    [InlineData(0, "1@0 1@.5 2@.6 3@.7 4@.74", true)]  // an early repeat is ignored
    [InlineData(1, "1@0 1@.5 2@.55 3@.6 4@.7", false)] // nor counts toward a stage's extra hit
    [InlineData(1, "1@0 2@.1 3@.2 4@.3 1@.8", true)]   // stage 1 needs a fifth hit
    [InlineData(1, "1@0 2@.1 3@.2 4@.3 1@.4", false)]  // repeat too soon
    [InlineData(1, "1@0 2@.1 3@.2 4@.3 5@.8", false)]  // a fifth player is not a repeat
    [InlineData(1, "1@0 2@.1 3@.2 4@.3 1@3.2", false)] // after the follow-up window
    public void ShovelStrike_KillsOnlyOnACoordinatedRound(int stage, string hits, bool kills)
    {
        var strike = new CoordinatedShovelStrike();
        bool result = false;
        // Each token is player@seconds, registered in order. Only the last Register result is
        // kept, so a case passes only if the final hit is the one that completes the round.
        foreach (string hit in hits.Split(' '))
        {
            string[] p = hit.Split('@');
            // Invariant culture keeps the decimal point readable whatever the machine's locale.
            result = strike.Register(ulong.Parse(p[0]), float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture), stage);
        }
        Assert.Equal(kills, result);
    }

    [Theory]
    [InlineData("Adamance:-5,Rend:x,:4,Dine:,Art", "Adamance=0")]
    [InlineData("a:b:7, Vow:1, vow:9", "Vow=9 a:b=7")]
    [InlineData("  ", "")]
    public void MoonRarity_ParsesEntries(string raw, string expected)
    {
        // The first case keeps only Adamance, clamped from -5 to 0. It drops the non-numeric
        // value, the blank name, the blank value and the entry without a colon.
        Dictionary<string, int> parsed = MoonRarityParser.Parse(raw);
        // Sorting ordinally keeps the expected string independent of dictionary order. In the
        // second case the name is split at its last colon and spaces are trimmed. The later vow:9
        // replaces the value, while the key keeps the first spelling, Vow.
        Assert.Equal(expected, string.Join(" ", parsed.OrderBy(p => p.Key, System.StringComparer.Ordinal)
            .Select(p => p.Key + "=" + p.Value)));
        // Keys match case-insensitively: the upper-cased form of a stored key is found.
        if (parsed.Count > 0) Assert.True(parsed.ContainsKey(parsed.Keys.First().ToUpperInvariant()));
    }

    /// <summary>
    /// Outside turns on only above -80 and turns off only below -100; between the two, the current
    /// state holds. So -79 turns it on and -80 does not, while -100 keeps it and -101 drops it.
    /// </summary>
    [Theory]
    [InlineData(-79f, false, true)]
    [InlineData(-80f, false, false)]
    [InlineData(-100f, true, true)]
    [InlineData(-101f, true, false)]
    public void HuntLogic_OutsideHysteresis(float y, bool currentlyOutside, bool expected) =>
        Assert.Equal(expected, HuntLogic.IsOutsideAt(y, currentlyOutside));
}
