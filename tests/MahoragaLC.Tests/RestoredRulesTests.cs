/*
 * Unit tests of the rule classes behind the AI: aggro decay and switching, cooldowns, a
 * distinct-attacker window, regeneration, timed stun exposure, ambush conditions, submerge and
 * summon timelines, Old Bird engagement verdicts, growth math and Old Bird strike damage. Each
 * test passes explicit times and inputs, with no Host or Unity loop, so results are deterministic.
 */
using System.Linq;
using MahoragaLC.AI;
using Xunit;

namespace MahoragaLC.Tests;

// Rules of the classes in src/AI that the targeting, engagement, regeneration, stun, ambush,
// summon, growth and Old Bird code rests on.
public class RestoredRulesTests
{
    [Fact]
    public void Aggro_DecaysByHalfLife_StacksAndPicksHeaviestAccepted()
    {
        // With a 6 s half-life, id 1's 4 at t = 0 decays to 2 by t = 6, and the new 1 makes 3,
        // above id 2's 2.5; filtering out id 1 leaves id 2.
        var t = new AggroTable(6f);
        t.Add(1, 4f, 0f);
        t.Add(1, 1f, 6f); // 4 halved to 2, plus 1
        t.Add(2, 2.5f, 6f);
        Assert.True(t.TryGetTop(6f, out int id, out float w, null));
        Assert.Equal(1, id);
        Assert.Equal(3f, w, 3);
        Assert.True(t.TryGetTop(6f, out id, out _, i => i != 1));
        Assert.Equal(2, id);
        // 3 x 0.5^(t/6) from t = 6 falls under the 0.1 floor at about t = 35.
        Assert.True(t.Has(1, 34f));
        Assert.False(t.Has(1, 36f));
        Assert.False(t.TryGetTop(60f, out _, out _, null));
        t.HalfLifeSeconds = 60f; // a changed half-life applies to the entries already held
        // With a 60 s half-life, 30 s of decay leaves about 2.1, far above the floor.
        Assert.True(t.Has(1, 36f));
    }

    [Theory]
    [InlineData(2f, 2.4f, false)] // within the margin
    [InlineData(2f, 2.6f, true)]
    [InlineData(0f, 0.5f, true)]  // no current target
    [InlineData(2f, 0f, false)]   // nothing to switch to
    public void Aggro_SwitchNeedsAClearLead(float current, float top, bool switches)
    {
        // From 2, a top of 2.4 does not switch and 2.6 does; with no current weight any top
        // switches, and with no top nothing does.
        var t = new AggroTable(6f);
        if (current > 0f) t.Add(1, current, 0f);
        if (top > 0f) t.Add(2, top, 0f);
        Assert.Equal(switches, t.ShouldSwitch(1, 2, 0f));
        // Switching to the current target is never reported.
        Assert.False(t.ShouldSwitch(2, 2, 0f));
    }

    [Fact]
    public void Cooldown_BlocksUntilTime_PruneDropsOnlyExpired()
    {
        // Block takes an id and the time it ends: at 5, pruning drops id 2, which ended at 3, and
        // keeps id 1, which is free from exactly 10.
        var c = new CooldownSet();
        c.Block(1, 10f);
        c.Block(2, 3f);
        c.Prune(5f);
        Assert.True(c.IsBlocked(1, 9.9f));
        Assert.False(c.IsBlocked(1, 10f));
        Assert.False(c.IsBlocked(2, 2f));
        c.Block(2, 30f);
        Assert.True(c.IsBlocked(2, 20f));
        c.Clear();
        Assert.False(c.IsBlocked(2, 20f));
    }

    [Fact]
    public void AttackerWindow_CountsDistinctIdsWithinWindow()
    {
        // At 2, ids 1 and 2 are both within 6 s; at 7.5, only id 1's hit at 2 remains, while id
        // 2's hit at 1 has fallen out.
        var w = new DistinctAttackerWindow();
        w.Register(1, 0f);
        w.Register(2, 1f);
        w.Register(1, 2f);
        Assert.Equal(2, w.Count(2f, 6f));
        Assert.Equal(1, w.Count(7.5f, 6f));
        w.Clear();
        Assert.Equal(0, w.Count(2f, 6f));
    }

    [Fact]
    public void Regeneration_CapsAtWhatIsMissing_NewDamageDropsTheFraction()
    {
        var r = new RegenerationTracker();
        // 100 s at 1% of 18 would give 18 points, but only the 1 missing point is returned.
        Assert.Equal(1, r.Tick(100f, 300f, 0f, 17, 18, 8f, 0.01f));
        r.Tick(5f, 300f, 0f, 10, 18, 8f, 0.01f); // 0.9 accrued
        // Damage at 300 restarts the 8 s delay and drops the 0.9 held, so at 309 only 1 s counts:
        // 0.18, returning 0 rather than 1.
        Assert.Equal(0, r.Tick(1f, 301f, 300f, 10, 18, 8f, 0.01f));
        Assert.Equal(0, r.Tick(1f, 309f, 300f, 10, 18, 8f, 0.01f));
    }

    /// <summary>
    /// An empty type used only as a stun source key.
    /// </summary>
    private sealed class FlashSource { }

    [Fact]
    public void TimedStuns_ShrinkPerSourceType_AdaptOnce()
    {
        // The same source type gives factors 1, 0.6, then 0 with adaptation reported once; later
        // stuns stay at 0, and another type starts again at 1.
        var s = new TimedStunExposure();
        var seen = Enumerable.Range(0, 4).Select(_ => (s.Register(typeof(FlashSource), out bool adapted), adapted)).ToArray();
        Assert.Equal(new[] { (1f, false), (0.6f, false), (0f, true), (0f, false) }, seen);
        Assert.Equal(1f, s.Register(typeof(TimedStunExposure), out bool other));
        Assert.False(other);
    }

    [Theory]
    [InlineData(-1, true)]
    [InlineData(12, true)] // investigating does not block it
    [InlineData(0, false)]
    [InlineData(1, false)]
    [InlineData(3, false)]
    [InlineData(5, false)]
    [InlineData(6, false)]
    [InlineData(7, false)]
    [InlineData(8, false)]
    [InlineData(9, false)]
    [InlineData(10, false)]
    [InlineData(11, false)]
    [InlineData(13, false)]
    [InlineData(14, false)]
    public void Ambush_NeedsEveryCondition(int flip, bool expected)
    {
        // The baseline sits exactly on each threshold: day 0.5 of 0.5, contact lost 10 s of 10, no cooldown.
        bool F(int i) => flip == i;
        // Index -1 flips nothing, so every threshold is met exactly and the ambush triggers; each
        // other index breaks one condition, except 12, which is allowed.
        Assert.Equal(expected, ShadowAmbushLogic.CanTriggerAmbush(!F(0), F(1) ? 0.49f : 0.5f, 0.5f,
            F(3) ? 9.9f : 10f, 10f, F(5) ? 0.1f : 0f, F(6), F(7), F(8), F(9), F(10), F(11), F(12), F(13), F(14)));
    }

    [Fact]
    public void Submerge_SinksDarkensAndHides()
    {
        // Over 2.6 s the model sinks from 0 to -4.4 and hides, the coat goes from 1 to 0, the pool
        // grows from 0 to 1, and droplets fall only mid-way.
        var s = new SubmergeTimeline(2.6f);
        Assert.Equal((0f, true, 1f, 0f, false), (s.ModelOffset(0f), s.IsModelVisible(0f), s.ShadowCoat(0f), s.PoolScale(0f), s.IsFinished(0f)));
        Assert.Equal((-4.4f, false, 0f, 1f, true), (s.ModelOffset(2.6f), s.IsModelVisible(2.6f), s.ShadowCoat(2.6f), s.PoolScale(2.6f), s.IsFinished(2.6f)));
        Assert.True(s.ModelOffset(1f) < 0f && s.ModelOffset(2f) < s.ModelOffset(1f));
        Assert.True(s.DropletRate(1.3f) > 0f);
        Assert.Equal(0f, s.DropletRate(2.6f), 3);
        // The timeline scales with its duration: t = 2 of 5.2 s equals t = 1 of 2.6 s.
        Assert.Equal(s.ModelOffset(1f), new SubmergeTimeline(5.2f).ModelOffset(2f), 4);
    }

    [Fact]
    public void Summon_RisesTurnsWheelAndStretchesWithDuration()
    {
        // For 4.8 s, the marks fall at 0.25, 0.625, 0.6875 and 0.8125 of the duration; 9.6 s
        // doubles them, so the emergence ends at 6.
        var s = new SummonTimeline(4.8f);
        Assert.Equal(new[] { 1.2, 3.0, 3.3, 3.9 }, new[] { s.EmergeStart, s.EmergeEnd, s.WheelStart, s.RoarTime }
            .Select(v => System.Math.Round(v, 4)));
        Assert.Equal((-4.4f, -4.4f, 0f), (s.ModelOffset(0f), s.ModelOffset(1.2f), s.ModelOffset(3f)));
        Assert.True(s.ModelOffset(2.1f) > -4.4f && s.ModelOffset(2.1f) < 0f);
        Assert.Equal((false, true), (s.IsModelVisible(1.1f), s.IsModelVisible(1.2f)));
        Assert.Equal((0f, 0f, 1f), (s.ShadowCoat(2f), s.ShadowCoat(3f), s.ShadowCoat(4.8f)));
        Assert.Equal((0f, 1f, 1f, 0f), (s.PoolScale(0f), s.PoolScale(1.2f), s.PoolScale(3f), s.PoolScale(4.8f)));
        Assert.Equal((0f, 0f), (s.DropletRate(1f), s.DropletRate(3.5f)));
        Assert.True(s.DropletRate(2.1f) > 0f);
        // The wheel gains no extra angle before 3.3 s, and 45° just past the roar at 3.9 s.
        Assert.Equal(0f, s.WheelExtraAngle(3.29f));
        Assert.Equal(45f, s.WheelExtraAngle(3.91f));
        Assert.Equal((false, true), (s.IsFinished(4.7f), s.IsFinished(4.8f)));
        var slow = new SummonTimeline(9.6f);
        Assert.Equal(6f, slow.EmergeEnd, 4);
        Assert.Equal(s.WheelExtraAngle(3.6f), slow.WheelExtraAngle(7.2f), 3);
    }

    [Theory]
    [InlineData(false, 200f, 9f, 500f, EngageVerdict.TargetGone)]
    [InlineData(true, 200f, 9f, 500f, EngageVerdict.TimedOut)]
    [InlineData(true, 120f, 8f, 500f, EngageVerdict.Unreachable)]
    [InlineData(true, 120f, 7f, 500f, EngageVerdict.TooFar)]
    [InlineData(true, 120f, 7f, 290f, EngageVerdict.None)]
    public void Engagement_EndsInOrder(bool pursuing, float elapsed, float unreachable, float distance, EngageVerdict expected) =>
        Assert.Equal(expected, EnemyEngagementPolicy.EvaluateOldBird(pursuing, elapsed, 120f, unreachable, 8f, distance, 290f));

    [Fact]
    public void Growth_StepsOutdoorsTowardOldBirdHeightAndLandsExactly()
    {
        // 6 over 2, times 1.5, gives 4.5; a result under 1 and an infinite scale both give 1, and
        // the scale applies only when the flag is true.
        Assert.Equal(4.5f, GrowthMath.ScaleForOldBird(6f, 2f, 1.5f), 4);
        Assert.Equal((1f, 1f), (GrowthMath.ScaleForOldBird(1f, 2f, 1.5f), GrowthMath.SanitizeScale(float.PositiveInfinity)));
        Assert.Equal((1.4f, 1f), (GrowthMath.EffectiveScale(1.4f, true), GrowthMath.EffectiveScale(1.4f, false)));

        float earned = 1f;
        // Each step grows the earned scale toward 1.5; it is under 1.5 after five steps, exactly
        // 1.5 at the sixth, and it never shrinks toward a lower target.
        var steps = Enumerable.Range(0, 7).Select(_ => earned = GrowthMath.NextEarnedScale(earned, 1.5f, 6)).ToArray();
        Assert.True(steps[4] < 1.5f);
        Assert.Equal(1.5f, steps[5]);
        Assert.Equal(1.5f, steps[6]);
        Assert.Equal(1.5f, GrowthMath.NextEarnedScale(1.5f, 1.2f, 6)); // never shrinks

        float current = 1f, time = 0f;
        while (current != 1.5f && time < 10f)
        {
            // At rate 2 with 1/60 s steps, 1 reaches exactly 1.5 in about 1.5 to 2.5 s; a rate of
            // 0 jumps straight to the target.
            current = GrowthMath.Approach(current, 1.5f, 1f / 60f, 2f);
            time += 1f / 60f;
        }
        Assert.InRange(time, 1.5f, 2.5f);
        Assert.Equal(1.5f, GrowthMath.Approach(1f, 1.5f, 0.01f, 0f));
    }

    [Theory]
    [InlineData(false, 1f, 1f)]
    [InlineData(true, 1.5f, 3f)]
    public void OldBirdStrike_SlamCountsDoubleAndScales(bool slam, float scale, float expected) =>
        Assert.Equal(expected, OldBirdDurability.StrikeDamage(slam, scale));
}
