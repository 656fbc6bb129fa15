/*
 * Runs a host-driven ambush in which the enemy sinks into a shadow pool, is warped near the last
 * place it heard something, and then resurfaces through the summon sequence.
 * TryEvaluateShadowAmbushServer decides whether to start. BeginSubmergeServer starts the sequence
 * for every peer, and each peer then advances _submergeElapsed in UpdateSubmerge. When the
 * timeline finishes, the host moves on to the warp and the summon, while clients hide the model
 * and wait for the warp RPC. The same file queues and plays the delayed destruction of RadMechAI
 * units, and routes incoming stuns into the adaptation and timed-stun counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MahoragaLC.Audio;
using MahoragaLC.Config;
using MahoragaLC.Effects;
using MahoragaLC.Patches;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using LethalLib.Modules;

namespace MahoragaLC.AI
{
    public partial class MahoragaAI : EnemyAI, IVisibleThreat
    {
        /// <summary>
        /// Reads true while either the local presentation flag is set or the networked behaviour
        /// index is Submerging, so it stays true on clients after their presentation has handed
        /// off.
        /// </summary>
        internal bool IsSubmerging => _submergeActive || currentBehaviourStateIndex == (int)MahoragaState.Submerging;

        /// <summary>
        /// Returns the first enabled collider on an active EnemyAICollisionDetect child, or null
        /// when there is none. Inactive children are excluded because false is passed to
        /// GetComponentsInChildren.
        /// </summary>
        private Collider? GetMahoragaThreatCollider()
        {
            var detectors = GetComponentsInChildren<EnemyAICollisionDetect>(false);
            for (int i = 0; i < detectors.Length; i++)
            {
                if (detectors[i] == null)
                    continue;
                var collider = detectors[i].GetComponent<Collider>();
                if (collider != null && collider.enabled)
                    return collider;
            }
            return null;
        }

        /// <summary>
        /// Compares by reference against every queued entry, so it reports whether this exact unit
        /// already has a destruction pending.
        /// </summary>
        private bool IsDestructionPending(RadMechAI oldBird)
        {
            for (int i = 0; i < _pendingDestructions.Count; i++)
            {
                if (_pendingDestructions[i].OldBird == oldBird)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on the host. It queues a despawn for OldBirdDestructionDelay seconds ahead, drops
        /// the unit's durability and aggro entries, and blocks its id in _ignoredEnemies until 60
        /// seconds from now.
        /// </summary>
        private void BeginOldBirdDestructionServer(RadMechAI oldBird)
        {
            // Takes the cached thisNetworkObject first and falls back to NetworkObject. An
            // unspawned object can be neither despawned nor sent in an RPC, so nothing is queued
            // for it.
            var networkObject = oldBird.thisNetworkObject != null ? oldBird.thisNetworkObject : oldBird.NetworkObject;
            if (networkObject == null || !networkObject.IsSpawned)
                return;

            _pendingDestructions.Add(new PendingDestruction
            {
                OldBird = oldBird,
                DespawnAt = Time.time + OldBirdDestructionDelay
            });

            // The instance id is the key shared by the durability, ignore and aggro tables.
            int oldBirdId = oldBird.GetInstanceID();
            _oldBirdDurability.Remove(oldBirdId);
            _ignoredEnemies.Block(oldBirdId, Time.time + 60f);
            _enemyAggro.Remove(oldBirdId);

            // Freezes the unit on the host at once (stunned, dead, agent speed zero), so it stays
            // inert for the whole delay before the despawn.
            oldBird.stunNormalizedTimer = 1f;
            oldBird.isEnemyDead = true;
            if (oldBird.agent != null && oldBird.agent.enabled)
                oldBird.agent.speed = 0f;

            // The height is measured on the host and sent along, so every client stacks its flames
            // to the same body size.
            float oldBirdHeight = MeasureOldBirdHeight(oldBird);
            OldBirdDestroyedClientRpc(networkObject, oldBird.transform.position, oldBirdHeight);
        }

        private void TickPendingOldBirdDestructions(float now)
        {
            // Walks backwards so that RemoveAt never shifts an entry that has not been visited
            // yet.
            for (int i = _pendingDestructions.Count - 1; i >= 0; i--)
            {
                var pending = _pendingDestructions[i];
                // An entry whose unit has already been destroyed is dropped without a despawn.
                if (pending.OldBird == null)
                {
                    _pendingDestructions.RemoveAt(i);
                    continue;
                }

                if (now < pending.DespawnAt)
                    continue;

                // The entry is removed before the despawn, so each queued unit is despawned at
                // most once.
                _pendingDestructions.RemoveAt(i);
                var networkObject = pending.OldBird.thisNetworkObject != null ? pending.OldBird.thisNetworkObject : pending.OldBird.NetworkObject;
                if (networkObject != null && networkObject.IsSpawned)
                    networkObject.Despawn();
            }
        }

        [ClientRpc]
        public void OldBirdDestroyedClientRpc(NetworkObjectReference oldBirdRef, Vector3 position, float height)
        {
            // Runs on every client, the host included. It releases any grabbed player, clears the
            // unit's attack and flight flags, stops its looping sounds, then spawns flames, plays
            // an explosion clip and shakes nearby cameras.
            if (!NetworkManager.IsListening)
                return;

            RadMechAI? oldBird = null;
            // If the reference cannot be resolved here, oldBird stays null. The flames still spawn
            // at the given position from the round's shared prefab, but no explosion clip plays.
            if (oldBirdRef.TryGet(out NetworkObject networkObject) && networkObject != null)
                oldBird = networkObject.GetComponent<RadMechAI>();

            if (oldBird != null)
            {
                // Each RadMechAI call is wrapped so that an exception only logs a warning and the
                // rest of the cleanup and effects still run.
                try
                {
                    oldBird.CancelTorchPlayerAnimation();
                }
                catch (Exception err)
                {
                    Plugin.Logger.LogWarning($"[OldBird] could not release grabbed player: {err.Message}");
                }

                oldBird.isEnemyDead = true;
                oldBird.inFlyingMode = false;
                oldBird.aimingGun = false;
                oldBird.attemptingGrab = false;
                try
                {
                    oldBird.SetChargingForwardOnLocalClient(false);
                }
                catch (Exception err)
                {
                    Plugin.Logger.LogWarning($"[OldBird] could not clear charging state: {err.Message}");
                }

                if (oldBird.LocalLRADAudio != null)
                    oldBird.LocalLRADAudio.Stop();
                if (oldBird.LocalLRADAudio2 != null)
                    oldBird.LocalLRADAudio2.Stop();
                if (oldBird.engineSFX != null)
                    oldBird.engineSFX.Stop();
                if (oldBird.flyingDistantAudio != null)
                    oldBird.flyingDistantAudio.Stop();
                if (oldBird.chargeForwardAudio != null)
                    oldBird.chargeForwardAudio.Stop();
                // Only the host disables the navigation agent.
                if (IsServer && oldBird.agent != null)
                    oldBird.agent.enabled = false;
            }

            // Falls back to StartOfRound's explosion prefab. usesOldBirdPrefab records which
            // prefab was chosen, because the two are spawned with different rotations.
            GameObject explosionPrefab = oldBird != null ? oldBird.explosionPrefab : null;
            bool usesOldBirdPrefab = explosionPrefab != null;
            if (explosionPrefab == null && StartOfRound.Instance != null)
                explosionPrefab = StartOfRound.Instance.explosionPrefab;

            if (explosionPrefab != null && RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null)
            {
                // The three flames sit at 0.15, 0.50 and 0.85 of flameHeight, which is at least 3.
                // For example, a height of 8 gives offsets of 1.2, 4.0 and 6.8 units above the
                // position.
                float flameHeight = Mathf.Max(3f, height);
                for (int i = 0; i < 3; i++)
                {
                    Vector3 spawnPos = position + Vector3.up * flameHeight * (0.15f + 0.35f * i);
                    // The unit's own prefab is spawned unrotated, while the shared prefab is
                    // pitched -90 degrees about X.
                    Quaternion rot = usesOldBirdPrefab
                        ? Quaternion.identity
                        : Quaternion.Euler(-90f, 0f, 0f);
                    var fx = UnityEngine.Object.Instantiate(explosionPrefab, spawnPos, rot, RoundManager.Instance.mapPropsContainer.transform);
                    fx.SetActive(true);
                }
            }

            if (oldBird != null && oldBird.largeExplosionSFX != null && oldBird.largeExplosionSFX.Length > 0)
            {
                // The integer Random.Range excludes its maximum, so every index of the array can
                // be picked.
                AudioClip clip = oldBird.largeExplosionSFX[UnityEngine.Random.Range(0, oldBird.largeExplosionSFX.Length)];
                if (clip != null)
                {
                    // The mixer group comes from this enemy's body source when that exists,
                    // otherwise from the unit's explosion source. The falloff settings prefer the
                    // unit's explosion source.
                    AudioSource mixerTemplate = audioController != null && audioController.bodySource != null
                        ? audioController.bodySource
                        : oldBird.explosionAudio;
                    AudioSource spatialTemplate = oldBird.explosionAudio != null ? oldBird.explosionAudio : mixerTemplate;
                    PlaySpatialClipAtPoint(clip, position + Vector3.up * 2f, mixerTemplate, spatialTemplate);
                }
            }

            var localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (localPlayer != null && HUDManager.Instance != null)
            {
                float distance = Vector3.Distance(localPlayer.transform.position, position);
                // Shakes the camera hard within 25 units and lightly from 25 up to 45 units; a
                // player 30 units away gets the small shake, and beyond 45 there is none.
                if (distance < 25f)
                    HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                else if (distance < 45f)
                    HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
            }
        }

        /// <summary>
        /// Builds a throwaway fully 3D source with doppler off. It is parented under the map props
        /// container when that exists, keeping its world position, and destroyed after the clip
        /// length plus 0.25 seconds.
        /// </summary>
        private static void PlaySpatialClipAtPoint(AudioClip clip, Vector3 position, AudioSource? mixerTemplate, AudioSource? spatialTemplate)
        {
            Transform? parent = RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null
                ? RoundManager.Instance.mapPropsContainer.transform
                : null;
            var temporaryAudioObject = new GameObject("MahoragaOldBirdExplosionSFX");
            if (parent != null)
                temporaryAudioObject.transform.SetParent(parent, true);

            temporaryAudioObject.transform.position = position;
            var source = temporaryAudioObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.playOnAwake = false;
            source.loop = false;
            source.volume = 1f;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;

            if (mixerTemplate != null)
                source.outputAudioMixerGroup = mixerTemplate.outputAudioMixerGroup;

            if (spatialTemplate != null)
            {
                source.rolloffMode = spatialTemplate.rolloffMode;
                source.minDistance = spatialTemplate.minDistance;
                source.maxDistance = spatialTemplate.maxDistance;
                // The custom rolloff curve is copied only in Custom mode, because the other modes
                // compute their falloff without it.
                if (spatialTemplate.rolloffMode == AudioRolloffMode.Custom)
                {
                    source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, spatialTemplate.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                }
            }
            else
            {
                // The explosion source was unavailable; provide a conservative spatial fallback.
                source.minDistance = 4f;
                source.maxDistance = 65f;
            }

            source.Play();
            UnityEngine.Object.Destroy(temporaryAudioObject, clip.length + 0.25f);
        }

        // ----- Shadow Ambush (host) -----------------------------------------

        private void InitShadowAmbushServer()
        {
            // Counts initialisation as player contact, so the time since contact starts at zero.
            // There is no cooldown yet, and the first evaluation happens no sooner than 2 seconds
            // later.
            float now = Time.time;
            _lastPlayerContactAt = now;
            _shadowAmbushCooldownEndTime = 0f;
            _nextAmbushEvalTime = now + 2f;
        }

        private void RecordPlayerContactServer()
        {
            // Restarts the clock that feeds timeSincePlayerContact in the ambush gate.
            _lastPlayerContactAt = Time.time;
        }

        private bool TryEvaluateShadowAmbushServer(MahoragaConfig? cfg)
        {
            // Only the host evaluates, and only while the enemy is alive and a config is present.
            if (!IsServer || cfg == null || isEnemyDead)
                return false;

            float now = Time.time;
            if (now < _nextAmbushEvalTime)
                return false;

            // The next evaluation time is pushed forward before any check, so a rejected attempt
            // also waits one second before the next try.
            _nextAmbushEvalTime = now + 1f;

            // Without a TimeOfDay instance, the day progress reads as 0.
            float dayProgress = TimeOfDay.Instance != null ? TimeOfDay.Instance.normalizedTimeOfDay : 0f;
            float timeSincePlayerContact = now - _lastPlayerContactAt;
            // Clamped at zero, so a cooldown that has already expired reads as 0 rather than as a
            // negative value.
            float cooldownRemaining = Mathf.Max(0f, _shadowAmbushCooldownEndTime - now);

            // The config toggles, timings and every blocking state (chasing, confronting,
            // summoning, already submerging, investigating, stunned, forcing a door, a living unit
            // in the domain) are passed to ShadowAmbushLogic, which returns one yes or no.
            bool canAmbush = ShadowAmbushLogic.CanTriggerAmbush(
                cfg.EnableShadowAmbush.Value,
                dayProgress,
                cfg.ShadowAmbushMinTime.Value,
                timeSincePlayerContact,
                cfg.ShadowAmbushLostSightDelay.Value,
                cooldownRemaining,
                HasLivingOldBirdInDomainServer(),
                isEnemyDead,
                currentBehaviourStateIndex == (int)MahoragaState.Chasing,
                currentBehaviourStateIndex == (int)MahoragaState.Confronting,
                IsSummoning,
                IsSubmerging,
                currentBehaviourStateIndex == (int)MahoragaState.Investigating,
                stunNormalizedTimer > 0f || stunnedIndefinitely > 0,
                _forcingDoor != null);

            if (!canAmbush)
                return false;

            // Further host checks: a sound must have been heard within the last 24 seconds, and
            // the agent must be enabled and standing on the NavMesh.
            if (now - _lastAudibleTime > 24f || agent == null || !agent.enabled || !agent.isOnNavMesh)
                return false;

            // The sound position must snap to the NavMesh within 1.5 units, and the path to it
            // must be complete; a partial or invalid path cancels the ambush.
            if (!NavMesh.SamplePosition(_lastAudiblePosition, out NavMeshHit hit, 1.5f, agent.areaMask))
                return false;

            if (!agent.CalculatePath(hit.position, _safePath) || _safePath.status != NavMeshPathStatus.PathComplete)
                return false;

            // Distance is measured flat on the ground plane. The squared bounds of 25 and 625 mean
            // 5 to 25 units, so a target 20 units away (400) passes and one 3 units away (9)
            // fails.
            Vector3 toward = Vector3.ProjectOnPlane(hit.position - transform.position, Vector3.up);
            float distSq = toward.sqrMagnitude;
            if (distSq < 25f || distSq > 625f)
            {
                return false;
            }

            _pendingAmbushPos = hit.position;
            // The arrival heading faces along the approach direction. toward cannot be zero here,
            // because distSq is at least 25.
            _pendingAmbushRot = Quaternion.LookRotation(toward);
            _lastAudibleTime = float.NegativeInfinity; // consume the sighting that pulled us here

            BeginSubmergeServer(cfg);
            return true;
        }

        private void BeginSubmergeServer(MahoragaConfig cfg)
        {
            // The cooldown and the clients receive timeline.Duration, not the raw config value.
            var timeline = new SubmergeTimeline(cfg.ShadowAmbushSubmergeDuration.Value);
            _forcingDoor = null;

            // Drops the search, the target and every movement flag, so nothing drives the agent
            // during the submerge.
            StopSearch(currentSearch, true);
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = false;

            if (agent != null && agent.enabled)
            {
                agent.speed = 0f;
                if (agent.isOnNavMesh)
                {
                    agent.ResetPath();
                    agent.isStopped = true;
                }
            }

            // The cooldown end adds the configured cooldown, the submerge duration and the summon
            // duration. For example, a cooldown of 90, a submerge of 3 and a summon of 4 end it 97
            // seconds after the start.
            _shadowAmbushCooldownEndTime = Time.time
                + cfg.ShadowAmbushCooldown.Value
                + timeline.Duration
                + cfg.SummonDuration.Value;

            // The array is checked first, so indexing by the Submerging state is valid.
            EnsureBehaviourStatesArray();
            previousBehaviourStateIndex = currentBehaviourStateIndex;
            currentBehaviourStateIndex = (int)MahoragaState.Submerging;
            currentBehaviourState = enemyBehaviourStates[(int)MahoragaState.Submerging];

            // A spawned object starts the presentation through the RPC, which also runs on the
            // host. An unspawned one plays it locally from zero.
            if (NetworkObject != null && NetworkObject.IsSpawned)
                StartSubmergeClientRpc(timeline.Duration);
            else
                StartSubmergeLocal(timeline.Duration, 0f);
        }

        private void CompleteSubmergeAndAmbushServer()
        {
            // A dead enemy fully restores its visuals and skips the warp and the summon.
            if (isEnemyDead)
            {
                EndSubmergePresentation();
                return;
            }

            Vector3 pos = _pendingAmbushPos;
            // Uses the agent's area mask, or agentMask when there is no agent or its mask is 0. If
            // sampling within 2 units fails, the stored position is used unchanged.
            int mask = agent != null && agent.areaMask != 0 ? agent.areaMask : agentMask;
            if (NavMesh.SamplePosition(pos, out NavMeshHit hit, 2f, mask))
                pos = hit.position;

            // Only the yaw is sent; pitch and roll are rebuilt as zero.
            float yaw = _pendingAmbushRot.eulerAngles.y;

            if (NetworkObject != null && NetworkObject.IsSpawned)
                WarpForAmbushClientRpc(pos, yaw);
            else
                ApplyAmbushWarpLocal(pos, yaw);

            // After the warp, the position is pushed to clients. The reappearance counts as player
            // contact, which delays the next ambush.
            SyncPositionToClients();
            RecordPlayerContactServer();

            // If the summon cannot start, the model is made visible again, the agent resumes, and
            // the enemy falls back to patrolling.
            if (!TryBeginSummonServer(MahoragaConfig.Current, true))
            {
                EndSubmergePresentation();
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                    agent.isStopped = false;
                moveTowardsDestination = true;
                EnterPatrolStateServer();
            }
        }

        private void SendSubmergeSyncIfActive(ClientRpcParams targetParams)
        {
            // Sends the current elapsed time and duration to the targeted clients only while a
            // submerge is running; otherwise nothing is sent.
            if (_submergeActive)
                ApplySubmergeSyncClientRpc(_submergeElapsed, _submergeTimeline.Duration, targetParams);
        }

        private void StartSubmergeLocal(float duration, float elapsed)
        {
            // Clears any summon flags first, because the submerge and the summon drive the same
            // model, pivot and effect.
            _summonActive = false;
            _summonPreHidden = false;
            _submergeTimeline = new SubmergeTimeline(duration);
            // A nonzero elapsed lets a client that joins mid-sequence start partway through the
            // submerge.
            _submergeElapsed = Mathf.Max(0f, elapsed);
            _submergeActive = true;

            EnsureBehaviourStatesArray();
            previousBehaviourStateIndex = currentBehaviourStateIndex;
            currentBehaviourStateIndex = (int)MahoragaState.Submerging;
            currentBehaviourState = enemyBehaviourStates[(int)MahoragaState.Submerging];

            ResolveSummonPivot();
            if (_summonEffect == null)
                _summonEffect = GetComponentInChildren<MahoragaSummonEffect>(true);
            // The pool radius is 2.7 scaled by ScaleFactor.
            _summonEffect?.Begin(2.7f * ScaleFactor);

            // The rumble plays only when starting within 0.1 seconds of the beginning, so a client
            // joining mid-sequence does not hear it.
            if (_submergeElapsed <= 0.1f)
                audioController?.PlaySummonRumble(0f);

            if (creatureAnimator != null)
            {
                creatureAnimator.ResetTrigger(SummonTriggerHash);
                creatureAnimator.SetFloat(SubmergeSpeedHash, ComputeSubmergeAnimatorSpeed(_submergeTimeline.Duration));

                // Fires the trigger at the start. Otherwise it jumps to the normalized point in
                // the clip; for example, 1.5 seconds into a 3-second submerge plays from 0.5.
                if (_submergeElapsed <= 0.02f)
                    creatureAnimator.SetTrigger(SubmergeHash);
                else
                    creatureAnimator.Play(SubmergeStateHash, 0, Mathf.Clamp01(_submergeElapsed / _submergeTimeline.Duration));
            }

            ApplySubmergeVisuals(_submergeElapsed);
        }

        private float ComputeSubmergeAnimatorSpeed(float duration)
        {
            // A negative length means it has not been computed yet. It defaults to 2.6 and is
            // replaced by the length of the clip named Summon_Submerge when the controller has
            // one; the result is cached for later calls.
            if (_submergeClipLength < 0f)
            {
                _submergeClipLength = 2.6f;
                var controller = creatureAnimator != null ? creatureAnimator.runtimeAnimatorController : null;
                if (controller != null)
                {
                    var clips = controller.animationClips;
                    for (int i = 0; i < clips.Length; i++)
                    {
                        if (clips[i] != null && clips[i].name == "Summon_Submerge")
                        {
                            _submergeClipLength = clips[i].length;
                            break;
                        }
                    }
                }
            }

            // The speed is the clip length divided by the duration (never below 0.5), clamped to
            // 0.25–3. A 2.6-second clip over 2 seconds plays at 1.3, while a 0.2-second duration
            // gives 2.6/0.5 = 5.2, clamped to 3.
            return Mathf.Clamp(_submergeClipLength / Mathf.Max(0.5f, duration), 0.25f, 3f);
        }

        private void UpdateSubmerge(float dt)
        {
            if (!_submergeActive)
                return;

            if (isEnemyDead)
            {
                EndSubmergePresentation();
                return;
            }

            // Stuns are cleared on every tick, so no stun can interrupt the sequence.
            if (stunNormalizedTimer >= 0f)
                stunNormalizedTimer = -1f;
            if (stunnedIndefinitely > 0)
                stunnedIndefinitely = 0;

            _submergeElapsed += dt;
            ApplySubmergeVisuals(_submergeElapsed);

            // When the timeline finishes, the host completes the ambush, while a client only hides
            // the model and waits for WarpForAmbushClientRpc.
            if (_submergeTimeline.IsFinished(_submergeElapsed))
            {
                if (IsServer)
                    CompleteSubmergeAndAmbushServer();
                else
                    EndSubmergePresentationForHandoff();
            }
        }

        /// <summary>
        /// Every visual is computed from t through the timeline, so applying a synced elapsed value
        /// reproduces the same frame on any peer.
        /// </summary>
        private void ApplySubmergeVisuals(float t)
        {
            var timeline = _submergeTimeline;
            ApplyModelOffset(timeline.ModelOffset(t));
            SetRenderersVisible(timeline.IsModelVisible(t));
            ApplyBodyTint(timeline.ShadowCoat(t));
            _summonEffect?.Evaluate(timeline.PoolScale(t), timeline.DropletRate(t), t);
        }

        private void ApplyAmbushWarpLocal(Vector3 ambushPos, float yawDegrees)
        {
            // The model is hidden and sunk before the move, so the jump across the map is not
            // seen.
            EndSubmergePresentationForHandoff();

            // The interpolation targets, the rotation and _lastFramePosition are all set to the
            // destination, not only the transform.
            serverPosition = ambushPos;
            targetYRotation = yawDegrees;
            previousYRotation = yawDegrees;
            tempVelocity = Vector3.zero;

            // The host moves through Agent.Warp; other peers, or a host whose agent is disabled,
            // set the transform directly.
            if (IsServer && agent != null && agent.enabled)
                agent.Warp(ambushPos);
            else
                transform.position = ambushPos;

            transform.rotation = Quaternion.Euler(0f, yawDegrees, 0f);
            _lastFramePosition = ambushPos;
        }

        private void EndSubmergePresentationForHandoff()
        {
            // Leaves the model hidden and sunk 4.4 units, and records _summonPreHidden and the
            // spawn time for the summon that follows.
            _submergeActive = false;
            _summonEffect?.End();

            ApplyModelOffset(-4.4f);
            SetRenderersVisible(false);
            _summonPreHidden = true;
            _summonSpawnTime = Time.time;
        }

        private void EndSubmergePresentation()
        {
            // A full restore: offset 0, renderers shown and tint back to 1.
            _submergeActive = false;
            _summonEffect?.End();
            ApplyModelOffset(0f);
            SetRenderersVisible(true);
            ApplyBodyTint(1f);
        }

        [ClientRpc]
        public void StartSubmergeClientRpc(float duration)
        {
            if (!NetworkManager.IsListening)
                return;
            if (isEnemyDead)
                return;

            StartSubmergeLocal(duration, 0f);
        }

        [ClientRpc]
        public void ApplySubmergeSyncClientRpc(float elapsed, float duration, ClientRpcParams rpcParams = default)
        {
            if (!NetworkManager.IsListening)
                return;
            // The host ignores its own sync message.
            if (IsServer || isEnemyDead)
                return;

            // Keeps the larger elapsed value, so a stale sync never rewinds a running submerge.
            if (_submergeActive)
                _submergeElapsed = Mathf.Max(_submergeElapsed, elapsed);
            else
                StartSubmergeLocal(duration, elapsed);
        }

        [ClientRpc]
        public void WarpForAmbushClientRpc(Vector3 ambushPos, float yawDegrees)
        {
            if (!NetworkManager.IsListening)
                return;
            if (isEnemyDead)
                return;
            ApplyAmbushWarpLocal(ambushPos, yawDegrees);
        }

        public override void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB? setStunnedByPlayer = null)
        {
            // A dead or summon-invulnerable enemy ignores all stun calls, the release call
            // included.
            if (isEnemyDead || IsSummonInvulnerable)
                return;

            // A release is passed straight to the base handler.
            if (!setToStunned)
            {
                base.SetEnemyStunned(false, setToStunTime, setStunnedByPlayer);
                return;
            }

            bool confronting = currentBehaviourStateIndex == (int)MahoragaState.Confronting;
            var flash = ExplosionTrackingPatch.FlashGrenade;
            var held = setStunnedByPlayer?.currentlyHeldObjectServer;
            // A hit counts as a flash when a tracked grenade exists or the patch reports a flash.
            // A zap-gun hit requires no flash and a PatcherTool in the stunning player's hands.
            bool inFlash = flash != null || ExplosionTrackingPatch.InFlash;
            bool patcherHit = !inFlash && held is PatcherTool;

            if (!patcherHit)
            {
                // Every other stun goes only through the host's timed-stun counter, and is skipped
                // while Confronting or when the enemy type cannot be stunned.
                if (IsServer && setToStunTime > 0f && !confronting && enemyType.canBeStunned)
                    ApplyTimedStunServer(setToStunTime, setStunnedByPlayer, flash, held, inFlash);
                return;
            }

            // Zap-gun hits do nothing while Confronting or once the zap gun has been adapted to.
            if (confronting || _adaptation.IsAdapted(AdaptationCategory.ZapGun))
                return;

            float setTime = setToStunTime;

            if (IsServer)
            {
                var cfg = MahoragaConfig.Current;
                // When no config is present, the maximum HP falls back to 18.
                var stunResult = _adaptation.EvaluateStun(
                    AdaptationCategory.ZapGun, enemyHP, cfg?.MaxHP.Value ?? 18,
                    false, cfg?.Adaptation ?? _fallbackAdaptation, Time.time);

                if (setStunnedByPlayer != null && PlayerIsTargetable(setStunnedByPlayer, false, false, true))
                    RegisterPlayerAggression(setStunnedByPlayer, 2, Time.time);

                // A hit that triggers adaptation enters the adaptation state instead of stunning.
                if (stunResult.TriggeredAdaptation)
                {
                    EnterAdaptationStateServer(AdaptationCategory.ZapGun, stunResult.FinalHP);
                    return;
                }

                if (stunResult.TriggeredWheelClick)
                    TriggerWheelClickClientRpc((byte)AdaptationCategory.ZapGun, (byte)stunResult.StageAfter, _adaptation.AdaptedMask, _adaptation.WheelStepCount, enemyHP, false);

                // The duration is scaled on the host only; the other peers use the unscaled
                // setToStunTime.
                setTime *= stunResult.StunTimeMultiplier;
            }

            base.SetEnemyStunned(true, setTime, setStunnedByPlayer);
        }

        private void ApplyTimedStunServer(
            float duration,
            PlayerControllerB? player,
            StunGrenadeItem? grenade,
            GrabbableObject? held,
            bool isFlash)
        {
            // The same grenade instance stuns only once. Without a grenade, repeated calls within
            // 0.12 seconds are dropped.
            if (grenade != null)
            {
                int id = grenade.GetInstanceID();
                if (_lastFlashInstanceId == id)
                    return;
                _lastFlashInstanceId = id;
            }
            else if (Time.time - _lastTimedStunApplication <= 0.12f)
            {
                return;
            }

            _lastTimedStunApplication = Time.time;
            // The counter key is the grenade's type, StunGrenadeItem for a flash, the held item's
            // type, or TimedStunExposure when none applies.
            Type sourceType = grenade?.GetType()
                ?? (isFlash ? typeof(StunGrenadeItem) : held?.GetType())
                ?? typeof(TimedStunExposure);
            // Returns the scale for this exposure. When adaptation triggers, a wheel click at
            // stage 1 is broadcast under the flash or equipment category.
            float timeScale = _timedStuns.Register(sourceType, out bool triggeredAdaptation);

            if (triggeredAdaptation)
            {
                AdaptationCategory category = isFlash
                    ? AdaptationCategory.StunGrenade
                    : AdaptationCategory.EquipmentStun;

                TriggerWheelClickClientRpc(
                    (byte)category,
                    1,
                    _adaptation.AdaptedMask,
                    _adaptation.AdvanceWheelStep(),
                    enemyHP,
                    false);
            }

            if (player != null && PlayerIsTargetable(player, false, false, true))
                RegisterPlayerAggression(player, 2, Time.time);

            // Max keeps a shorter new stun from cutting short one that is already running.
            stunNormalizedTimer = Mathf.Max(stunNormalizedTimer, duration * timeScale);
            stunnedByPlayer = player;
            if (agent != null && agent.enabled)
                agent.speed = 0f;

            // Sends the resulting timer so clients match the host.
            if (NetworkObject != null && NetworkObject.IsSpawned)
                SyncTimedStunClientRpc(stunNormalizedTimer);
        }
    }
}
