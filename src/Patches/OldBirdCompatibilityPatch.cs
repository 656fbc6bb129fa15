/*
 * Harmony patches on RadMechAI and RadMechMissile that act only when the target is a living
 * Mahoraga with no summon or submerge under way; in every other case the original methods run. The
 * chase prefix reworks the move-toward-threat tick around Mahoraga's chest for sight and memory
 * while pathing to a navmesh point on the ground. The aim prefix and update postfix keep
 * lastSeenPosition on the chest between chase ticks, and the shoot prefix replaces the fire cycle
 * on the server. The missile prefix finds Mahoraga colliders ahead of a missile and routes damage
 * through the blast id counter in ExplosionTrackingPatch.
 */
using System;
using HarmonyLib;
using MahoragaLC.AI;
using UnityEngine;
using Unity.Netcode;

namespace MahoragaLC.Patches
{
    /// <summary>
    /// Makes Old Bird chase and aim at Mahoraga's chest instead of its model origin, walking
    /// towards a grounded navmesh point, and lets Old Bird missiles hit Mahoraga's enemy
    /// colliders directly unless a wall or player is in the way.
    /// </summary>
    [HarmonyPatch]
    internal static class OldBirdCompatibilityPatch
    {
        /// <summary>
        /// Layer 19 only, used to find Mahoraga's enemy colliders in front of a missile.
        /// </summary>
        private const int EnemyLayerMask = 1 << 19;
        private const int SolidWorldAndEnemyMask = 526592;
        /// <summary>
        /// Layer 3 only; a player closer than Mahoraga along the missile path blocks the direct
        /// hit.
        /// </summary>
        private const int PlayerLayerMask = 1 << 3;
        /// <summary>
        /// Scaled by ScaleFactor, so at scale 1.5 the chest sits 2.7 above the model origin.
        /// </summary>
        private const float ChestHeightMeters = 1.8f;

        /// <summary>
        /// Shared reusable buffers; a cast or overlap keeps at most 8 colliders, and any beyond
        /// that are not considered.
        /// </summary>
        private static readonly RaycastHit[] MissileHitsBuffer = new RaycastHit[8];
        private static readonly Collider[] MissileOverlapBuffer = new Collider[8];

        /// <summary>
        /// The explicit null test also rejects a destroyed Unity object that the type test alone
        /// would accept.
        /// </summary>
        private static bool TryGetActiveMahoraga(IVisibleThreat threat, out MahoragaAI mahoraga)
        {
            if (threat is MahoragaAI candidate && candidate != null &&
                !candidate.isEnemyDead && !candidate.IsSummonOrSubmergeActive)
            {
                mahoraga = candidate;
                return true;
            }

            mahoraga = null;
            return false;
        }

        private static Vector3 GetChestPosition(MahoragaAI mahoraga)
        {
            return mahoraga.transform.position + Vector3.up * (ChestHeightMeters * mahoraga.ScaleFactor);
        }

        /// <summary>
        /// With sight, the target is Mahoraga's feet. Without it, the remembered chest point is
        /// dropped to ground within 10 below, or kept at Mahoraga's current height if no ground is
        /// hit. The result is then snapped to the navmesh within 4 when possible, and otherwise
        /// returned unsnapped.
        /// </summary>
        private static Vector3 GetGroundApproachPosition(RadMechAI oldBird, MahoragaAI mahoraga)
        {
            Vector3 unsafeTarget;
            if (oldBird.hasLOS)
            {
                unsafeTarget = mahoraga.transform.position;
            }
            else
            {
                Vector3 remembered = oldBird.targetedThreat.lastSeenPosition;
                if (StartOfRound.Instance != null &&
                    Physics.Raycast(
                        remembered,
                        Vector3.down,
                        out var ground,
                        10f,
                        StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                        QueryTriggerInteraction.Ignore))
                {
                    unsafeTarget = ground.point;
                }
                else
                {
                    unsafeTarget = new Vector3(
                        remembered.x,
                        mahoraga.transform.position.y,
                        remembered.z);
                }
            }

            if (RoundManager.Instance != null)
            {
                Vector3 navTarget = RoundManager.Instance.GetNavMeshPosition(
                    unsafeTarget,
                    RoundManager.Instance.navHit,
                    4f,
                    oldBird.agentMask);
                if (RoundManager.Instance.GotNavMeshPositionResult)
                {
                    return navTarget;
                }
            }

            return unsafeTarget;
        }

        /// <summary>
        /// Runs only while the Old Bird has sight of an active Mahoraga, so the memory freezes at
        /// the last chest point once sight is lost.
        /// </summary>
        private static void UpdateMahoragaChestLastSeen(RadMechAI instance)
        {
            if (instance == null || !instance.hasLOS ||
                instance.focusedThreatTransform == null ||
                instance.targetedThreat == null ||
                !TryGetActiveMahoraga(instance.targetedThreat.threatScript, out MahoragaAI mahoraga))
                return;

            // Adding the threat velocity leads the aim one velocity step ahead of the chest.
            instance.targetedThreat.lastSeenPosition =
                GetChestPosition(mahoraga) + instance.targetedThreat.threatScript.GetThreatVelocity();
        }

        [HarmonyPatch(typeof(RadMechAI), "MoveTowardsThreat")]
        [HarmonyPrefix]
        private static bool OnMoveTowardsThreat(RadMechAI __instance)
        {
            // Returning true lets the original MoveTowardsThreat handle any other threat.
            if (__instance == null || __instance.targetedThreat == null ||
                __instance.focusedThreatTransform == null ||
                !TryGetActiveMahoraga(__instance.targetedThreat.threatScript, out MahoragaAI mahoraga))
                return true;

            Vector3 chestTarget = GetChestPosition(mahoraga);
            Vector3 approachTarget = GetGroundApproachPosition(__instance, mahoraga);

            // Two branches: the active chase, and the lost-target search that follows once
            // lostCreatureInChase is set.
            if (!__instance.lostCreatureInChase)
            {
                // Clears the lost state left by a previous search and tells clients before chasing
                // again.
                if (__instance.lostCreatureInChaseDebounce)
                {
                    __instance.lostCreatureInChaseDebounce = false;
                    __instance.SetLostCreatureInChaseClientRpc(false);
                    __instance.losTimer = 0f;
                }

                if (__instance.searchForPlayers != null &&
                    __instance.searchForPlayers.inProgress)
                {
                    __instance.StopSearch(__instance.searchForPlayers, true);
                }

                float threatVisibility =
                    __instance.targetedThreat.threatScript.GetVisibility();
                // Sight needs both nonzero visibility and a clear line to the chest, not to the
                // model origin.
                __instance.hasLOS =
                    threatVisibility > 0f &&
                    __instance.CheckLineOfSightForPosition(
                        chestTarget, 70f, 60, 12f, null);

                if (__instance.hasLOS)
                {
                    __instance.targetedThreat.lastSeenPosition =
                        chestTarget +
                        __instance.targetedThreat.threatScript.GetThreatVelocity();
                }

                // A short grace period: without sight, the chase still counts as close while
                // losTimer is under 2 and the chest is within 14, and losTimer keeps growing
                // meanwhile.
                if (__instance.hasLOS ||
                    (__instance.losTimer < 2f &&
                     Vector3.Distance(chestTarget, __instance.transform.position) < 14f))
                {
                    __instance.losTimer = __instance.hasLOS ? 0f : __instance.losTimer + __instance.AIIntervalTime;
                    __instance.alertTimer +=
                        __instance.AIIntervalTime *
                        Mathf.Max(threatVisibility, 0.3f);
                }
                else
                {
                    // While the gun is aimed, losTimer and alertTimer stay frozen.
                    if (!__instance.aimingGun)
                    {
                        __instance.losTimer += __instance.AIIntervalTime;
                        __instance.alertTimer =
                            Mathf.Max(
                                __instance.alertTimer -
                                    __instance.AIIntervalTime,
                                0f);
                    }

                    // If sight of some threat is found here, this tick ends without pathing.
                    if (__instance.CheckSightForThreat())
                    {
                        __instance.hasLOS = true;
                        return false;
                    }
                }

                // Clients are updated only after a mismatch persists beyond 0.6 of accumulated
                // intervals; with an interval of 0.25 that is the third mismatching tick.
                if (__instance.hasLOS != __instance.SyncedLOSState)
                {
                    __instance.syncLOSInterval += __instance.AIIntervalTime;
                    if (__instance.syncLOSInterval > 0.6f)
                    {
                        __instance.SyncedLOSState = __instance.hasLOS;
                        __instance.syncLOSInterval = 0f;
                        __instance.SetHasLineOfSightClientRpc(
                            __instance.hasLOS);
                    }
                }

                // Cycles 0 to 9, so the full path check passed to SetDestinationToPosition runs on
                // every tenth tick only.
                __instance.checkForPathInterval =
                    (__instance.checkForPathInterval + 1) % 10;
                bool reachedPath =
                    __instance.SetDestinationToPosition(
                        approachTarget,
                        __instance.checkForPathInterval == 0);
                // Arriving within 1.75 of the destination without sight means the Old Bird is
                // standing where Mahoraga was last known.
                bool stoppedShortOutOfSight =
                    !__instance.hasLOS &&
                    __instance.agent != null &&
                    Vector3.Distance(
                        __instance.agent.destination,
                        __instance.transform.position) <
                        1.75f;

                // The target is declared lost when no path exists, the Old Bird stopped short
                // without sight, or sight has been missing for more than 10.
                if (!reachedPath || stoppedShortOutOfSight || __instance.losTimer > 10f)
                {
                    __instance.lostCreatureInChase = true;
                }

                return false;
            }

            // First lost tick only: resets the timer, tells clients, stops any charge and starts a
            // search at the Old Bird's own position.
            if (!__instance.lostCreatureInChaseDebounce)
            {
                __instance.lostCreatureInChaseDebounce = true;
                __instance.losTimer = 0f;
                __instance.SetLostCreatureInChaseClientRpc(true);
                __instance.SetChargingForwardOnLocalClient(false);
                if (__instance.searchForPlayers != null &&
                    !__instance.searchForPlayers.inProgress)
                {
                    __instance.StartSearch(
                        __instance.transform.position,
                        __instance.searchForPlayers);
                }
            }

            float lostVisibility =
                __instance.targetedThreat.threatScript.GetVisibility();
            // Regaining needs visibility, a clear line to the chest and a reachable approach
            // point, all in one tick.
            if (lostVisibility > 0f &&
                __instance.CheckLineOfSightForPosition(
                    chestTarget, 70f, 60, 12f, null) &&
                __instance.SetDestinationToPosition(approachTarget, true))
            {
                __instance.targetedThreat.lastSeenPosition = chestTarget;
                __instance.hasLOS = true;
                __instance.lostCreatureInChase = false;
            }
            else if (__instance.CheckSightForThreat())
            {
                __instance.lostCreatureInChase = false;
            }
            else if (!__instance.aimingGun)
            {
                __instance.losTimer += __instance.AIIntervalTime;
                // Gives up and returns to behaviour state 0 after 10 without sight, or after 5
                // once within 2 of the approach point.
                if (__instance.losTimer > 10f ||
                    (__instance.losTimer > 5f &&
                     Vector3.Distance(
                         __instance.transform.position,
                         approachTarget) < 2f))
                {
                    __instance.losTimer = 0f;
                    __instance.SwitchToBehaviourState(0);
                }
            }

            return false;
        }

        [HarmonyPatch(typeof(RadMechAI), "AimGunArmTowardsTarget")]
        [HarmonyPrefix]
        private static void OnAimGunArmPrefix(RadMechAI __instance)
        {
            UpdateMahoragaChestLastSeen(__instance);
        }

        [HarmonyPatch(typeof(RadMechAI), "Update")]
        [HarmonyPostfix]
        private static void OnUpdatePostfix(RadMechAI __instance)
        {
            UpdateMahoragaChestLastSeen(__instance);
        }

        [HarmonyPatch(typeof(RadMechAI), "AimAndShootCycle")]
        [HarmonyPrefix]
        private static bool OnAimAndShootCycle(RadMechAI __instance)
        {
            // Any target other than an active Mahoraga leaves the original shooting cycle in
            // charge.
            if (__instance == null || __instance.targetedThreat == null ||
                !TryGetActiveMahoraga(
                    __instance.targetedThreat.threatScript, out MahoragaAI mahoraga))
            {
                return true;
            }

            // Stepping or stun blocks firing and also keeps the original cycle from running.
            if (__instance.takingStep || __instance.stunNormalizedTimer > 0f)
                return false;

            if (__instance.creatureAnimator != null)
                __instance.creatureAnimator.SetBool("AimGun", true);
            // Clients only set the aim animation; the timers and firing run on the server.
            if (!__instance.IsServer) return false;

            if (__instance.shootTimer > __instance.fireRate)
            {
                float distanceToThreat = Vector3.Distance(
                    __instance.targetedThreat.lastSeenPosition, __instance.transform.position);
                // Aiming stops when the cooldown exceeds 4.75 or the Old Bird is charging.
                if (__instance.shootCooldown > 4.75f ||
                    __instance.chargingForward)
                {
                    __instance.SetAimingGun(false);
                    return false;
                }

                // After a shot fired without sight, the next one needs sight again and at least
                // 1.5 to the remembered chest point.
                if (!__instance.hadLOSDuringLastShot)
                {
                    if (!__instance.hasLOS || distanceToThreat < 1.5f)
                    {
                        __instance.SetAimingGun(false);
                        return false;
                    }
                }

                // The timer restarts at a random offset within half the variance either way, so
                // with variance 0.4 the next shot comes between fireRate - 0.2 and fireRate + 0.2
                // seconds later.
                __instance.shootTimer =
                    UnityEngine.Random.Range(
                        -__instance.fireRateVariance * 0.5f,
                        __instance.fireRateVariance * 0.5f);
                __instance.StartShootGun();
                // The next shot can skip the sight check only if this one had sight and the target
                // was within 40.
                __instance.hadLOSDuringLastShot =
                    __instance.hasLOS && distanceToThreat < 40f;
            }
            else
            {
                __instance.shootTimer += Time.deltaTime;
            }
            return false;
        }

        [HarmonyPatch(typeof(RadMechMissile), "CheckCollision")]
        [HarmonyPrefix]
        private static bool OnMissileCheckCollision(RadMechMissile __instance)
        {
            // A missile that already hit a wall, or has no owner, keeps the original collision
            // logic.
            if (__instance == null || __instance.hitWall || __instance.RadMechScript == null)
                return true;

            // Look-ahead is 0.6 times the current speed, e.g. 6 at speed 10.
            float missileDistance = 0.6f * __instance.currentMissileSpeed;
            Vector3 missilePosition = __instance.transform.position;
            Vector3 missileForward = __instance.transform.forward;

            MahoragaAI mahoraga = null;
            Collider mahoragaCollider = null;
            float hitDistance = float.MaxValue;

            int count = Physics.RaycastNonAlloc(
                missilePosition,
                missileForward,
                MissileHitsBuffer,
                missileDistance,
                EnemyLayerMask,
                QueryTriggerInteraction.Collide);
            // Cast results come in no set order, so the nearest valid Mahoraga collider is kept by
            // comparing distances.
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = MissileHitsBuffer[i];
                if (hit.collider == null) continue;

                EnemyAICollisionDetect detect = hit.collider.GetComponent<EnemyAICollisionDetect>();
                if (detect == null || !(detect.mainScript is MahoragaAI candidate) ||
                    candidate.isEnemyDead || candidate.IsSummonOrSubmergeActive)
                    continue;

                if (hit.distance < hitDistance)
                {
                    hitDistance = hit.distance;
                    mahoraga = candidate;
                    mahoragaCollider = hit.collider;
                }
            }

            // Fallback for a missile that already overlaps Mahoraga; crossings during the
            // interval are still found by the cast above.
            if (mahoraga == null)
            {
                int overlapCount = Physics.OverlapSphereNonAlloc(
                    missilePosition,
                    0.15f,
                    MissileOverlapBuffer,
                    EnemyLayerMask,
                    QueryTriggerInteraction.Collide);
                for (int i = 0; i < overlapCount; i++)
                {
                    Collider candidateCollider = MissileOverlapBuffer[i];
                    if (candidateCollider == null) continue;

                    EnemyAICollisionDetect detect =
                        candidateCollider.GetComponent<EnemyAICollisionDetect>();
                    if (detect == null ||
                        !(detect.mainScript is MahoragaAI candidate) ||
                        candidate.isEnemyDead ||
                        candidate.IsSummonOrSubmergeActive)
                        continue;

                    mahoraga = candidate;
                    mahoragaCollider = candidateCollider;
                    hitDistance = 0f;
                    break;
                }
            }

            // Without a Mahoraga collider, the original CheckCollision handles walls and players
            // as usual.
            if (mahoraga == null || mahoragaCollider == null)
                return true;

            // Since && binds tighter than ||, the hit is dropped if either a solid collider or a
            // player lies closer than Mahoraga; an overlap hit at distance 0 skips this check.
            if (hitDistance > 0f &&
                (Physics.Raycast(
                     missilePosition,
                     missileForward,
                     out RaycastHit wallHit,
                     hitDistance,
                     SolidWorldAndEnemyMask,
                     QueryTriggerInteraction.Ignore) &&
                     wallHit.distance < hitDistance ||
                 Physics.Raycast(
                     missilePosition,
                     missileForward,
                     out RaycastHit playerHit,
                     hitDistance,
                     PlayerLayerMask,
                     QueryTriggerInteraction.Collide) &&
                     playerHit.distance < hitDistance))
            {
                return true;
            }

            // Explode like a wall impact, and damage Mahoraga only on the server when a new
            // blast was registered.
            __instance.hitWall = true;
            RadMechAI owner = __instance.RadMechScript;
            // Comparing the id before and after StartExplosion shows whether this call registered
            // a new blast, so damage is not sent for a blast that was not recorded.
            uint previousBlastId = ExplosionTrackingPatch.LastOldBirdBlastId;
            // The blast is placed 0.5 short of the hit point, which for an overlap hit is 0.5
            // behind the missile.
            owner.StartExplosion(
                missilePosition + missileForward * (hitDistance - 0.5f),
                missileForward,
                false);
            uint blastId = ExplosionTrackingPatch.LastOldBirdBlastId;
            if (mahoraga.IsServer && blastId != previousBlastId)
                mahoraga.ReceiveDirectOldBirdImpactServer(owner, blastId);
            // The missile is destroyed here and the original collision check is skipped.
            UnityEngine.Object.Destroy(__instance.gameObject);
            return false;
        }
    }
}
