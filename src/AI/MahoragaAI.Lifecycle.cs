/*
 * Resolves server-side melee hits against other enemies and Old Birds, checks strike lines of
 * sight to enemies and players, sets the enemy up in Awake and Start, and runs its per-frame and
 * per-interval behaviour. Update splits into client-visible presentation (animator, footsteps,
 * wheel spin, emissive glow), which runs on every peer, and server-only timers and state ticks.
 * DoAIInterval handles the periodic decisions and hands off to a per-state interval method.
 * Navigation goes through SetSafeDestinationServer and NavigateTowardsTargetPlayer, which share
 * _safePath and _safePathCorners and fall back to the last corner of a partial path.
 */
namespace MahoragaLC.AI;

using System;
using GameNetcodeStuff;
using MahoragaLC.Config;
using MahoragaLC.Audio;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public partial class MahoragaAI {

    /// <summary>
    /// A set direct target that is not an Old Bird is the only candidate: it must be engageable,
    /// still in the aggro record and reachable with a clear line. Otherwise every spawned Old Bird
    /// that passes the strike checks is hit, and the result is true if any was struck.
    /// </summary>
    private bool ResolveEnemyHitsServer(bool isSlam, float reach, Vector3 rayOrigin, MahoragaConfig cfg) {
        EnemyAI directTarget = _attackEnemyTarget;
        if (directTarget != null && !(directTarget is RadMechAI)) {
            bool stillAggroed = _enemyAggro.Has(directTarget.GetInstanceID(), Time.time);
            if (IsEnemyEngageable(directTarget)
                && stillAggroed
                && TryGetEnemySurfacePoint(directTarget, rayOrigin, _enemyTargetDetectors, out Vector3 directPoint)) {
                Vector3 directDelta = directPoint - rayOrigin;
                // Squared distances avoid a square root; with reach 3 the surface point must be
                // within 9 squared units.
                if (directDelta.sqrMagnitude <= reach * reach
                    && HasClearStrikePath(rayOrigin, directPoint, directTarget)) {
                    // The hit value is 3 for a slam and 2 for a cleave, sent along the enemy's
                    // forward direction with no player attached.
                    directTarget.HitEnemyOnLocalClient(isSlam ? 3 : 2, transform.forward, null, true);
                    return true;
                }
            }
            // A direct target that fails any check ends resolution here, so Old Birds are not
            // swept on the same swing.
            return false;
        }

        if (RoundManager.Instance == null) return false;
        // A missing config does not block Old Bird strikes; only an explicit disabled setting
        // does.
        if (cfg != null && !cfg.FightOldBirds.Value) return false;

        bool anyStruck = false;
        var enemies = RoundManager.Instance.SpawnedEnemies;
        for (int i = 0; i < enemies.Count; i++) {
            EnemyAI enemy = enemies[i];
            if (!(enemy is RadMechAI bird) || bird.isEnemyDead) continue;
            // Only birds on the same indoor or outdoor side as this enemy are considered.
            if (bird.isOutside != isOutside) continue;
            if (IsDestructionPending(bird)) continue;
            // With requireFacing, cleaves need the bird inside a 75 degree cone ahead, while slams
            // ignore facing.
            if (TryGetOldBirdStrikePoint(bird, isSlam, requireFacing: true, out Vector3 point)) {
                StrikeOldBirdServer(bird, isSlam, cfg);
                anyStruck = true;
            }
        }
        return anyStruck;
    }

    /// <summary>
    /// With no StartOfRound instance the line counts as clear. A blocking hit is tolerated only
    /// when its collider belongs, through a parent, to the target or to this enemy, so neither body
    /// cuts its own strike line.
    /// </summary>
    private bool HasClearStrikePath(Vector3 from, Vector3 to, EnemyAI target) {
        if (StartOfRound.Instance == null) return true;
        if (!Physics.Linecast(from, to, out RaycastHit hit,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore)) {
            return true;
        }

        EnemyAI hitEnemy = hit.collider != null ? hit.collider.GetComponentInParent<EnemyAI>() : null;
        return hitEnemy != null && (hitEnemy == target || hitEnemy == this);
    }

    private bool HasClearStrikePathToPlayer(PlayerControllerB player) {
        if (player == null) return false;
        // The line starts at the scaled vertical hit tolerance above the feet.
        Vector3 from = transform.position + Vector3.up * (VerticalHitTolerance * ScaleFactor);
        return HasClearStrikePathToPlayer(from, player);
    }

    /// <summary>
    /// Three heights are tested: body at 1.3 m, head at the gameplay camera (or 2.2 m without one),
    /// and a low point at 0.4 m. The path is clear when any one of the three linecasts hits nothing
    /// on the mask.
    /// </summary>
    private bool HasClearStrikePathToPlayer(Vector3 from, PlayerControllerB p) {
        if (StartOfRound.Instance == null) return true;
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        Vector3 bodyTarget = p.transform.position + Vector3.up * 1.3f;
        Vector3 headTarget = p.gameplayCamera != null
            ? p.gameplayCamera.transform.position
            : p.transform.position + Vector3.up * 2.2f;
        Vector3 chestTarget = p.transform.position + Vector3.up * 0.4f;

        return !Physics.Linecast(from, bodyTarget, mask, QueryTriggerInteraction.Ignore)
            || !Physics.Linecast(from, headTarget, mask, QueryTriggerInteraction.Ignore)
            || !Physics.Linecast(from, chestTarget, mask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// The origin height is min(1.4 × scale, 2.6); at scale 1 that is 1.4 m, at scale 2 the 2.8 m
    /// result is capped at 2.6. Candidate points are tried in order, and the first that passes
    /// CanStrikeOldBirdPoint wins.
    /// </summary>
    private bool TryGetOldBirdStrikePoint(RadMechAI bird, bool isSlam, bool requireFacing, out Vector3 point) {
        float scale = ScaleFactor;
        float height = Mathf.Min(1.4f * scale, 2.6f);
        Vector3 from = transform.position + Vector3.up * height;

        if (bird.ownCollider != null && bird.ownCollider.enabled) {
            Collider collider = bird.ownCollider;
            // Collider.ClosestPoint only supports convex mesh colliders, so a non-convex mesh uses
            // its bounding box instead.
            point = collider is MeshCollider meshCollider && !meshCollider.convex
                ? collider.bounds.ClosestPoint(from)
                : collider.ClosestPoint(from);
            if (CanStrikeOldBirdPoint(bird, point, from, isSlam, requireFacing)) return true;

            point = collider.bounds.center;
            if (CanStrikeOldBirdPoint(bird, point, from, isSlam, requireFacing)) return true;
        }

        // Reached when the bird has no enabled collider or neither collider point passed; the
        // bird's center transform is preferred, else 1.6 m above its root.
        point = bird.centerPosition != null
            ? bird.centerPosition.position
            : bird.transform.position + Vector3.up * 1.6f;
        return CanStrikeOldBirdPoint(bird, point, from, isSlam, requireFacing);
    }

    /// <summary>
    /// The vertical gap may be up to 1.4 times the scaled hit tolerance, then the horizontal
    /// distance is tested against the scaled slam or cleave reach before the line of sight.
    /// </summary>
    private bool CanStrikeOldBirdPoint(RadMechAI bird, Vector3 point, Vector3 from, bool isSlam, bool requireFacing) {
        Vector3 toward = point - from;
        if (Mathf.Abs(toward.y) > VerticalHitTolerance * ScaleFactor * 1.4f) return false;
        toward.y = 0f;
        float reach = (isSlam ? SlamReach : CleaveReach) * ScaleFactor;
        if (toward.sqrMagnitude > reach * reach) return false;
        // 0.25 is 0.5 m squared: below that distance the facing angle is skipped, since the
        // direction of such a short vector tells little.
        if (requireFacing && !isSlam && toward.sqrMagnitude > 0.25f && Vector3.Angle(transform.forward, toward) > 75f) return false;
        return HasClearStrikePath(from, point, bird);
    }

    /// <summary>
    /// A non-empty cache is returned as is; otherwise the active child detectors are searched on
    /// every call and not stored.
    /// </summary>
    private static EnemyAICollisionDetect[] GetDetectors(EnemyAI e, EnemyAICollisionDetect[] cached) {
        if (cached != null && cached.Length > 0) return cached;
        return e.GetComponentsInChildren<EnemyAICollisionDetect>(includeInactive: false);
    }

    /// <summary>
    /// Takes the closest point on the bounding box of each enabled detector collider, keeping the
    /// nearest by squared distance. Returns true in every case, so callers always get a point.
    /// </summary>
    private static bool TryGetEnemySurfacePoint(EnemyAI e, Vector3 from, EnemyAICollisionDetect[] cached, out Vector3 point) {
        point = e.transform.position;
        EnemyAICollisionDetect[] detectors = GetDetectors(e, cached);
        bool found = false;
        float best = float.MaxValue;
        if (detectors != null) {
            for (int i = 0; i < detectors.Length; i++) {
                if (detectors[i] == null) continue;
                Collider c = detectors[i].GetComponent<Collider>();
                if (c == null || !c.enabled) continue;
                Vector3 p = c.bounds.ClosestPoint(from);
                float d = (p - from).sqrMagnitude;
                if (d < best) {
                    best = d;
                    point = p;
                    found = true;
                }
            }
        }
        // With no usable collider the point falls back to 0.8 m above the enemy's root.
        if (!found) point = e.transform.position + Vector3.up * 0.8f;
        return true;
    }

    /// <summary>
    /// Only horizontal distance is returned, since y is zeroed. Cached detectors are passed only
    /// when the enemy is the current _enemyTarget.
    /// </summary>
    private float DistanceToEnemySurface(EnemyAI e, Vector3 from) {
        Vector3 p;
        if (e is RadMechAI bird && bird.ownCollider != null && bird.ownCollider.enabled) {
            p = bird.ownCollider.bounds.ClosestPoint(from);
        } else {
            TryGetEnemySurfacePoint(e, from, e == _enemyTarget ? _enemyTargetDetectors : null, out p);
        }
        Vector3 d = p - from;
        d.y = 0f;
        return d.magnitude;
    }

    /// <summary>
    /// The property block is created here, before Start calls ApplyVisualGlow, which skips the
    /// renderer while the block is null.
    /// </summary>
    public override void Awake() {
        base.Awake();
        ResolvePrefabReferences();
        CacheWheelRestRotation();
        _propBlock = new MaterialPropertyBlock();
        InitSummonVisuals();
        InstallThreatProxy();
        ResolveScaleRefs();
    }

    public override void Start() {
        base.Start();
        _safePath = new NavMeshPath();
        EnsureBehaviourStatesArray();
        // Both calls only fill values still unset, so repeating them after Awake changes nothing
        // already resolved.
        ResolvePrefabReferences();
        CacheWheelRestRotation();
        // isOutside is corrected from the spawn height before traversal setup and the
        // outside-based agent radius default below.
        bool outsideNow = HuntLogic.IsOutsideAt(transform.position.y, isOutside);
        if (isOutside != outsideNow) {
            SetEnemyOutside(outsideNow);
        }
        ConfigureTraversal();
        MeasureBaseVisualHeight();
        // Without an agent the base radius defaults to 0.85 outside and 0.55 inside.
        _baseAgentRadius = agent != null ? agent.radius : isOutside ? 0.85f : 0.55f;
        SyncBestiaryScanNodeId();
        MahoragaConfig cfg = MahoragaConfig.Current;
        enemyHP = cfg != null ? cfg.MaxHP.Value : 18;
        openDoorSpeedMultiplier = 1.5f;
        AIIntervalTime = 0.2f;
        syncMovementSpeed = 0.22f;
        _lastFramePosition = transform.position;
        ApplyVisualGlow(0.4f);
        // When EnsureBehaviourStatesArray builds the array, entry 0 is the one named Patrolling.
        if (IsServer) {
            currentBehaviourStateIndex = (int)MahoragaState.Patrolling;
            currentBehaviourState = enemyBehaviourStates[0];
            EnsureAgentOnNavMeshServer();
            InitShadowAmbushServer();
            // A summon gets first chance to start; only when none begins does the enemy start
            // searching from where it stands.
            if (!TryBeginSummonServer(cfg, false)) {
                StartSearch(transform.position, null);
            }
        } else if (NetworkObject != null && NetworkObject.IsSpawned) {
            RequestFullSyncServerRpc(default(ServerRpcParams));
        }
    }

    /// <summary>
    /// Copies the bestiary creature file ID into every scan node, inactive ones included, whose
    /// scan ID is still negative. Nothing happens without a bestiary node or when its ID is
    /// negative.
    /// </summary>
    private void SyncBestiaryScanNodeId() {
        TerminalNode bestiaryNode = Plugin.BestiaryNode;
        if (bestiaryNode == null || bestiaryNode.creatureFileID < 0) return;
        foreach (ScanNodeProperties scanNode in GetComponentsInChildren<ScanNodeProperties>(true)) {
            if (scanNode != null && scanNode.creatureScanID < 0) {
                scanNode.creatureScanID = bestiaryNode.creatureFileID;
            }
        }
    }

    /// <summary>
    /// An array with eight or more entries is kept unchanged. Otherwise existing non-null entries
    /// keep their index and each gap gets a new state named in order.
    /// </summary>
    private void EnsureBehaviourStatesArray() {
        if (enemyBehaviourStates != null && enemyBehaviourStates.Length >= 8) return;
        string[] stateNames = { "Patrolling", "Investigating", "Chasing", "Attacking", "Adapting", "Summoning", "EngagingEnemy", "Submerging" };
        var states = new EnemyBehaviourState[8];
        for (int i = 0; i < 8; i++) {
            if (enemyBehaviourStates == null || i >= enemyBehaviourStates.Length || enemyBehaviourStates[i] == null) {
                states[i] = new EnemyBehaviourState { name = stateNames[i] };
            } else {
                states[i] = enemyBehaviourStates[i];
            }
        }
        enemyBehaviourStates = states;
    }

    /// <summary>
    /// Returns true when a destination or jump was set. Boarding the open ship takes priority, and
    /// a ship approach point replaces the target with a tighter 0.75 sample radius. The agent's
    /// area mask is used unless it is 0, in which case agentMask is used.
    /// </summary>
    private bool SetSafeDestinationServer(Vector3 rawTarget, float sampleRadius = 4f) {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh) return false;
        if (TryBoardOpenShipServer(rawTarget)) return true;
        if (TryGetShipApproachPoint(rawTarget, out Vector3 approachPoint)) {
            rawTarget = approachPoint;
            sampleRadius = 0.75f;
        }

        float radius = Mathf.Max(0.5f, sampleRadius);
        int mask = agent.areaMask != 0 ? agent.areaMask : agentMask;
        if (!NavMesh.SamplePosition(rawTarget, out NavMeshHit hit, radius, mask)) return false;
        if (!agent.CalculatePath(hit.position, _safePath)) return false;

        if (_safePath.status == NavMeshPathStatus.PathComplete) {
            moveTowardsDestination = true;
            // Clearing the player-follow flag makes base movement use this destination.
            movingTowardsTargetPlayer = false;
            destination = hit.position;
            return true;
        }

        if (_safePath.status == NavMeshPathStatus.PathPartial) {
            int cornerCount = _safePath.GetCornersNonAlloc(_safePathCorners);
            if (cornerCount > 0) {
                Vector3 lastCorner = _safePathCorners[cornerCount - 1];
                // 0.9025 is 0.95 m squared. A partial path that stalls within 0.95 m tries a jump
                // from here to the sampled target. If the jump fails, a corner beyond 0.4 m is
                // still walked to; for example, a corner 0.7 m away.
                if ((lastCorner - transform.position).sqrMagnitude < 0.9025f
                    && TryBeginJumpServer(transform.position, hit.position, false)) {
                    return true;
                }
                if ((lastCorner - transform.position).sqrMagnitude > 0.4f * 0.4f) {
                    moveTowardsDestination = true;
                    movingTowardsTargetPlayer = false;
                    destination = lastCorner;
                    return true;
                }
            }
        }
        // Also reached when a partial path ends within 0.4 m and no jump starts.
        return false;
    }

    /// <summary>
    /// Re-targets at most every 0.2 s using a countdown over deltaTime. On any failure it returns
    /// without touching the previous destination, and unlike SetSafeDestinationServer it never
    /// jumps or clears movingTowardsTargetPlayer.
    /// </summary>
    public override void NavigateTowardsTargetPlayer() {
        if (targetPlayer == null || agent == null || !agent.enabled || !agent.isOnNavMesh) return;
        if (setDestinationToPlayerInterval > 0f) {
            setDestinationToPlayerInterval -= Time.deltaTime;
            return;
        }
        setDestinationToPlayerInterval = 0.2f;

        int mask = agent.areaMask != 0 ? agent.areaMask : agentMask;
        if (!NavMesh.SamplePosition(targetPlayer.transform.position, out NavMeshHit playerHit, 2.5f, mask)) return;
        Vector3 goal = playerHit.position;

        // When the mineshaft elevator separates the two, the goal becomes the elevator's bottom
        // door point while it moves down and its top point otherwise.
        if (IsSeparatedByMineshaftElevator(goal)
            && RoundManager.Instance != null
            && RoundManager.Instance.currentMineshaftElevator != null) {
            Vector3 elevatorPoint = RoundManager.Instance.currentMineshaftElevator.elevatorMovingDown
                ? RoundManager.Instance.currentMineshaftElevator.elevatorBottomPointDoor.position
                : RoundManager.Instance.currentMineshaftElevator.elevatorTopPoint.position;
            if (!NavMesh.SamplePosition(elevatorPoint, out NavMeshHit elevatorHit, 2.5f, mask)) return;
            goal = elevatorHit.position;
        }

        if (!agent.CalculatePath(goal, _safePath)) return;

        if (_safePath.status == NavMeshPathStatus.PathComplete) {
            moveTowardsDestination = true;
            destination = goal;
            return;
        }

        if (_safePath.status == NavMeshPathStatus.PathPartial) {
            int cornerCount = _safePath.GetCornersNonAlloc(_safePathCorners);
            if (cornerCount > 0) {
                Vector3 lastCorner = _safePathCorners[cornerCount - 1];
                if ((lastCorner - transform.position).sqrMagnitude > 0.4f * 0.4f) {
                    moveTowardsDestination = true;
                    destination = lastCorner;
                }
            }
        }
    }

    /// <summary>
    /// Fills only unset references. If no material matches the wheel name, _wheelMaterialIndex
    /// keeps its prior value, and a negative value makes ApplyVisualGlow write to the whole
    /// renderer.
    /// </summary>
    private void ResolvePrefabReferences() {
        if (audioController == null) {
            audioController = GetComponent<MahoragaAudioController>();
        }
        if (mainRenderer == null) {
            mainRenderer = GetComponentInChildren<SkinnedMeshRenderer>(true);
        }
        if (mainRenderer != null) {
            Material[] materials = mainRenderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++) {
                if (materials[i] != null && materials[i].name == "Mahoraga_Wheel_Mat") {
                    _wheelMaterialIndex = i;
                    break;
                }
            }
        }
        if (wheelBone == null) {
            wheelBone = FindDescendantByName(transform, "WheelBone");
        }
        if (swordBone == null) {
            swordBone = FindDescendantByName(transform, "SwordBone");
        }
        // The glow light is searched only under the wheel bone, so it depends on wheelBone being
        // found just above.
        if (wheelGlowLight == null && wheelBone != null) {
            wheelGlowLight = wheelBone.GetComponentInChildren<Light>(true);
        }
        if (eye == null) {
            eye = FindDescendantByName(transform, "EyeTransform");
        }
    }

    /// <summary>
    /// The rest rotation is captured once; later calls do nothing. LateUpdate builds the wheel's
    /// spin on top of it.
    /// </summary>
    private void CacheWheelRestRotation() {
        if (!_hasWheelRestRotation && wheelBone != null) {
            _wheelRestLocalRotation = wheelBone.localRotation;
            _hasWheelRestRotation = true;
        }
    }

    /// <summary>
    /// Depth-first search in child order with an exact ordinal match; the root itself is never
    /// tested.
    /// </summary>
    private static Transform FindDescendantByName(Transform root, string targetName) {
        for (int i = 0; i < root.childCount; i++) {
            Transform child = root.GetChild(i);
            if (string.Equals(child.name, targetName, StringComparison.Ordinal)) return child;
            Transform found = FindDescendantByName(child, targetName);
            if (found != null) return found;
        }
        return null;
    }

    public override void Update() {
        base.Update();
        float dt = Time.deltaTime;
        if (IsServer) {
            TickJumpServer(dt);
            TickShipDeckServer();
        }
        // The contact cooldown counts down on every peer, not only the server.
        if (_clientContactCooldown > 0f) {
            _clientContactCooldown -= dt;
        }

        bool adapting = currentBehaviourStateIndex == (int)MahoragaState.Adapting;
        bool summonOrSubmerge = IsSummonOrSubmergeActive;
        // Indefinite stuns are cleared every frame while dead, adapting, summoning or submerging,
        // or zap-gun adapted. Timed stuns are cleared only in the first three cases, so a
        // zap-adapted enemy still accepts them.
        if (isEnemyDead || adapting || summonOrSubmerge || _adaptation.IsAdapted(AdaptationCategory.ZapGun)) {
            if (stunnedIndefinitely > 0) {
                stunnedIndefinitely = 0;
            }
            if ((adapting || isEnemyDead || summonOrSubmerge) && stunNormalizedTimer >= 0f) {
                stunNormalizedTimer = -1f;
            }
        }

        UpdateClientPresentation(dt);
        UpdateSummon(dt);
        UpdateSubmerge(dt);
        TickScale(dt);
        // A dead server enemy keeps processing pending Old Bird destructions.
        if (IsServer && isEnemyDead) {
            TickPendingOldBirdDestructions(Time.time);
        }
        // Server state timers pause while dead or mid-jump.
        if (!IsServer || isEnemyDead || _jumping) return;
        TickServerTimersAndActiveStates(dt);
    }

    /// <summary>
    /// LateUpdate runs after the animator, so this yaw overrides any animated wheel rotation each
    /// frame: rest rotation times the display angle plus the summon extra angle about local Y.
    /// </summary>
    private void LateUpdate() {
        if (wheelBone == null) return;
        if (!_hasWheelRestRotation) {
            CacheWheelRestRotation();
        }
        wheelBone.localRotation = _wheelRestLocalRotation * Quaternion.Euler(0f, _wheelDisplayAngle + _summonWheelExtraAngle, 0f);
    }

    /// <summary>
    /// The server reads horizontal speed from agent velocity; clients derive it from frame
    /// displacement, guarded against a near-zero dt.
    /// </summary>
    private void UpdateClientPresentation(float dt) {
        Vector3 position = transform.position;
        Vector3 frameDelta = position - _lastFramePosition;
        frameDelta.y = 0f;
        float frameDistance = frameDelta.magnitude;
        _lastFramePosition = position;

        float horizontalSpeed;
        if (IsServer && agent != null && agent.enabled) {
            Vector3 velocity = agent.velocity;
            velocity.y = 0f;
            horizontalSpeed = velocity.magnitude;
        } else {
            horizontalSpeed = dt > 0.0001f ? frameDistance / dt : 0f;
        }
        // Exponential smoothing that is independent of frame rate; at dt = 1/60 the blend factor
        // is 1 − e^(−0.2) ≈ 0.18 per frame.
        _smoothedHorizontalSpeed = Mathf.Lerp(_smoothedHorizontalSpeed, horizontalSpeed, 1f - Mathf.Exp(-12f * dt));

        bool summonOrSubmerge = IsSummonOrSubmergeActive;
        // The animator's stunned flag stays false while dead, summoning or submerging, or
        // adapting.
        bool stunned = (stunNormalizedTimer > 0f || stunnedIndefinitely > 0)
            && !isEnemyDead && !summonOrSubmerge
            && currentBehaviourStateIndex != (int)MahoragaState.Adapting;
        bool chasing = !isEnemyDead && !summonOrSubmerge
            && (currentBehaviourStateIndex == (int)MahoragaState.Chasing || currentBehaviourStateIndex == (int)MahoragaState.Attacking || currentBehaviourStateIndex == (int)MahoragaState.EngagingEnemy);

        if (creatureAnimator != null) {
            creatureAnimator.SetFloat(SpeedHash, isEnemyDead || summonOrSubmerge ? 0f : _smoothedHorizontalSpeed);
            creatureAnimator.SetBool(IsChasingHash, chasing);
            creatureAnimator.SetBool(IsStunnedHash, stunned);
            creatureAnimator.SetBool(IsDeadHash, isEnemyDead);
        }

        if (!isEnemyDead && !stunned && !summonOrSubmerge && currentBehaviourStateIndex != (int)MahoragaState.Adapting) {
            // Footsteps play only after _stopStridesUntil and above 0.35 smoothed speed, advanced
            // by the frame's horizontal distance.
            if (Time.time >= _stopStridesUntil && _smoothedHorizontalSpeed > 0.35f) {
                audioController?.TickStrideFootsteps(frameDistance, chasing);
            }
        } else {
            audioController?.ResetStride();
        }

        UpdateWheelSpinAnimation(dt);
        UpdateEmissiveFlash(dt);
    }

    /// <summary>
    /// The spin waits _wheelSpinDelay, then eases out cubically; at t = 0.5 the wheel is 1 − 0.125
    /// = 0.875 of the way. A zero duration divides to infinity, which Clamp01 turns into 1, so the
    /// wheel snaps to the target at once.
    /// </summary>
    private void UpdateWheelSpinAnimation(float dt) {
        if (!_wheelSpinActive) return;
        _wheelSpinElapsed += dt;
        float spinTime = _wheelSpinElapsed - _wheelSpinDelay;
        if (spinTime <= 0f) return;

        float t = Mathf.Clamp01(spinTime / _wheelSpinDuration);
        float eased = 1f - Mathf.Pow(1f - t, 3f);
        _wheelDisplayAngle = Mathf.Lerp(_wheelSpinStartAngle, _wheelSpinTargetAngle, eased);
        if (t >= 1f) {
            _wheelDisplayAngle = _wheelSpinTargetAngle;
            _wheelSpinActive = false;
        }
    }

    private void UpdateEmissiveFlash(float dt) {
        if (isEnemyDead) {
            ApplyVisualGlow(0f);
            return;
        }

        // Glow rises 0.14 per wheel step, counting at most 12 steps; 5 steps give 1.1 and 12 or
        // more give 2.08.
        float baseIntensity = 0.4f + Mathf.Min(_adaptation.WheelStepCount, 12) * 0.14f;
        if (_emissiveDelayTimer > 0f) {
            _emissiveDelayTimer -= dt;
            ApplyVisualGlow(baseIntensity);
            return;
        }

        if (_emissiveFlashTimer > 0f) {
            _emissiveFlashTimer = Mathf.Max(0f, _emissiveFlashTimer - dt);
            float remaining = _emissiveFlashDuration > 0.001f ? _emissiveFlashTimer / _emissiveFlashDuration : 0f;
            // The flash decays quadratically from peak to base; with half the time left the blend
            // is 0.25 of the way from base to peak.
            ApplyVisualGlow(Mathf.Lerp(baseIntensity, _emissivePeakIntensity, remaining * remaining));
            return;
        }

        ApplyVisualGlow(baseIntensity);
    }

    /// <summary>
    /// With a wheel material index, the block targets only that material slot. The light turns on
    /// only while alive above 1.5 intensity and scales linearly to 450 at 60; for example, 30 gives
    /// 28.5 / 58.5 × 450 ≈ 219.
    /// </summary>
    private void ApplyVisualGlow(float emissiveIntensity) {
        if (mainRenderer != null && _propBlock != null) {
            if (_wheelMaterialIndex >= 0) {
                mainRenderer.GetPropertyBlock(_propBlock, _wheelMaterialIndex);
                _propBlock.SetColor(EmissiveColorId, BaseGoldColor * emissiveIntensity);
                mainRenderer.SetPropertyBlock(_propBlock, _wheelMaterialIndex);
            } else {
                mainRenderer.GetPropertyBlock(_propBlock);
                _propBlock.SetColor(EmissiveColorId, BaseGoldColor * emissiveIntensity);
                mainRenderer.SetPropertyBlock(_propBlock);
            }
        }

        if (wheelGlowLight != null) {
            bool lit = !isEnemyDead && emissiveIntensity > 1.5f;
            wheelGlowLight.enabled = lit;
            if (lit) {
                float glow = Mathf.Clamp01((emissiveIntensity - 1.5f) / 58.5f);
                wheelGlowLight.intensity = glow * 450f;
            }
        }
    }

    /// <summary>
    /// Order matters: summon or submerge short-circuits everything, then combat and cooldowns tick,
    /// the sustained zap beam is evaluated, and adaptation, stun, door breach and attack each end
    /// the tick before later states run.
    /// </summary>
    private void TickServerTimersAndActiveStates(float dt) {
        if (IsSummonOrSubmergeActive) {
            TickPendingOldBirdDestructions(Time.time);
            return;
        }

        TickCombatServer(dt);
        if (_roarCooldownTimer > 0f) {
            _roarCooldownTimer -= dt;
        }
        if (_attackCooldownTimer > 0f) {
            _attackCooldownTimer -= dt;
        }
        if (_deflectRpcCooldownTimer > 0f) {
            _deflectRpcCooldownTimer -= dt;
        }

        if (stunnedIndefinitely > 0 && currentBehaviourStateIndex != (int)MahoragaState.Adapting) {
            MahoragaConfig cfg = MahoragaConfig.Current;
            int maxHp = cfg != null ? cfg.MaxHP.Value : 18;
            AdaptationSettings settings = cfg != null ? cfg.Adaptation : _fallbackAdaptation;
            // The zap beam is evaluated only while indefinitely stunned and not already adapting,
            // using current and configured maximum HP.
            StunEvaluation evaluation = _adaptation.EvaluateSustainedZapBeam(enemyHP, maxHp, false, settings, Time.time);
            if (evaluation.TriggeredWheelClick) {
                // Category and stage are narrowed to bytes for the RPC.
                TriggerWheelClickClientRpc((byte)evaluation.Category, (byte)evaluation.StageAfter, _adaptation.AdaptedMask,
                    _adaptation.WheelStepCount, enemyHP, false);
            }
            if (evaluation.TriggeredAdaptation) {
                EnterAdaptationStateServer(AdaptationCategory.ZapGun, evaluation.FinalHP);
                return;
            }
        }

        if (currentBehaviourStateIndex == (int)MahoragaState.Adapting) {
            if (agent != null && agent.enabled) {
                agent.speed = 0f;
            }
            _adaptationElapsed += dt;
            // Adaptation lasts AdaptationDuration seconds of accumulated dt, with the agent held
            // still throughout.
            if (_adaptationElapsed >= AdaptationDuration) {
                ResumeAfterAdaptationServer();
            }
            return;
        }

        if (stunNormalizedTimer > 0f || stunnedIndefinitely > 0) {
            if (agent != null && agent.enabled) {
                agent.speed = 0f;
            }
            return;
        }

        if (_forcingDoor != null) {
            TickLockedDoorBreachServer(dt);
            return;
        }

        if (currentBehaviourStateIndex == (int)MahoragaState.Attacking) {
            TickAttackStateServer(dt);
            return;
        }

        // The investigate timers only count down here; RunInvestigateInterval reads them to decide
        // when to leave.
        if (currentBehaviourStateIndex == (int)MahoragaState.Investigating) {
            _investigateTimer -= dt;
            if (_investigateArrived) {
                _investigateArrivalTimer -= dt;
            }
        }
    }

    /// <summary>
    /// Adapting and Attacking are driven from the per-frame tick, so this interval returns for them
    /// after the base logic.
    /// </summary>
    public override void DoAIInterval() {
        if (!IsServer || isEnemyDead || StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead) return;
        if (IsSummonOrSubmergeActive) return;
        if (_jumping || _onShipDeck) return;

        // Guarding an off-mesh link can start a jump, hence the second check.
        GuardOffMeshLinkServer();
        if (_jumping) return;

        base.DoAIInterval();
        if (currentBehaviourStateIndex == (int)MahoragaState.Adapting || currentBehaviourStateIndex == (int)MahoragaState.Attacking) return;

        if (stunNormalizedTimer > 0f || stunnedIndefinitely > 0) {
            if (agent != null && agent.enabled) {
                agent.speed = 0f;
            }
            return;
        }

        if (_forcingDoor != null) return;

        MahoragaConfig cfg = MahoragaConfig.Current;
        // In these states enemy engagement is checked first, then retaliation against a player,
        // which is skipped while already chasing.
        if (currentBehaviourStateIndex == (int)MahoragaState.Patrolling || currentBehaviourStateIndex == (int)MahoragaState.Investigating || currentBehaviourStateIndex == (int)MahoragaState.Chasing) {
            if (EvaluateEnemyEngagementServer(cfg)) return;
            if (currentBehaviourStateIndex != (int)MahoragaState.Chasing) {
                PlayerControllerB retaliationPlayer = GetRetaliationPlayer(0f);
                if (retaliationPlayer != null) {
                    EnterChaseStateServer(retaliationPlayer, null);
                    return;
                }
            }
        }

        // States without a case here, such as Summoning and Submerging, do nothing in this switch.
        switch ((MahoragaState)currentBehaviourStateIndex) {
            case MahoragaState.Patrolling:
                RunPatrolInterval(cfg);
                break;
            case MahoragaState.Investigating:
                RunInvestigateInterval(cfg);
                break;
            case MahoragaState.Chasing:
                RunChaseInterval(cfg);
                break;
            case MahoragaState.EngagingEnemy:
                RunEngageEnemyInterval(cfg);
                break;
        }
    }

    /// <summary>
    /// Speed defaults to 3.2 without config. A nearby player starts a chase; otherwise a patrol gap
    /// or shadow ambush may take over before the search is kept running.
    /// </summary>
    private void RunPatrolInterval(MahoragaConfig cfg) {
        if (agent != null && agent.enabled) {
            agent.speed = cfg != null ? cfg.PatrolSpeed.Value : 3.2f;
        }
        openDoorSpeedMultiplier = 0.85f;

        PlayerControllerB nearbyPlayer = FindNearbyPlayer();
        if (nearbyPlayer != null) {
            EnterChaseStateServer(nearbyPlayer, null);
            return;
        }

        if (TryPatrolGapServer() || TryEvaluateShadowAmbushServer(cfg)) return;

        if (currentSearch == null || !currentSearch.inProgress) {
            StartSearch(transform.position, null);
        }
        TryScanForLockedDoorServer(cfg);
    }

    /// <summary>
    /// The agent stops once arrived, else moves at the configured investigate speed or 4.5.
    /// </summary>
    private void RunInvestigateInterval(MahoragaConfig cfg) {
        if (agent != null && agent.enabled) {
            agent.speed = _investigateArrived ? 0f : cfg != null ? cfg.InvestigateSpeed.Value : 4.5f;
        }
        openDoorSpeedMultiplier = 1.1f;

        PlayerControllerB nearbyPlayer = FindNearbyPlayer();
        if (nearbyPlayer != null) {
            EnterChaseStateServer(nearbyPlayer, null);
            return;
        }

        if (TryEvaluateShadowAmbushServer(cfg)) return;

        float distToInvestigate = Vector3.Distance(transform.position, _investigatePos);
        // Coming within 2.2 m starts the arrival pause.
        if (!_investigateArrived && distToInvestigate <= 2.2f) {
            _investigateArrived = true;
            _investigateArrivalTimer = InvestigateArrivalPause;
            moveTowardsDestination = false;
        } else if (!_investigateArrived) {
            // An unreachable investigate point counts as arrived, with the pause cut to at most
            // 0.4 s.
            if (!SetSafeDestinationServer(_investigatePos, 5f)) {
                _investigateArrived = true;
                _investigateArrivalTimer = Mathf.Min(_investigateArrivalTimer, 0.4f);
                moveTowardsDestination = false;
            } else {
                TryScanForLockedDoorServer(cfg);
            }
        }

        // Investigation ends when the overall timer runs out or the arrival pause finishes.
        if (_investigateTimer <= 0f || (_investigateArrived && _investigateArrivalTimer <= 0f)) {
            EnterPatrolStateServer();
        }
    }

}
