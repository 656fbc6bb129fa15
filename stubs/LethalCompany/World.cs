// Stand-in for the game's (Lethal Company, Assembly-CSharp) round, ship, clock, HUD, sound and
// network managers, and the assets the enemy registers with: plain state the host's scene sets up.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

/// <summary>
/// Plain scene singletons, each setting Instance in Awake and clearing it in OnDestroy only if it
/// still points at itself, plus data-only assets.
/// </summary>
public enum ScreenShakeType { Small, Big }

public enum CauseOfDeath { Unknown, Blast, Mauling, Crushing }

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public float PowerLevel = 1f;
    public int MaxCount = 1;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public bool canBeStunned = true;
    public bool destroyOnDeath;
    public float stunTimeMultiplier = 1f;
    public GameObject nestSpawnPrefab;
    public bool requireNestObjectsToSpawn;
}

public class TerminalNode : ScriptableObject
{
    public int creatureFileID = -1;
    public string creatureName;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
}

public class ScanNodeProperties : MonoBehaviour
{
    public int creatureScanID = -1;
}

public class MineshaftElevatorController : NetworkBehaviour
{
    public bool elevatorMovingDown;
    public Transform elevatorBottomPointDoor;
    public Transform elevatorTopPoint;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public List<EnemyAI> SpawnedEnemies = new();
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public GameObject mapPropsContainer;
    public MineshaftElevatorController currentMineshaftElevator;
    public NavMeshHit navHit;
    public bool GotNavMeshPositionResult;

    private void Awake() => Instance = this;
    public override void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>The nearest walkable point within the radius, or the position itself when there is none.</summary>
    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default, float sampleRadius = 5f, int areaMask = -1)
    {
        GotNavMeshPositionResult = NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask);
        navHit = navMeshHit;
        return GotNavMeshPositionResult ? navMeshHit.position : pos;
    }

    /// <summary>Spawns an enemy as the game does: its type's prefab, instantiated, spawned on the network and listed.</summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        // enemyNumber is ignored and a null enemyType throws here; the game's method falls back to
        // the current level's enemy at index enemyNumber when no type is given.
        var go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var networkObject = go.GetComponentInChildren<NetworkObject>();
        networkObject.Spawn(true);
        var enemy = go.GetComponent<EnemyAI>();
        SpawnedEnemies.Add(enemy);
        return networkObject;
    }

    /// <summary>Tells every living enemy within range of a noise, as loud as it was.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        // Unlike the game, which finds listeners through a physics sphere query, this stub reaches
        // only the enemies listed in SpawnedEnemies.
        foreach (var enemy in SpawnedEnemies.ToList())
            if (enemy != null && !enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, noisePosition) <= noiseRange)
                enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool allPlayersDead;
    public bool inShipPhase;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool hangarDoorsClosed;
    public Transform elevatorTransform;
    public Collider shipBounds;
    public Transform shipDoorNode;
    public GameObject explosionPrefab;
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);

    private void Awake() => Instance = this;
    public override void OnDestroy() { if (Instance == this) Instance = null; }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public float normalizedTimeOfDay;
    private void Awake() => Instance = this;
    public override void OnDestroy() { if (Instance == this) Instance = null; }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    /// <summary>Every camera shake asked for, in order.</summary>
    public List<ScreenShakeType> Shakes { get; } = new();
    private void Awake() => Instance = this;
    public override void OnDestroy() { if (Instance == this) Instance = null; }
    /// <summary>
    /// The shake is only recorded; no camera moves, unlike the game's HUDManager.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType) => Shakes.Add(shakeType);
}

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance { get; private set; }
    public AudioMixer diageticMixer;
    private void Awake() => Instance = this;
    public override void OnDestroy() { if (Instance == this) Instance = null; }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>The game starts its network manager here; mods add their network prefabs after it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}
