/*
 * Turns host hit and stun reports into adaptation outcomes and keeps the per-category progress
 * behind them. ClassifyDamage and ClassifyStun map raw hit data to an AdaptationCategory.
 * EvaluateDamage, EvaluateStun and EvaluateSustainedZapBeam then read and update shared state
 * (exposure counts, stages, the adapted mask, the wheel total, damage remainders and zap/explosion
 * timestamps) and return an immutable result struct. A counted exposure can raise a stage through
 * AdaptationSettings: reaching StageCount sets the adapted bit and heals, while a smaller rise is
 * reported as a wheel click.
 */
using System;

namespace MahoragaLC.AI
{
    /// <summary>
    /// Immutable result of one EvaluateDamage call. The caller applies FinalHP and reacts to the
    /// flags, since the evaluation itself writes no health anywhere.
    /// </summary>
    public readonly struct DamageEvaluation
    {
        public readonly AdaptationCategory Category;
        public readonly int EffectiveDamage;
        /// <summary>
        /// Health after damage plus any heal, and 0 on a lethal result.
        /// </summary>
        public readonly int FinalHP;
        public readonly int HealAmount;
        public readonly bool WasAlreadyAdapted;
        public readonly bool TriggeredAdaptation;
        public readonly bool IsLethal;
        public readonly bool TriggeredWheelClick;
        public readonly int StageBefore;
        public readonly int StageAfter;
        /// <summary>
        /// Resistance fraction read from settings for this hit, before the adapting multiplier is
        /// applied.
        /// </summary>
        public readonly float ResistanceApplied;

        /// <summary>
        /// Zero on every path that does not advance the stage, since those paths pass StageBefore
        /// as both values.
        /// </summary>
        public int WheelStepsGained => StageAfter - StageBefore;

        public DamageEvaluation(
            AdaptationCategory category,
            int effectiveDamage,
            int finalHP,
            int healAmount,
            bool wasAlreadyAdapted,
            bool triggeredAdaptation,
            bool isLethal,
            bool triggeredWheelClick = false,
            int stageBefore = 0,
            int stageAfter = 0,
            float resistanceApplied = 0f)
        {
            Category = category;
            EffectiveDamage = effectiveDamage;
            FinalHP = finalHP;
            HealAmount = healAmount;
            WasAlreadyAdapted = wasAlreadyAdapted;
            TriggeredAdaptation = triggeredAdaptation;
            IsLethal = isLethal;
            TriggeredWheelClick = triggeredWheelClick;
            StageBefore = stageBefore;
            StageAfter = stageAfter;
            ResistanceApplied = resistanceApplied;
        }
    }

    /// <summary>
    /// Immutable result of one stun evaluation. Negated means the stun is cancelled, and
    /// StunTimeMultiplier is then 0.
    /// </summary>
    public readonly struct StunEvaluation
    {
        public readonly AdaptationCategory Category;
        public readonly bool Negated;
        public readonly bool WasAlreadyAdapted;
        public readonly bool TriggeredAdaptation;
        public readonly bool ExposureIncremented;
        public readonly int FinalHP;
        public readonly int HealAmount;
        public readonly bool TriggeredWheelClick;
        public readonly int StageBefore;
        public readonly int StageAfter;
        /// <summary>
        /// Scale for stun duration: 1 minus the stage resistance, or 0 when negated.
        /// </summary>
        public readonly float StunTimeMultiplier;

        /// <summary>
        /// Zero unless the stage advanced, as with WheelStepsGained on damage results.
        /// </summary>
        public int WheelStepsGained => StageAfter - StageBefore;

        public StunEvaluation(
            AdaptationCategory category,
            bool negated,
            bool wasAlreadyAdapted,
            bool triggeredAdaptation,
            bool exposureIncremented,
            int finalHP,
            int healAmount,
            bool triggeredWheelClick = false,
            int stageBefore = 0,
            int stageAfter = 0,
            float stunTimeMultiplier = 1f)
        {
            Category = category;
            Negated = negated;
            WasAlreadyAdapted = wasAlreadyAdapted;
            TriggeredAdaptation = triggeredAdaptation;
            ExposureIncremented = exposureIncremented;
            FinalHP = finalHP;
            HealAmount = healAmount;
            TriggeredWheelClick = triggeredWheelClick;
            StageBefore = stageBefore;
            StageAfter = stageAfter;
            StunTimeMultiplier = stunTimeMultiplier;
        }
    }

    /// <summary> Stateful adaptation logic, independent of Unity/host hooks.
    /// Per-category exposure and stage accumulate until full. </summary>
    public sealed class MahoragaAdaptationSystem
    {
        /// <summary> First custom shop/wheel-only category; game weapon categories stay below this value. </summary>
        public const int FirstCustomWeaponCategory = 12;

        /// <summary>
        /// Size of every per-category array. Indices stay at 30 or below, so each adapted bit 1
        /// &lt;&lt; index fits in a positive int.
        /// </summary>
        public const int CategoryCount = 31;

        /// <summary>
        /// Scales the take factor while a category is mid-adaptation. For example, with resistance
        /// 0.2 the factor 0.8 becomes 0.2.
        /// </summary>
        public const float AdaptingArmorMultiplier = 0.25f;

        /// <summary> Idle gap wider than this between Zap hits starts a fresh engagement (first hit still counts). </summary>
        public const float ZapFreshEngagementGapSeconds = 1.5f;

        /// <summary> Minimum spacing between counted exposures while the beam is held; one exposure per qualifying gap, not per tick. </summary>
        public const float ZapSustainedExposureSeconds = 3f;

        /// <summary> Collision and SpawnExplosion count once in this window. </summary>
        public const float ExplosionDedupWindowSeconds = 0.15f;

        /// <summary>
        /// Indexed by the category's byte value. Exposure counts only grow, and stages hold the
        /// last value returned by StageForExposures.
        /// </summary>
        private readonly int[] _exposureCounts = new int[CategoryCount];
        private readonly int[] _stages = new int[CategoryCount];
        /// <summary>
        /// Carries sub-integer damage between hits of one category, so partial resistance still
        /// adds up over several small hits.
        /// </summary>
        private readonly float[] _fractionalDamageBuffer = new float[CategoryCount];

        /// <summary>
        /// The -999 starts make the first zap always a fresh engagement and the first explosion
        /// never a duplicate.
        /// </summary>
        private float _lastZapEventTime = -999f;
        private float _lastZapExposureTime = -999f;
        private float _lastExplosionHitTime = -999f;

        /// <summary>
        /// Bit n set means category n is fully adapted.
        /// </summary>
        private int _adaptedMask;
        /// <summary>
        /// Running total of stage gains across all categories plus manual steps. It is not derived
        /// from the mask.
        /// </summary>
        private int _wheelStepCount;

        public int AdaptedMask => _adaptedMask;

        public int WheelStepCount => _wheelStepCount;

        public int AdaptedCategoryCount
        {
            get
            {
                // Clears the lowest set bit each pass, so the loop runs once per adapted category;
                // mask 0b1011 takes three passes.
                int count = 0;
                int mask = _adaptedMask;
                while (mask != 0)
                {
                    mask &= mask - 1;
                    count++;
                }
                return count;
            }
        }

        public bool IsAdapted(AdaptationCategory category) =>
            (_adaptedMask & (1 << (byte)category)) != 0;

        /// <summary>
        /// Out-of-range indices read as 0 rather than throwing.
        /// </summary>
        public int GetExposureCount(AdaptationCategory category)
        {
            int index = (byte)category;
            if (index < 0 || index >= CategoryCount)
            {
                return 0;
            }

            return _exposureCounts[index];
        }

        public int GetStage(AdaptationCategory category)
        {
            int index = (byte)category;
            if (index < 0 || index >= CategoryCount)
            {
                return 0;
            }

            return _stages[index];
        }

        /// <summary>
        /// Replaces the mask and wheel total outright, clamping a negative count to 0. Stages,
        /// exposures and buffers stay as they are, so IsAdapted follows the server while GetStage
        /// stays local.
        /// </summary>
        public void SyncFromServer(int adaptedMask, int wheelStepCount)
        {
            _adaptedMask = adaptedMask;
            _wheelStepCount = Math.Max(0, wheelStepCount);
        }

        /// <summary> Adds one wheel step without changing per-category adaptation masks. </summary>
        public int AdvanceWheelStep()
        {
            // Returns the new total, so the first call on a fresh system yields 1.
            _wheelStepCount++;
            return _wheelStepCount;
        }

        /// <summary>
        /// EvaluateDamage stamps this time for Explosion and OldBirdMissile hits, so this check
        /// belongs before that call. Made afterwards with the same now, it would report true.
        /// </summary>
        public bool IsDuplicateExplosion(float now, float windowSeconds = ExplosionDedupWindowSeconds) =>
            now - _lastExplosionHitTime <= windowSeconds;

        /// <param name="hitID">Host damage type. <c>-1</c> is commonly used for shotgun pellets.</param>
        /// <param name="allowUnidentifiedShotgun">
        /// When true, an attacker hit with hitID <c>-1</c> and force 2 to 5 counts as a shotgun hit
        /// even without a held shotgun.
        /// </param>
        public static AdaptationCategory ClassifyDamage(
            int hitID,
            int force,
            bool hasAttacker,
            bool heldIsShovelOrKnife,
            bool heldIsShotgun,
            bool recentExplosionNearby,
            bool recentOldBirdMissileNearby = false,
            bool enemyAttackerSuspected = false,
            bool allowUnidentifiedShotgun = true)
        {
            // Checks run in a fixed priority and the first match wins: VehicleImpact,
            // OldBirdMissile, Explosion, Melee, Shotgun, EnemyMelee, then Other.
            const int HitID_TIRE_PUNCTURE = 331;

            if (hitID == HitID_TIRE_PUNCTURE)
            {
                return AdaptationCategory.VehicleImpact;
            }

            bool weaponContext = heldIsShovelOrKnife || heldIsShotgun;

            // A recent missile wins unless an attacker is present and holds a shovel, knife or
            // shotgun.
            if (recentOldBirdMissileNearby && (!hasAttacker || !weaponContext))
            {
                return AdaptationCategory.OldBirdMissile;
            }

            // && binds before ||. This matches either a recent explosion without an armed
            // attacker, or an attackerless hit with force 6 and hitID -1, even with no recent
            // explosion.
            if (recentExplosionNearby && (hasAttacker && weaponContext) == false ||
                (!hasAttacker && force == 6 && hitID == -1))
            {
                return AdaptationCategory.Explosion;
            }

            // A held shovel or knife counts as melee for any hitID. This test comes before the
            // shotgun test, so holding both kinds yields Melee.
            if (hitID == 1 || hitID == 5 || heldIsShovelOrKnife)
            {
                return AdaptationCategory.Melee;
            }

            if (hasAttacker)
            {
                // Shotgun pellets use hitID -1 and a small force; include the force probe explicitly.
                if (heldIsShotgun || (allowUnidentifiedShotgun && hitID == -1 && force >= 2 && force <= 5))
                {
                    return AdaptationCategory.Shotgun;
                }
            }

            // Reached only when nothing above matched, and a present attacker never yields
            // EnemyMelee.
            if (!hasAttacker && enemyAttackerSuspected)
            {
                return AdaptationCategory.EnemyMelee;
            }

            return AdaptationCategory.Other;
        }

        /// <summary>
        /// A true argument gives ZapGun; every other stun is classed as StunGrenade.
        /// </summary>
        public static AdaptationCategory ClassifyStun(bool stunnerHoldingPatcherTool) =>
            stunnerHoldingPatcherTool ? AdaptationCategory.ZapGun : AdaptationCategory.StunGrenade;

        public DamageEvaluation EvaluateDamage(
            AdaptationCategory category,
            int rawForce,
            int currentHP,
            int maxHP,
            bool isCurrentlyAdapting,
            AdaptationSettings settings,
            float now,
            int hpFloor = 0,
            int minimumDamage = 0)
        {
            // Stamps the time even on lethal or immune hits, so IsDuplicateExplosion also sees
            // those.
            if (category == AdaptationCategory.Explosion || category == AdaptationCategory.OldBirdMissile)
            {
                _lastExplosionHitTime = now;
            }

            int index = (byte)category;
            bool alreadyAdapted = IsAdapted(category);
            int stageBefore = _stages[index];

            // Fully adapted categories use the resistance at StageCount, not their stored stage,
            // which SyncFromServer may leave lower.
            float resistance = alreadyAdapted
                ? settings.ResistanceFor(category, settings.StageCount)
                : settings.ResistanceFor(category, stageBefore);

            // Negative force deals no base damage, though the minimum-damage step below still
            // reads rawForce.
            int baseDamage = Math.Max(0, rawForce);
            int effective;

            // Resistance of 0.999 or more is full immunity and leaves the fractional buffer
            // unchanged.
            if (resistance >= 0.999f)
            {
                effective = 0;
            }
            else
            {
                float takeFactor = 1f - resistance;
                if (isCurrentlyAdapting)
                {
                    takeFactor *= AdaptingArmorMultiplier;
                }

                // A take factor near 1 skips the buffer, so full-damage hits never leave a
                // remainder.
                if (takeFactor >= 0.999f)
                {
                    effective = baseDamage;
                }
                else
                {
                    // With factor 0.25 and force 3, the first hit adds 0.75, deals 0 and keeps
                    // 0.75. The second makes 1.5, deals 1 and keeps 0.5. The small epsilon stops a
                    // sum like 0.9999999 from flooring to 0.
                    _fractionalDamageBuffer[index] += baseDamage * takeFactor;
                    effective = (int)Math.Floor(_fractionalDamageBuffer[index] + 0.00001f);
                    _fractionalDamageBuffer[index] = Math.Max(0f, _fractionalDamageBuffer[index] - effective);
                }
            }

            // Enforces at least minimumDamage, but never more than rawForce; rawForce 10 with
            // minimumDamage 2 lifts 0 to 2.
            effective = Math.Max(effective, Math.Min(rawForce, minimumDamage));

            // With HP 20, effective 15 and floor 10, effective becomes 10. HP already at or below
            // the floor takes 0.
            if (hpFloor > 0 && currentHP - effective < hpFloor)
            {
                effective = Math.Max(0, currentHP - hpFloor);
            }

            int finalHP = currentHP - effective;

            // A lethal hit counts no exposure and gives no heal, so the stage stays put.
            if (finalHP <= 0)
            {
                return new DamageEvaluation(
                    category, effective, 0, 0,
                    alreadyAdapted, false, isLethal: true,
                    triggeredWheelClick: false,
                    stageBefore: stageBefore, stageAfter: stageBefore,
                    resistanceApplied: resistance);
            }

            // While adapted or adapting, hits still take damage but add no exposure.
            if (alreadyAdapted || isCurrentlyAdapting)
            {
                return new DamageEvaluation(
                    category, effective, finalHP, 0,
                    alreadyAdapted, false, isLethal: false,
                    stageBefore: stageBefore, stageAfter: stageBefore,
                    resistanceApplied: resistance);
            }

            // Every surviving hit outside adaptation counts once, whatever damage it dealt,
            // including 0.
            _exposureCounts[index]++;
            int stageAfter = settings.StageForExposures(_exposureCounts[index]);

            // The exposure is counted, but the stage mapping has not moved, so nothing else is
            // reported.
            if (stageAfter <= stageBefore)
            {
                return new DamageEvaluation(
                    category, effective, finalHP, 0,
                    false, false, isLethal: false,
                    stageBefore: stageBefore, stageAfter: stageBefore,
                    resistanceApplied: resistance);
            }

            // One hit may raise the stage by more than one if StageForExposures jumps, and wheel
            // steps grow by the whole difference.
            AdvanceStage(category, stageBefore, stageAfter, settings, out bool reached);

            // Full adaptation reports the heal and TriggeredAdaptation but no wheel click. A
            // partial rise falls through to the click result.
            if (reached)
            {
                int heal = ComputeHeal(finalHP, maxHP, settings.HealPercent);
                return new DamageEvaluation(
                    category, effective, finalHP + heal, heal,
                    false, true, isLethal: false,
                    triggeredWheelClick: false,
                    stageBefore: stageBefore, stageAfter: stageAfter,
                    resistanceApplied: resistance);
            }

            return new DamageEvaluation(
                category, effective, finalHP, 0,
                false, false, isLethal: false,
                triggeredWheelClick: true,
                stageBefore: stageBefore, stageAfter: stageAfter,
                resistanceApplied: resistance);
        }

        public StunEvaluation EvaluateStun(
            AdaptationCategory category,
            int currentHP,
            int maxHP,
            bool isCurrentlyAdapting,
            AdaptationSettings settings,
            float now)
        {
            int index = (byte)category;
            bool alreadyAdapted = IsAdapted(category);
            int stageBefore = _stages[index];

            // Negated stuns add no exposure and report a multiplier of 0.
            if (alreadyAdapted || isCurrentlyAdapting)
            {
                return new StunEvaluation(
                    category, negated: true,
                    wasAlreadyAdapted: alreadyAdapted, triggeredAdaptation: false,
                    exposureIncremented: false, finalHP: currentHP, healAmount: 0,
                    triggeredWheelClick: false,
                    stageBefore: stageBefore, stageAfter: stageBefore, stunTimeMultiplier: 0f);
            }

            // Uses ResistanceForStage, not the per-category ResistanceFor that damage uses.
            float stunMultiplier = 1f - settings.ResistanceForStage(stageBefore);

            // Say zap hits come every 0.5 s from t=0. The hit at 0 counts as fresh because the
            // last event is -999, and the next counted hit is at 3.0, when the 3 s spacing is met.
            // A pause longer than 1.5 s then makes the next hit fresh and counted.
            if (category == AdaptationCategory.ZapGun)
            {
                bool freshEngagement = now - _lastZapEventTime > ZapFreshEngagementGapSeconds;
                bool qualifyingSpacing = now - _lastZapExposureTime >= ZapSustainedExposureSeconds;
                // Updated before the early return, so every zap hit, counted or not, extends the
                // engagement.
                _lastZapEventTime = now;

                if (!freshEngagement && !qualifyingSpacing)
                {
                    return new StunEvaluation(
                        category, negated: false,
                        wasAlreadyAdapted: false, triggeredAdaptation: false,
                        exposureIncremented: false, finalHP: currentHP, healAmount: 0,
                        triggeredWheelClick: false,
                        stageBefore: stageBefore, stageAfter: stageBefore, stunTimeMultiplier: stunMultiplier);
                }

                _lastZapExposureTime = now;
            }

            // Non-zap stuns count on every call, with no throttle.
            _exposureCounts[index]++;
            int stageAfter = settings.StageForExposures(_exposureCounts[index]);

            if (stageAfter <= stageBefore)
            {
                return new StunEvaluation(
                    category, negated: false,
                    wasAlreadyAdapted: false, triggeredAdaptation: false,
                    exposureIncremented: true, finalHP: currentHP, healAmount: 0,
                    triggeredWheelClick: false,
                    stageBefore: stageBefore, stageAfter: stageBefore, stunTimeMultiplier: stunMultiplier);
            }

            AdvanceStage(category, stageBefore, stageAfter, settings, out bool reached);

            if (reached)
            {
                // Heal is based on currentHP, because a stun deals no damage.
                int heal = ComputeHeal(currentHP, maxHP, settings.HealPercent);
                return new StunEvaluation(
                    category, negated: true,
                    wasAlreadyAdapted: false, triggeredAdaptation: true,
                    exposureIncremented: true, finalHP: currentHP + heal, healAmount: heal,
                    triggeredWheelClick: false,
                    stageBefore: stageBefore, stageAfter: stageAfter, stunTimeMultiplier: 0f);
            }

            return new StunEvaluation(
                category, negated: false,
                wasAlreadyAdapted: false, triggeredAdaptation: false,
                exposureIncremented: true, finalHP: currentHP, healAmount: 0,
                triggeredWheelClick: true,
                stageBefore: stageBefore, stageAfter: stageAfter, stunTimeMultiplier: stunMultiplier);
        }

        /// <summary>
        /// Per-tick path for a held zap beam. It counts at most one exposure per
        /// ZapSustainedExposureSeconds and hands each counted tick to EvaluateStun.
        /// </summary>
        public StunEvaluation EvaluateSustainedZapBeam(
            int currentHP,
            int maxHP,
            bool isCurrentlyAdapting,
            AdaptationSettings settings,
            float now)
        {
            int stageBefore = _stages[(byte)AdaptationCategory.ZapGun];

            if (IsAdapted(AdaptationCategory.ZapGun) || isCurrentlyAdapting)
            {
                return new StunEvaluation(
                    AdaptationCategory.ZapGun,
                    negated: true,
                    wasAlreadyAdapted: IsAdapted(AdaptationCategory.ZapGun),
                    triggeredAdaptation: false,
                    exposureIncremented: false,
                    finalHP: currentHP,
                    healAmount: 0,
                    triggeredWheelClick: false,
                    stageBefore: stageBefore,
                    stageAfter: stageBefore,
                    stunTimeMultiplier: 0f);
            }

            float stunMultiplier = 1f - settings.ResistanceForStage(stageBefore);

            // While no exposure time is recorded (still the -999 start), the first beam tick only
            // starts both clocks and counts nothing. The first counted exposure therefore comes 3
            // s later.
            if (_lastZapExposureTime < -100f)
            {
                _lastZapEventTime = now;
                _lastZapExposureTime = now;
                return new StunEvaluation(
                    AdaptationCategory.ZapGun,
                    negated: false,
                    wasAlreadyAdapted: false,
                    triggeredAdaptation: false,
                    exposureIncremented: false,
                    finalHP: currentHP,
                    healAmount: 0,
                    triggeredWheelClick: false,
                    stageBefore: stageBefore,
                    stageAfter: stageBefore,
                    stunTimeMultiplier: stunMultiplier);
            }

            _lastZapEventTime = now;

            // Ticks inside the 3 s spacing only refresh the event time.
            if (now - _lastZapExposureTime < ZapSustainedExposureSeconds)
            {
                return new StunEvaluation(
                    AdaptationCategory.ZapGun,
                    negated: false,
                    wasAlreadyAdapted: false,
                    triggeredAdaptation: false,
                    exposureIncremented: false,
                    finalHP: currentHP,
                    healAmount: 0,
                    triggeredWheelClick: false,
                    stageBefore: stageBefore,
                    stageAfter: stageBefore,
                    stunTimeMultiplier: stunMultiplier);
            }

            // EvaluateStun finds the spacing already met and counts the exposure, even though its
            // fresh-engagement test now fails.
            return EvaluateStun(AdaptationCategory.ZapGun, currentHP, maxHP, isCurrentlyAdapting, settings, now);
        }

        /// <summary>
        /// Sole writer of stages and the adapted mask. Both callers invoke it only when stageAfter
        /// exceeds stageBefore.
        /// </summary>
        private void AdvanceStage(
            AdaptationCategory category,
            int stageBefore,
            int stageAfter,
            AdaptationSettings settings,
            out bool reachedFull)
        {
            int index = (byte)category;
            _stages[index] = stageAfter;
            _wheelStepCount += stageAfter - stageBefore;
            // Uses >= so a stage mapped past StageCount still counts as full.
            reachedFull = stageAfter >= settings.StageCount;

            if (reachedFull)
            {
                _adaptedMask |= 1 << index;
            }
        }

        private static int ComputeHeal(int currentHP, int maxHP, float healPercent)
        {
            // The heal percent is clamped to the range 0 to 0.5 before use.
            float clamped = MathF.Max(0f, MathF.Min(0.5f, healPercent));
            // With max 100, percent 0.25 and current 90, raw is 25, capped at 100, for a heal of
            // 10. Max 5 at 0.3 gives 1.5, which rounds to 2.
            int rawHeal = (int)MathF.Round(maxHP * clamped, MidpointRounding.AwayFromZero);
            int candidate = Math.Min(maxHP, currentHP + Math.Max(0, rawHeal));
            // Returns 0 when HP already exceeds max, since the capped candidate then sits below
            // currentHP.
            return Math.Max(0, candidate - currentHP);
        }
    }
}
