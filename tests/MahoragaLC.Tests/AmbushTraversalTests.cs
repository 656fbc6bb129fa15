/*
 * Drives MahoragaAI through the Host harness in simulated time to check three things: the late-day
 * shadow ambush (sinking on a heard noise, warping to it, resurfacing and cooling down), crossing
 * nav-mesh gaps and off-mesh jump links, and boarding the landed ship outdoors. Each test builds
 * its own Host in a using block, starts a round, and only then edits MahoragaConfig.Current values
 * and scene objects. Conditions are polled with RunUntil, and private fields are set through
 * reflection. ClientSyncTests imports these static helpers with using static, so changes to their
 * signatures or timing affect both files.
 */
using System;
using System.Reflection;
using MahoragaLC.AI;
using MahoragaLC.Config;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace MahoragaLC.Tests;

/// <summary>The shadow ambush, gap and link jumps, boarding the landed ship.</summary>
public class AmbushTraversalTests
{
    /// <summary>
    /// Floor height for indoor scenes. EnemyFightTests treats any y below -100 as inside.
    /// </summary>
    private const float Y = -200f;

    /// <summary>
    /// Checks done before each 0.1 s step and once more after the loop, so a condition first met on
    /// the last step still counts. For example, seconds = 2 gives about 20 steps. A test that
    /// expects false waits the whole time.
    /// </summary>
    internal static bool RunUntil(Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds && !done(); t += 0.1f) Host.Run(0.1f);
        return done();
    }

    /// <summary>
    /// A misspelled field name makes GetField return null, so SetValue throws a
    /// NullReferenceException instead of silently doing nothing.
    /// </summary>
    internal static void Set(MahoragaAI ai, string field, object value) =>
        typeof(MahoragaAI).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ai, value);

    /// <summary>Late in the day, summoned, then out of contact for the lost-sight delay (2 s).</summary>
    internal static MahoragaAI LateDayPatrol(Host host, float dayProgress = 0.7f)
    {
        host.StartRound();
        TimeOfDay.Instance.normalizedTimeOfDay = dayProgress;
        MahoragaConfig.Current.ShadowAmbushLostSightDelay.Value = 2f;
        var ai = host.Spawn(new Vector3(0f, Y, 0f));
        // 7.5 s covers the summon sequence and the 2 s lost-sight delay set above, so the ambush
        // is armed on return.
        Host.Run(7.5f);
        return ai;
    }

    internal static Vector3 Noise(MahoragaAI ai, float distance)
    {
        // The noise goes toward the origin side of the AI. At x = 3 with distance 12, it lands at
        // x = -9, so it stays near the floor the AI stands on.
        var at = ai.transform.position + (ai.transform.position.x > 0f ? Vector3.left : Vector3.right) * distance;
        RoundManager.Instance.PlayAudibleNoise(at, 30f, 1f);
        return at;
    }

    [Fact]
    public void ShadowAmbush_SubmergesWarpsToTheSoundSummonsAgainThenCoolsDown()
    {
        using var host = new Host();
        var ai = LateDayPatrol(host);
        var pivot = ai.transform.Find("SummonOffset");
        var body = ai.GetComponentInChildren<SkinnedMeshRenderer>(true);
        var noise = Noise(ai, 12f);
        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == (int)MahoragaState.Submerging, 2f));
        // The hit lands while it is submerging. The next line asserts enemyHP is still the full
        // 18, so damage is ignored during the ambush.
        ai.HitEnemy(5, host.Player);
        Assert.Equal(18, ai.enemyHP);
        Host.Run(1.5f);
        Assert.True(pivot.localPosition.y < -0.5f && ai.IsSubmerging);
        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == (int)MahoragaState.Summoning, 1.5f));
        Assert.False(body.enabled);
        // Once Summoning starts, the AI sits within 0.1 m of the noise point, which shows it
        // warped rather than walked.
        Assert.True(Vector3.Distance(ai.transform.position, noise) < 0.1f);
        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == (int)MahoragaState.Patrolling, 5f));
        Assert.True(body.enabled);
        Host.Run(2.5f);
        Noise(ai, 12f);
        // After 2.5 s of patrol, a fresh noise at the same distance must not start another
        // submerge within 3 s: the cooldown is still running.
        Assert.False(RunUntil(() => ai.IsSubmerging, 3f));
    }

    [Theory]
    [InlineData(0.5f, 12f, false)] // too early in the day
    [InlineData(0.7f, 3f, false)]  // the sound is under 5 m away
    [InlineData(0.7f, 12f, true)]  // a living Old Bird on its side, out of its seek range
    public void ShadowAmbush_StaysPut(float dayProgress, float distance, bool oldBird)
    {
        using var host = new Host();
        var ai = LateDayPatrol(host, dayProgress);
        if (oldBird)
        {
            var bird = new GameObject("OldBird").AddComponent<RadMechAI>();
            bird.transform.position = new Vector3(1000f, Y, 0f);
            // The bird is only listed in SpawnedEnemies at x = 1000 and never spawned through the
            // round; being alive in that list is enough to hold the ambush back.
            host.Round.SpawnedEnemies.Add(bird);
        }
        Noise(ai, distance);
        Assert.False(RunUntil(() => ai.IsSubmerging, 3f));
    }

    private static void Floor(float x0, float x1, float y = Y, float z = 10f)
    {
        // The nav-mesh rectangle is at height y. The collider's top face matches it (centre y -
        // 0.5, height 1), so physics ground and nav surface agree. For example, Floor(-20, 0)
        // gives a 20 x 1 x 20 box centred at x = -10.
        NavMesh.AddRectangle(new Vector3(x0, y, -z), new Vector3(x1, y, z));
        var box = new GameObject("Floor").AddComponent<BoxCollider>();
        box.transform.position = new Vector3((x0 + x1) / 2f, y - 0.5f, 0f);
        box.size = new Vector3(x1 - x0, 1f, 2f * z);
    }

    /// <summary>Two floors with a gap from x = 0 to x = gapEnd; it patrols toward the one node beyond.</summary>
    private static MahoragaAI PatrolToGap(Host host, float gapEnd)
    {
        host.StartRound();
        // The summon is disabled so patrolling starts at once.
        MahoragaConfig.Current.EnableSummonSequence.Value = false;
        // The default nav mesh is cleared so that only the two floors exist and the gap has no
        // walkable path.
        NavMesh.RemoveAllNavMeshData();
        Floor(-20f, 0f);
        Floor(gapEnd, 20f);
        var node = new GameObject("Node");
        node.transform.position = new Vector3(15f, Y, 0f);
        // The single node at x = 15 lies past the gap, so any patrol route must cross it from the
        // spawn at x = -6.
        host.Round.insideAINodes = new[] { node };
        var ai = host.Spawn(new Vector3(-6f, Y, 0f));
        Host.Run(0.1f);
        return ai;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Traversal_JumpsAGapOnPatrol_BlockedMidAirReturnsToTheStart(bool blocked)
    {
        using var host = new Host();
        var ai = PatrolToGap(host, 2f);
        // Rising 0.3 m above the floor marks the start of the jump. The take-off x is recorded
        // right after.
        Assert.True(RunUntil(() => ai.transform.position.y > Y + 0.3f, 3f));
        var start = ai.transform.position.x;
        if (blocked)
        {
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.transform.position = new Vector3(start + 1.2f, Y + 2f, 0f);
            // The wall stands 1.2 m past the take-off point, is 4 m tall and spans the whole 20 m
            // floor depth, so the arc cannot clear or avoid it.
            wall.size = new Vector3(0.2f, 4f, 20f);
        }
        float top = Y;
        // The increment clause runs after each step, so top records the highest y over eight 0.1 s
        // steps (0.8 s).
        for (int i = 0; i < 8; i++, top = Mathf.Max(top, ai.transform.position.y)) Host.Run(0.1f);
        // After 0.8 s it is back at floor height to 3 decimals either way. A blocked jump must
        // have dropped back on the near floor (x < 0); a free one must have peaked over 0.8 m up
        // and then walk past x = 5.
        Assert.Equal(Y, ai.transform.position.y, 3);
        if (blocked) Assert.True(ai.transform.position.x < 0f);
        else
        {
            Assert.True(top > Y + 0.8f);
            Assert.True(RunUntil(() => ai.transform.position.x > 5f, 2f));
        }
    }

    [Theory]
    [InlineData(3.5f, true)]
    [InlineData(5.5f, false)] // beyond an indoor jump's 3.5 m reach
    public void Traversal_TakesAJumpLinkOrRefusesItFor4Seconds(float end, bool jumps)
    {
        using var host = new Host();
        // The far floor starts 0.5 m short of the link's end. For example, end 3.5 gives a floor
        // from x = 3, leaving only the link as a way across.
        var ai = PatrolToGap(host, end - 0.5f);
        NavMesh.AddOffMeshLink(new Vector3(0f, Y, 0f), new Vector3(end, Y, 0f));
        // The bit of the "Jump" nav area within the agent's areaMask. Clearing it is how a refused
        // link shows up.
        int jumpBit = 1 << NavMesh.GetAreaFromName("Jump");
        Assert.True(RunUntil(() => ai.agent.isOnOffMeshLink, 3f));
        float reached = Time.time;
        if (jumps)
        {
            Assert.True(RunUntil(() => ai.transform.position.x > end + 0.5f, 2f));
            Assert.False(ai.agent.isOnOffMeshLink);
            return;
        }
        // On refusal, the Jump bit is cleared within 0.5 s, the agent is off the link and it stays
        // on the near side.
        Assert.True(RunUntil(() => (ai.agent.areaMask & jumpBit) == 0, 0.5f));
        Assert.False(ai.agent.isOnOffMeshLink);
        Assert.True(ai.transform.position.x <= 0f);
        // The bit must stay cleared until 3.8 s after reaching the link and return within the next
        // 0.6 s. For example, reaching at t = 10 means off until 13.8 and back by about 14.4,
        // which brackets the 4 s.
        Assert.False(RunUntil(() => (ai.agent.areaMask & jumpBit) != 0, reached + 3.8f - Time.time));
        Assert.True(RunUntil(() => (ai.agent.areaMask & jumpBit) != 0, 0.6f));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Traversal_GrownOutdoorsBoardsTheLandedShipAndLeaves(bool liftOff)
    {
        using var host = new Host();
        host.StartRound(outside: true);
        MahoragaConfig.Current.EnableSummonSequence.Value = false;
        var round = host.StartOfRound;
        round.elevatorTransform = new GameObject("HangarShip").transform;
        var deck = new GameObject("Deck").AddComponent<BoxCollider>();
        deck.transform.SetParent(round.elevatorTransform, false);
        deck.transform.position = new Vector3(-5f, 0.5f, 0f);
        // The deck's top face is at y = 1 (centre 0.5, height 1), which is why boarding is
        // detected as y > 0.99.
        deck.size = new Vector3(10f, 1f, 6f);
        var bounds = new GameObject("ShipBounds").AddComponent<BoxCollider>();
        bounds.isTrigger = true;
        bounds.transform.position = new Vector3(-5f, 2.5f, 0f);
        bounds.size = new Vector3(10f, 5f, 6f);
        // The trigger covers x from -10 to 0 and y from 0 to 5, i.e. the ship interior above the
        // deck.
        round.shipBounds = bounds;
        round.shipDoorNode = new GameObject("DoorNode").transform;
        round.shipDoorNode.position = new Vector3(0f, 1f, 0f);
        round.shipHasLanded = true;
        var ai = host.Spawn(new Vector3(4f, 0f, 0f));
        // Stored growth, then 2.5 s of running, lets ScaleFactor reach at least 1.3; boarding is
        // tested only for a grown AI.
        Set(ai, "_growthEarned", 1.5f);
        Host.Run(2.5f);
        Assert.True(ai.ScaleFactor >= 1.3f);
        // The warp puts it back at (4, 0, 0) after growing, so the noise on the deck is what draws
        // it aboard.
        ai.agent.Warp(new Vector3(4f, 0f, 0f));
        RoundManager.Instance.PlayAudibleNoise(new Vector3(-2f, 1f, 0f), 20f, 1f);
        // Aboard means standing on the deck top with its agent disabled, i.e. moved there without
        // the nav agent.
        Assert.True(RunUntil(() => ai.transform.position.y > 0.99f && !ai.agent.enabled, 1.5f));
        Assert.True(ai.transform.position.x < 0f);
        float landed = Time.time;
        if (liftOff) round.shipIsLeaving = true;
        Host.Run(0.1f);
        if (liftOff)
        {
            // When the ship starts leaving, within 0.1 s it is back exactly at (4, 0, 0), the
            // point it set off from, with its agent on and patrolling.
            Assert.Equal(new Vector3(4f, 0f, 0f), ai.transform.position);
            Assert.True(ai.agent.enabled && ai.currentBehaviourStateIndex == (int)MahoragaState.Patrolling);
            return;
        }
        // Without lift-off, it stays on the deck for at least 2.2 s after arriving, then
        // re-enables its agent within 1 s at that same starting point.
        Assert.False(RunUntil(() => ai.transform.position.y < 0.99f, landed + 2.2f - Time.time));
        Assert.True(RunUntil(() => ai.agent.enabled, 1f));
        Assert.Equal(new Vector3(4f, 0f, 0f), ai.transform.position);
    }
}
