/*
 * Drives the enemy's server-side behaviour as a set of states (patrol, investigate, chase, attack,
 * adaptation), plus locked-door forcing, hearing, damage and death, and the client RPCs that
 * mirror state and animation. Most Enter...Server methods clear per-state fields and then switch
 * state through SwitchBehaviourAndSyncServer, which updates the local index and broadcasts it with
 * SyncBehaviourStateClientRpc. Chase and hearing share a last-known target position and contact
 * time written by RememberPlayerContact; losing contact sends the enemy to investigate that
 * position. An attack runs on elapsed time: the hit resolves once at the windup mark, and at full
 * duration the next target or patrol is chosen.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using MahoragaLC.Audio;
using MahoragaLC.Config;
using MahoragaLC.Patches;
using Random = UnityEngine.Random;

namespace MahoragaLC.AI;

public partial class MahoragaAI : EnemyAI, IVisibleThreat
{
    /// <summary>
    /// Runs one chase tick. It sets speed, drops to investigating when the target is lost, steers
    /// toward the last known position, and starts an attack when the target is close. Speed grows
    /// with at most four adapted categories: with no config and 2 adapted categories it is 6.2 + 2
    /// × 0.35 = 6.9.
    /// </summary>
    private void RunChaseInterval(MahoragaConfig cfg)
    {
        float configuredSpeed = cfg != null ? cfg.ChaseSpeed.Value : 6.2f;
        float adaptedSpeedPerCat = cfg != null ? cfg.ChaseSpeedPerAdaptation.Value : 0.35f;
        float chaseSpeed = configuredSpeed + Mathf.Min(4, _adaptation.AdaptedCategoryCount) * adaptedSpeedPerCat;
        if (agent != null && agent.enabled)
        {
            agent.speed = chaseSpeed;
        }
        openDoorSpeedMultiplier = 1.65f;

        // A missing or no-longer-targetable target ends the chase, and the enemy goes to
        // investigate the last spot where it had contact.
        if (targetPlayer == null || !PlayerIsTargetable(targetPlayer, false, false, true))
        {
            EnterInvestigateStateServer(_lastKnownTargetPos);
            return;
        }

        // Retargeting may replace targetPlayer, so the target is captured only after this call.
        TryRetaliationRetargetServer(cfg);
        PlayerControllerB retainedTarget = targetPlayer;

        // Direct sensing needs the player within 1 unit, targetable and with a clear strike path.
        // Each success refreshes the last known position and the contact time.
        bool senseNow = CanSenseByProximity(retainedTarget);
        if (senseNow)
        {
            RememberPlayerContact(retainedTarget.transform.position);
        }

        // Contact time only moves forward on sensing, on a noise heard from the current target, or
        // on a new chase. Otherwise this value keeps growing while the player is out of reach.
        float timeSinceContact = Time.time - _lastPlayerContactTime;
        // Chase gives up after 8 seconds without contact. It also gives up once 0.8 seconds
        // have passed and it stands within 0.85 of the last known spot, or when no navmesh point
        // lies within 1.5 of that spot.
        if (timeSinceContact >= 8f
            || (timeSinceContact > 0.8f && Vector3.Distance(transform.position, _lastKnownTargetPos) < 0.85f)
            || !SetSafeDestinationServer(_lastKnownTargetPos, 1.5f))
        {
            EnterInvestigateStateServer(_lastKnownTargetPos);
            return;
        }

        // While jumping, or on the tick a locked door ahead is chosen for forcing, the attack
        // check is skipped.
        if (_jumping || TryScanForLockedDoorServer(cfg))
        {
            return;
        }

        // An attack needs the cooldown expired and one of two conditions. Either the player is
        // sensed now, or contact was within the last 0.8 seconds and the player is still within 1
        // unit (squared 1) of where they were last seen.
        if (_attackCooldownTimer <= 0f && (senseNow || (timeSinceContact < 0.8f && (retainedTarget.transform.position - _lastKnownTargetPos).sqrMagnitude < 1f)))
        {
            Vector3 toTarget = retainedTarget.transform.position - transform.position;
            // Reach is split into flat and vertical parts so height differences are judged on
            // their own. Both limits scale with ScaleFactor.
            float flatToTarget = new Vector2(toTarget.x, toTarget.z).magnitude;
            float verticalToTarget = Mathf.Abs(toTarget.y);
            float scale = ScaleFactor;
            bool inMeleeRange = flatToTarget <= AttackEntryRange * scale && verticalToTarget <= VerticalHitTolerance * scale;
            // A slam may start from outside melee range, up to 3.35 × scale away, when the agent's
            // path is only partial or it is within 0.75 of its destination. For example, at scale
            // 1, a player 3 units away with only a partial path to them qualifies.
            bool canSlamApproach =
                !inMeleeRange &&
                flatToTarget <= 3.35f * scale &&
                verticalToTarget <= VerticalHitTolerance * scale &&
                agent != null && agent.enabled && agent.isOnNavMesh &&
                (agent.pathStatus == NavMeshPathStatus.PathPartial || agent.remainingDistance <= 0.75f);

            if ((inMeleeRange || canSlamApproach) && HasClearStrikePathToPlayer(retainedTarget))
            {
                // canSlamApproach forces a slam; otherwise ShouldUseSlamAttack makes the choice.
                EnterAttackStateServer(ShouldUseSlamAttack(canSlamApproach));
            }
        }
    }

    /// <summary>
    /// Chooses slam over cleave. It always picks a slam when forced, when two or more targetable
    /// players are within 3.8 units, or after two cleaves in a row. Otherwise the chance is 30%, or
    /// 45% once any category is adapted.
    /// </summary>
    private bool ShouldUseSlamAttack(bool forceSlam)
    {
        if (forceSlam) return true;

        int clusteredTargets = CountTargetablePlayersWithin(3.8f);
        if (clusteredTargets >= 2)
        {
            return true;
        }

        if (_attacksSinceLastSlam >= 2)
        {
            return true;
        }

        float slamChance = _adaptation.AdaptedCategoryCount >= 1
            ? 0.45f
            : 0.3f;

        return Random.value < slamChance;
    }

    /// <summary>
    /// Compares squared distances to avoid square roots, and returns 0 when no round instance
    /// exists.
    /// </summary>
    private int CountTargetablePlayersWithin(float radius)
    {
        if (StartOfRound.Instance == null)
        {
            return 0;
        }

        float radiusSq = radius * radius;
        int count = 0;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !PlayerIsTargetable(player, false, false, true))
            {
                continue;
            }

            Vector3 delta = player.transform.position - transform.position;
            if (delta.sqrMagnitude <= radiusSq)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Clears the target and the door being forced, and restarts a search from the current
    /// position. The state switch is broadcast with no target id (-1).
    /// </summary>
    private void EnterPatrolStateServer()
    {
        _forcingDoor = null;
        targetPlayer = null;
        movingTowardsTargetPlayer = false;
        SwitchBehaviourAndSyncServer(MahoragaState.Patrolling, -1);
        StartSearch(transform.position);
    }

    /// <summary>
    /// Stops any search, clears the target, and resets the investigate timers before heading to
    /// targetPos.
    /// </summary>
    private void EnterInvestigateStateServer(Vector3 targetPos)
    {
        _forcingDoor = null;
        StopSearch(currentSearch, true);
        targetPlayer = null;
        movingTowardsTargetPlayer = false;

        _investigatePos = targetPos;
        _investigateTimer = InvestigateTimeout;
        _investigateArrived = false;
        _investigateArrivalTimer = InvestigateArrivalPause;

        SwitchBehaviourAndSyncServer(MahoragaState.Investigating, -1);
        // If no navmesh point lies within 5 of targetPos, the enemy counts as already arrived and
        // only pauses 0.4 seconds instead of walking there.
        if (!SetSafeDestinationServer(_investigatePos, 5f))
        {
            _investigateArrived = true;
            _investigateArrivalTimer = 0.4f;
            moveTowardsDestination = false;
        }
    }

    /// <summary>
    /// Starts a chase. The contact position comes from a heard noise when one is given, else from
    /// the player's current position. The player's client id goes with the state switch so clients
    /// resolve the same targetPlayer.
    /// </summary>
    private void EnterChaseStateServer(PlayerControllerB player, Vector3? contactPosition = null)
    {
        _forcingDoor = null;
        StopSearch(currentSearch, true);
        targetPlayer = player;
        RememberPlayerContact(contactPosition ?? player.transform.position);
        setDestinationToPlayerInterval = 0f;
        moveTowardsDestination = true;
        RecordPlayerContactServer();
        SwitchBehaviourAndSyncServer(MahoragaState.Chasing, (int)player.playerClientId);
        SetSafeDestinationServer(_lastKnownTargetPos, 1.5f);
    }

    /// <summary>
    /// Changes the chase target without a full state switch. The previous state index and the roar
    /// cooldown are left untouched, and clients get a sync with the roar flag false.
    /// </summary>
    private void SetChaseTargetServer(PlayerControllerB player)
    {
        targetPlayer = player;
        RememberPlayerContact(player.transform.position);
        setDestinationToPlayerInterval = 0f;
        moveTowardsDestination = true;
        RecordPlayerContactServer();
        SyncBehaviourStateClientRpc((int)MahoragaState.Chasing, (int)player.playerClientId, false);
        SetSafeDestinationServer(_lastKnownTargetPos, 1.5f);
    }

    /// <summary>
    /// Prepares a single attack. enemyTarget is set only when attacking another enemy, and clients
    /// then receive -1 as the target id. Against a RadMechAI the agent's path is cleared so it
    /// stops where it stands.
    /// </summary>
    private void EnterAttackStateServer(bool isSlam, EnemyAI enemyTarget = null)
    {
        StopSearch(currentSearch, true);
        _attackEnemyTarget = enemyTarget;
        if (enemyTarget is RadMechAI && agent != null && agent.enabled && agent.isOnNavMesh)
        {
            moveTowardsDestination = false;
            agent.ResetPath();
            prevDestination = Vector3.zero;
        }
        _currentAttackIsSlam = isSlam;
        _attackElapsed = 0f;
        _attackHitResolved = false;
        _attackSlashPlayed = false;
        // Counts consecutive cleaves. ShouldUseSlamAttack forces a slam once this reaches 2.
        _attacksSinceLastSlam = isSlam ? 0 : _attacksSinceLastSlam + 1;

        int targetClientId = enemyTarget == null && targetPlayer != null ? (int)targetPlayer.playerClientId : -1;
        SwitchBehaviourAndSyncServer(MahoragaState.Attacking, targetClientId);
        TriggerAttackClientRpc(isSlam, false);
    }

    /// <summary>
    /// Advances the attack by dt. The enemy turns during windup and the hit resolves once at the
    /// windup mark. After the full duration it starts the cooldown and chooses the next state.
    /// </summary>
    private void TickAttackStateServer(float dt)
    {
        _attackElapsed += dt;
        float windup = _currentAttackIsSlam ? SlamWindupTime : CleaveWindupTime;
        float duration = _currentAttackIsSlam ? SlamDuration : CleaveDuration;

        // Slow movement while winding up so the player can punish the warm-up.
        if (agent != null && agent.enabled)
        {
            // Against a RadMechAI the enemy does not move at all during the attack. Otherwise it
            // creeps at 1.2 during windup and then stops.
            agent.speed = _attackEnemyTarget is RadMechAI
                ? 0f
                : (_attackElapsed < windup ? 1.2f : 0f);
        }

        // Facing only updates during windup, so the swing direction is fixed by the time the hit
        // resolves.
        if (_attackElapsed < windup)
        {
            if (_attackEnemyTarget != null && !_attackEnemyTarget.isEnemyDead)
            {
                Vector3 attackTargetPos = _attackEnemyTarget.transform.position;
                // Against a RadMechAI, a computed strike point replaces the body position. This
                // happens only if the point lies more than 0.5 units away horizontally (squared
                // 0.25), so the facing direction stays defined.
                if (_attackEnemyTarget is RadMechAI oldBird &&
                    TryGetOldBirdStrikePoint(oldBird, _currentAttackIsSlam, false, out Vector3 strikePoint) &&
                    Vector3.ProjectOnPlane(strikePoint - transform.position, Vector3.up).sqrMagnitude > 0.25f)
                {
                    attackTargetPos = strikePoint;
                }

                FacePositionSmooth(attackTargetPos, 9f, dt);
            }
            else if (targetPlayer != null && PlayerIsTargetable(targetPlayer, false, false, true))
            {
                FacePositionSmooth(_lastKnownTargetPos, 9f, dt);
            }
        }

        if (!_currentAttackIsSlam && !_attackSlashPlayed && _attackElapsed >= 0.2f)
        {
            _attackSlashPlayed = true;
        }

        // _attackHitResolved limits each attack to one hit check even though this method runs
        // every tick. EnterAttackStateServer resets the flag.
        if (!_attackHitResolved && _attackElapsed >= windup)
        {
            _attackHitResolved = true;
            ResolveAttackHitServer(_currentAttackIsSlam);
        }

        if (_attackElapsed >= duration)
        {
            _attackCooldownTimer = PostAttackCooldown;
            // When the attack was on another enemy and that engagement can resume, the method
            // returns there and no player is chosen.
            if (_attackEnemyTarget != null && TryReturnToEnemyEngagementAfterAttack())
            {
                return;
            }

            _attackEnemyTarget = null;
            // ChoosePlayerAfterAction gets the first chance, then FindNearbyPlayer looks within 1
            // unit. If both fail, the enemy patrols.
            PlayerControllerB chosen = ChoosePlayerAfterAction(targetPlayer);
            if (chosen != null)
            {
                EnterChaseStateServer(chosen);
            }
            else
            {
                PlayerControllerB nearby = FindNearbyPlayer();
                if (nearby != null) EnterChaseStateServer(nearby);
                else EnterPatrolStateServer();
            }
        }
    }

    /// <summary>
    /// Damages each targetable player in reach, then enemies via ResolveEnemyHitsServer. Without
    /// config a slam deals 65 and a cleave 55.
    /// </summary>
    private void ResolveAttackHitServer(bool isSlam)
    {
        if (StartOfRound.Instance == null) return;

        MahoragaConfig cfg = MahoragaConfig.Current;
        int damage = isSlam ? (cfg != null ? cfg.SlamDamage.Value : 65) : (cfg != null ? cfg.CleaveDamage.Value : 55);
        CauseOfDeath cause = isSlam ? CauseOfDeath.Crushing : CauseOfDeath.Mauling;

        float scale = ScaleFactor;
        float reach = (isSlam ? SlamReach : CleaveReach) * scale;
        float verticalTolerance = VerticalHitTolerance * scale;
        // Knockback grows with the square root of scale, so an enemy at scale 2 pushes about 1.41
        // times as hard.
        float knockbackMultiplier = (cfg != null ? cfg.PlayerKnockbackMultiplier.Value : 1f) * Mathf.Sqrt(scale);

        bool connected = false;

        Vector3 selfTransformPos = transform.position;
        Vector3 attackHitPos =
            selfTransformPos + transform.forward * (isSlam ? 0.6f : 1.4f) * scale
            + Vector3.up * 1.4f * scale;

        // Enemy hits are measured from this point, raised to the vertical tolerance height.
        Vector3 strikeOrigin = selfTransformPos + Vector3.up * VerticalHitTolerance * scale;

        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !PlayerIsTargetable(player, false, false, true)) continue;

            Vector3 offset = player.transform.position - transform.position;
            float vertical = Mathf.Abs(offset.y);
            if (vertical > verticalTolerance) continue;

            Vector3 flat = new Vector3(offset.x, 0f, offset.z);
            float flatDist = flat.magnitude;
            if (flatDist > reach) continue;

            // A cleave only hits within CleaveHalfArcDeg of forward on either side. Players within
            // 0.35 units skip the angle test, because the direction to them is unreliable that
            // close.
            if (!isSlam && flatDist > 0.35f)
            {
                float angle = Vector3.Angle(transform.forward, flat);
                if (angle > CleaveHalfArcDeg) continue;
            }

            if (!HasClearStrikePathToPlayer(player)) continue;

            // At scale 1 with multiplier 1, a slam launches players 14 outward and 3 up, and a
            // cleave 9 outward and 1.5 up. A player almost exactly on the enemy's position is
            // pushed along its forward direction.
            Vector3 knockDir = flatDist > 0.05f ? flat.normalized : transform.forward;
            Vector3 velocity = (knockDir * (isSlam ? 14f : 9f) + Vector3.up * (isSlam ? 3f : 1.5f))
                               * knockbackMultiplier;

            ApplyPlayerDamageClientRpc((int)player.playerClientId, damage, (int)cause, velocity);
            connected = true;
        }

        if (ResolveEnemyHitsServer(isSlam, reach, strikeOrigin, cfg))
        {
            connected = true;
        }

        // The impact effect always plays for a slam, but for a cleave only when something was hit.
        if (isSlam || connected)
        {
            PlayAttackImpactClientRpc(isSlam, attackHitPos);
        }
    }

    // ---- locked door breaching ---------------------------------------------

    private bool TryScanForLockedDoorServer(MahoragaConfig cfg)
    {
        // Default ON, but a config switch also exists.
        bool canForceDoors = cfg == null || cfg.CanForceLockedDoors.Value;

        // Probes a sphere of radius 1.6 ahead of the torso for door colliders. It returns true
        // only after locking onto a locked door to force. Unlocked doors with an active navmesh
        // obstacle within 1.8 only slow the agent.
        Vector3 torso = transform.position + transform.forward * 1.4f + Vector3.up * 1.5f;
        int overlapCount = Physics.OverlapSphereNonAlloc(torso, 1.6f, _doorOverlapBuffer, InteractableLayerMask, QueryTriggerInteraction.Collide);

        bool sawBlockedDoor = false;
        for (int i = 0; i < overlapCount; i++)
        {
            Collider col = _doorOverlapBuffer[i];
            if (col == null) continue;

            // The DoorLock may sit on the collider itself or on a parent.
            DoorLock door = col.GetComponent<DoorLock>() ?? col.GetComponentInParent<DoorLock>();
            if (door == null) continue;

            Vector3 toDoor = door.transform.position - transform.position;
            toDoor.y = 0f;
            float flatDist = toDoor.magnitude;
            Vector3 closestPoint = col.ClosestPoint(transform.position + Vector3.up * 1.2f);
            Vector3 toCollider = closestPoint - transform.position;
            toCollider.y = 0f;
            float colliderFlatDist = toCollider.magnitude;
            // The collider's closest point is the facing reference, unless it lies within 0.2
            // horizontally; then the door's position is used.
            Vector3 facingRef = toCollider.sqrMagnitude > 0.04f ? toCollider : toDoor;
            // Only doors roughly ahead count, with the dot product compared against
            // 0.25. When both reference vectors are within 0.2, no facing test is made.
            if (facingRef.sqrMagnitude > 0.04f && Vector3.Dot(transform.forward, facingRef.normalized) < 0.25f) continue;

            if (door.isLocked)
            {
                // A locked door is taken only when forcing is allowed and the door lies within
                // LockedDoorScanRange. The first such door in overlap order wins.
                if (!canForceDoors || flatDist > LockedDoorScanRange) continue;

                _forcingDoor = door;
                _doorForceElapsed = 0f;
                _doorBashStage = 0;
                return true;
            }

            if (Mathf.Min(flatDist, colliderFlatDist) > 1.8f) continue;
            if (door.navMeshObstacle == null || !door.navMeshObstacle.enabled) continue;
            sawBlockedDoor = true;
        }

        // Near a blocking door speed is capped at 0.8, never raised.
        if (sawBlockedDoor && agent != null && agent.enabled)
        {
            agent.speed = Mathf.Min(agent.speed, 0.8f);
        }

        return false;
    }

    /// <summary>
    /// Runs each tick while a door is being forced. If the door got unlocked some other way in the
    /// meantime, forcing stops.
    /// </summary>
    private void TickLockedDoorBreachServer(float dt)
    {
        if (_forcingDoor == null || !_forcingDoor.isLocked)
        {
            _forcingDoor = null;
            return;
        }

        // Hold still and keep facing the door while bashing it.
        if (agent != null && agent.enabled)
        {
            agent.speed = 0f;
        }
        FacePositionSmooth(_forcingDoor.transform.position, 8f, dt);

        _doorForceElapsed += dt;

        // two audible bashes before the door is forced open
        if (_doorBashStage == 0 && _doorForceElapsed >= 0.4f)
        {
            _doorBashStage = 1;
            TriggerAttackClientRpc(false, true);
            PlayAttackImpactClientRpc(false, _forcingDoor.transform.position);
        }
        else if (_doorBashStage == 1 && _doorForceElapsed >= 1.6f)
        {
            _doorBashStage = 2;
            TriggerAttackClientRpc(false, true);
            PlayAttackImpactClientRpc(false, _forcingDoor.transform.position);
        }

        // After LockedDoorForceDuration the door is unlocked, animated and opened, and a heavy
        // impact plays. _forcingDoor is cleared first, so later ticks leave through the null
        // check.
        if (_doorForceElapsed >= LockedDoorForceDuration)
        {
            DoorLock door = _forcingDoor;
            _forcingDoor = null;

            // Unlock AND open, routed through real server RPCs.
            door.UnlockDoorSyncWithServer();
            var trigger = door.GetComponent<AnimatedObjectTrigger>();
            if (trigger != null)
            {
                trigger.TriggerAnimationNonPlayer(useSecondaryAudiosOnAnimatedObjects, true, false);
            }
            door.OpenDoorAsEnemyServerRpc();
            PlayAttackImpactClientRpc(true, door.transform.position);
        }
    }

    /// <summary>
    /// Enters adaptation with newHP, clearing stuns and halting movement. The state index is set
    /// directly, not through SwitchBehaviourAndSyncServer. Clients learn of it from
    /// TriggerAdaptationClientRpc, which carries the category, adapted mask, wheel step count and
    /// new HP.
    /// </summary>
    private void EnterAdaptationStateServer(AdaptationCategory category, int newHP)
    {
        _forcingDoor = null;
        StopSearch(currentSearch, true);

        enemyHP = newHP;
        stunNormalizedTimer = -1f;                  // stun cleanup — keeps future hits sane
        stunnedIndefinitely = 0;
        _adaptationElapsed = 0f;

        currentBehaviourStateIndex = (int)MahoragaState.Adapting;
        if (enemyBehaviourStates != null && enemyBehaviourStates.Length > (int)MahoragaState.Adapting)
        {
            currentBehaviourState = enemyBehaviourStates[(int)MahoragaState.Adapting];
        }

        if (agent != null && agent.enabled) agent.speed = 0f;

        TriggerAdaptationClientRpc((byte)category, _adaptation.AdaptedMask, _adaptation.WheelStepCount, enemyHP);
    }

    /// <summary>
    /// Makes the same choice as the end of an attack: the preferred player, then any player within
    /// 1 unit, else patrol.
    /// </summary>
    private void ResumeAfterAdaptationServer()
    {
        _attackEnemyTarget = null;
        PlayerControllerB chosen = ChoosePlayerAfterAction(targetPlayer);
        if (chosen != null)
        {
            EnterChaseStateServer(chosen);
        }
        else
        {
            PlayerControllerB nearby = FindNearbyPlayer();
            if (nearby != null) EnterChaseStateServer(nearby);
            else EnterPatrolStateServer();
        }
    }

    /// <summary>
    /// Server-only hearing. Noises are dropped while dead, jumping, on the ship deck, summoning or
    /// submerging, or stunned. They are also dropped when repeated more than 15 times in one spot,
    /// for two specific noise IDs, when nearly at the enemy's own position, or when on the other
    /// side of the inside/outside split.
    /// </summary>
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        if (!IsServer || isEnemyDead || _jumping || _onShipDeck || IsSummonOrSubmergeActive || stunNormalizedTimer > 0f || stunnedIndefinitely > 0 || StartOfRound.Instance == null) return;

        if (timesPlayedInOneSpot > 15 || noiseID == 675189 || noiseID == 546) return;
        if ((noisePosition - transform.position).sqrMagnitude < 0.04f) return;
        if (HuntLogic.IsOutsideAt(noisePosition.y, isOutside) != isOutside) return;

        // PlayerFootstepPatch.Source names the player behind the noise when one is known. A
        // crouching or untargetable source makes the noise ignored.
        PlayerControllerB suspectedPlayer = PlayerFootstepPatch.Source;
        if (suspectedPlayer != null)
        {
            if (suspectedPlayer.isCrouching || !PlayerIsTargetable(suspectedPlayer, false, false, true))
            {
                return;
            }
        }

        // One world-layer Linecast for muffling only.
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        if (Physics.Linecast(
            transform.position + Vector3.up * 0.8f,
            noisePosition + Vector3.up * 0.8f,
            mask,
            QueryTriggerInteraction.Ignore))
        {
            noiseLoudness *= 0.5f;
        }

        // Hearing range is 18 units per unit of loudness, after muffling. For example, loudness
        // 0.8 behind a wall becomes 0.4 and is heard within 7.2 units; anything under 0.25 is
        // ignored.
        float audibleRange = noiseLoudness * 18f;
        if (noiseLoudness < 0.25f || (noisePosition - transform.position).sqrMagnitude > audibleRange * audibleRange)
        {
            return;
        }

        _lastAudiblePosition = noisePosition;
        _lastAudibleTime = Time.time;

        // Only a noise from the current target refreshes its contact time, which keeps a chase
        // alive without direct sensing.
        if (suspectedPlayer != null && targetPlayer == suspectedPlayer)
        {
            RememberPlayerContact(noisePosition);
        }

        // Noises only change state while patrolling or investigating. A known source starts a
        // chase at the noise position; otherwise the enemy investigates.
        if (currentBehaviourStateIndex is (int)MahoragaState.Patrolling or (int)MahoragaState.Investigating)
        {
            if (suspectedPlayer != null)
            {
                EnterChaseStateServer(suspectedPlayer, noisePosition);
            }
            else
            {
                // A new noise within 0.75 units (squared 0.5625) of an investigate point not yet
                // reached only resets the timeout instead of restarting the state.
                if (!_investigateArrived && currentBehaviourStateIndex == (int)MahoragaState.Investigating &&
                    (_investigatePos - noisePosition).sqrMagnitude < 0.5625f)
                {
                    _investigateTimer = InvestigateTimeout;
                    return;
                }
                EnterInvestigateStateServer(noisePosition);
            }
        }
    }

    /// <summary>
    /// Summon invulnerability blocks the hit entirely. Base processing runs with its hit sound off.
    /// Damage handling after that is server-only and receives the original playHitSFX.
    /// </summary>
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (IsSummonInvulnerable) return;

        base.HitEnemy(force, playerWhoHit, false, hitID);
        if (isEnemyDead || !IsServer) return;

        HandleDamageServer(force, playerWhoHit, playHitSFX, hitID);
    }

    /// <summary>
    /// Client-side touch check. Outside adaptation, attack and summon invulnerability, a touch asks
    /// the server for a contact attack, limited by a 0.45-second local cooldown.
    /// </summary>
    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        if (_clientContactCooldown > 0f || isEnemyDead || _jumping) return;
        if (currentBehaviourStateIndex == (int)MahoragaState.Adapting ||
            currentBehaviourStateIndex == (int)MahoragaState.Attacking ||
            IsSummonInvulnerable)
        {
            return;
        }

        PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other, false, false);
        if (player == null) return;

        _clientContactCooldown = 0.45f;
        RequestContactAttackServerRpc((int)player.playerClientId);
    }

    public override void KillEnemy(bool destroy = false)
    {
        // Route the death animation through the animator.
        bool hasDeathSound = creatureVoice != null && dieSFX != null;
        base.KillEnemy(destroy);
        if (_deathHandled) return;
        _deathHandled = true;

        _forcingDoor = null;
        StopSearch(currentSearch, true);
        ClearCombatState();
        EndSummonPresentation();
        EndSubmergePresentation();
        if (agent != null) agent.enabled = false;

        if (creatureAnimator != null)
        {
            creatureAnimator.SetBool(IsDeadHash, true);
            creatureAnimator.SetBool(IsStunnedHash, false);
            creatureAnimator.SetBool(IsChasingHash, false);
            creatureAnimator.SetFloat(SpeedHash, 0f);
        }

        // Disabling the collision detectors' colliders, inactive children included, stops further
        // touch contact with the body.
        foreach (var detector in GetComponentsInChildren<EnemyAICollisionDetect>(true))
        {
            Collider col = detector.GetComponent<Collider>();
            if (col != null) col.enabled = false;
        }

        ApplyVisualGlow(0f);
        audioController?.OnMahoragaDied(playDeathAudio: !hasDeathSound);
    }

    /// <summary>
    /// On a live host, pending destructions are flushed at once by ticking them with infinite time.
    /// During network shutdown this is skipped and the queue is just cleared.
    /// </summary>
    public override void OnDestroy()
    {
        // Host despawn/world unload must not strand a delayed destruction.
        if (IsServer && NetworkManager != null && !NetworkManager.ShutdownInProgress)
        {
            TickPendingOldBirdDestructions(float.PositiveInfinity);
        }

        _pendingDestructions.Clear();
        ClearCombatState();
        EndSummonPresentation();
        EndSubmergePresentation();
        base.OnDestroy();
    }

    // ---- server-only state + network sync ----------------------------------

    private void SwitchBehaviourAndSyncServer(MahoragaState newState, int targetPlayerClientId = -1)
    {
        // Records the previous index, updates the state object when the index is valid, and
        // broadcasts to clients. A roar plays only when entering chase from a non-action state
        // after the roar cooldown has run out, and playing it restarts that cooldown.
        int newIndex = (int)newState;
        bool wasActionState = currentBehaviourStateIndex is (int)MahoragaState.Chasing or (int)MahoragaState.Attacking or (int)MahoragaState.Jumping;
        bool playRoar = !wasActionState && newState == MahoragaState.Chasing && !isEnemyDead && _roarCooldownTimer <= 0f;
        if (playRoar) _roarCooldownTimer = RoarCooldownSeconds;

        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex = newIndex;
        if (enemyBehaviourStates != null && newIndex >= 0 && newIndex < enemyBehaviourStates.Length)
        {
            currentBehaviourState = enemyBehaviourStates[newIndex];
        }

        SyncBehaviourStateClientRpc(newIndex, targetPlayerClientId, playRoar);
    }

    /// <summary>
    /// Returns the closest sensed player. Because sensing already needs squared distance at most 1,
    /// the starting bound of 1 excludes no one. On equal distances the later player in the array
    /// wins.
    /// </summary>
    private PlayerControllerB FindNearbyPlayer()
    {
        if (StartOfRound.Instance == null) return null;

        PlayerControllerB bestPlayer = null;
        float bestDistance = 1f;

        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !CanSenseByProximity(player)) continue;
            float distance = (player.transform.position - transform.position).sqrMagnitude;
            if (distance > bestDistance) continue;

            bestDistance = distance;
            bestPlayer = player;
        }

        return bestPlayer;
    }

    /// <summary>
    /// The cheap distance test runs before the targetability and strike-path checks.
    /// </summary>
    private bool CanSenseByProximity(PlayerControllerB player)
    {
        return (player.transform.position - transform.position).sqrMagnitude <= 1f &&
               PlayerIsTargetable(player, false, false, true) &&
               HasClearStrikePathToPlayer(player);
    }

    private void RememberPlayerContact(Vector3 position)
    {
        _lastKnownTargetPos = position;
        _lastPlayerContactTime = Time.time;
    }

    /// <summary>
    /// Turns only around the vertical axis. The factor 1 - exp(-rate·dt) keeps turning independent
    /// of frame rate: at rate 9 and dt 0.1 it covers about 59% of the remaining angle. Targets
    /// nearer than about 0.03 units are skipped to avoid a zero look direction.
    /// </summary>
    private void FacePositionSmooth(Vector3 worldPos, float turnRate, float dt)
    {
        Vector3 dir = worldPos - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.001f) return;
        Quaternion target = Quaternion.LookRotation(dir.normalized, Vector3.up);
        transform.rotation = Quaternion.Slerp(transform.rotation, target, 1f - Mathf.Exp(-turnRate * dt));
    }

    /// <summary>
    /// Searches the players linearly by client id; a negative id means no target and returns null.
    /// </summary>
    private static PlayerControllerB ResolvePlayerByClientId(int clientId)
    {
        if (clientId < 0 || StartOfRound.Instance == null) return null;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null) continue;
            if ((int)player.playerClientId == clientId) return player;
        }
        return null;
    }

    // ---- ClientRpcs --------------------------------------------------------

    [ClientRpc]
    public void SyncBehaviourStateClientRpc(int newState, int targetPlayerClientId, bool playRoar)
    {
        // The host also runs this RPC after its own switch. The previous index is overwritten only
        // on a real change, so the host's earlier record is kept.
        if (currentBehaviourStateIndex != newState)
        {
            previousBehaviourStateIndex = currentBehaviourStateIndex;
            currentBehaviourStateIndex = newState;
        }

        if (enemyBehaviourStates != null && newState >= 0 && newState < enemyBehaviourStates.Length)
        {
            currentBehaviourState = enemyBehaviourStates[newState];
        }

        // targetPlayer is replaced on every sync, and -1 clears it.
        targetPlayer = ResolvePlayerByClientId(targetPlayerClientId);

        if (playRoar && !isEnemyDead)
        {
            audioController?.PlayRoar(1f);
        }
    }

    /// <summary>
    /// Plays the attack animation on each client. Door bashes reuse the cleave trigger but skip the
    /// slash sound, and slams roar at volume 0.8.
    /// </summary>
    [ClientRpc]
    public void TriggerAttackClientRpc(bool isSlam, bool isDoorBash)
    {
        if (isEnemyDead) return;

        if (creatureAnimator != null)
        {
            creatureAnimator.SetTrigger(isSlam ? AttackSlamHash : AttackCleaveHash);
        }
        if (isSlam)
        {
            audioController?.PlayRoar(0.8f);
        }
        else if (!isDoorBash)
        {
            audioController?.PlaySlash(1f);
        }
    }

}
