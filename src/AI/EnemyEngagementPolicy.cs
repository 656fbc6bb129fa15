namespace MahoragaLC.AI;

public enum EngageVerdict { None, TargetGone, TimedOut, Unreachable, TooFar }

/// <summary>Decides when an engagement ends. It serves every enemy, not only Old Birds.</summary>
public static class EnemyEngagementPolicy
{
    /// <summary>
    /// Checked in order: not pursuing, past the time limit, unreachable for the limit, beyond the
    /// distance limit.
    /// </summary>
    public static EngageVerdict EvaluateOldBird(bool pursuing, float elapsed, float timeLimit,
        float unreachableTimer, float unreachableLimit, float surfaceDistance, float distanceLimit)
    {
        if (!pursuing) return EngageVerdict.TargetGone;
        if (elapsed > timeLimit) return EngageVerdict.TimedOut;
        if (unreachableTimer >= unreachableLimit) return EngageVerdict.Unreachable;
        if (surfaceDistance > distanceLimit) return EngageVerdict.TooFar;
        return EngageVerdict.None;
    }
}
