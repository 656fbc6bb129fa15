using System;
using System.Collections.Generic;

namespace MahoragaLC.AI;

/// <summary>
/// Adaptation to timed stuns per source type, following the default progression a zap stun takes:
/// the first stun from a type lasts fully, the second 0.6 of its time, the third completes the
/// adaptation and is negated, and later ones are negated too.
/// </summary>
public sealed class TimedStunExposure
{
    private static readonly float[] StunTimeFactors = { 1f, 0.6f };
    private readonly Dictionary<Type, int> _exposures = new();

    /// <summary>
    /// Counts one stun from sourceType and returns the factor for its duration.
    /// triggeredAdaptation is set only by the exposure that completes the adaptation.
    /// </summary>
    public float Register(Type sourceType, out bool triggeredAdaptation)
    {
        _exposures.TryGetValue(sourceType, out int seen);
        // The count stops one past the adapting exposure, so it never overflows.
        if (seen <= StunTimeFactors.Length) _exposures[sourceType] = seen + 1;
        triggeredAdaptation = seen == StunTimeFactors.Length;
        return seen < StunTimeFactors.Length ? StunTimeFactors[seen] : 0f;
    }
}
