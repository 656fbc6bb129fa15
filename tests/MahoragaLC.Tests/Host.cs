using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using MahoragaLC.AI;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

namespace MahoragaLC.Tests;

/// <summary>
/// The host's part, as the game does it: BepInEx's folders and chainloader, then a round with a
/// walkable floor and players; Mahoraga is spawned from the type the plug-in registered. Dispose
/// undoes the global state (patches, singletons, registries, time).
/// </summary>
public sealed class Host : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "mahoraga-tests-" + Guid.NewGuid().ToString("N"));
    public NetworkManager Network;
    public RoundManager Round;
    public StartOfRound StartOfRound;
    public PlayerControllerB Player;

    public Host(Action<string> beforeLoad = null, bool load = true)
    {
        Reset();
        Paths.SetRoot(Root);
        beforeLoad?.Invoke(Paths.ConfigPath);
        if (load) Load();
    }

    public string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");

    /// <summary>The chainloader loads LethalLib (a hard dependency), then the plug-in.</summary>
    public void Load(params string[] more) =>
        Chainloader.LoadPlugins(new[] { typeof(LethalLib.Plugin).Assembly.Location, typeof(Plugin).Assembly.Location }.Concat(more).ToArray());

    public EnemyType IndoorType => Enemies.spawnableEnemies.First(e => e.spawnType == Enemies.SpawnType.Default).enemy;

    /// <summary>A round hosted by this peer: network, round and ship managers, a floor and one player.</summary>
    public Host StartRound(bool outside = false)
    {
        var managers = new GameObject("Managers");
        Network = managers.AddComponent<NetworkManager>();
        Network.StartHost();
        StartOfRound = managers.AddComponent<StartOfRound>();
        Round = managers.AddComponent<RoundManager>();
        managers.AddComponent<TimeOfDay>();
        managers.AddComponent<HUDManager>();
        var sound = managers.AddComponent<SoundManager>();
        sound.diageticMixer = new AudioMixer { groups = new[] { new AudioMixerGroup { name = "SFX" } } };
        managers.AddComponent<GameNetworkManager>();
        float y = outside ? 0f : -200f;
        NavMesh.AddRectangle(new Vector3(-40f, y, -40f), new Vector3(40f, y, 40f));
        Round.insideAINodes = Nodes(y, "InsideNode");
        Round.outsideAINodes = Nodes(0f, "OutsideNode");
        Player = AddPlayer(new Vector3(30f, y, 30f), 0, !outside);
        GameNetworkManager.Instance.localPlayerController = Player;
        return this;
    }

    private static GameObject[] Nodes(float y, string name) =>
        new[] { new Vector3(-20f, y, -20f), new Vector3(20f, y, -20f), new Vector3(20f, y, 20f), new Vector3(-20f, y, 20f) }
            .Select(p => { var n = new GameObject(name); n.transform.position = p; return n; }).ToArray();

    public PlayerControllerB AddPlayer(Vector3 position, ulong id, bool inside)
    {
        var go = new GameObject("Player" + id) { layer = 3, tag = "Player" };
        go.transform.position = position;
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1f, 0f);
        box.size = new Vector3(0.6f, 2f, 0.6f);
        var player = go.AddComponent<PlayerControllerB>();
        player.playerClientId = id;
        player.isInsideFactory = inside;
        var camera = new GameObject("Camera").AddComponent<Camera>();
        camera.transform.SetParent(go.transform, false);
        camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.gameplayCamera = camera;
        StartOfRound.allPlayerScripts = StartOfRound.allPlayerScripts.Append(player).ToArray();
        return player;
    }

    /// <summary>Spawns Mahoraga from the registered type as the game spawns enemies.</summary>
    public MahoragaAI Spawn(Vector3 position, EnemyType type = null)
    {
        var reference = Round.SpawnEnemyGameObject(position, 0f, 0, type ?? IndoorType);
        reference.TryGet(out NetworkObject networkObject);
        return networkObject.GetComponent<MahoragaAI>();
    }

    /// <summary>A client peer joins the round: its copy of the server's Mahoraga is spawned on it, as a game client's is.</summary>
    public MahoragaAI Join(MahoragaAI server, ulong clientId = 1)
    {
        var peer = new GameObject("ClientPeer" + clientId);
        peer.SetActive(false); // no Awake: this process's Singleton stays the host's
        var network = peer.AddComponent<NetworkManager>();
        network.StartClient(clientId, Network);
        var copy = UnityEngine.Object.Instantiate(server.enemyType.enemyPrefab, server.transform.position, server.transform.rotation);
        network.SpawnReplica(copy.GetComponent<NetworkObject>(), server.NetworkObjectId);
        return copy.GetComponent<MahoragaAI>();
    }

    public static void Run(float seconds, float dt = 0.02f) => Frame.Run(seconds, dt);

    public static void Reset()
    {
        new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
        new Harmony(LethalLib.Plugin.ModGUID).UnpatchAll(LethalLib.Plugin.ModGUID);
        Frame.Reset();
        UnityEngine.Random.InitState(1);
        Chainloader.Reset();
        NavMesh.RemoveAllNavMeshData();
        Enemies.spawnableEnemies.Clear();
        LethalLib.Modules.NetworkPrefabs.registeredPrefabs.Clear();
        Utilities.fixedPrefabs.Clear();
        WalkieTalkie.Transmitted.Clear();
        BepInEx.Logging.Logger.Lines.Clear();
    }

    public void Dispose()
    {
        Reset();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
