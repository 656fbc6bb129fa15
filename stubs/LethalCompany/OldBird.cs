// Stand-in for the game's (Lethal Company, Assembly-CSharp) Old Bird (RadMechAI), its missiles
// and the threats enemies watch for: it turns on a threat it can see, walks to it, aims and fires
// missiles that explode at what they hit, written plainly from what the names say.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Models an Old Bird hunting one threat. Anything it can hunt is reached through IVisibleThreat,
/// and the pursuit is tracked in a Threat record. Before anything runs, SetTargetedThreat (or its
/// client RPC) must fill targetedThreat and SetMechAlertedToThreat must switch to state 1. After
/// that, each AI interval on the server re-checks line of sight with a linecast, refreshes
/// lastSeenPosition and walks there. Each frame, the server raises the gun once the threat is in
/// sight and shootCooldown is back to zero. While the gun is up, a missile fires about every 0.6 s.
/// Each shot adds 1 s of cooldown but only about 0.6 s drains between shots, so after a dozen or so
/// shots the cooldown passes 4.75 and the gun is lowered. A missile gains speed, casts a ray one
/// step ahead and, at the first hit, calls StartExplosion. That runs Landmine.SpawnExplosion with a
/// 1 m kill range, a 7 m damage range and 30 damage.
/// </summary>
public enum ThreatType { Player, RadMech, ForestGiant, EyelessDog, Item, BushWolf, Butler, ZapGun, Other }

public interface IVisibleThreat
{
    ThreatType type { get; }
    int SendSpecialBehaviour(int id);
    int GetThreatLevel(Vector3 seenByPosition);
    int GetInterestLevel();
    Transform GetThreatLookTransform();
    Transform GetThreatTransform();
    Vector3 GetThreatVelocity();
    float GetVisibility();
    bool IsThreatDead();
    GrabbableObject GetHeldObject();
}

public class Threat
{
    public ThreatType type;
    public IVisibleThreat threatScript;
    public Vector3 lastSeenPosition;
    public float timeLastSeen;
    public float distanceToThreat;
}

public class RadMechMissile : MonoBehaviour
{
    public RadMechAI RadMechScript;
    public float currentMissileSpeed = 0.35f;
    public bool hitWall;
    public float despawnTimer;

    /// <summary>Flies along its forward, speeding up, looking one step ahead for what it hits.</summary>
    private void Update()
    {
        if (hitWall) return;
        despawnTimer += Time.deltaTime;
        if (despawnTimer > 5f) { Destroy(gameObject); return; }
        currentMissileSpeed += 30f * Time.deltaTime;
        CheckCollision();
        if (hitWall) return;
        transform.position += transform.forward * currentMissileSpeed * Time.deltaTime;
    }

    /// <summary>Explodes at the first solid thing within the next step of flight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckCollision()
    {
        if (hitWall || RadMechScript == null) return;
        if (Physics.Raycast(transform.position, transform.forward, out RaycastHit hit, 0.6f * currentMissileSpeed,
                (1 << 0) | (1 << 3) | (1 << 8) | (1 << 11) | (1 << 19), QueryTriggerInteraction.Ignore))
        {
            hitWall = true;
            RadMechScript.StartExplosion(hit.point - transform.forward * 0.5f, transform.forward, true);
            Destroy(gameObject);
        }
    }
}

public class RadMechAI : EnemyAI
{
    public Threat targetedThreat;
    public Collider targetedThreatCollider;
    public Transform focusedThreatTransform;
    public bool hasLOS;
    public bool SyncedLOSState;
    public float losTimer;
    public float syncLOSInterval;
    public bool lostCreatureInChase;
    public bool lostCreatureInChaseDebounce;
    public AISearchRoutine searchForPlayers = new();
    public int checkForPathInterval;
    public float alertTimer;
    public bool isAlerted;
    public bool aimingGun;
    public bool chargingForward;
    public bool takingStep;
    public bool inFlyingMode;
    public bool inTorchPlayerAnimation;
    public bool attemptingGrab;
    public bool ventAnimationFinished = true;
    public bool hadLOSDuringLastShot;
    public float shootTimer;
    public float shootCooldown;
    public float fireRate = 0.6f;
    public float fireRateVariance = 0.2f;
    public Transform gunArm;
    public Transform gunPoint;
    public Transform centerPosition;
    public Collider ownCollider;
    public GameObject missilePrefab;
    public GameObject explosionPrefab;
    public AudioClip[] largeExplosionSFX = new AudioClip[0];
    public AudioSource explosionAudio;
    public AudioSource LocalLRADAudio;
    public AudioSource LocalLRADAudio2;
    public AudioSource engineSFX;
    public AudioSource flyingDistantAudio;
    public AudioSource chargeForwardAudio;
    private float _stepTimer;

    /// <summary>Chasing a threat (state 1): the server raises the gun once the threat is in sight and the gun has cooled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (isEnemyDead || stunNormalizedTimer > 0f) return;
        shootCooldown = Mathf.Max(0f, shootCooldown - Time.deltaTime);
        _stepTimer += Time.deltaTime;
        if (_stepTimer > 1f && agent != null && agent.velocity.sqrMagnitude > 0.01f) { _stepTimer = 0f; DoFootstepCycle(); }
        if (currentBehaviourStateIndex == 1 && targetedThreat != null)
        {
            if (IsServer && !aimingGun && hasLOS && shootCooldown <= 0f && !chargingForward) SetAimingGun(true);
            AimGunArmTowardsTarget();
            if (aimingGun) AimAndShootCycle();
        }
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (isEnemyDead || !IsServer) return;
        if (currentBehaviourStateIndex == 1 && targetedThreat != null) MoveTowardsThreat();
    }

    /// <summary>Walks to the threat's last seen position, tracking whether it is in sight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MoveTowardsThreat()
    {
        if (targetedThreat?.threatScript == null) return;
        hasLOS = CheckSightForThreat();
        if (hasLOS) targetedThreat.lastSeenPosition = targetedThreat.threatScript.GetThreatTransform().position;
        SetDestinationToPosition(targetedThreat.lastSeenPosition);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AimGunArmTowardsTarget()
    {
        if (gunArm == null || targetedThreat == null) return;
        gunArm.LookAt(targetedThreat.lastSeenPosition);
    }

    /// <summary>Fires every fireRate seconds while aiming; lowers the gun when it is hot or charging, or when a shot
    /// made without sight is not followed by sight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AimAndShootCycle()
    {
        if (takingStep || stunNormalizedTimer > 0f || !IsServer) return;
        if (shootTimer <= fireRate) { shootTimer += Time.deltaTime; return; }
        float distance = Vector3.Distance(targetedThreat.lastSeenPosition, transform.position);
        if (shootCooldown > 4.75f || chargingForward || (!hadLOSDuringLastShot && (!hasLOS || distance < 1.5f)))
        {
            SetAimingGun(false);
            return;
        }
        shootTimer = Random.Range(-fireRateVariance * 0.5f, fireRateVariance * 0.5f);
        StartShootGun();
        hadLOSDuringLastShot = hasLOS && distance < 40f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoFootstepCycle() => takingStep = false;

    /// <summary>The threat is in sight when a line from the eye to it crosses no wall.</summary>
    public bool CheckSightForThreat()
    {
        if (targetedThreat?.threatScript == null || targetedThreat.threatScript.IsThreatDead()) return false;
        Transform t = targetedThreat.threatScript.GetThreatLookTransform() ?? targetedThreat.threatScript.GetThreatTransform();
        return CheckLineOfSightForPosition(t.position, 160f, 120);
    }

    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
    {
        Transform from = overrideEye != null ? overrideEye : eye != null ? eye : transform;
        if (Vector3.Distance(from.position, objectPosition) > range) return false;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : (1 << 0) | (1 << 8) | (1 << 11);
        if (Physics.Linecast(from.position, objectPosition, mask, QueryTriggerInteraction.Ignore)) return false;
        return Vector3.Angle(from.forward, objectPosition - from.position) <= width || Vector3.Distance(from.position, objectPosition) < proximityAwareness;
    }

    public void SetTargetedThreat(IVisibleThreat threat, Vector3 lastSeenPosition, float distance)
    {
        targetedThreat ??= new Threat();
        targetedThreat.threatScript = threat;
        targetedThreat.type = threat.type;
        targetedThreat.lastSeenPosition = lastSeenPosition;
        targetedThreat.distanceToThreat = distance;
        targetedThreat.timeLastSeen = Time.time;
        focusedThreatTransform = threat.GetThreatTransform();
    }

    [ClientRpc]
    public void SetTargetToThreatClientRpc(NetworkObjectReference netObject, Vector3 lastSeenPos)
    {
        if (!netObject.TryGet(out NetworkObject networkObject)) return;
        var threat = networkObject.GetComponentInChildren<IVisibleThreat>();
        if (threat != null) SetTargetedThreat(threat, lastSeenPos, Vector3.Distance(transform.position, lastSeenPos));
    }

    public void SetMechAlertedToThreat()
    {
        isAlerted = true;
        alertTimer = 0f;
        SwitchToBehaviourState(1);
    }

    [ClientRpc]
    public void SetMechAlertedClientRpc() => isAlerted = true;

    [ClientRpc]
    public void SetHasLineOfSightClientRpc(bool hasLineOfSight) => hasLOS = hasLineOfSight;

    [ClientRpc]
    public void SetLostCreatureInChaseClientRpc(bool lost) => lostCreatureInChase = lost;

    public void SetAimingGun(bool setAiming)
    {
        aimingGun = setAiming;
        creatureAnimator?.SetBool("AimGun", setAiming);
    }

    public void SetChargingForwardOnLocalClient(bool charging)
    {
        chargingForward = charging;
        if (!charging && chargeForwardAudio != null) chargeForwardAudio.Stop();
    }

    public void CancelTorchPlayerAnimation() => inTorchPlayerAnimation = false;

    /// <summary>Fires a missile from the gun point along the gun's aim.</summary>
    public void StartShootGun()
    {
        if (missilePrefab == null) return;
        Transform from = gunPoint != null ? gunPoint : transform;
        Vector3 aim = targetedThreat != null ? targetedThreat.lastSeenPosition - from.position : from.forward;
        var missile = Instantiate(missilePrefab, from.position, Quaternion.LookRotation(aim));
        missile.GetComponent<RadMechMissile>().RadMechScript = this;
        shootCooldown += 1f;
    }

    public void StartExplosion(Vector3 explosionPosition, Vector3 forwardRotation, bool hitWall) =>
        SetExplosion(explosionPosition, forwardRotation);

    /// <summary>The blast: its effect and a landmine-like explosion where the missile struck.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetExplosion(Vector3 explosionPosition, Vector3 forwardRotation)
    {
        if (explosionPrefab != null) Instantiate(explosionPrefab, explosionPosition, Quaternion.LookRotation(forwardRotation));
        Landmine.SpawnExplosion(explosionPosition - forwardRotation * 0.1f, true, 1f, 7f, 30, 35f);
    }
}
