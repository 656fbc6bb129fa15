/*
 * Checks that a client copy made by host.Join mid-round matches the server after a single short
 * step. Summon and submerge depth, behaviour state, target, HP, growth, the running stun timer and
 * the wheel rotation must all match, so the copy joins a sequence part-way rather than starting it
 * over. It reuses the RunUntil, Set, LateDayPatrol and Noise helpers from AmbushTraversalTests.
 * The last test calls the three sync client RPCs on the host's own instance and expects none of
 * their values to be applied.
 */
using System.Linq;
using MahoragaLC.AI;
using MahoragaLC.Config;
using UnityEngine;
using Xunit;
using static MahoragaLC.Tests.AmbushTraversalTests;

namespace MahoragaLC.Tests;

/// <summary>A late joiner gets the server's state and running sequences; the host ignores its own sync.</summary>
public class ClientSyncTests
{
    /// <summary>
    /// Both the summon and the submerge lower this pivot. Equal depths on host and client to 3
    /// decimals mean the client entered at the same point of the sequence.
    /// </summary>
    private static float Sunk(MahoragaAI ai) => ai.transform.Find("SummonOffset").localPosition.y;

    [Fact]
    public void ClientSync_LateJoinerEntersTheRunningSummonThenFollowsStateAndTarget()
    {
        using var host = new Host();
        host.StartRound();
        var ai = host.Spawn(new Vector3(0f, -200f, 0f));
        // With the summon left enabled, 2 s in the sequence is still running when the client
        // joins.
        Host.Run(2f);
        var client = host.Join(ai);
        // One 0.1 s step is enough for the join sync to reach the copy.
        Host.Run(0.1f);
        Assert.True(client.IsSummoning && client.currentBehaviourStateIndex == (int)MahoragaState.Summoning);
        Assert.True(Sunk(client) < -0.5f);
        Assert.Equal(Sunk(ai), Sunk(client), 3);
        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == (int)MahoragaState.Patrolling, 3f));
        Host.Run(0.1f);
        Assert.False(client.IsSummoning);
        Assert.Equal((int)MahoragaState.Patrolling, client.currentBehaviourStateIndex);
        Assert.Equal(ai.wheelBone.localRotation, client.wheelBone.localRotation);
        // The copy follows the host's patrol and steps on its own body source, feet alternating.
        Vector3 start = ai.transform.position;
        Host.Run(6f);
        Assert.True(Vector3.Distance(ai.transform.position, start) > 5f);
        Assert.True(Vector3.Distance(ai.transform.position, client.transform.position) < 2f);
        var steps = client.transform.Find("BodySFXSource").GetComponent<AudioSource>().Played
            .Select(p => p.Clip.name).Where(n => n.StartsWith("mahoraga_footstep")).ToList();
        // At least two footsteps must play, and no two in a row may use the same clip, which is
        // how alternating feet are checked.
        Assert.True(steps.Count >= 2 && steps.Zip(steps.Skip(1)).All(s => s.First != s.Second));
        // Putting the player 0.5 m from the host's AI makes it pick a target. The copy must show
        // the same player and state within 1 s.
        host.Player.transform.position = ai.transform.position + Vector3.right * 0.5f;
        Assert.True(RunUntil(() => client.targetPlayer == host.Player, 1f));
        Assert.Contains(client.currentBehaviourStateIndex, new[] { (int)MahoragaState.Chasing, (int)MahoragaState.Attacking });
        Assert.Equal(ai.currentBehaviourStateIndex, client.currentBehaviourStateIndex);
    }

    [Fact]
    public void ClientSync_LateJoinerGetsHpWheelGrowthAndTheRunningTimedStun()
    {
        using var host = new Host();
        host.StartRound(outside: true);
        var ai = host.Spawn(Vector3.zero);
        Set(ai, "_growthEarned", 1.4f);
        // 7 s lets the summon and the stored 1.4 growth finish before damage and stuns are
        // applied.
        Host.Run(7f);
        ai.HitEnemy(3, host.Player);
        for (int i = 0; i < 3; i++)
        {
            // Three 3 s stuns 0.3 s apart leave a stun still running, with its timer above 1, when
            // the client joins.
            ai.SetEnemyStunned(true, 3f);
            Host.Run(0.3f);
        }
        Assert.True(ai.enemyHP < 18 && ai.stunNormalizedTimer > 1f && ai.ScaleFactor > 1.39f);
        var client = host.Join(ai);
        // A single 0.02 s step. The stun timer is compared to 2 decimals because it keeps counting
        // down on both sides.
        Host.Run(0.02f);
        Assert.Equal(ai.enemyHP, client.enemyHP);
        Assert.Equal(ai.ScaleFactor, client.ScaleFactor);
        Assert.Equal(ai.stunNormalizedTimer, client.stunNormalizedTimer, 2);
        Assert.Equal(ai.currentBehaviourStateIndex, client.currentBehaviourStateIndex);
        Assert.Equal(ai.wheelBone.localRotation, client.wheelBone.localRotation);
        Assert.NotEqual(Quaternion.identity, client.wheelBone.localRotation);
    }

    [Fact]
    public void ClientSync_LateJoinerEntersTheRunningSubmerge()
    {
        using var host = new Host();
        var ai = LateDayPatrol(host);
        Noise(ai, 12f);
        Assert.True(RunUntil(() => ai.IsSubmerging, 2f));
        Host.Run(1f);
        var client = host.Join(ai);
        Host.Run(0.02f);
        Assert.True(client.IsSubmerging && Sunk(client) < -0.3f);
        Assert.Equal(Sunk(ai), Sunk(client), 3);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void ClientSync_TheHostIgnoresItsOwnSync(int rpc)
    {
        using var host = new Host();
        host.StartRound();
        MahoragaConfig.Current.EnableSummonSequence.Value = false;
        var ai = host.Spawn(new Vector3(0f, -200f, 0f));
        Host.Run(0.5f);
        // Each RPC carries values far from the host's own. The asserts below expect the host to
        // stay at 18 HP, scale 1 and Patrolling, alive and neither summoning nor submerging.
        if (rpc == 0) ai.ApplyFullSyncClientRpc((int)MahoragaState.Chasing, 7, 3, 2, 4, true, 2f);
        if (rpc == 1) ai.ApplySummonSyncClientRpc(1f, 4.8f);
        if (rpc == 2) ai.ApplySubmergeSyncClientRpc(1f, 2.6f);
        Host.Run(0.1f);
        Assert.False(ai.isEnemyDead || ai.IsSummoning || ai.IsSubmerging);
        Assert.Equal((18, 1f, (int)MahoragaState.Patrolling), (ai.enemyHP, ai.ScaleFactor, ai.currentBehaviourStateIndex));
    }
}
