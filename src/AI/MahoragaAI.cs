/*
 * Server-side combat bookkeeping: each hit is sorted into a damage category and run through the
 * adaptation system. The result becomes a new HP value, a kill, an adaptation or wheel-click RPC,
 * or hit feedback. Decaying grudge tables for players and enemies then decide whom the creature
 * fights next. HandleDamageServer fills those tables through RegisterPlayerAggression and
 * RegisterEnemyAggression, and GetRetaliationPlayer, TryRetaliationRetargetServer and
 * EvaluateEnemyEngagementServer read them back. Engaging an enemy is a loop:
 * EnterEngageEnemyStateServer stores the target, RunEngageEnemyInterval moves, attacks or gives up
 * each AI interval, and ExitEngageEnemyStateServer blocks or forgets the enemy before choosing
 * another enemy, a player or patrol. TickCombatServer handles regeneration and periodic pruning,
 * and ClearCombatState resets all of it.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using MahoragaLC.Audio;
using MahoragaLC.Config;
using MahoragaLC.Effects;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MahoragaLC.AI
{
    public partial class MahoragaAI : EnemyAI, IVisibleThreat
    {
        /// <summary>
        /// Melee entry distance against enemies, scaled by ScaleFactor; 1.6 times this is the range
        /// within which reachability checks count as progress.
        /// </summary>
        private const float EngageEntryRangeBase = 2.6f;
        /// <summary>
        /// Grudge-driven targets whose surface is farther than this from the chest point are not
        /// engaged; Old Birds are searched by their own seek range instead.
        /// </summary>
        private const float EnemyAggressorMaxDistance = 40f;
        /// <summary>
        /// Seconds without progress before an engagement ends as unreachable; the timer only grows
        /// on every third AI interval, by three intervals at a time.
        /// </summary>
        private const float EnemyUnreachableLimitSeconds = 8f;
        /// <summary>
        /// Lower bound for the Old Bird distance limit; the actual limit is the larger of this and
        /// the seek range plus 40.
        /// </summary>
        private const float EnemyMaxChaseDistance = 120f;

        /// <summary>
        /// Adaptation stage of the Old Bird category, captured when the current volley window
        /// opened, so the required attacker count stays fixed for that window.
        /// </summary>
        private int _oldBirdVolleyStage;
        /// <summary>
        /// Id of the last Old Bird blast that damaged this creature; a repeat of the same non-zero
        /// id is dropped.
        /// </summary>
        private uint _lastOldBirdDamageBlast;
        private System.Func<int, bool> _acceptEnemyAggressorCache;
        private System.Func<int, bool> _acceptPlayerAggressorCache;

        /// <summary>
        /// Enemy being engaged in the EngagingEnemy state; null otherwise.
        /// </summary>
        private EnemyAI _enemyTarget;
        /// <summary>
        /// Collision detectors of the engaged enemy, fetched once on entry and used to find the
        /// closest strike point on its body.
        /// </summary>
        private EnemyAICollisionDetect[] _enemyTargetDetectors;
        private float _engageStartTime;
        /// <summary>
        /// Seconds without progress toward the engaged enemy; reset to zero whenever a reachability
        /// check succeeds.
        /// </summary>
        private float _engageUnreachableTimer;
        private int _engageRepathCounter;
        /// <summary>
        /// Player to chase once an engagement ends, if still sensible; the first player to hit
        /// during the engagement claims it.
        /// </summary>
        private PlayerControllerB _resumePlayerAfterEngage;
        /// <summary>
        /// Enemy the current attack was launched at, so the attack state can return to the same
        /// engagement afterward.
        /// </summary>
        private EnemyAI _attackEnemyTarget;
        private float _lastPruneTime;

        public Transform wheelBone;
        public Transform swordBone;
        public Light wheelGlowLight;
        public MahoragaAudioController audioController;
        public Renderer mainRenderer;

        private const int InteractableLayerMask = 512;
        private const float AttackEntryRange = 2.6f;
        private const float CleaveReach = 3f;
        private const float CleaveHalfArcDeg = 55f;
        private const float SlamReach = 3.5f;
        private const float VerticalHitTolerance = 1.8f;
        private const float CleaveWindupTime = 0.38f;
        private const float CleaveDuration = 1.15f;
        private const float SlamWindupTime = 0.55f;
        private const float SlamDuration = 1.45f;
        private const float PostAttackCooldown = 1.35f;
        private const float AdaptationDuration = 2.2f;
        private const float WheelSpinDelay = 0.25f;
        private const float WheelSpinDuration = 0.8f;
        private const float InvestigateTimeout = 8f;
        private const float InvestigateArrivalPause = 1.5f;
        private const float HearingMemorySeconds = 8f;
        private const float TouchRange = 1f;
        private const float RoarCooldownSeconds = 12f;
        private const float LockedDoorForceDuration = 2.2f;
        private const float LockedDoorScanRange = 3.2f;

        private NavMeshPath _safePath;
        private float _baseAgentRadius;
        private MaterialPropertyBlock _propBlock;
        private bool _hasWheelRestRotation;
        private float _wheelDisplayAngle;
        private float _wheelSpinStartAngle;
        private float _wheelSpinTargetAngle;
        private bool _wheelSpinActive;
        private float _emissivePeakIntensity;
        private float _emissiveFlashTimer;
        private float _emissiveDelayTimer;
        private Vector3 _lastFramePosition;
        private float _smoothedHorizontalSpeed;
        private bool _deathHandled;
        private Vector3 _investigatePos;
        private float _investigateTimer;
        private float _investigateArrivalTimer;
        private bool _investigateArrived;
        private Vector3 _lastKnownTargetPos;
        private float _lastPlayerContactTime;
        private Vector3 _lastAudiblePosition;
        private float _roarCooldownTimer;
        private float _attackCooldownTimer;
        private float _deflectRpcCooldownTimer;
        private bool _currentAttackIsSlam;
        private float _attackElapsed;
        private bool _attackHitResolved;
        private bool _attackSlashPlayed;
        private int _attacksSinceLastSlam;
        private float _adaptationElapsed;
        private DoorLock _forcingDoor;
        private float _doorForceElapsed;
        private int _doorBashStage;
        private float _clientContactCooldown;

        private const float FallbackBaseVisualHeight = 3.94f;
        private uint _lastGrowthBlast;
        private float _baseVisualHeight;
        private bool _scaleRefsResolved;
        private Transform _modelContainer;
        private Transform _scanNodeTransform;
        private Transform _collisionTransform;
        private Vector3 _scanBasePos;
        private Vector3 _collisionBasePos;
        private Vector3 _eyeBasePos;
        private bool _eyeBaseCaptured;

        private const float OldBirdDestructionDelay = 0.45f;
        private bool _submergeActive;
        private float _submergeElapsed;
        private float _shadowAmbushCooldownEndTime;
        private float _nextAmbushEvalTime;
        private Vector3 _pendingAmbushPos;
        private int _lastFlashInstanceId;

        private const float SummonClipBoomTime = 2.6f;
        private const float PreHideTimeoutSeconds = 1.5f;
        private bool _summonActive;
        private float _summonElapsed;
        private bool _summonRumbleStarted;
        private bool _summonRiseShakeDone;
        private bool _summonBoomShakeDone;
        private bool _summonGongDone;
        private bool _summonRoarDone;
        private Transform _summonOffsetPivot;
        private Vector3 _modelBaseLocalPosition;
        private MahoragaSummonEffect _summonEffect;
        private bool _summonPreHidden;
        private float _summonSpawnTime;
        private float _summonWheelExtraAngle;
        private int _summonWheelOffsetSteps;
        private bool _summonWheelFolded;

        private const int BaseThreatLevel = 16;
        private const float JumpDuration = 0.7f;
        private const float JumpRecovery = 1.25f;
        private Vector3 _jumpStart;
        private Vector3 _jumpEnd;
        private float _jumpHeight;
        private float _jumpTime;
        private float _nextJumpTime;
        private float _stopStridesUntil;
        private bool _jumping;
        private bool _jumpIsLink;
        private bool _hasJumpAnimation;
        private int _jumpAreaBit;
        private float _restoreJumpAreaAt;
        private float _nextPatrolGapCheck;
        private bool _landingOnShipDeck;
        private bool _leavingShipDeck;
        private bool _onShipDeck;
        private Vector3 _shipDeckReturnPoint;
        private float _leaveShipDeckAt;
        private float _mayBoardShipAt;

        /// <summary>
        /// Cached so that each TryGetTop call reuses one delegate, instead of the method group
        /// being converted into a new delegate every time.
        /// </summary>
        private System.Func<int, bool> _acceptEnemyAggressor =>
            _acceptEnemyAggressorCache ?? (_acceptEnemyAggressorCache = AcceptEnemyAggressor);

        private System.Func<int, bool> _acceptPlayerAggressor =>
            _acceptPlayerAggressorCache ?? (_acceptPlayerAggressorCache = AcceptPlayerAggressor);

        /// <summary>
        /// An enemy grudge entry counts only while the lookup still holds its instance and that
        /// enemy passes IsEnemyEngageable.
        /// </summary>
        private bool AcceptEnemyAggressor(int id) =>
            _aggressorLookup.TryGetValue(id, out EnemyAI enemy) && IsEnemyEngageable(enemy);

        /// <summary>
        /// Player grudge filter: the client id must resolve to a player who passes
        /// PlayerIsTargetable with these flags.
        /// </summary>
        private bool AcceptPlayerAggressor(int id)
        {
            PlayerControllerB player = ResolvePlayerByClientId(id);
            return player != null && PlayerIsTargetable(player, false, false, true);
        }

        /// <summary>
        /// Empties every grudge table and combat tracker and drops all target references, leaving
        /// no engagement, attack target or door being forced.
        /// </summary>
        private void ClearCombatState()
        {
            _oldBirdDurability.Clear();
            _oldBirdHeights.Clear();
            _pushes.Clear();
            _playerAggro.Clear();
            _enemyAggro.Clear();
            _ignoredEnemies.Clear();
            _oldBirdAttackers.Clear();
            _shovelStrike.Clear();
            _customWeaponCategories.Clear();
            _aggressorLookup.Clear();
            _regen.Reset();
            _enemyTarget = null;
            _enemyTargetDetectors = null;
            _attackEnemyTarget = null;
            _resumePlayerAfterEngage = null;
            _forcingDoor = null;
        }

        /// <summary>
        /// Runs once per server tick. Half-lives are re-read from config on each call so changes
        /// apply at once; the fallbacks are 6 s for players and 5 s for enemies.
        /// </summary>
        private void TickCombatServer(float dt)
        {
            float now = Time.time;
            MahoragaConfig cfg = MahoragaConfig.Current;
            _playerAggro.HalfLifeSeconds = cfg?.RetaliationHalfLifeSeconds.Value ?? 6f;
            _enemyAggro.HalfLifeSeconds = cfg?.EnemyGrudgeHalfLifeSeconds.Value ?? 5f;
            TickPendingOldBirdDestructions(now);
            TickGrowthServer(cfg);
            // No healing while dead or mid-adaptation. The regen helper gets the time of the last
            // hit, current HP, MaxHP, delay and percent, and its result is clamped to MaxHP, e.g.
            // 17 HP plus a heal of 2 gives 18.
            if (!isEnemyDead && currentBehaviourStateIndex != (int)MahoragaState.Adapting)
            {
                int max = cfg?.MaxHP.Value ?? 18;
                float wait = cfg?.RegenDelaySeconds.Value ?? 8f;
                float percent = cfg?.RegenPercentPerSecond.Value ?? .01f;
                int heal = _regen.Tick(dt, now, _lastDamageTakenTime, enemyHP, max, wait, percent);
                if (heal > 0) enemyHP = Mathf.Min(max, enemyHP + heal);
            }
            // Pruning runs at most once every 2 seconds.
            if (now - _lastPruneTime > 2f)
            {
                _lastPruneTime = now;
                _ignoredEnemies.Prune(now);
                PruneAggressorLookup(now);
            }
        }

        /// <summary>
        /// Drops lookup entries whose enemy is destroyed, dead or no longer holds a grudge. Keys
        /// are collected first because removing from a Dictionary while enumerating it throws; the
        /// list is only allocated when something must go.
        /// </summary>
        private void PruneAggressorLookup(float now)
        {
            if (_aggressorLookup.Count == 0) return;
            List<int> remove = null;
            foreach (KeyValuePair<int, EnemyAI> entry in _aggressorLookup)
                if (entry.Value == null || entry.Value.isEnemyDead || !_enemyAggro.Has(entry.Key, now))
                    (remove ?? (remove = new List<int>())).Add(entry.Key);
            if (remove != null)
                for (int i = 0; i < remove.Count; i++) _aggressorLookup.Remove(remove[i]);
        }

        /// <summary>
        /// Direct Old Bird hit path: it uses a fixed force of 6 and passes the shooter and blast id
        /// explicitly, so the patch-tracked missile source and blast id are not read.
        /// </summary>
        internal void ReceiveDirectOldBirdImpactServer(RadMechAI shooter, uint blast)
        {
            if (IsServer && !isEnemyDead && !IsSummonInvulnerable)
                HandleDamageServer(6, null, false, -1, shooter, blast);
        }

        /// <summary>
        /// Server damage pipeline, whose order matters. Zero or negative force is ignored and
        /// duplicate blasts are dropped. A shovel strike may kill outright, and shovel and Old Bird
        /// rules may set an HP floor. The adaptation system then yields the final HP, aggression is
        /// recorded, and at most one feedback RPC path runs.
        /// </summary>
        private void HandleDamageServer(int force, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID, RadMechAI directMissileSource = null, uint directBlast = 0)
        {
            float now = Time.time;
            MahoragaConfig cfg = MahoragaConfig.Current;
            AdaptationSettings adaptation = cfg?.Adaptation ?? _fallbackAdaptation;
            int max = cfg?.MaxHP.Value ?? 18;
            if (force <= 0) return;
            // The missile source and explosion flag only apply when no player hit; a direct
            // shooter argument wins over the patch-tracked source.
            RadMechAI missileSource = playerWhoHit == null
                ? directMissileSource ?? MahoragaLC.Patches.ExplosionTrackingPatch.MissileSource
                : null;
            uint blast = directMissileSource != null
                ? directBlast
                : MahoragaLC.Patches.ExplosionTrackingPatch.MissileBlastId;
            // One blast can reach this method more than once; a matching id returns before any HP
            // change. A blast id of 0 is never deduplicated.
            if (missileSource != null && blast != 0)
            {
                if (blast == _lastOldBirdDamageBlast) return;
                _lastOldBirdDamageBlast = blast;
            }
            // An enemy melee attacker is only looked up for hits with no player.
            EnemyAI attacker = playerWhoHit == null
                ? MahoragaLC.Patches.EnemyHitSourcePatch.GetAttacker(this)
                : null;
            bool explosion = playerWhoHit == null && MahoragaLC.Patches.ExplosionTrackingPatch.InExplosion;
            AdaptationCategory category = ResolveDamageCategory(playerWhoHit, hitID, force, explosion, missileSource != null,
                attacker != null);
            int hpFloor = 0;
            // When the shovel registry reports a completed joint strike at the current shovel
            // stage, HP is set to zero and the kill runs at once, skipping evaluation.
            if (category == AdaptationCategory.Shovel && playerWhoHit != null)
            {
                if (playerWhoHit.isPlayerControlled &&
                    !playerWhoHit.isPlayerDead && _shovelStrike.Register(playerWhoHit.playerClientId, now,
                        _adaptation.GetStage(category)))
                {
                    enemyHP = 0;
                    KillEnemyOnOwnerClient();
                    return;
                }

                // A shovel hit that does not complete the joint strike still sets an HP floor of 1
                // for the evaluation.
                hpFloor = 1;
            }

            bool oldBirdDefenseAccepted = false;
            // Volley tracking: once more than the kill window has passed since the volley began,
            // attackers are cleared and a new window opens. Distinct Old Birds are counted by
            // instance id; with base count 3 and stage 1, four different shooters within the
            // window are needed. In that case force, not 0, is passed as the last EvaluateDamage
            // argument.
            if (category == AdaptationCategory.OldBirdMissile && missileSource != null)
            {
                float killWindow = cfg?.OldBirdKillWindowSeconds.Value ?? 6f;
                if (now - _oldBirdVolleyStartedAt > killWindow)
                {
                    _oldBirdAttackers.Clear();
                    _oldBirdVolleyStartedAt = now;
                    _oldBirdVolleyStage = _adaptation.GetStage(category);
                }
                _oldBirdAttackers.Register(missileSource.GetInstanceID(), now);
                int needed = (cfg?.OldBirdVolleyBaseCount.Value ?? 3) + _oldBirdVolleyStage;
                oldBirdDefenseAccepted = _oldBirdAttackers.Count(now, killWindow) >= needed;
                // If a lone Old Bird falls short of the volley count, the HP floor is max(1,
                // round(MaxHP * fraction)). With MaxHP 18 and fraction .3 that is round(5.4) = 5.
                if (!oldBirdDefenseAccepted)
                    hpFloor = Mathf.Max(1,
                        Mathf.RoundToInt(max * (cfg?.OldBirdSoloHpFloorFraction.Value ?? .3f)));
            }
            bool adapting = currentBehaviourStateIndex == (int)MahoragaState.Adapting;
            DamageEvaluation evaluation = _adaptation.EvaluateDamage(category, force, enemyHP, max,
                adapting, adaptation, now, hpFloor,
                oldBirdDefenseAccepted ? force : 0);
            // HP is overwritten with the evaluated value, and the hit time stored here is what the
            // regen tick receives as the last-damage time.
            enemyHP = evaluation.FinalHP;
            _lastDamageTakenTime = now;
            if (evaluation.IsLethal)
            {
                KillEnemyOnOwnerClient();
                return;
            }
            // A missile shooter takes precedence over a melee attacker. Old Birds gain a grudge
            // only when FightOldBirds is on or no config exists, weighted 3 against 1 for other
            // enemies.
            EnemyAI aggressor = missileSource != null ? missileSource : attacker;
            if (aggressor != null &&
                (!(aggressor is RadMechAI) ||
                 (cfg == null || cfg.FightOldBirds.Value)))
                RegisterEnemyAggression(aggressor, missileSource != null ? 3f : 1f, now);
            // Only a targetable player gains a grudge; how targeting changes then depends on the
            // current state.
            if (playerWhoHit != null && PlayerIsTargetable(playerWhoHit, false, false, true))
            {
                RegisterPlayerAggression(playerWhoHit, force, now);
                if (currentBehaviourStateIndex == (int)MahoragaState.EngagingEnemy)
                {
                    if (_resumePlayerAfterEngage == null) _resumePlayerAfterEngage = playerWhoHit;
                }
                else if (currentBehaviourStateIndex == (int)MahoragaState.Patrolling ||
                         currentBehaviourStateIndex == (int)MahoragaState.Chasing)
                {
                    // From patrol or chase, engaging an enemy takes priority. The player who hit
                    // becomes the resume target instead of the chase target. A running chase keeps
                    // its target: the retaliation retarget switches it, after the lockout and lead.
                    if (!EvaluateEnemyEngagementServer(cfg))
                    {
                        if (targetPlayer == null) EnterChaseStateServer(playerWhoHit);
                    }
                    else if (_resumePlayerAfterEngage == null)
                        _resumePlayerAfterEngage = playerWhoHit;
                }
                else if (targetPlayer == null) targetPlayer = playerWhoHit;
            }
            // Placed before the feedback branches, so it also runs when the hit triggers
            // adaptation.
            if (category == AdaptationCategory.OldBirdMissile && missileSource != null)
                OnOldBirdDamagedMe(missileSource, blast);
            // Feedback is chosen in priority order and each branch returns: adaptation state,
            // wheel click from the evaluation, a forced wheel step for any Old Bird hit outside
            // adaptation, then deflect or impact effects.
            if (evaluation.TriggeredAdaptation)
            {
                EnterAdaptationStateServer(category, evaluation.FinalHP);
                return;
            }
            if (evaluation.TriggeredWheelClick)
            {
                TriggerWheelClickClientRpc((byte)category, (byte)evaluation.StageAfter, _adaptation.AdaptedMask,
                    _adaptation.WheelStepCount, enemyHP, category == AdaptationCategory.OldBirdMissile);
                return;
            }
            // Old Bird hits advance the wheel one step even when the evaluation triggered nothing,
            // and the RPC carries the new step count.
            if (category == AdaptationCategory.OldBirdMissile && !adapting)
            {
                int steps = _adaptation.AdvanceWheelStep();
                byte stage = (byte)_adaptation.GetStage(category);
                TriggerWheelClickClientRpc((byte)category, stage, _adaptation.AdaptedMask, steps, enemyHP, true);
                return;
            }
            // Deflect RPCs are throttled: the cooldown is set to 0.25 s here, and while it is
            // above zero further deflect feedback is skipped.
            if (evaluation.WasAlreadyAdapted)
            {
                if (_deflectRpcCooldownTimer <= 0)
                {
                    _deflectRpcCooldownTimer = 0.25f;
                    PlayDeflectFeedbackClientRpc((byte)category);
                }
            }
            else if (playHitSFX) PlayAttackImpactClientRpc(false, transform.position + Vector3.up * 1.8f * ScaleFactor);
        }

        /// <summary>
        /// Shovel and knife are recognised by hit id plus held item type (1 and 5 respectively);
        /// everything else goes to the adaptation system's classifier.
        /// </summary>
        private AdaptationCategory ResolveDamageCategory(PlayerControllerB player, int hitId, int force,
            bool isExplosion, bool isOldBirdMissile, bool isEnemyMelee)
        {
            GrabbableObject heldItem = player?.currentlyHeldObjectServer;
            if (hitId == 1 && heldItem is Shovel) return AdaptationCategory.Shovel;
            if (hitId == 5 && heldItem is KnifeItem) return AdaptationCategory.Knife;
            AdaptationCategory category = MahoragaAdaptationSystem.ClassifyDamage(hitId, force,
                player != null, false,
                heldItem is ShotgunItem, isExplosion, isOldBirdMissile, isEnemyMelee, false);
            // Only an Other result from a held item whose type comes from outside the game's own
            // assembly gets a custom category.
            if (category != AdaptationCategory.Other || heldItem == null ||
                heldItem.GetType().Assembly == typeof(GrabbableObject).Assembly)
                return category;
            System.Type weaponType = heldItem.GetType();
            if (_customWeaponCategories.TryGetValue(weaponType, out AdaptationCategory existing))
                return existing;
            // Custom categories are numbered per weapon type from 12 in order of first use, so the
            // first such type gets 12 and the second 13. Once 12 plus the count would reach 31,
            // further new types stay Other.
            int next = 12 + _customWeaponCategories.Count;
            if (next >= 31) return category;
            existing = (AdaptationCategory)next;
            _customWeaponCategories.Add(weaponType, existing);
            return existing;
        }
        /// <summary>
        /// Weight grows with force capped at 6: force 2 adds 1.5, force 10 adds 2.5, and zero or
        /// negative force adds 1. Hitting the current target also refreshes its last known
        /// position.
        /// </summary>
        private void RegisterPlayerAggression(PlayerControllerB player, int force, float now)
        {
            _playerAggro.Add((int)player.playerClientId, 1f + Mathf.Min(Mathf.Max(force, 0), 6) * .25f, now);
            if (targetPlayer == player) RememberPlayerContact(player.transform.position);
        }

        /// <summary>
        /// Ignores itself, any other MahoragaAI, dead enemies and enemies on the other side of the
        /// inside/outside split. The lookup maps the instance id back to the enemy so top grudge
        /// ids can be resolved later.
        /// </summary>
        private void RegisterEnemyAggression(EnemyAI enemy, float weight, float now)
        {
            if (enemy == this || enemy is MahoragaAI || enemy.isEnemyDead || enemy.isOutside != isOutside) return;
            int id = enemy.GetInstanceID();
            _enemyAggro.Add(id, weight, now);
            _aggressorLookup[id] = enemy;
        }

        /// <summary>
        /// An enemy is engageable only if it exists and is alive, is not a MahoragaAI, and is on
        /// the same side indoors or out. It must also not be an Old Bird already pending
        /// destruction and not be under a disengage block.
        /// </summary>
        private bool IsEnemyEngageable(EnemyAI e)
        {
            return e != null && !(e is MahoragaAI) && !e.isEnemyDead && e.isOutside == isOutside
                   && !(e is RadMechAI oldBird && IsDestructionPending(oldBird))
                   && !_ignoredEnemies.IsBlocked(e.GetInstanceID(), Time.time);
        }

        /// <summary>
        /// Returns the player with the highest live grudge that passes the player filter, or null
        /// when there is none or its weight is below minWeight.
        /// </summary>
        private PlayerControllerB GetRetaliationPlayer(float minWeight = 0f)
        {
            float now = Time.time;
            if (_playerAggro.TryGetTop(now, out int id, out float weight, _acceptPlayerAggressor) && weight >= minWeight)
                return ResolvePlayerByClientId(id);
            return null;
        }

        /// <summary>
        /// Retaliation wins over the fallback; the fallback is kept only while it can still be
        /// sensed by proximity.
        /// </summary>
        private PlayerControllerB ChoosePlayerAfterAction(PlayerControllerB fallback)
        {
            PlayerControllerB retaliation = GetRetaliationPlayer();
            if (retaliation != null) return retaliation;
            return fallback != null && CanSenseByProximity(fallback) ? fallback : null;
        }

        /// <summary>
        /// Switches the chase target only when the top grudge player differs from the current
        /// target and the switch lockout (config or 2.5 s) has passed. The grudge table must also
        /// agree to the switch. Returns true only if the target changed.
        /// </summary>
        private bool TryRetaliationRetargetServer(MahoragaConfig cfg)
        {
            float now = Time.time;
            if (!_playerAggro.TryGetTop(now, out int topId, out float topWeight, _acceptPlayerAggressor))
                return false;
            int currentId = targetPlayer != null ? (int)targetPlayer.playerClientId : -1;
            if (topId == currentId) return false;
            float lockout = cfg != null ? cfg.RetaliationSwitchLockoutSeconds.Value : 2.5f;
            if (now - _lastRetargetTime < lockout || !_playerAggro.ShouldSwitch(currentId, topId, now))
                return false;
            PlayerControllerB next = ResolvePlayerByClientId(topId);
            if (next == null) return false;
            _lastRetargetTime = now;
            SetChaseTargetServer(next);
            return true;
        }

        /// <summary>
        /// The fallback player is computed first because entering an engagement clears
        /// targetPlayer. Any engageable Old Bird within seek range wins, even without a grudge.
        /// Otherwise the top-grudge non-Old Bird enemy is engaged if its surface is within 40 units
        /// of the chest point.
        /// </summary>
        private bool EvaluateEnemyEngagementServer(MahoragaConfig cfg)
        {
            float now = Time.time;
            // Chest point 1.4 units up, scaled with body size; enemy distances are measured from
            // here.
            Vector3 chest = transform.position + Vector3.up * 1.4f * ScaleFactor;
            PlayerControllerB fallback = ChoosePlayerAfterAction(targetPlayer);
            if (cfg == null || cfg.FightOldBirds.Value)
            {
                RadMechAI oldBird = FindNearestOldBirdServer(cfg, chest, out float d);
                if (oldBird != null)
                {
                    EnterEngageEnemyStateServer(oldBird, fallback);
                    return true;
                }
            }
            if (_enemyAggro.TryGetTop(now, out int id, out float weight, _acceptEnemyAggressor) &&
                _aggressorLookup.TryGetValue(id, out EnemyAI aggressor) && !(aggressor is RadMechAI) &&
                DistanceToEnemySurface(aggressor, chest) <= EnemyAggressorMaxDistance)
            {
                EnterEngageEnemyStateServer(aggressor, fallback);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Linear scan of spawned enemies for the closest engageable Old Bird by surface distance,
        /// within the seek range (config or 250). distance stays float.MaxValue when none
        /// qualifies.
        /// </summary>
        private RadMechAI FindNearestOldBirdServer(MahoragaConfig cfg, Vector3 chest, out float distance)
        {
            distance = float.MaxValue;
            if (RoundManager.Instance == null) return null;
            float range = cfg != null ? cfg.OldBirdSeekRange.Value : 250f;
            RadMechAI nearest = null;
            List<EnemyAI> enemies = RoundManager.Instance.SpawnedEnemies;
            for (int i = 0; i < enemies.Count; i++)
            {
                RadMechAI oldBird = enemies[i] as RadMechAI;
                if (oldBird == null || !IsEnemyEngageable(oldBird)) continue;
                float d = DistanceToEnemySurface(oldBird, chest);
                if (d < distance && d <= range) { distance = d; nearest = oldBird; }
            }
            return nearest;
        }

        /// <summary>
        /// A flying Old Bird is approached at the ground below it, found by a downward ray from 1
        /// unit above it over 60 units, with a wide 20-unit NavMesh sample; without a hit its own
        /// position is used. A grounded one is approached at a point on the horizontal line toward
        /// this creature.
        /// </summary>
        private Vector3 GetOldBirdApproachPosition(RadMechAI oldBird, out float sampleRadius)
        {
            if (oldBird.inFlyingMode)
            {
                sampleRadius = 20f;
                // Falls back to -1, every layer, when StartOfRound is absent.
                int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
                if (Physics.Raycast(oldBird.transform.position + Vector3.up, Vector3.down, out RaycastHit hit, 60f, mask,
                        QueryTriggerInteraction.Ignore))
                    return hit.point;
                return oldBird.transform.position;
            }
            sampleRadius = 2.5f;
            Vector3 towardSelf = Vector3.ProjectOnPlane(transform.position - oldBird.transform.position, Vector3.up);
            // Stand-off is the smaller of 1.8 times ScaleFactor and the sum of both agent radii;
            // at scale 1 with the default radii that is min(1.8, 1.85) = 1.8.
            float engageOffset =
                Mathf.Min(3f * ScaleFactor * .6f, (agent?.radius ?? .85f) + (oldBird.agent?.radius ?? 1f));
            return oldBird.transform.position + towardSelf.normalized * engageOffset;
        }

        /// <summary>
        /// Door forcing and any search stop first. The target and its detectors are stored and the
        /// timers reset. The chase target is cleared before the state switch so the engage state
        /// starts with no player target, and the first destination is set right away.
        /// </summary>
        private void EnterEngageEnemyStateServer(EnemyAI enemy, PlayerControllerB resumePlayer)
        {
            _forcingDoor = null;
            StopSearch(currentSearch);
            _enemyTarget = enemy;
            _enemyTargetDetectors = enemy.GetComponentsInChildren<EnemyAICollisionDetect>();
            _engageStartTime = Time.time;
            _engageUnreachableTimer = 0f;
            _engageRepathCounter = 0;
            _resumePlayerAfterEngage = resumePlayer;
            targetPlayer = null;
            movingTowardsTargetPlayer = false;
            SwitchBehaviourAndSyncServer(MahoragaState.EngagingEnemy);
            Vector3 approach = GetEnemyApproach(enemy, out float sampleRadius);
            SetSafeDestinationServer(approach, sampleRadius);
        }

        /// <summary>
        /// Non-Old Bird enemies are approached at their own position with a 2-unit sample radius.
        /// </summary>
        private Vector3 GetEnemyApproach(EnemyAI enemy, out float sampleRadius)
        {
            if (enemy is RadMechAI oldBird) return GetOldBirdApproachPosition(oldBird, out sampleRadius);
            sampleRadius = 2f;
            return enemy.transform.position;
        }

        /// <summary>
        /// One AI-interval step of an engagement. Speed is chase speed plus a bonus per adapted
        /// category, capped at four: 6.2 + 2 × .35 = 6.9 with defaults and two adaptations. The
        /// step first asks the policy whether to exit, then tries locked doors, then attacks or
        /// repaths.
        /// </summary>
        private void RunEngageEnemyInterval(MahoragaConfig cfg)
        {
            float now = Time.time;
            EnemyAI enemy = _enemyTarget;
            RadMechAI oldBird = enemy as RadMechAI;
            float chaseSpeed = cfg != null ? cfg.ChaseSpeed.Value : 6.2f;
            float perAdaptation = cfg != null ? cfg.ChaseSpeedPerAdaptation.Value : .35f;
            if (agent != null && agent.enabled)
                agent.speed = chaseSpeed + Mathf.Min(4, _adaptation.AdaptedCategoryCount) * perAdaptation;
            openDoorSpeedMultiplier = 1.65f;
            // Old Birds are pursued while engageable, but other enemies also need a live grudge,
            // so an expired grudge reports a non-pursuit to the policy. Surface distance is 0 when
            // not pursuing.
            bool pursuing = IsEnemyEngageable(enemy) && (oldBird != null ||
                (enemy != null && _enemyAggro.Has(enemy.GetInstanceID(), now)));
            Vector3 chest = transform.position + Vector3.up * 1.4f * ScaleFactor;
            float surface = pursuing ? DistanceToEnemySurface(enemy, chest) : 0;
            float oldBirdSeek = cfg != null ? cfg.OldBirdSeekRange.Value : 250f;
            // Old Birds get the configured time limit (default 120 s) and a distance limit of at
            // least 290 with the default seek range; other enemies get 15 s and 40 units.
            float timeLimit = oldBird != null
                ? (cfg != null ? cfg.OldBirdEngageMaxSeconds.Value : 120f)
                : 15f;
            float distanceLimit = oldBird != null
                ? Mathf.Max(EnemyMaxChaseDistance, oldBirdSeek + 40f)
                : 40f;
            EngageVerdict verdict = EnemyEngagementPolicy.EvaluateOldBird(pursuing,
                now - _engageStartTime, timeLimit, _engageUnreachableTimer, EnemyUnreachableLimitSeconds, surface,
                distanceLimit);
            if (verdict != EngageVerdict.None)
            {
                ExitEngageEnemyStateServer(verdict, cfg);
                return;
            }
            // A locked-door action uses up this interval.
            if (TryScanForLockedDoorServer(cfg))
                return;
            // Old Birds are attacked as soon as a strike point is found, without the entry-range
            // check used for other enemies.
            if (oldBird != null)
            {
                bool slam = ShouldUseSlamAttack(false);
                if (!_jumping && _attackCooldownTimer <= 0 &&
                    TryGetOldBirdStrikePoint(oldBird, slam, false, out _))
                {
                    EnterAttackStateServer(slam, oldBird);
                    return;
                }
            }
            Vector3 approach = GetEnemyApproach(enemy, out float sampleRadius);
            bool moving = SetSafeDestinationServer(approach, sampleRadius);
            // If the approach point near a grounded Old Bird cannot be set, the bird's own
            // position is tried instead.
            if (!moving && oldBird != null && !oldBird.inFlyingMode)
                moving = SetSafeDestinationServer(oldBird.transform.position, sampleRadius);
            // Post-increment makes the check run on intervals 0, 3, 6 and so on.
            bool slowReevaluation = _engageRepathCounter++ % 3 == 0;
            if (slowReevaluation)
            {
                // A partial path whose end is nearly reached, while the enemy is still beyond 1.6
                // times entry range (4.16 at scale 1), counts as stalled.
                bool stalledOnPartialPath = agent != null && agent.enabled && agent.isOnNavMesh &&
                               agent.pathStatus == NavMeshPathStatus.PathPartial && !agent.pathPending &&
                               agent.remainingDistance <= 1.2f && surface > EngageEntryRangeBase * ScaleFactor * 1.6f;
                // && binds tighter than ||, so being within that range counts as progress even
                // when no path could be set.
                bool success = moving && !stalledOnPartialPath || surface <= EngageEntryRangeBase * ScaleFactor * 1.6f;
                _engageUnreachableTimer = success ? 0f : _engageUnreachableTimer + AIIntervalTime * 3f;
            }
            // Melee on other enemies needs a surface distance within 2.6 × scale and the strike
            // point within 1.8 × 1.4 = 2.52 × scale vertically. It also needs a clear line from
            // 1.8 units up.
            if (oldBird == null && !_jumping && _attackCooldownTimer <= 0 && surface <= EngageEntryRangeBase * ScaleFactor)
            {
                TryGetEnemySurfacePoint(enemy, chest, _enemyTargetDetectors, out Vector3 strikePoint);
                if (Mathf.Abs(strikePoint.y - chest.y) <= VerticalHitTolerance * ScaleFactor * 1.4f &&
                    HasClearStrikePath(transform.position + Vector3.up * 1.8f * ScaleFactor, strikePoint, enemy))
                    EnterAttackStateServer(ShouldUseSlamAttack(false), enemy);
            }
        }

        /// <summary>
        /// Timeout, unreachable and too-far verdicts block the enemy for the disengage cooldown
        /// (config or 30 s) and drop its grudge; TargetGone only drops the grudge.
        /// </summary>
        private void ExitEngageEnemyStateServer(EngageVerdict verdict, MahoragaConfig cfg)
        {
            float now = Time.time;
            EnemyAI enemy = _enemyTarget;
            if (enemy != null)
            {
                int id = enemy.GetInstanceID();
                bool suppressive = verdict == EngageVerdict.TimedOut ||
                                   verdict == EngageVerdict.Unreachable ||
                                   verdict == EngageVerdict.TooFar;
                if (suppressive)
                {
                    _ignoredEnemies.Block(id,
                        now + (cfg != null ? cfg.DisengageCooldownSeconds.Value : 30f));
                    _enemyAggro.Remove(id);
                }
                else if (verdict == EngageVerdict.TargetGone)
                    _enemyAggro.Remove(id);
            }
            // The resume player is saved before the engagement fields are cleared, so any new
            // engagement found next starts clean. The next choice falls through another enemy, a
            // retaliation or still-sensed resume player, the nearby player, and finally patrol.
            PlayerControllerB resume = _resumePlayerAfterEngage;
            _enemyTarget = null;
            _enemyTargetDetectors = null;
            _attackEnemyTarget = null;
            _resumePlayerAfterEngage = null;
            if (EvaluateEnemyEngagementServer(cfg))
                return;
            PlayerControllerB fallback = ChoosePlayerAfterAction(resume) ?? FindNearbyPlayer();
            if (fallback != null) EnterChaseStateServer(fallback);
            else EnterPatrolStateServer();
        }

        /// <summary>
        /// Called after an attack. If the attacked enemy is still engageable and still the
        /// engagement target, the state returns to EngagingEnemy; if the engagement target changed,
        /// the engagement ends as TargetGone. Returns false only when no engagement exists, leaving
        /// the caller to pick the next state.
        /// </summary>
        private bool TryReturnToEnemyEngagementAfterAttack()
        {
            EnemyAI previous = _attackEnemyTarget;
            _attackEnemyTarget = null;
            if (!IsEnemyEngageable(previous) || _enemyTarget != previous)
            {
                if (_enemyTarget != null)
                {
                    ExitEngageEnemyStateServer(EngageVerdict.TargetGone, MahoragaConfig.Current);
                    return true;
                }
                return false;
            }
            SwitchBehaviourAndSyncServer(MahoragaState.EngagingEnemy);
            return true;
        }
    }
}
