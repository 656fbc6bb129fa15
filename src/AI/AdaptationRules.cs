using System;

namespace MahoragaLC.AI;

public enum AdaptationCategory { Melee, Shotgun, ZapGun = 2, Explosion, StunGrenade, Shovel, Knife, OldBirdMissile = 7, EnemyMelee, VehicleImpact, EquipmentStun, Other }

/// <summary>
/// Authoring configuration for exposure-driven adaptation. Stage N becomes
/// active once StageExposureThresholds[N - 1] exposures have been reached.
/// Thresholds and resistances are made non-decreasing, at most MaxStages
/// stages are kept, resistances are clamped to 0..1 and the heal percent to 0..0.5.
/// </summary>
public sealed class AdaptationSettings
{
    public const int MaxStages = 4;
    public int[] StageExposureThresholds { get; }
    public float[] StageResistances { get; }
    public float HealPercent { get; }
    public float OldBirdMissileFullResistance { get; }
    public int StageCount => StageExposureThresholds.Length;

    /// <summary>Resistance of the final configured stage.</summary>
    public float FullResistance => StageResistances[^1];

    public AdaptationSettings(int[] stageExposureThresholds, float[] stageResistances, float healPercent, float oldBirdMissileFullResistance = -1f)
    {
        if (stageExposureThresholds == null || stageExposureThresholds.Length == 0)
            throw new ArgumentException("At least one adaptation stage is required.", nameof(stageExposureThresholds));

        // Only the first 4 thresholds are kept. Resistances beyond the kept count are ignored.
        int count = Math.Min(MaxStages, stageExposureThresholds.Length);
        var thresholds = new int[count];
        var resistances = new float[count];
        int previousThreshold = 0;
        float previousResistance = 0f;
        for (int i = 0; i < count; i++)
        {
            // Each threshold is at least 1 and never below the previous one. Example: {3, 0, 5}
            // becomes {3, 3, 5}.
            thresholds[i] = Math.Max(previousThreshold, Math.Max(1, stageExposureThresholds[i]));
            previousThreshold = thresholds[i];
            // A missing resistance repeats the previous stage's value, or 0 for the first stage.
            float requested = stageResistances != null && i < stageResistances.Length ? stageResistances[i] : previousResistance;
            resistances[i] = Math.Max(previousResistance, Math.Clamp(requested, 0f, 1f));
            previousResistance = resistances[i];
        }

        StageExposureThresholds = thresholds;
        StageResistances = resistances;
        HealPercent = Math.Clamp(healPercent, 0f, 0.5f);
        // A negative value uses the final stage's resistance. Otherwise it is clamped between the
        // second-last stage's resistance and 1. With one stage, that stage's own value is the
        // floor.
        OldBirdMissileFullResistance = oldBirdMissileFullResistance < 0f
            ? resistances[count - 1]
            : Math.Clamp(oldBirdMissileFullResistance, resistances[Math.Max(0, count - 2)], 1f);
    }

    /// <summary>
    /// Three stages reached at hitsPerStage, twice and three times that many
    /// exposures, with the given stage resistances.
    /// </summary>
    public static AdaptationSettings CreateProgressive(
        int hitsPerStage = 1,
        float stage1Resistance = 0.4f,
        float stage2Resistance = 0.7f,
        float fullResistance = 0.95f,
        float healPercent = 0.2f,
        float oldBirdMissileFullResistance = -1f)
    {
        // With the defaults, the stages start at 1, 2 and 3 exposures.
        int step = Math.Max(1, hitsPerStage);
        return new AdaptationSettings(
            new[] { step, step * 2, step * 3 },
            new[] { stage1Resistance, stage2Resistance, fullResistance },
            healPercent,
            oldBirdMissileFullResistance);
    }

    /// <summary>Single-stage settings.</summary>
    public static AdaptationSettings CreateInstant(int threshold, float resistance, float healPercent)
        => new(new[] { Math.Max(1, threshold) }, new[] { resistance }, healPercent);

    public int StageForExposures(int exposures)
    {
        int stage = 0;
        // There is no early exit, so the highest stage reached wins. Example: thresholds {2, 4, 6}
        // with 5 exposures gives stage 2.
        for (int i = 0; i < StageExposureThresholds.Length; i++)
            if (exposures >= StageExposureThresholds[i]) stage = i + 1;
        return stage;
    }

    /// <summary>
    /// Resistance for a category at a stage. Equivalent to ResistanceForStage(stage),
    /// except that at the maximum stage (stage >= StageCount) the OldBirdMissile
    /// category resolves to OldBirdMissileFullResistance.
    /// </summary>
    public float ResistanceFor(AdaptationCategory category, int stage)
    {
        if (stage >= StageCount && category == AdaptationCategory.OldBirdMissile)
            return OldBirdMissileFullResistance;
        return ResistanceForStage(stage);
    }

    /// <summary>General fallback mapping stage to its configured normal resistance.</summary>
    public float ResistanceForStage(int stage)
    {
        if (stage <= 0) return 0f;
        // Stages beyond the configured count use the last stage's resistance.
        int index = Math.Min(stage, StageResistances.Length) - 1;
        return StageResistances[index];
    }
}
