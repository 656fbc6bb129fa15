namespace MahoragaLC.AI;

using System.Linq;
using GameNetcodeStuff;
using MahoragaLC.Config;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public partial class MahoragaAI
{

    // =====================================================================
    //  Networking RPCs
    // =====================================================================
    [ClientRpc]
    public void ApplyPlayerDamageClientRpc(int targetPlayerClientId, int damage, int causeOfDeath, Vector3 knockbackForce)
    {
        // Every client receives this RPC. Only the client whose local player matches the target
        // applies it, so the damage lands once, on the machine that owns that player.
        PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (localPlayer == null || (int)localPlayer.playerClientId != targetPlayerClientId) return;
        // Dead players, and players whose death is currently disallowed, take neither damage nor
        // push.
        if (localPlayer.isPlayerDead || !localPlayer.AllowPlayerDeath()) return;

        localPlayer.DamagePlayer(damage, true, true, (CauseOfDeath)causeOfDeath, 0, false, knockbackForce);
        if (localPlayer.isPlayerDead || !(knockbackForce.sqrMagnitude > 0.25f)) return;

        // Only pushes with a magnitude above 10 break the player out of special trigger
        // animations.
        if (knockbackForce.magnitude > 10f) localPlayer.CancelSpecialTriggerAnimations();
        // The force is added, not assigned, so it stacks with other external forces. A player in a
        // vehicle animation takes the damage but not the push.
        if (!localPlayer.inVehicleAnimation) localPlayer.externalForceAutoFade += knockbackForce;
    }

    // =====================================================================
    [ClientRpc]
    public void PlayAttackImpactClientRpc(bool isSlam, Vector3 impactPos)
    {
        audioController?.PlayImpact(isSlam ? 1f : 0.9f);

        PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (localPlayer == null || HUDManager.Instance == null) return;

        // Shake falls off with distance. A slam gives a big shake within 9 and a small one within
        // 14; other strikes give a small shake only within 10.
        float dist = Vector3.Distance(localPlayer.transform.position, impactPos);
        if (isSlam)
        {
            if (dist <= 9f) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            else if (dist <= 14f) HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
            return;
        }

        if (dist <= 10f) HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
    }

    // Server -> all clients: hit triggered a resistance step. Apply state and play wheel-turn animation.
    [ClientRpc]
    public void TriggerAdaptationClientRpc(byte categoryId, int newAdaptedMask, int wheelStepCount, int newHP)
    {
        // Adapted mask, wheel step and HP all come from the server, so every client, the host
        // included, shows the same adaptation state.
        _adaptation.SyncFromServer(newAdaptedMask, wheelStepCount);
        enemyHP = newHP;

        // Brief stun + wheel animation on every client.
        stunNormalizedTimer = -1f;
        // Any running stun is cleared and Adapting is forced. The previous state index is saved
        // first, because the next assignment overwrites it.
        stunnedIndefinitely = 0;
        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex = (int)MahoragaState.Adapting;
        if (creatureAnimator != null)
        {
            creatureAnimator.SetBool(IsStunnedHash, false);
            creatureAnimator.SetTrigger(AdaptHash);
        }

        // The spin starts from the angle now on screen, so a spin that interrupts another carries
        // on from where the wheel is instead of jumping.
        _wheelSpinStartAngle = _wheelDisplayAngle;
        _wheelSpinTargetAngle = ComputeWheelAngle(wheelStepCount);
        _wheelSpinDelay = WheelSpinDelay;
        _wheelSpinDuration = WheelSpinDuration;
        _wheelSpinElapsed = 0f;
        _wheelSpinActive = true;
        _emissiveDelayTimer = 0.35f;
        _emissivePeakIntensity = 60f;
        _emissiveFlashDuration = 1.8f;
        _emissiveFlashTimer = _emissiveFlashDuration;
        audioController?.PlayWheelTurn(1f);
    }

    // Server -> all clients: cosmetic wheel move (deflect click, summon reveal, reset).
    // playSpinAnim true = bigger, slower reveal wheel-turn.
    [ClientRpc]
    public void TriggerWheelClickClientRpc(byte categoryId, byte stage, int newAdaptedMask, int wheelStepCount, int newHP, bool playSpinAnim)
    {
        _adaptation.SyncFromServer(newAdaptedMask, wheelStepCount);
        // The host already holds the authoritative HP, so only clients take it from the RPC.
        if (!IsServer) enemyHP = newHP;

        _wheelSpinStartAngle = _wheelDisplayAngle;
        _wheelSpinTargetAngle = ComputeWheelAngle(wheelStepCount);
        _wheelSpinDelay = playSpinAnim ? 0.08f : 0f;
        _wheelSpinDuration = playSpinAnim ? 0.5f : 0.28f;
        _wheelSpinElapsed = 0f;
        _wheelSpinActive = true;

        // A dead enemy still turns its wheel to the synced step, but plays no animation, flash or
        // sound.
        if (isEnemyDead) return;
        // The adapt trigger is skipped during summon or submerge and while Attacking, so it does
        // not override those poses.
        if (playSpinAnim && creatureAnimator != null && !IsSummonOrSubmergeActive && currentBehaviourStateIndex != (int)MahoragaState.Attacking) creatureAnimator.SetTrigger(AdaptHash);

        _emissiveDelayTimer = 0f;
        // The flash grows with stage. At stage 2 a click peaks at 22 + 12 = 34 and a reveal at 36
        // + 12 = 48.
        _emissivePeakIntensity = (playSpinAnim ? 36f : 22f) + stage * 6f;
        _emissiveFlashDuration = playSpinAnim ? 1f : 0.7f;
        _emissiveFlashTimer = _emissiveFlashDuration;

        if (playSpinAnim) audioController?.PlayWheelTurn(0.85f);
        else audioController?.PlayWheelClick(0.55f + 0.1f * stage);
    }

    // Server -> all clients: a prop was deflected, flicker the emissive.
    [ClientRpc]
    public void PlayDeflectFeedbackClientRpc(byte categoryId)
    {
        if (isEnemyDead) return;
        _emissiveDelayTimer = 0f;
        _emissivePeakIntensity = 18f;
        _emissiveFlashDuration = 0.35f;
        _emissiveFlashTimer = _emissiveFlashDuration;

        audioController?.PlayDeflectChime();
    }

    // =====================================================================
    //  Networking: contact attacks are server-authoritative
    // =====================================================================
    [ServerRpc(RequireOwnership = false)]
    public void RequestContactAttackServerRpc(int collidingPlayerClientId)
    {
        // Any client may call this, so the server re-checks every condition itself instead of
        // relying on the caller's report of contact.
        if (!IsServer || isEnemyDead) return;

        // Contact is ignored while Attacking or Adapting, during summon invulnerability and while
        // any stun is active.
        bool busy = currentBehaviourStateIndex == (int)MahoragaState.Adapting || currentBehaviourStateIndex == (int)MahoragaState.Attacking
            || IsSummonInvulnerable || stunNormalizedTimer > 0f || stunnedIndefinitely > 0;
        if (busy) return;

        PlayerControllerB player = ResolvePlayerByClientId(collidingPlayerClientId);
        if (player == null || !PlayerIsTargetable(player, false, false, true)) return;
        if (!CanSenseByProximity(player)) return;
        if (!HasClearStrikePathToPlayer(player)) return;

        targetPlayer = player;
        RememberPlayerContact(player.transform.position);

        // Off cooldown, contact starts an attack. On cooldown it only switches to chase, and only
        // when not already Chasing.
        if (_attackCooldownTimer <= 0f)
        {
            EnterAttackStateServer(ShouldUseSlamAttack(false));
        }
        else if (currentBehaviourStateIndex != (int)MahoragaState.Chasing) EnterChaseStateServer(player);
    }

    [ServerRpc(RequireOwnership = false)]
    public void RequestFullSyncServerRpc(ServerRpcParams rpcParams = default)
    {
        if (!IsServer) return;
        // The reply is addressed only to the requesting client, so a late joiner does not reset
        // the other clients.
        ClientRpcParams fullSyncTarget = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = new[] { rpcParams.Receive.SenderClientId } } };
        ApplyFullSyncClientRpc(currentBehaviourStateIndex, _adaptation.AdaptedMask, _adaptation.WheelStepCount, _summonWheelOffsetSteps, enemyHP, isEnemyDead, _lastBroadcastScale, fullSyncTarget);

        // Mid-session join: replay summon intro / submerge so the client model is in the right pose.
        SendSummonSyncIfActive(fullSyncTarget);
        SendSubmergeSyncIfActive(fullSyncTarget);

        // Remaining stun time is resent only while a timed stun is running.
        if (stunNormalizedTimer > 0f) SyncTimedStunClientRpc(stunNormalizedTimer, fullSyncTarget);
    }

    // =====================================================================
    //  Networking RPCs
    // =====================================================================
    [ClientRpc]
    public void ApplyFullSyncClientRpc(
        int state,
        int adaptedMask,
        int wheelStepCount,
        int summonWheelSteps,
        int currentHP,
        bool dead,
        float growthScale,
        ClientRpcParams rpcParams = default)
    {
        // The host is the source of this data and skips it.
        if (IsServer) return;

        _adaptation.SyncFromServer(adaptedMask, wheelStepCount);
        // Negative offsets are clamped to zero.
        _summonWheelOffsetSteps = Mathf.Max(0, summonWheelSteps);
        enemyHP = currentHP;
        currentBehaviourStateIndex = state;

        // Any running spin is cancelled and the wheel snaps straight to its final angle.
        _wheelSpinActive = false;
        _wheelDisplayAngle = ComputeWheelAngle(wheelStepCount);

        // Growth: snap to the replicated scale — no transition on late join.
        _targetScale = GrowthMath.SanitizeScale(growthScale);
        _currentScale = _targetScale;
        ApplyScale(_currentScale);

        // Death is replayed only when the local copy is still alive, so KillEnemy runs at most
        // once here.
        if (dead && !isEnemyDead) KillEnemy(false);
    }

}
