// The start: the host's part only. BepInEx loads the plug-in from BepInEx/plugins, then a round is
// hosted with one player, Mahoraga is spawned from the type the plug-in registered, and a few
// seconds of frames run; the log shows the load, the summon and the patrol.
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

Paths.SetRoot(Path.Combine(AppContext.BaseDirectory, "BepInEx"));
Chainloader.Start();
foreach (var info in Chainloader.PluginInfos.Values)
    Console.WriteLine($"{info} from {Path.GetRelativePath(AppContext.BaseDirectory, info.Location)}");

var managers = new GameObject("Managers");
managers.AddComponent<NetworkManager>().StartHost();
var startOfRound = managers.AddComponent<StartOfRound>();
var round = managers.AddComponent<RoundManager>();
managers.AddComponent<TimeOfDay>();
managers.AddComponent<HUDManager>();
managers.AddComponent<SoundManager>();
managers.AddComponent<GameNetworkManager>();
NavMesh.AddRectangle(new Vector3(-30f, -200f, -30f), new Vector3(30f, -200f, 30f));
round.insideAINodes = new[] { new Vector3(-20f, -200f, -20f), new Vector3(20f, -200f, 20f) }
    .Select(p => { var node = new GameObject("AINode"); node.transform.position = p; return node; }).ToArray();
var player = new GameObject("Player").AddComponent<PlayerControllerB>();
player.isInsideFactory = true;
player.transform.position = new Vector3(6f, -200f, 0f);
startOfRound.allPlayerScripts = new[] { player };
GameNetworkManager.Instance.localPlayerController = player;

var type = Enemies.spawnableEnemies.First(e => e.spawnType == Enemies.SpawnType.Default).enemy;
round.SpawnEnemyGameObject(new Vector3(0f, -200f, 0f), 0f, 0, type).TryGet(out NetworkObject spawned);
var ai = spawned.GetComponent<EnemyAI>();
var model = spawned.transform.Find("SummonOffset");
Console.WriteLine($"Spawned {type.enemyName} (power {type.PowerLevel}, max {type.MaxCount})");
for (int i = 0; i < 7; i++)
{
    Frame.Run(1f, 0.02f);
    Console.WriteLine($"t={Time.time:F1}s state={ai.currentBehaviourState.name} model y={model.localPosition.y:F2} " +
                      $"position={ai.transform.position} hp={ai.enemyHP} camera shakes={HUDManager.Instance.Shakes.Count}");
}
foreach (var source in spawned.GetComponentsInChildren<AudioSource>(true).Where(s => s.Played.Count > 0))
    Console.WriteLine($"{source.name} played: {string.Join(", ", source.Played.Select(p => p.Clip.name).Distinct())}");
