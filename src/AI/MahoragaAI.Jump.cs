/*
 * Moves the enemy by short parabolic jumps over gaps, onto and off the ship deck, and across
 * off-mesh links, and declares many fields that other parts of this partial class share.
 * TryPatrolGapServer finds a drop just ahead of an idle agent and passes a checked landing point
 * to TryBeginJumpServer. Each frame TickJumpServer moves the transform along the JumpPosition arc.
 * It checks clearance for every step and ends the jump through FinishJumpServer, which restores
 * NavMeshAgent control. The jump state (_jumping, _jumpTime, _jumpStart, _jumpEnd and the
 * ship-deck flags) is shared by these methods, and PresentJump plays the jump for clients.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Unity.Netcode;

namespace MahoragaLC.AI
{
    public partial class MahoragaAI : EnemyAI, IVisibleThreat
    {
        private readonly AggroTable _playerAggro = new AggroTable(6f);
        private readonly AggroTable _enemyAggro = new AggroTable(5f);

        private readonly CooldownSet _ignoredEnemies = new CooldownSet();

        private readonly DistinctAttackerWindow _oldBirdAttackers = new DistinctAttackerWindow();
        private float _oldBirdVolleyStartedAt = float.NegativeInfinity;
        private readonly Dictionary<Type, AdaptationCategory> _customWeaponCategories =
            new Dictionary<Type, AdaptationCategory>();
        private readonly CoordinatedShovelStrike _shovelStrike = new CoordinatedShovelStrike();

        /// <summary>
        /// Static and not readonly, so every instance shares this one settings object, and any
        /// reassignment affects all of them.
        /// </summary>
        private static AdaptationSettings _fallbackAdaptation = AdaptationSettings.CreateProgressive(
            1, 0.4f, 0.7f, 0.95f, 0.2f, -1f);

        private static readonly int SpeedHash = Animator.StringToHash("Speed");
        private static readonly int IsChasingHash = Animator.StringToHash("IsChasing");
        private static readonly int IsStunnedHash = Animator.StringToHash("IsStunned");
        private static readonly int IsDeadHash = Animator.StringToHash("IsDead");
        private static readonly int AttackCleaveHash = Animator.StringToHash("AttackCleave");
        private static readonly int AttackSlamHash = Animator.StringToHash("AttackSlam");
        private static readonly int AdaptHash = Animator.StringToHash("Adapt");
        private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");
        private static readonly Color BaseGoldColor = new Color(1f, 0.722f, 0.188f, 1f);
        /// <summary>
        /// Looked up once per type by reflection, and null if RadMechAI has no field of that name.
        /// </summary>
        private static readonly FieldInfo RadMechTargetedThreatColliderField =
            typeof(RadMechAI).GetField("targetedThreatCollider",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        private readonly RegenerationTracker _regen = new RegenerationTracker();

        private readonly Dictionary<int, EnemyAI> _aggressorLookup = new Dictionary<int, EnemyAI>();

        private readonly List<EnemyAI> _pushes = new List<EnemyAI>();

        private float _lastRetargetTime = -999f;

        private float _lastDamageTakenTime = -999f;

        private readonly MahoragaAdaptationSystem _adaptation = new MahoragaAdaptationSystem();

        private readonly Collider[] _doorOverlapBuffer = new Collider[8];
        private readonly Vector3[] _safePathCorners = new Vector3[64];

        private int _wheelMaterialIndex = -1;
        private Quaternion _wheelRestLocalRotation = Quaternion.identity;
        private float _wheelSpinElapsed = 999f;
        private float _wheelSpinDelay = WheelSpinDelay;
        private float _wheelSpinDuration = WheelSpinDuration;

        private float _emissiveFlashDuration = 1.8f;

        private float _lastAudibleTime = float.NegativeInfinity;

        private float _currentScale = 1f;
        private float _targetScale = 1f;
        private float _growthEarned = 1f;
        private float _lastBroadcastScale = 1f;
        private float _growthTransitionSeconds = 2f;

        private Vector3 _modelBaseScale = Vector3.one;
        private Vector3 _scanBaseScale = Vector3.one;
        private Vector3 _collisionBaseScale = Vector3.one;
        private float _appliedScale = 1f;

        private readonly Dictionary<int, float> _oldBirdHeights = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _oldBirdDurability = new Dictionary<int, float>();

        private readonly List<PendingDestruction> _pendingDestructions =
            new List<PendingDestruction>();
        /// <summary>
        /// Pairs an Old Bird with the game time at which it is due to be despawned.
        /// </summary>
        private struct PendingDestruction { public RadMechAI OldBird; public float DespawnAt; }

        private SubmergeTimeline _submergeTimeline = new SubmergeTimeline(2.6f);
        private float _submergeClipLength = -1f;

        private float _lastPlayerContactAt = -999f;
        private Quaternion _pendingAmbushRot = Quaternion.identity;

        private readonly TimedStunExposure _timedStuns = new TimedStunExposure();
        private float _lastTimedStunApplication = float.NegativeInfinity;

        private SummonTimeline _summonTimeline = new SummonTimeline(4.8f);
        private bool _renderersVisible = true;
        private float _summonClipLength = -1f;
        
        private static readonly int SubmergeHash = Animator.StringToHash("Submerge");
        private static readonly int SubmergeSpeedHash = Animator.StringToHash("SubmergeSpeed");
        private static readonly int SubmergeStateHash = Animator.StringToHash("Summon_Submerge");

        private static readonly int SummonTriggerHash = Animator.StringToHash("Summon");
        private static readonly int SummonSpeedHash = Animator.StringToHash("SummonSpeed");
        private static readonly int SummonStateHash = Animator.StringToHash("Summon_Emerge");

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int JumpHash = Animator.StringToHash("Jump");
        /// <summary>
        /// Casts two downward rays, one on each side of the jump direction. Each starts 0.4 above
        /// the point and reaches 0.35 below it. Both must hit ground whose normal.y is at least
        /// 0.65, which is a slope of about 49 degrees or flatter. The sideways offset is at least
        /// 0.24; an agent radius of 1 gives 0.42. The right ray is cast only if the left one
        /// passed.
        /// </summary>
        private bool HasLandingSupport(Vector3 point, Vector3 direction, int mask)
        {
            Vector3 side = Vector3.Cross(direction, Vector3.up) *
                Mathf.Max(0.24f, agent.radius * 0.42f);
            return Physics.Raycast(point + Vector3.up * 0.4f + side,
                Vector3.down, out RaycastHit left, 0.75f, mask,
                QueryTriggerInteraction.Ignore) && left.normal.y >= 0.65f &&
                Physics.Raycast(point + Vector3.up * 0.4f - side,
                Vector3.down, out RaycastHit right, 0.75f, mask,
                QueryTriggerInteraction.Ignore) && right.normal.y >= 0.65f;
        }
        /// <summary>
        /// Segments before sample time 0.16 have zero length, because JumpPosition holds the start
        /// point until then. For example, 1/12 maps to t=0, and HasJumpSegmentClearance accepts
        /// zero-length moves.
        /// </summary>
        private bool HasJumpClearance(Vector3 from, Vector3 to, float height,
            int mask)
        {
            // Clear every sample of the same arc the body will follow. Endpoint
            // clearance alone still passes through a barrier positioned across the
            // middle of the jump.
            const int checks = 12;
            Vector3 previous = from;
            for (int index = 1; index <= checks; index++)
            {
                Vector3 sample = JumpPosition(from, to, height,
                    (float)index / checks);
                if (!HasJumpSegmentClearance(previous, sample, mask)) return false;
                previous = sample;
            }
            return true;
        }
        /// <summary>
        /// The capsule sits 0.24 above the feet, and its top reaches 3.2 times ScaleFactor. With
        /// scale 1 and agent radius 1 the radius is 0.65 and the sphere centres are at 0.89 and
        /// 2.55. CheckCapsule at the destination is needed because CapsuleCast misses colliders
        /// that already overlap the capsule at its start.
        /// </summary>
        private bool HasJumpSegmentClearance(Vector3 from, Vector3 to, int mask)
        {
            // Check the body capsule at the destination, then sweep it along the
            // segment.
            float radius = Mathf.Min(0.65f * ScaleFactor, agent.radius * 0.78f);
            Vector3 bottom = from + Vector3.up * (radius + 0.24f);
            Vector3 top = from + Vector3.up *
                Mathf.Max(radius + 0.24f, 3.2f * ScaleFactor - radius);
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance < 0.001f) return true;
            return !Physics.CheckCapsule(bottom + delta, top + delta, radius, mask,
                QueryTriggerInteraction.Ignore) &&
                !Physics.CapsuleCast(bottom, top, radius, delta / distance,
                distance, mask, QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// Runs only when the agent has no path or is within 1.2 of its end, and at most once every
        /// 3 seconds. The timestamp is set before the remaining checks, so a rejected probe also
        /// waits 3 seconds.
        /// </summary>
        private bool TryPatrolGapServer()
        {
            // The downward raycast past the navmesh edge rejects an ordinary
            // corner before any landing sampling or jump.
            if (Time.time < _nextPatrolGapCheck || agent == null ||
                !agent.enabled || !agent.isOnNavMesh || agent.pathPending ||
                (agent.hasPath && agent.remainingDistance > 1.2f) ||
                StartOfRound.Instance == null)
                return false;
            _nextPatrolGapCheck = Time.time + 3f;

            // Leaves out jump-link areas so that only walkable ground counts as the edge and the
            // landing.
            int ground = agent.areaMask & ~_jumpAreaBit;
            Vector3 from = transform.position;
            Vector3 heading = Vector3.ProjectOnPlane(transform.forward,
                Vector3.up).normalized;
            // A navmesh edge must lie within 1.5 ahead and at least 0.1 away. No edge, or one
            // right at the feet, means there is nothing to cross.
            if (!NavMesh.Raycast(from, from + heading * 1.5f, out NavMeshHit wall,
                ground) || wall.distance < 0.1f)
            {
                return false;
            }
            Vector3 edge = wall.position + heading * 0.8f;
            int floorMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            // The probe starts 0.8 past the edge and reaches 0.85 below floor level. A hit means
            // solid floor continues, such as a corner or step, rather than a gap.
            if (Physics.Raycast(edge + Vector3.up * 0.3f, Vector3.down, 1.15f,
                floorMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // The landing is sampled within 0.6 of a point 2.2 past the edge. It must lie more
            // than 0.75 beyond the probe point along the heading, or about 1.55 past the edge, so
            // it is truly across the gap.
            Vector3 target = wall.position + heading * 2.2f;
            return NavMesh.SamplePosition(target, out NavMeshHit landing, 0.6f,
                ground) && Vector3.Dot(landing.position - edge, heading) > 0.75f &&
                TryBeginJumpServer(from, landing.position, false);
        }

        /// <summary>
        /// Maps normalised time into t, holding at the start until 0.16 and at the end after 0.86.
        /// The added lift 4·height·t(1−t) peaks at t=0.5. With height 2 and t=0.25 the lift is 1.5.
        /// </summary>
        private static Vector3 JumpPosition(Vector3 from, Vector3 to,
            float height, float time)
        {
            float t = Mathf.InverseLerp(0.16f, 0.86f, time);
            return Vector3.Lerp(from, to, t) +
                Vector3.up * (height * 4f * t * (1f - t));
        }
        private void TickJumpServer(float dt)
        {
            if (!_jumping) return;
            _jumpTime += dt;
            // On the deck the agent is disabled, so a departing jump is allowed to continue
            // without a navmesh. In any other case the body snaps back to the start.
            // FinishJumpServer is not called on this path, so no recovery time is set and the deck
            // flags keep their values.
            if (agent == null || (!_leavingShipDeck &&
                (!agent.enabled || !agent.isOnNavMesh)))
            {
                _jumping = false;
                if (agent != null) agent.updatePosition = true;
                transform.position = _jumpStart;
                return;
            }
            Vector3 next = JumpPosition(_jumpStart, _jumpEnd, _jumpHeight,
                _jumpTime / JumpDuration);
            // Only the step from the current position to the next sample is checked, so a barrier
            // that appears mid-flight ends the jump. FinishJumpServer(false) then returns the body
            // to _jumpStart.
            if (isEnemyDead || !HasJumpSegmentClearance(transform.position, next,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault))
            {
                FinishJumpServer(false);
                return;
            }
            transform.position = next;
            SyncPositionToClients();
            // At this point the transform is already at _jumpEnd, because JumpPosition returns the
            // end point for any time of 0.86 or more.
            if (_jumpTime >= JumpDuration) FinishJumpServer(true);
        }
        private void FinishJumpServer(bool landed)
        {
            _jumping = false;
            // Every outcome, whether landed or blocked, delays the next jump by JumpRecovery.
            _nextJumpTime = Time.time + JumpRecovery;
            Vector3 endpoint = landed ? _jumpEnd : _jumpStart;
            // After landing on the deck the agent is turned off, and the enemy is scheduled to
            // leave 2.3 seconds later.
            if (_landingOnShipDeck && landed)
            {
                _onShipDeck = true;
                _leaveShipDeckAt = Time.time + 2.3f;
                agent.enabled = false;
            }
            else if (_leavingShipDeck)
            {
                // A successful exit blocks reboarding for 8 seconds. A blocked exit keeps the
                // enemy on the deck at the start point and retries 0.75 seconds later.
                if (landed)
                {
                    _onShipDeck = false;
                    _mayBoardShipAt = Time.time + 8f;
                    RebindAgentAfterJump(endpoint);
                }
                else
                {
                    transform.position = endpoint;
                    _leaveShipDeckAt = Time.time + 0.75f;
                }
            }
            else if (landed && _jumpIsLink && agent.isOnOffMeshLink)
            {
                // Finishing the link first lets agent.nextPosition reflect the far end, and the
                // transform is snapped to it.
                agent.CompleteOffMeshLink();
                agent.updatePosition = true;
                agent.isStopped = false;
                transform.position = agent.nextPosition;
            }
            else RebindAgentAfterJump(endpoint);
            // Cleared in all branches, so deck intent never carries over into the next jump.
            _landingOnShipDeck = false;
            _leavingShipDeck = false;
            SyncPositionToClients();
        }

        /// <summary>
        /// While enabled with updatePosition set, the agent would drive the transform. Re-enabling
        /// it after the move attaches it to the navmesh near the new position.
        /// </summary>
        private void RebindAgentAfterJump(Vector3 position)
        {
            // Leave the agent unmanaged while the transform is placed, then
            // rebind it.
            agent.enabled = false;
            agent.updatePosition = true;
            transform.position = position;
            agent.enabled = true;
            // isStopped can only be set on an agent placed on a NavMesh, hence the guard.
            if (agent.isOnNavMesh) agent.isStopped = false;
        }

        [ClientRpc]
        private void PresentJumpClientRpc()
        {
            PresentJump();
        }

        /// <summary>
        /// Holds stride effects for one JumpDuration and fires the Jump trigger only when the
        /// animator has that animation.
        /// </summary>
        private void PresentJump()
        {
            _stopStridesUntil = Time.time + JumpDuration;
            if (_hasJumpAnimation) creatureAnimator.SetTrigger(JumpHash);
        }
    }
}
