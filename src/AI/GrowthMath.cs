using System;

namespace MahoragaLC.AI;

/// <summary>Growth from Old Bird impacts. Scales are relative to the base size and never below 1.</summary>
public static class GrowthMath
{
    /// <summary>The gap left after one transitionSeconds is e^-5, under 1% of where it started.</summary>
    private const float ApproachRate = 5f;

    /// <summary>Gaps this small are closed at once, so the approach lands exactly on the target.</summary>
    private const float SnapDistance = 0.005f;

    public static float SanitizeScale(float scale) => float.IsFinite(scale) && scale >= 1f ? scale : 1f;

    /// <summary>
    /// Eases from current toward target so any step takes about transitionSeconds, and returns the
    /// target itself once the gap is negligible.
    /// </summary>
    public static float Approach(float current, float target, float dt, float transitionSeconds)
    {
        if (!float.IsFinite(current) || transitionSeconds <= 0f) return target;
        float next = current + (target - current) * (1f - MathF.Exp(-ApproachRate * Math.Max(0f, dt) / transitionSeconds));
        return Math.Abs(target - next) <= SnapDistance ? target : next;
    }

    /// <summary>Growth is outdoor only: indoors the scale is 1.</summary>
    public static float EffectiveScale(float earned, bool isOutside) => isOutside ? SanitizeScale(earned) : 1f;

    /// <summary>The scale that makes Mahoraga multiplier times the Old Bird's height, at least 1.</summary>
    public static float ScaleForOldBird(float oldBirdHeight, float referenceHeight, float multiplier) =>
        SanitizeScale(oldBirdHeight * multiplier / referenceHeight);

    /// <summary>
    /// One impact's step of (target - 1) / steps toward the target, never past it and never
    /// shrinking. With the defaults, 6 impacts reach 1.5x.
    /// </summary>
    public static float NextEarnedScale(float earned, float target, int steps)
    {
        earned = SanitizeScale(earned);
        target = SanitizeScale(target);
        if (target <= earned) return earned;
        float next = earned + (target - 1f) / Math.Max(1, steps);
        // The small tolerance keeps float rounding from needing one extra impact.
        return next >= target - 1e-4f ? target : next;
    }
}
