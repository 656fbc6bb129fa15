using GameNetcodeStuff;
using MahoragaLC.Config;
using MahoragaLC.Effects;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MahoragaLC.AI;

public partial class MahoragaAI
{
    public bool IsSummoning => _summonActive || currentBehaviourStateIndex == (int)MahoragaState.Summoning;

    internal bool IsSummonOrSubmergeActive           => IsSummoning || IsSubmerging;

    /// <summary>True while the boss is rising or submerging.</summary>
    private bool IsSummonInvulnerable => IsSummonOrSubmergeActive;

    /// <summary>
    /// Wheel angle for the given adaptation steps plus the steps the summon has folded in,
    /// at 45 degrees per step.
    /// </summary>
    private float ComputeWheelAngle(int adaptationWheelSteps) =>
        (adaptationWheelSteps + _summonWheelOffsetSteps) * 45f;

    #region  Summoning Ritual

    /// <summary>
    /// Finds the pivot that offsets the model during the rise, creating it above the model
    /// container when the prefab has none.
    /// </summary>
    private void ResolveSummonPivot()
    {
        // Idempotent: this runs at spawn and again at each rise start.
        if (_summonOffsetPivot != null)
            return;

        var pivot = transform.Find("SummonOffset");

        if (pivot == null)
        {
            var container = transform.Find("ModelContainer");

            if (container == null)
                return;

            pivot = new GameObject("SummonOffset").transform;
            pivot.SetParent(transform, false);
            pivot.localPosition = Vector3.zero;
            pivot.localRotation = Quaternion.identity;
            pivot.localScale    = Vector3.one;
            // The pivot sits at identity under the root, so reparenting with worldPositionStays
            // false keeps the container's pose relative to the boss.
            container.SetParent(pivot, false);
        }

        _summonOffsetPivot      = pivot;
        // The base position is captured once, and every later offset is applied relative to it.
        _modelBaseLocalPosition = pivot.localPosition;
    }

    /// <summary>Server: moves an agent that spawned off the NavMesh onto the nearest NavMesh point.</summary>
    private void EnsureAgentOnNavMeshServer()
    {
        if (agent == null || !agent.enabled || agent.isOnNavMesh)
            return;

        // An area mask of 0 would match no NavMesh area, so the agent's configured mask is used
        // instead.
        var mask = agent.areaMask != 0 ? agent.areaMask : agentMask;
        var spawnPosition = transform.position;

        if (NavMesh.SamplePosition(spawnPosition, out var hit, 8f, mask))
        {
            agent.Warp(hit.position);
            Plugin.Logger.LogWarning($"Mahoraga spawned off the NavMesh at {spawnPosition}; warped to {hit.position}.");
            return;
        }

        // With no NavMesh within 8 m the agent is left where it spawned; this only logs.
        Plugin.Logger.LogWarning($"Mahoraga spawned off the NavMesh at {spawnPosition} and no NavMesh was found within 8 m.");
    }

    /// <summary>
    /// Prepares the summon visuals at spawn. With the summon sequence enabled the model starts
    /// hidden below the ground until the rise begins or the reveal timeout passes.
    /// </summary>
    private void InitSummonVisuals()
    {
        _summonSpawnTime = Time.time;

        ResolveSummonPivot();

        _summonEffect = GetComponentInChildren<MahoragaSummonEffect>(true);

        var cfg = MahoragaConfig.Current;

        if (cfg != null && cfg.EnableSummonSequence.Value)
        {
            _summonPreHidden = true;
            // The offset is scaled in ApplyModelOffset, so at ScaleFactor 1.5 the body starts 6.6
            // m down.
            ApplyModelOffset(-4.4f);
            SetRenderersVisible(false);
        }
    }

    /// <summary>
    /// Server: roots the boss in place, switches it to the summoning state and starts the rise
    /// on every peer.
    /// </summary>
    private bool TryBeginSummonServer(MahoragaConfig cfg, bool forceSummon = false)
    {
        if (isEnemyDead)
            return false;

        // forceSummon skips only the config switch; a dead boss never summons.
        if (!forceSummon && (cfg == null || !cfg.EnableSummonSequence.Value))
            return false;

        // With no config the rise lasts 4.8 s.
        var duration = cfg != null ? cfg.SummonDuration.Value : 4.8f;

        var timeline = new SummonTimeline(duration);

        _forcingDoor = null;

        base.StopSearch(currentSearch, true);

        EnsureBehaviourStatesArray();
        previousBehaviourStateIndex = currentBehaviourStateIndex;

        currentBehaviourStateIndex = (int)MahoragaState.Summoning;
        currentBehaviourState      = enemyBehaviourStates[(int)MahoragaState.Summoning];

        targetPlayer = null;
        movingTowardsTargetPlayer = false;
        moveTowardsDestination    = false;

        if (agent != null && agent.enabled)
        {
            // Root in place while the rise plays.
            agent.speed = 0f;

            // ResetPath and isStopped are only valid for an agent placed on a NavMesh, so an agent
            // off the mesh only has its speed zeroed.
            if (agent.isOnNavMesh)
            {
                agent.ResetPath();
                agent.isStopped = true;
            }
        }

        // When spawned, the RPC also runs on the host. StartSummonLocal is called directly only
        // for an unspawned object.
        if (NetworkObject != null && NetworkObject.IsSpawned)
            StartSummonClientRpc(timeline.Duration);
        else
            StartSummonLocal(timeline.Duration, 0f);

        return true;
    }

    private void EndSummonServer()
    {
        EndSummonPresentation();

        if (agent != null && agent.enabled && agent.isOnNavMesh)
            agent.isStopped = false;

        moveTowardsDestination = true;
        // The cooldown is at least 6 s, so the boss does not roar again right after the rise's
        // roar.
        _roarCooldownTimer     = Mathf.Max(_roarCooldownTimer, 6f);
        RecordPlayerContactServer();
        EnterPatrolStateServer();
    }

    /// <summary>Sends a running rise to the given clients so they join it at the current time.</summary>
    private void SendSummonSyncIfActive(ClientRpcParams targetParams)
    {
        if (_summonActive)
            ApplySummonSyncClientRpc(_summonElapsed, _summonTimeline.Duration, targetParams);
    }

    /// <summary>Called on every peer (and on late joiners, before the position sync).</summary>
    private void StartSummonLocal(float duration, float elapsed)
    {
        // A rise overrides a submerge in progress.
        _submergeActive = false;
        _summonTimeline  = new SummonTimeline(duration);
        _summonElapsed   = Mathf.Max(0f, elapsed);
        _summonActive    = true;
        _summonPreHidden = false;
        _summonWheelExtraAngle = 0f;
        _summonWheelFolded = false;

        EnsureBehaviourStatesArray();
        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex  = (int)MahoragaState.Summoning;
        currentBehaviourState       = enemyBehaviourStates[(int)MahoragaState.Summoning];

        // Late joiners are handed only a snapshot, so every one-shot is re-derived from elapsed
        // time: a peer who joins mid-sequence stays silent through the events it already missed.
        var t = _summonElapsed;

        var timeline = _summonTimeline;
        _summonRumbleStarted = false;
        // An event counts as missed only when elapsed is strictly past its time, so an event
        // exactly at t still fires. The rumble is never pre-marked because FireSummonEvents starts
        // it at an offset into the clip.
        _summonRiseShakeDone = t > timeline.EmergeStart;
        _summonBoomShakeDone = t > timeline.EmergeEnd;
        _summonGongDone      = t > timeline.WheelStart;
        _summonRoarDone      = t > timeline.RoarTime;

        ResolveSummonPivot();

        if (_summonEffect == null)
            _summonEffect = GetComponentInChildren<MahoragaSummonEffect>(true);

        _summonEffect?.Begin(2.7f * ScaleFactor);

        if (creatureAnimator != null)
        {
            creatureAnimator.ResetTrigger(SubmergeHash);
            creatureAnimator.SetFloat(SummonSpeedHash, ComputeSummonAnimatorSpeed(timeline.Duration));

            // A late joiner is dropped mid-clip at its elapsed time; a fresh start fires the trigger.
            if (t <= 0.02f)
                creatureAnimator.SetTrigger(SummonTriggerHash);
            else
                creatureAnimator.Play(SummonStateHash, 0, Mathf.Clamp01(t / timeline.Duration));
        }

        ApplySummonVisuals(t);
    }

    /// <summary>
    /// Playback speed that makes the rise clip span the configured duration. Without a rise
    /// clip the wheel-spin clip's length is used instead.
    /// </summary>
    private float ComputeSummonAnimatorSpeed(float duration)
    {
        // A negative length means not yet measured. The result is cached, and 4.8 s stays when
        // there is no controller or neither clip exists.
        if (_summonClipLength < 0f)
        {
            _summonClipLength = 4.8f;

            var controller = creatureAnimator != null ? creatureAnimator.runtimeAnimatorController : null;

            if (controller != null)
            {
                var clips = controller.animationClips;
                var adaptLength = -1f;

                for (var i = 0; i < clips.Length; i++)
                {
                    if (clips[i] == null)
                        continue;

                    // The rise clip wins. Clearing adaptLength stops an earlier wheel-spin match
                    // from overriding it below.
                    if (clips[i].name == "Summon_Emerge") { _summonClipLength = clips[i].length; adaptLength = -1f; break; }
                    if (clips[i].name == "Adapt_WheelSpin") adaptLength = clips[i].length;
                }

                if (adaptLength > 0f)
                    _summonClipLength = adaptLength;
            }
        }

        // The duration is floored at 0.5 s and the result is clamped to 0.2–3.0. A 4.8 s clip over
        // 2.4 s plays at 2.0; over 0.3 s it would be 9.6 and is capped at 3.0.
        return Mathf.Clamp(_summonClipLength / Mathf.Max(0.5f, duration), 0.2f, 3.0f);
    }

    private void UpdateSummon(float dt)
    {
        // A model hidden at spawn whose rise never starts is shown after 1.5 s so it is not left
        // invisible.
        if (_summonPreHidden && !_summonActive && !_submergeActive && Time.time - _summonSpawnTime > PreHideTimeoutSeconds)
            RevealModel();

        if (!_summonActive)
            return;

        if (isEnemyDead)
        {
            EndSummonPresentation();
            return;
        }

        // Stuns do not apply during the rise.
        if (stunNormalizedTimer >= 0f) stunNormalizedTimer = -1f;
        if (stunnedIndefinitely > 0) stunnedIndefinitely = 0;

        _summonElapsed += dt;

        ApplySummonVisuals(_summonElapsed);
        FireSummonEvents(_summonElapsed);

        if (_summonTimeline.IsFinished(_summonElapsed))
        {
            // Only the server leaves the summoning state and resumes patrol. Clients restore the
            // visuals and wait for the server's state.
            if (IsServer)
                EndSummonServer();
            else
                EndSummonPresentation();
        }
    }

    private void ApplySummonVisuals(float t)
    {
        var timeline = _summonTimeline;

        ApplyModelOffset(timeline.ModelOffset(t));
        SetRenderersVisible(timeline.IsModelVisible(t));
        ApplyBodyTint(timeline.ShadowCoat(t));

        _summonWheelExtraAngle = timeline.WheelExtraAngle(t);

        _summonEffect?.Evaluate(timeline.PoolScale(t), timeline.DropletRate(t), t);
    }

    /// <summary>
    /// Fires the one-shot sounds, camera shakes and the wheel flash of the rise once their
    /// times on the timeline have passed.
    /// </summary>
    private void FireSummonEvents(float t)
    {
        var timeline = _summonTimeline;

        var cfg                     = MahoragaConfig.Current;
        // With no config the shakes stay on.
        var summonCameraShakeEnabled = cfg == null || cfg.SummonCameraShake.Value;

        // The rumble starts 2.6 s before EmergeEnd, and rumbleIn is how far into that sound this
        // peer already is. With EmergeEnd at 3.0, the rumble starts at t = 0.4, and a peer that
        // joins at t = 1.4 starts the clip 1.0 s in rather than from the top.
        var rumbleIn = t - (timeline.EmergeEnd - SummonClipBoomTime);

        if (!_summonRumbleStarted && rumbleIn >= 0f)
        {
            _summonRumbleStarted = true;
            audioController?.PlaySummonRumble(rumbleIn);
        }

        if (!_summonRiseShakeDone && t >= timeline.EmergeStart)
        {
            _summonRiseShakeDone = true;

            if (summonCameraShakeEnabled)
                ShakeLocalCamera(ScreenShakeType.Small, 16f, ScreenShakeType.Small, 0f);
        }

        if (!_summonBoomShakeDone && t >= timeline.EmergeEnd)
        {
            _summonBoomShakeDone = true;

            if (summonCameraShakeEnabled)
                ShakeLocalCamera(ScreenShakeType.Big, 10f, ScreenShakeType.Small, 18f);
        }

        // The wheel turns with an emissive flash.
        if (!_summonGongDone && t >= timeline.WheelStart)
        {
            _summonGongDone = true;
            _emissiveDelayTimer = 0f;
            _emissivePeakIntensity = 60f;
            _emissiveFlashDuration = 1.8f;
            _emissiveFlashTimer = _emissiveFlashDuration;
            audioController?.PlayWheelTurn(1f);
        }

        if (!_summonRoarDone && t >= timeline.RoarTime)
        {
            _summonRoarDone = true;
            audioController?.PlayRoar(1f);

            if (summonCameraShakeEnabled)
                ShakeLocalCamera(ScreenShakeType.Big, 9f, ScreenShakeType.Small, 16f);
        }
    }

    /// <summary>
    /// Shakes the locally perceived camera: the watched spectate target when this peer is a
    /// spectator (that is what actually renders on screen), otherwise the own player.
    /// </summary>
    private void ShakeLocalCamera(ScreenShakeType near, float nearRange, ScreenShakeType far, float farRange)
    {
        if (HUDManager.Instance == null || GameNetworkManager.Instance == null)
            return;

        var local = GameNetworkManager.Instance.localPlayerController;

        if (local == null)
            return;

        var perceived = local.isPlayerDead && local.spectatedPlayerScript != null ? local.spectatedPlayerScript : local;

        var distance = Vector3.Distance(perceived.transform.position, transform.position);

        if (distance <= nearRange)
            HUDManager.Instance.ShakeCamera(near);
        else if (farRange > 0f && distance <= farRange)
            HUDManager.Instance.ShakeCamera(far);
    }

    /// <summary>
    /// Ends the rise on this peer and restores the model's position, visibility and tint.
    /// </summary>
    private void EndSummonPresentation()
    {
        // A rise that turned the wheel at least half a step keeps that step.
        if (!_summonWheelFolded && _summonWheelExtraAngle >= 22.5f)
        {
            _summonWheelFolded = true;
            // This offset persists across rises and is added to the adaptation steps in every
            // wheel angle. For example, 2 steps plus 1 offset gives 135 degrees.
            _summonWheelOffsetSteps++;

            // No standing wheel-spin animation to set the display angle on the next tick.
            if (!_wheelSpinActive)
                _wheelDisplayAngle = ComputeWheelAngle(_adaptation.WheelStepCount);
        }

        // This reset must come after the fold above, which reads the extra angle.
        _summonActive    = false;
        _summonPreHidden = false;
        _summonWheelExtraAngle = 0f;

        ApplyModelOffset(0f);
        SetRenderersVisible(true);
        ApplyBodyTint(1f);

        _summonEffect?.End();
    }

    /// <summary>
    /// Shows a pre-hidden model at its normal pose.
    /// </summary>
    private void RevealModel()
    {
        _summonPreHidden = false;

        ApplyModelOffset(0f);
        SetRenderersVisible(true);
        ApplyBodyTint(1f);
    }

    /// <summary>Pushes the body under the ground (negative) and back; scaled with the boss.</summary>
    private void ApplyModelOffset(float yOffset)
    {
        // For example, -4.4 at ScaleFactor 1.5 moves the pivot 6.6 m below its base.
        if (_summonOffsetPivot != null)
            _summonOffsetPivot.localPosition = _modelBaseLocalPosition + Vector3.up * (yOffset * ScaleFactor);
    }

    /// <summary>
    /// Enables or disables all skinned mesh renderers of the model.
    /// </summary>
    private void SetRenderersVisible(bool visible)
    {
        // The cached flag skips redundant toggles on the per-frame calls; null renderers are
        // skipped.
        if (_renderersVisible == visible || skinnedMeshRenderers == null)
            return;

        _renderersVisible = visible;

        for (var i = 0; i < skinnedMeshRenderers.Length; i++)
            if (skinnedMeshRenderers[i] != null)
                skinnedMeshRenderers[i].enabled = visible;
    }

    /// <summary>
    /// Multiplies the body's base colour by the given grey level through a property block;
    /// 1 leaves it untinted.
    /// </summary>
    private void ApplyBodyTint(float shadow)
    {
        if (mainRenderer == null || _propBlock == null)
            return;

        // The current block is read first so other properties already set on it are kept.
        mainRenderer.GetPropertyBlock(_propBlock);
        _propBlock.SetColor(BaseColorId, new Color(shadow, shadow, shadow, 1f));
        mainRenderer.SetPropertyBlock(_propBlock);
    }

    #endregion

    #region  RPCs

    // --------------------------------------------------------------

    /// <summary>Gives clients the remaining time of a timed stun; ignored on the server.</summary>
    [ClientRpc]
    private void SyncTimedStunClientRpc(float remaining, ClientRpcParams clients = default)
    {
        var nm = NetworkManager;

        if (nm == null || !nm.IsListening)
            return;

        // This is the usual Netcode RPC split. In the send stage, only the server or host writes
        // the message. In the execute stage, the stage is reset to None before the body runs.
        if (__rpc_exec_stage == __RpcExecStage.Send)
        {
            if (nm.IsServer || nm.IsHost)
            {
                var writer     = __beginSendClientRpc(1649993326u, clients, RpcDelivery.Reliable);
                writer.WriteValueSafe(in remaining);
                __endSendClientRpc(ref writer, 1649993326u, clients, RpcDelivery.Reliable);
            }
        }

        if (__rpc_exec_stage == __RpcExecStage.Execute && (nm.IsClient || nm.IsHost))
        {
            __rpc_exec_stage = __RpcExecStage.None;

            // Max keeps a shorter sync from cutting a longer local stun. The server owns the
            // timer, so it ignores this.
            if (!IsServer && !isEnemyDead)
                stunNormalizedTimer = Mathf.Max(stunNormalizedTimer, remaining);
        }
    }

    // --------------------------------------------------------------

    [ClientRpc]
    public void StartSummonClientRpc(float duration)
    {
        var nm = NetworkManager;

        if (nm == null || !nm.IsListening)
            return;

        if (__rpc_exec_stage == __RpcExecStage.Send)
        {
            if (nm.IsServer || nm.IsHost)
            {
                var writer     = __beginSendClientRpc(1512085783u, default, RpcDelivery.Reliable);
                writer.WriteValueSafe(in duration);
                __endSendClientRpc(ref writer, 1512085783u, default, RpcDelivery.Reliable);
            }
        }

        if (__rpc_exec_stage == __RpcExecStage.Execute && (nm.IsClient || nm.IsHost))
        {
            __rpc_exec_stage = __RpcExecStage.None;

            if (isEnemyDead)
                return;

            StartSummonLocal(duration, 0f);
        }
    }

    // --------------------------------------------------------------

    /// <summary>
    /// Brings a late joiner into a running rise at the server's elapsed time. Ignored on the
    /// server and once the boss is dead.
    /// </summary>
    [ClientRpc]
    public void ApplySummonSyncClientRpc(float elapsed, float duration, ClientRpcParams rpcParams = default)
    {
        var nm = NetworkManager;

        if (nm == null || !nm.IsListening)
            return;

        if (__rpc_exec_stage == __RpcExecStage.Send)
        {
            if (nm.IsServer || nm.IsHost)
            {
                var writer     = __beginSendClientRpc(2039631473u, rpcParams, RpcDelivery.Reliable);
                writer.WriteValueSafe(in elapsed);
                writer.WriteValueSafe(in duration);
                __endSendClientRpc(ref writer, 2039631473u, rpcParams, RpcDelivery.Reliable);
            }
        }

        if (__rpc_exec_stage == __RpcExecStage.Execute && (nm.IsClient || nm.IsHost))
        {
            __rpc_exec_stage = __RpcExecStage.None;

            if (IsServer || isEnemyDead)
                return;

            // A running rise only ever moves forward, so a late or repeated sync never rewinds the
            // pose or the effect.
            if (_summonActive)
                _summonElapsed = Mathf.Max(_summonElapsed, elapsed);
            else
                StartSummonLocal(duration, elapsed);
        }
    }


    // --------------------------------------------------------------

    // Receive handlers for the three RPCs above: each reads the values in the order they were
    // written and runs the method in its execute stage.
    private static void __rpc_handler_1649993326(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out float remaining);
        var stage = target.__rpc_exec_stage;
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((MahoragaAI)target).SyncTimedStunClientRpc(remaining, rpcParams.Client);
        target.__rpc_exec_stage = stage;
    }

    private static void __rpc_handler_1512085783(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out float duration);
        var stage = target.__rpc_exec_stage;
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((MahoragaAI)target).StartSummonClientRpc(duration);
        target.__rpc_exec_stage = stage;
    }

    private static void __rpc_handler_2039631473(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out float elapsed);
        reader.ReadValueSafe(out float duration);
        var stage = target.__rpc_exec_stage;
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((MahoragaAI)target).ApplySummonSyncClientRpc(elapsed, duration, rpcParams.Client);
        target.__rpc_exec_stage = stage;
    }

    [RuntimeInitializeOnLoadMethod]
    private static void InitializeRPCS_MahoragaAI()
    {
        NetworkManager.__rpc_func_table[1649993326u] = __rpc_handler_1649993326;
        NetworkManager.__rpc_func_table[1512085783u] = __rpc_handler_1512085783;
        NetworkManager.__rpc_func_table[2039631473u] = __rpc_handler_2039631473;
    }
    #endregion

    // --------------------------------------------------------------
    // IVisibleThreat
    // --------------------------------------------------------------
    ThreatType IVisibleThreat.type => (ThreatType)6;

    /// <summary>
    /// While rising or submerging, the boss is reported as dead so other enemies ignore it.
    /// </summary>
    bool IVisibleThreat.IsThreatDead() => isEnemyDead || IsSummonOrSubmergeActive;

    GrabbableObject IVisibleThreat.GetHeldObject() => null;
    int IVisibleThreat.SendSpecialBehaviour(int id) => 0;

    int IVisibleThreat.GetThreatLevel(Vector3 seenByPosition) =>
        Mathf.Min(20, BaseThreatLevel + _adaptation.AdaptedCategoryCount);

    int IVisibleThreat.GetInterestLevel() => 0;

    Transform IVisibleThreat.GetThreatLookTransform() => eye != null ? eye : transform;
    Transform IVisibleThreat.GetThreatTransform() => transform;

    Vector3 IVisibleThreat.GetThreatVelocity()
    {
        // Only the owner's agent moves, so other peers report no velocity.
        return IsOwner && agent != null && agent.enabled ? agent.velocity : Vector3.zero;
    }

    /// <summary>
    /// Full visibility while moving or in an active chase, charge or adaptation; reduced while
    /// standing still. Hidden while dead, rising or submerging, or when disabled in the config.
    /// </summary>
    float IVisibleThreat.GetVisibility()
    {
        if (isEnemyDead || IsSummonOrSubmergeActive)
            return 0f;

        var cfg = MahoragaConfig.Current;

        if (cfg != null && !cfg.VisibleToOtherEnemies.Value)
            return 0f;

        // Actually rolling at some speed, measured. Charging and the Adapt brace both count.
        var rolling = _smoothedHorizontalSpeed > 0.5f
                      || currentBehaviourStateIndex == (int)MahoragaState.Chasing
                      || currentBehaviourStateIndex == (int)MahoragaState.Charging
                      || currentBehaviourStateIndex == (int)MahoragaState.Adapting;

        return rolling ? 1f : 0.8f;
    }

    // --------------------------------------------------------------
    // Threat proxies: the big body has more collider than the base AI knows about.
    // --------------------------------------------------------------
    private void InstallThreatProxy()
    {
        // Scan all children, inactive ones included.
        var probes = GetComponentsInChildren<EnemyAICollisionDetect>(true);

        for (var i = 0; i < probes.Length; i++)
        {
            var probeObject = probes[i].gameObject;

            // The root object and probes that already carry a proxy are skipped, so repeated calls
            // add no duplicates.
            if (probeObject == gameObject || probeObject.GetComponent<MahoragaThreatProxy>() != null)
                continue;

            var proxy = probeObject.AddComponent<MahoragaThreatProxy>();
            proxy.Owner = this;
        }
    }

    // --------------------------------------------------------------
    // Traversal: NavMesh links, jumps and the ship deck
    // --------------------------------------------------------------
    private void ConfigureTraversal()
    {
        if (agent != null)
        {
            // Links are only crossed by the server's own jump.
            agent.autoTraverseOffMeshLink = false;

            // Allow the Jump area; its links are taken as jumps.
            var jumpArea = NavMesh.GetAreaFromName("Jump");

            // GetAreaFromName gives -1 when the area is missing, and the mask is then left
            // unchanged.
            if (jumpArea >= 0)
            {
                _jumpAreaBit    = 1 << jumpArea;
                agent.areaMask |= _jumpAreaBit;
            }
        }

        if (creatureAnimator != null)
        {
            foreach (var parameter in creatureAnimator.parameters)
            {
                // Only a Trigger parameter with the jump hash counts.
                if (parameter.nameHash == JumpHash && parameter.type == AnimatorControllerParameterType.Trigger)
                {
                    _hasJumpAnimation = true;
                    break;
                }
            }
        }
    }

    private void GuardOffMeshLinkServer()
    {
        // This restores the Jump area 4 s after a link was refused.
        if (_restoreJumpAreaAt > 0f && Time.time >= _restoreJumpAreaAt
            && agent != null && agent.enabled)
        {
            agent.areaMask |= _jumpAreaBit;
            _restoreJumpAreaAt = 0f;
        }

        if (_jumping || agent == null || !agent.enabled || !agent.isOnNavMesh || !agent.isOnOffMeshLink)
            return;

        var link = agent.currentOffMeshLinkData;
        var from = agent.nextPosition;
        var to = link.endPos + Vector3.up * agent.baseOffset;

        // Drop-down links and invalid links are never jumped; they take the fallback below.
        if (link.valid && link.linkType != OffMeshLinkType.LinkTypeDropDown
            && TryBeginJumpServer(from, to, true))
            return;

        // The link cannot be jumped: put the agent back where it stands, leave the Jump area
        // out of its mask for a while and stop moving.
        RebindAgentAfterJump(from);
        // Leaving the Jump area out keeps the planner from routing straight back over the same
        // link for 4 s.
        agent.areaMask    &= ~_jumpAreaBit;
        _restoreJumpAreaAt = Time.time + 4f;
        moveTowardsDestination = false;

        if (currentBehaviourStateIndex == (int)MahoragaState.Patrolling && currentSearch != null && currentSearch.inProgress)
            StopSearch(currentSearch, true);
    }

    private bool TryBeginJumpServer(Vector3 from, Vector3 to, bool useLink)
    {
        if (!IsServer || _jumping || Time.time < _nextJumpTime
            || StartOfRound.Instance == null || stunNormalizedTimer > 0f || stunnedIndefinitely > 0
            || IsSummonOrSubmergeActive || currentBehaviourStateIndex == (int)MahoragaState.Charging
            || currentBehaviourStateIndex == (int)MahoragaState.HittingWall)
            return false;

        var delta   = to - from;
        var rise    = delta.y;
        delta.y     = 0f;
        var horizontal = delta.magnitude;

        // A large boss outdoors jumps farther and higher.
        var largeOutdoors   = isOutside && ScaleFactor >= 1.3f;
        var reach           = largeOutdoors ? 6f : 3.5f;
        var upReach         = largeOutdoors ? 2.6f : 0.9f;

        // The jump is refused when the horizontal distance is under 0.6 m or beyond reach, or the
        // end is more than 0.8 m below or above upReach. A large outdoor boss reaches 6 m across
        // and 2.6 m up.
        if (horizontal < 0.6f || horizontal > reach
            || rise < -0.8f || rise > upReach)
            return false;

        var mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;

        // The landing must lie on the NavMesh within 0.35 m, outside the Jump area.
        if (!NavMesh.SamplePosition(to, out var landing, 0.35f,
                agent.areaMask & ~_jumpAreaBit)
            || !HasLandingSupport(landing.position, delta / horizontal, mask))
            return false;

        // Off a link, jump only where the NavMesh does not connect the two points directly.
        if (!useLink && !NavMesh.Raycast(from, landing.position, out _, agent.areaMask & ~_jumpAreaBit))
            return false;

        var endPosition = landing.position + Vector3.up * agent.baseOffset;
        // The height scales with distance, 0.28 per metre. Indoors a 4 m jump gives 1.12, capped
        // at 0.85.
        var height = Mathf.Clamp(horizontal * 0.28f,
            0.45f,
            largeOutdoors ? 1.25f : 0.85f);
        if (!HasJumpClearance(from, endPosition, height, mask))
            return false;

        BeginJumpServer(from, endPosition, height, useLink);
        return true;
    }

    private void BeginJumpServer(Vector3 from, Vector3 to, float height, bool useLink)
    {
        _jumpStart    = from;
        _jumpEnd      = to;
        _jumpHeight   = height;
        _jumpTime     = 0f;
        _jumpIsLink   = useLink;
        _jumping      = true;

        // Stop the agent so it does not move the transform during the jump.
        if (agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = true;
            agent.updatePosition = false;
        }

        var facing = Vector3.ProjectOnPlane(to - from, Vector3.up);

        // A near-vertical jump keeps the current facing, since LookRotation needs a non-zero
        // direction.
        if (facing.sqrMagnitude > 0.001f)
            transform.rotation = Quaternion.LookRotation(facing, Vector3.up);

        if (NetworkObject != null && NetworkObject.IsSpawned)
            PresentJumpClientRpc();
        else
            PresentJump();
    }

    /// <summary>
    /// Jumps onto the landed ship when the heard target is inside it and close by, trying the
    /// doorway first and the roof second.
    /// </summary>
    private bool TryBoardOpenShipServer(Vector3 heardAt)
    {
        if (!IsBoardingTarget(heardAt))
            return false;

        // 64 is 8 m squared.
        if (_jumping || _onShipDeck || Time.time < _mayBoardShipAt || Time.time < _nextJumpTime
            || (heardAt - transform.position).sqrMagnitude > 64f)
            return false;

        var round   = StartOfRound.Instance;
        var door    = round.shipDoorNode.position;
        // outward points horizontally from the ship's centre toward the door, and side runs across
        // the doorway.
        var outward = Vector3.ProjectOnPlane(door - round.shipBounds.bounds.center, Vector3.up).normalized;
        var side    = Vector3.Cross(outward, Vector3.up);
        var from    = transform.position;
        var mask    = round.collidersAndRoomMaskAndDefault;

        // The roof is tried only when no doorway landing fits.
        return TryShipLandingServer(round, door, outward, side, from, mask, false)
            || TryShipLandingServer(round, door, outward, side, from, mask, true);
    }

    private bool IsBoardingTarget(Vector3 target)
    {
        var round = StartOfRound.Instance;

        // Only a large boss outdoors boards, and only a landed ship with open doors that holds
        // the target.
        return isOutside && ScaleFactor >= 1.3f && round != null && round.shipBounds != null && round.shipDoorNode != null
            && round.shipHasLanded && !round.shipIsLeaving && !round.hangarDoorsClosed
            && round.shipBounds.bounds.Contains(target + Vector3.up * 0.25f);
    }

    /// <summary>Ground point just outside the ship door, used as the approach target for a
    /// target inside the ship.</summary>
    private bool TryGetShipApproachPoint(Vector3 target, out Vector3 approach)
    {
        approach = target;

        if (!IsBoardingTarget(target))
            return false;

        var round   = StartOfRound.Instance;
        var door    = round.shipDoorNode.position;
        var outward = Vector3.ProjectOnPlane(door - round.shipBounds.bounds.center, Vector3.up).normalized;
        // The approach point is 2.6 m out from the door. Ground must be found within 5 m below, or
        // the target itself is kept.
        var anchored = door + outward * 2.6f;

        if (!Physics.Raycast(anchored + Vector3.up * 0.8f, Vector3.down,
                out var hit, 5f,
                round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            return false;

        approach = hit.point;
        return true;
    }

    private bool TryShipLandingServer(StartOfRound round, Vector3 door, Vector3 outward, Vector3 side,
                                      Vector3 from, int mask, bool rooftop)
    {
        // The doorway gives 5 rows and the roof 6, each crossed by 5 lateral probes at 0.75 m
        // spacing, so the probes span ±1.5 m.
        int candidateCount = rooftop ? 6 : 5;

        for (var candidate = 0; candidate < candidateCount; candidate++)
        {
            var outwardOffset = rooftop
                ? 0.6f - candidate * 0.45f
                : 1.6f - candidate * 0.45f;

            for (var lateral = -2; lateral <= 2; lateral++)
            {
                var center = door + outward * outwardOffset + side * (lateral * 0.75f);

                var scanHeight = rooftop ? 8f
                    : 0.15f;
                var scanDistance = rooftop ? 7f
                    : 3.2f;

                if (!Physics.Raycast(center + Vector3.up * scanHeight, Vector3.down,
                                     out var hit, scanDistance, mask, QueryTriggerInteraction.Ignore)
                    || hit.normal.y < 0.75f || hit.collider == null
                    || !hit.collider.transform.IsChildOf(round.elevatorTransform))
                    continue;

                var landing = hit.point;
                var horizontal = Vector3.ProjectOnPlane(landing - from, Vector3.up);
                var distance = horizontal.magnitude;
                var rise = landing.y - from.y;

                if (distance < 0.8f || distance > 5.5f
                    || rise < -0.8f || rise > (rooftop
                        ? 5.8f : 2.1f)
                    || (rooftop && rise < 1.5f))
                    continue;

                if (!HasLandingSupport(landing, horizontal / distance, mask)) continue;

                var jumpHeight = rooftop
                    ? Mathf.Clamp(rise * 0.78f, 1.7f, 3.5f)
                    : Mathf.Clamp(distance * 0.25f, 0.45f, 1.15f);

                // The way back must be clear too.
                if (HasJumpClearance(from, landing, jumpHeight, mask) && HasJumpClearance(landing, from, jumpHeight, mask)) {
                    _landingOnShipDeck = true;
                    _shipDeckReturnPoint = from;
                    movingTowardsTargetPlayer = false;
                    moveTowardsDestination = false;
                    BeginJumpServer(from, landing, jumpHeight, false);
                    return true;
                }
            }
        }

        return false;
    }

    private void TickShipDeckServer()
    {
        if (!_onShipDeck || _jumping || isEnemyDead || StartOfRound.Instance == null)
            return;

        var round = StartOfRound.Instance;

        // When the ship lifts off, the boss is put straight back at the return point without a
        // jump, and clients are resynced.
        if (!round.shipHasLanded || round.shipIsLeaving)
        {
            _onShipDeck = false;
            RebindAgentAfterJump(_shipDeckReturnPoint);
            SyncPositionToClients();
            EnterPatrolStateServer();
            return;
        }

        if (Time.time < _leaveShipDeckAt)
            return;

        var mask = round.collidersAndRoomMaskAndDefault;

        // The return jump reuses the last jump height; when the path is blocked it is retried on
        // the next tick.
        if (HasJumpClearance(transform.position, _shipDeckReturnPoint, _jumpHeight, mask))
        {
            _leavingShipDeck = true;
            BeginJumpServer(transform.position, _shipDeckReturnPoint, _jumpHeight, false);
        }
    }
}
