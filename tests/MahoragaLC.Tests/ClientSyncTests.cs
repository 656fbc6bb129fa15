using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MahoragaLC.AI;
using MahoragaLC.Config;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static MahoragaLC.Tests.AmbushTraversalTests;

namespace MahoragaLC.Tests;

/// <summary>
/// A client peer joining the host's round late: its own copy of Mahoraga on a NetworkManager started
/// as a client. The stand-in runs [ClientRpc]/[ServerRpc] methods as plain methods, so this wire
/// carries them between the two copies as Netcode's generated code would: the server's client RPCs
/// (to the client when it is among the targets), the client's server RPCs (with its id as sender).
/// </summary>
sealed class Wire : IDisposable
{
    private static MahoragaAI _server, _client;
    private static ulong _clientId;
    private static bool _relaying;
    private readonly Harmony _harmony = new("tests.wire");
    public readonly MahoragaAI Client;

    public Wire(Host host, MahoragaAI server, ulong clientId = 1)
    {
        var peer = new GameObject("ClientPeer");
        peer.SetActive(false); // no Awake: this process's Singleton stays the host's
        var network = peer.AddComponent<NetworkManager>();
        network.StartClient(clientId, host.Network);
        (_server, _clientId) = (server, clientId);
        foreach (var m in typeof(MahoragaAI).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        {
            if (m.IsDefined(typeof(ClientRpcAttribute))) _harmony.Patch(m, postfix: new HarmonyMethod(typeof(Wire), nameof(ToClient)));
            if (m.IsDefined(typeof(ServerRpcAttribute))) _harmony.Patch(m, prefix: new HarmonyMethod(typeof(Wire), nameof(ToServer)));
        }
        var copy = UnityEngine.Object.Instantiate(server.enemyType.enemyPrefab, server.transform.position, server.transform.rotation);
        Client = _client = copy.GetComponent<MahoragaAI>();
        network.SpawnReplica(copy.GetComponent<NetworkObject>(), server.NetworkObjectId);
    }

    private static void ToClient(MahoragaAI __instance, MethodBase __originalMethod, object[] __args)
    {
        if (__instance != _server || _relaying || __args.OfType<ClientRpcParams>().Any(p => p.Send.TargetClientIds?.Contains(_clientId) == false)) return;
        _relaying = true;
        try { __originalMethod.Invoke(_client, __args); } finally { _relaying = false; }
    }

    private static bool ToServer(MahoragaAI __instance, MethodBase __originalMethod, object[] __args)
    {
        if (__instance != _client) return true;
        __originalMethod.Invoke(_server, __args.Select(a => a is ServerRpcParams ? new ServerRpcParams { Receive = { SenderClientId = _clientId } } : a).ToArray());
        return false;
    }

    public void Dispose() => _harmony.UnpatchAll("tests.wire");
}

/// <summary>Job 19: a late joiner gets the server's state and running sequences; the host ignores its own sync.</summary>
public class ClientSyncTests
{
    private static float Sunk(MahoragaAI ai) => ai.transform.Find("SummonOffset").localPosition.y;

    [Fact]
    public void ClientSync_LateJoinerEntersTheRunningSummonThenFollowsStateAndTarget()
    {
        using var host = new Host();
        host.StartRound();
        var ai = host.Spawn(new Vector3(0f, -200f, 0f));
        Host.Run(2f);
        using var wire = new Wire(host, ai);
        var client = wire.Client;
        Host.Run(0.1f);
        Assert.True(client.IsSummoning && client.currentBehaviourStateIndex == (int)MahoragaState.Summoning);
        Assert.True(Sunk(client) < -0.5f);
        Assert.Equal(Sunk(ai), Sunk(client), 3);
        Assert.True(RunUntil(() => ai.currentBehaviourStateIndex == (int)MahoragaState.Patrolling, 3f));
        Host.Run(0.1f);
        Assert.False(client.IsSummoning);
        Assert.Equal((int)MahoragaState.Patrolling, client.currentBehaviourStateIndex);
        Assert.Equal(ai.wheelBone.localRotation, client.wheelBone.localRotation);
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
        Host.Run(7f);
        ai.HitEnemy(3, host.Player);
        for (int i = 0; i < 3; i++)
        {
            ai.SetEnemyStunned(true, 3f);
            Host.Run(0.3f);
        }
        Assert.True(ai.enemyHP < 18 && ai.stunNormalizedTimer > 1f && ai.ScaleFactor > 1.39f);
        using var wire = new Wire(host, ai);
        var client = wire.Client;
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
        using var wire = new Wire(host, ai);
        Host.Run(0.02f);
        Assert.True(wire.Client.IsSubmerging && Sunk(wire.Client) < -0.3f);
        Assert.Equal(Sunk(ai), Sunk(wire.Client), 3);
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
        if (rpc == 0) ai.ApplyFullSyncClientRpc((int)MahoragaState.Chasing, 7, 3, 2, 4, true, 2f);
        if (rpc == 1) ai.ApplySummonSyncClientRpc(1f, 4.8f);
        if (rpc == 2) ai.ApplySubmergeSyncClientRpc(1f, 2.6f);
        Host.Run(0.1f);
        Assert.False(ai.isEnemyDead || ai.IsSummoning || ai.IsSubmerging);
        Assert.Equal((18, 1f, (int)MahoragaState.Patrolling), (ai.enemyHP, ai.ScaleFactor, ai.currentBehaviourStateIndex));
    }
}
