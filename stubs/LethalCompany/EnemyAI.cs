// Stand-in for the game's (Lethal Company, Assembly-CSharp) enemy base class: state, the AI
// interval, movement to a destination, searches of the level's AI nodes, stuns, hits and death,
// and one enemy that fights others (the baboon hawk), written plainly from what its names say.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

[System.Serializable]
public class EnemyBehaviourState
{
    public string name;
}

/// <summary>A walk over the level's AI nodes, nearest unvisited first.</summary>
public class AISearchRoutine
{
    public bool inProgress;
    public bool loopSearch = true;
    public float searchWidth = 200f;
    public Vector3 searchCenter;
    public GameObject currentTargetNode;
    public List<GameObject> unsearchedNodes = new();
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public Animator creatureAnimator;
    public NavMeshAgent agent;
    public Transform eye;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public AudioClip dieSFX;
    public SkinnedMeshRenderer[] skinnedMeshRenderers = new SkinnedMeshRenderer[0];
    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex;
    public int previousBehaviourStateIndex;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public Vector3 prevDestination;
    public bool isEnemyDead;
    public int enemyHP = 3;
    public bool isOutside;
    public float AIIntervalTime = 0.2f;
    public float openDoorSpeedMultiplier = 1f;
    public float stunNormalizedTimer;
    public PlayerControllerB stunnedByPlayer;
    public int stunnedIndefinitely;
    public float postStunInvincibilityTimer;
    public AISearchRoutine currentSearch;
    public GameObject[] allAINodes = new GameObject[0];
    public Vector3 serverPosition;
    public NetworkObject thisNetworkObject;
    public float setDestinationToPlayerInterval;
    public float syncMovementSpeed = 0.15f;
    public Vector3 tempVelocity;
    public float previousYRotation;
    public float targetYRotation;
    public bool useSecondaryAudiosOnAnimatedObjects;
    public bool removedPowerLevel;
    public bool inSpecialAnimation;
    public int agentMask = NavMesh.AllAreas;
    public NavMeshPath path1;
    private float _intervalTimer;

    public virtual void Awake() { }

    public virtual void Start()
    {
        thisNetworkObject = NetworkObject;
        if (agent == null) agent = GetComponentInChildren<NavMeshAgent>();
        path1 = new NavMeshPath();
        serverPosition = transform.position;
        if (enemyType != null) isOutside = enemyType.isOutsideEnemy;
        allAINodes = RoundManager.Instance == null ? new GameObject[0]
            : isOutside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
        if (enemyBehaviourStates.Length > 0) currentBehaviourState = enemyBehaviourStates[0];
    }

    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (stunnedIndefinitely <= 0 && stunNormalizedTimer > 0f)
        {
            float multiplier = enemyType != null && enemyType.stunTimeMultiplier > 0f ? enemyType.stunTimeMultiplier : 1f;
            stunNormalizedTimer -= Time.deltaTime / multiplier;
            if (stunNormalizedTimer <= 0f) { stunNormalizedTimer = 0f; stunnedByPlayer = null; postStunInvincibilityTimer = 0.5f; }
        }
        else if (postStunInvincibilityTimer > 0f) postStunInvincibilityTimer -= Time.deltaTime;
        if (!IsOwner)
        {
            // A copy follows the owner's synced position and heading.
            transform.position = Vector3.SmoothDamp(transform.position, serverPosition, ref tempVelocity, syncMovementSpeed);
            transform.rotation = Quaternion.Euler(0f, Mathf.LerpAngle(transform.eulerAngles.y, targetYRotation, 15f * Time.deltaTime), 0f);
            return;
        }
        if (movingTowardsTargetPlayer && targetPlayer != null) NavigateTowardsTargetPlayer();
        if ((transform.position - serverPosition).magnitude > 1f) SyncPositionToClients();
        _intervalTimer += Time.deltaTime;
        if (_intervalTimer >= AIIntervalTime)
        {
            _intervalTimer = 0f;
            DoAIInterval();
        }
    }

    /// <summary>Moves the search on: a reached node counts as searched and the nearest unsearched one is next.</summary>
    public virtual void DoAIInterval()
    {
        if (currentSearch != null && currentSearch.inProgress) ContinueSearch(currentSearch);
        if (moveTowardsDestination && agent != null && agent.enabled && agent.isOnNavMesh)
        {
            prevDestination = destination;
            agent.SetDestination(destination);
        }
    }

    private void ContinueSearch(AISearchRoutine search)
    {
        if (search.currentTargetNode != null && Vector3.Distance(transform.position, search.currentTargetNode.transform.position) > 1.5f &&
            agent != null && agent.hasPath && agent.remainingDistance > 0.2f)
            return;
        if (search.currentTargetNode != null) search.unsearchedNodes.Remove(search.currentTargetNode);
        if (search.unsearchedNodes.Count == 0)
        {
            if (!search.loopSearch) { search.inProgress = false; return; }
            search.unsearchedNodes = allAINodes.Where(n => n != null && Vector3.Distance(n.transform.position, search.searchCenter) <= search.searchWidth).ToList();
            if (search.unsearchedNodes.Count == 0) return;
        }
        search.currentTargetNode = search.unsearchedNodes.OrderBy(n => Vector3.Distance(n.transform.position, transform.position)).First();
        SetDestinationToPosition(search.currentTargetNode.transform.position);
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        StopSearch(currentSearch);
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.searchCenter = startOfSearch;
        currentSearch.inProgress = true;
        currentSearch.currentTargetNode = null;
        currentSearch.unsearchedNodes = allAINodes.Where(n => n != null && Vector3.Distance(n.transform.position, startOfSearch) <= currentSearch.searchWidth).ToList();
        ContinueSearch(currentSearch);
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        search.inProgress = false;
        if (clear) { search.unsearchedNodes.Clear(); search.currentTargetNode = null; }
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath)
        {
            if (agent == null || !agent.CalculatePath(position, path1 ??= new NavMeshPath()) || path1.status != NavMeshPathStatus.PathComplete)
                return false;
        }
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = position;
        return true;
    }

    public virtual void NavigateTowardsTargetPlayer()
    {
        if (targetPlayer == null) return;
        if (setDestinationToPlayerInterval > 0f) { setDestinationToPlayerInterval -= Time.deltaTime; return; }
        setDestinationToPlayerInterval = 0.25f;
        destination = targetPlayer.transform.position;
    }

    /// <summary>
    /// The state changes only on this client in this stub; the game's version also sends the new
    /// state through a server RPC so the other clients change too.
    /// </summary>
    public void SwitchToBehaviourState(int stateIndex) => SwitchToBehaviourStateOnLocalClient(stateIndex);

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        if (currentBehaviourStateIndex == stateIndex) return;
        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex = stateIndex;
        if (stateIndex >= 0 && stateIndex < enemyBehaviourStates.Length) currentBehaviourState = enemyBehaviourStates[stateIndex];
    }

    /// <summary>The client RPC also runs on this (the owner's) object, where it stores the position.</summary>
    public void SyncPositionToClients() => UpdateEnemyPositionClientRpc(transform.position, transform.eulerAngles.y);

    [ClientRpc]
    public void UpdateEnemyPositionClientRpc(Vector3 position, float yRotation)
    {
        serverPosition = position;
        targetYRotation = yRotation;
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        if (RoundManager.Instance != null)
            allAINodes = outside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
    }

    /// <summary>A position on the other floor of the level's mineshaft elevator from this enemy, when there is one.</summary>
    public bool IsSeparatedByMineshaftElevator(Vector3 position)
    {
        var elevator = RoundManager.Instance != null ? RoundManager.Instance.currentMineshaftElevator : null;
        if (elevator == null || elevator.elevatorTopPoint == null || elevator.elevatorBottomPointDoor == null) return false;
        float middle = (elevator.elevatorTopPoint.position.y + elevator.elevatorBottomPointDoor.position.y) * 0.5f;
        return transform.position.y > middle != position.y > middle;
    }

    /// <summary>A living, controlled player on this enemy's side (inside or outside), and out of the ship when asked.</summary>
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool requireControl = true)
    {
        if (playerScript == null || playerScript.isPlayerDead) return false;
        if (requireControl && !playerScript.isPlayerControlled) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        return overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside;
    }

    /// <summary>The player whose collider touched this enemy, when it is alive, unstunned and the player targetable.</summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation || stunNormalizedTimer > 0f) return null;
        var player = other != null ? other.GetComponent<PlayerControllerB>() : null;
        if (player == null || player != GameNetworkManager.Instance?.localPlayerController) return null;
        return PlayerIsTargetable(player, false, overrideIsInsideFactoryCheck) ? player : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }

    public virtual void OnCollideWithPlayer(Collider other) { }

    public virtual void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null) { }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || enemyType == null || !enemyType.canBeStunned) return;
        if (!setToStunned) { stunNormalizedTimer = 0f; return; }
        if (postStunInvincibilityTimer > 0f) return;
        stunNormalizedTimer = setToStunTime;
        stunnedByPlayer = setStunnedByPlayer;
    }

    /// <summary>The owner's kill reaches every copy: through the server, then a client RPC to all.</summary>
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (!IsOwner || isEnemyDead) return;
        KillEnemyServerRpc(overrideDestroy || (enemyType != null && enemyType.destroyOnDeath));
    }

    [ServerRpc(RequireOwnership = false)]
    public void KillEnemyServerRpc(bool destroy) => KillEnemyClientRpc(destroy);

    [ClientRpc]
    public void KillEnemyClientRpc(bool destroy) => KillEnemy(destroy);

    public virtual void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead) return;
        isEnemyDead = true;
        StopSearch(currentSearch);
        if (creatureVoice != null && dieSFX != null) creatureVoice.PlayOneShot(dieSFX);
        if (destroy && IsServer && NetworkObject != null && NetworkObject.IsSpawned) NetworkObject.Despawn();
    }

    public override void OnDestroy()
    {
        RoundManager.Instance?.SpawnedEnemies.Remove(this);
    }
}

/// <summary>A game enemy that fights others: it strikes an enemy its detector touches, at most once a second,
/// and loses HP by the force of the hits it takes.</summary>
public class BaboonBirdAI : EnemyAI
{
    public float timeSinceHitting = 1f;

    public override void Update()
    {
        base.Update();
        timeSinceHitting += Time.deltaTime;
    }

    public override void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null)
    {
        if (isEnemyDead || stunNormalizedTimer > 0f || collidedEnemy == null || collidedEnemy.isEnemyDead || timeSinceHitting < 1f) return;
        timeSinceHitting = 0f;
        collidedEnemy.HitEnemyOnLocalClient(1, collidedEnemy.transform.position - transform.position, null, true);
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        enemyHP -= force;
        if (enemyHP <= 0) KillEnemyOnOwnerClient();
    }
}

/// <summary>The trigger collider of an enemy: a player's collider touching it, or another enemy's detector, reaches the enemy.</summary>
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
    public bool canCollideWithEnemies;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerStay(Collider other)
    {
        if (mainScript == null) return;
        if (other.CompareTag("Player")) { mainScript.OnCollideWithPlayer(other); return; }
        if (!canCollideWithEnemies || !other.CompareTag("Enemy")) return;
        var otherDetect = other.GetComponent<EnemyAICollisionDetect>();
        if (otherDetect != null && otherDetect.mainScript != null && otherDetect.mainScript != mainScript)
            mainScript.OnCollideWithEnemy(other, otherDetect.mainScript);
    }
}
