namespace MahoragaLC.AI;

using System.Collections.Generic;
using System.Linq;
using MahoragaLC.Config;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public partial class MahoragaAI
{
    // =====================================================================
    //  Growth
    // =====================================================================
    // Never reports less than 1, so callers that scale damage or offsets by it never shrink them.
    internal float ScaleFactor => _currentScale < 1f ? 1f : _currentScale;

    private void ResolveScaleRefs()
    {
        // Lookups run once; later calls reuse the cached transforms and base values.
        if (_scaleRefsResolved) return;

        _modelContainer = FindDescendantByName(transform, "ModelContainer");
        _scanNodeTransform = FindDescendantByName(transform, "ScanNode");

        // The inherited collision sphere comes from GetComponentInChildren, so it can resolve to the
        // root itself - scaling that would blow up the whole transform. Only use it when it is a
        // genuinely separate (child) object, otherwise leave it alone.
        EnemyAICollisionDetect anyCollisionDetect = GetComponentInChildren<EnemyAICollisionDetect>(true);
        _collisionTransform = anyCollisionDetect != null && anyCollisionDetect.transform != transform
            ? anyCollisionDetect.transform
            : null;

        // Base scales and positions are captured once, before any scaling. Each ApplyScale
        // therefore multiplies the unscaled values, and repeated calls do not compound.
        if (_modelContainer != null) _modelBaseScale = _modelContainer.localScale;
        if (_scanNodeTransform != null)
        {
            _scanBaseScale = _scanNodeTransform.localScale;
            _scanBasePos = _scanNodeTransform.localPosition;
        }
        if (_collisionTransform != null)
        {
            _collisionBaseScale = _collisionTransform.localScale;
            _collisionBasePos = _collisionTransform.localPosition;
        }

        _scaleRefsResolved = true;
    }

    private void ApplyScale(float s)
    {
        ResolveScaleRefs();

        // Visual body.
        if (_modelContainer != null) _modelContainer.localScale = _modelBaseScale * s;

        // The inherited collision sphere follows the body.
        if (_collisionTransform != null) _collisionTransform.localScale = _collisionBaseScale * s;

        // Scan node sits up on the head - raise it with the model so it does not end up below the chest.
        if (_scanNodeTransform != null)
        {
            _scanNodeTransform.localScale = _scanBaseScale * s;
            // Only the height offset is scaled; x and z keep their base offsets.
            _scanNodeTransform.localPosition = new Vector3(_scanBasePos.x, _scanBasePos.y * s, _scanBasePos.z);
        }

        // Vision origin (`eye`) sits at the head; raise it to match the scaled mesh.
        if (eye != null && eye != transform)
        {
            if (!_eyeBaseCaptured)
            {
                // Dividing by the scale already applied gives the unscaled offset even when
                // capture happens after growth. The 0.01 floor prevents division by zero.
                _eyeBasePos = eye.localPosition / Mathf.Max(0.01f, _appliedScale);
                _eyeBaseCaptured = true;
            }
            eye.localPosition = _eyeBasePos * s;
        }

        // Outdoors the NavMesh agent radius and stopping distance track the body.
        if (IsServer && isOutside && agent != null)
        {
            // Agent size changes only on the server and outdoors. The radius falls back to 0.85
            // when no base radius was recorded. Stopping distance is 0.5 per unit of scale, so 1
            // at scale 2.
            float baseR = _baseAgentRadius > 0.01f ? _baseAgentRadius : 0.85f;
            agent.radius = baseR * Mathf.Lerp(1f, s, 0.7f);
            agent.stoppingDistance = 0.5f * s;
        }

        // Recorded so a later eye capture can undo the scale currently applied.
        _appliedScale = s;
    }

    private void TickScale(float deltaTime)
    {
        // Stops once current equals target, so ApplyScale is not called every frame at rest.
        if (Mathf.Approximately(_currentScale, _targetScale)) return;
        _currentScale = GrowthMath.Approach(_currentScale, _targetScale, deltaTime, _growthTransitionSeconds);
        ApplyScale(_currentScale);
    }

    // Server: when the effective growth target changes, apply it locally and broadcast it.
    private void TickGrowthServer(MahoragaConfig cfgRef)
    {
        // With no config, growth counts as enabled.
        bool growthOn = cfgRef == null || cfgRef.GrowthEnabled.Value;
        float target = growthOn ? GrowthMath.EffectiveScale(_growthEarned, isOutside) : 1f;

        // Only changes above 0.001 are applied and broadcast, which avoids an RPC every tick.
        if (Mathf.Abs(target - _lastBroadcastScale) <= 0.001f) return;

        // Set before the RPC so the next tick sees no change and sends nothing.
        _lastBroadcastScale = target;
        float transitionSeconds = cfgRef?.GrowthTransitionSeconds.Value ?? 2f;
        SetGrowthTarget(target, transitionSeconds);
        SyncGrowthClientRpc(target, transitionSeconds);
    }

    // Outdoors, each new old-bird blast that hits this enemy moves the earned growth toward the old bird's height.
    private void OnOldBirdDamagedMe(RadMechAI oldBird, uint blast)
    {
        MahoragaConfig cfgRef = MahoragaConfig.Current;
        // Growth comes only from outdoor hits. Each blast id counts once, and zero means no blast.
        if (!isOutside || blast == 0u || blast == _lastGrowthBlast || (cfgRef != null && !cfgRef.GrowthEnabled.Value)) return;

        // The base height is sampled from renderer bounds only on the first counted blast. It is
        // kept only when none is set yet or the reading lies near the current base, so an already
        // grown model does not overwrite it.
        if (_lastGrowthBlast == 0u && mainRenderer != null)
        {
            float h = mainRenderer.bounds.size.y;
            if (h > 0.01f && (_baseVisualHeight < 0.01f || (h >= _baseVisualHeight * 0.85f && h <= _baseVisualHeight * 1.15f)))
                _baseVisualHeight = h;
        }

        _lastGrowthBlast = blast;
        float heightMult = cfgRef?.OldBirdHeightMultiplier.Value ?? 1.5f;
        int stepsToMatch = cfgRef?.GrowthStepsToMatch.Value ?? 6;
        float referenceHeight = _baseVisualHeight > 0.01f ? _baseVisualHeight : FallbackBaseVisualHeight;
        float target = GrowthMath.ScaleForOldBird(MeasureOldBirdHeight(oldBird), referenceHeight, heightMult);
        // Earned growth is updated from its previous value and the target, using
        // GrowthStepsToMatch (6 without config).
        _growthEarned = GrowthMath.NextEarnedScale(_growthEarned, target, stepsToMatch);
    }

    // Cache the model's world-space height by projecting each axis of the mesh bounds through the
    // renderer's local-to-world matrix.
    private void MeasureBaseVisualHeight()
    {
        SkinnedMeshRenderer baseSmr = mainRenderer as SkinnedMeshRenderer;
        if (baseSmr == null || baseSmr.sharedMesh == null) return;

        Vector3 meshSize = baseSmr.sharedMesh.bounds.size;
        Matrix4x4 toWorld = baseSmr.localToWorldMatrix;
        // Summing the absolute vertical part of each transformed axis gives the world height of
        // the rotated box. For example, a mesh turned so its z axis points up contributes its z
        // size.
        _baseVisualHeight =
            Mathf.Abs(toWorld.MultiplyVector(Vector3.right * meshSize.x).y) +
            Mathf.Abs(toWorld.MultiplyVector(Vector3.up * meshSize.y).y) +
            Mathf.Abs(toWorld.MultiplyVector(Vector3.forward * meshSize.z).y);
    }

    // Height of an old bird from its skinned mesh bounds, cached per instance; 9.8 while flying or unmeasurable.
    private float MeasureOldBirdHeight(RadMechAI oldBird)
    {
        int id = oldBird.GetInstanceID();
        // Results are cached per instance id. Flying or too-short readings are not cached, so they
        // are measured again on a later hit.
        if (_oldBirdHeights.TryGetValue(id, out float cached)) return cached;

        if (oldBird.inFlyingMode) return 9.8f;

        Bounds bounds = default;
        bool seen = false;
        foreach (SkinnedMeshRenderer smr in oldBird.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            // Disabled renderers and renderers without a mesh are left out of the combined bounds.
            if (smr == null || !smr.enabled || smr.sharedMesh == null) continue;
            if (seen) bounds.Encapsulate(smr.bounds); else { bounds = smr.bounds; seen = true; }
        }

        // Readings under 2 units are treated as unmeasurable.
        if (seen && bounds.size.y >= 2f)
        {
            _oldBirdHeights[id] = bounds.size.y;
            return bounds.size.y;
        }
        return 9.8f;
    }

    [ClientRpc]
    public void SyncGrowthClientRpc(float targetScale, float transitionSeconds)
    {
        // The host already set its target in TickGrowthServer.
        if (!IsServer) SetGrowthTarget(targetScale, transitionSeconds);
    }

    private void SetGrowthTarget(float targetScale, float transitionSeconds)
    {
        _targetScale = GrowthMath.SanitizeScale(targetScale);
        // The transition time is clamped to between 0.2 and 10 seconds.
        _growthTransitionSeconds = Mathf.Clamp(transitionSeconds, 0.2f, 10f);
    }

    // =====================================================================
    //  Old-Bird kill
    // =====================================================================
    private bool HasLivingOldBirdInDomainServer()
    {
        if (RoundManager.Instance == null) return false;
        List<EnemyAI> spawned = RoundManager.Instance.SpawnedEnemies;
        for (int i = 0; i < spawned.Count; i++)
        {
            // Only living old birds on the same side (inside or outside) that are not pending
            // destruction count.
            if (spawned[i] is RadMechAI oldBird && !oldBird.isEnemyDead && oldBird.isOutside == isOutside && !IsDestructionPending(oldBird)) return true;
        }
        return false;
    }

    private void StrikeOldBirdServer(RadMechAI oldBird, bool isSlam, MahoragaConfig cfgRef)
    {
        if (oldBird == null || oldBird.isEnemyDead || IsDestructionPending(oldBird)) return;
        int id = oldBird.GetInstanceID();
        float hits = cfgRef != null ? cfgRef.OldBirdHitsToDestroy.Value : 8f;
        // Durability starts at OldBirdHitsToDestroy (8 without config) and is tracked per instance
        // id.
        if (!_oldBirdDurability.TryGetValue(id, out float durability)) durability = hits;
        durability -= OldBirdDurability.StrikeDamage(isSlam, ScaleFactor);
        _oldBirdDurability[id] = durability;

        // A failure in hit feedback is logged and does not stop the strike from ending in
        // destruction or an alert.
        try { oldBird.HitEnemyOnLocalClient(1, transform.forward); }
        catch (System.Exception ex) { Plugin.Logger.LogWarning($"[OldBird] hit feedback failed: {ex.Message}"); }

        if (durability <= 0f) BeginOldBirdDestructionServer(oldBird);
        else AlertOldBirdToSelfServer(oldBird);
    }

    private void AlertOldBirdToSelfServer(RadMechAI oldBird)
    {
        // Leave the old bird alone while it is dead, flying, busy in an animation or in state 2.
        if (oldBird.isEnemyDead || oldBird.inFlyingMode || oldBird.inTorchPlayerAnimation
            || oldBird.inSpecialAnimation || !oldBird.ventAnimationFinished || oldBird.currentBehaviourStateIndex == 2)
            return;

        // Retargeting is needed when there is no threat or the threat is another creature. An old
        // bird already cleanly chasing this enemy in state 1 is left unchanged.
        bool retargetWanted = oldBird.targetedThreat == null || oldBird.targetedThreat.threatScript != this;
        if (!retargetWanted && oldBird.currentBehaviourStateIndex == 1 && !oldBird.lostCreatureInChase && oldBird.isAlerted)
            return; // already chasing us cleanly

        if (oldBird.searchForPlayers != null && oldBird.searchForPlayers.inProgress)
            oldBird.StopSearch(oldBird.searchForPlayers, true);

        Collider threatCol = GetMahoragaThreatCollider();
        if (threatCol != null) RadMechTargetedThreatColliderField?.SetValue(oldBird, threatCol);

        // The aim point rises with the scale factor, so it tracks a grown body.
        Vector3 threatPos = transform.position + Vector3.up * (VerticalHitTolerance * ScaleFactor);
        Vector3 eyePos = oldBird.eye != null ? oldBird.eye.position : oldBird.transform.position + Vector3.up * 8.85f;
        float distance = Vector3.Distance(eyePos, threatPos);

        // SetTargetedThreat is handed an existing Threat object; one is created when missing.
        if (oldBird.targetedThreat == null) oldBird.targetedThreat = new Threat();
        oldBird.SetTargetedThreat(this, threatPos, distance);
        oldBird.focusedThreatTransform = transform;
        oldBird.lostCreatureInChase = false;
        oldBird.losTimer = 0f;
        oldBird.hasLOS = true;
        oldBird.SwitchToBehaviourStateOnLocalClient(1);

        // Only broadcast when both network objects are spawned.
        NetworkObject selfNetworkObject = thisNetworkObject != null ? thisNetworkObject : NetworkObject;
        NetworkObject oldBirdNetworkObject = oldBird.thisNetworkObject != null ? oldBird.thisNetworkObject : oldBird.NetworkObject;
        if (selfNetworkObject != null && selfNetworkObject.IsSpawned && oldBirdNetworkObject != null && oldBirdNetworkObject.IsSpawned)
        {
            oldBird.SetTargetToThreatClientRpc(new NetworkObjectReference(selfNetworkObject), threatPos);
        }

        oldBird.SetMechAlertedToThreat();
        // The alert is always applied locally, but broadcast only when the old bird's network
        // object is spawned.
        if (oldBirdNetworkObject != null && oldBirdNetworkObject.IsSpawned)
            oldBird.SetMechAlertedClientRpc();
    }
}
