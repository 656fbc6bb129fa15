namespace MahoragaLC.AI;

public static class ShadowAmbushLogic
{
    /// <summary>
    /// True only when enabled, late enough in the day, out of contact for the lost-sight delay, off
    /// cooldown, with no living Old Bird in the domain, and neither dead, chasing, confronting,
    /// summoning, submerging, stunned nor forcing a door. Investigating does not block it.
    /// </summary>
    public static bool CanTriggerAmbush(
        bool enabled,
        float dayProgress,
        float minTime,
        float timeSinceContact,
        float lostSightDelay,
        float cooldownRemaining,
        bool hasLivingOldBirdInDomain,
        bool isDead,
        bool isChasing,
        bool isConfronting,
        bool isSummoning,
        bool isSubmerging,
        bool isInvestigating,
        bool isStunned,
        bool isForcingDoor) =>
        enabled
        && dayProgress >= minTime
        && timeSinceContact >= lostSightDelay
        && cooldownRemaining <= 0f
        && !hasLivingOldBirdInDomain
        && !isDead && !isChasing && !isConfronting && !isSummoning && !isSubmerging
        && !isStunned && !isForcingDoor;
}
