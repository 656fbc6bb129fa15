using System;

namespace MahoragaLC.AI;

/// <summary>
/// The shadow dive, over Duration seconds: the pool spreads, the body darkens to a shadow and sinks
/// to -4.4, where the handoff to the summon leaves it.
/// </summary>
public sealed class SubmergeTimeline
{
    private const float SunkenOffset = -4.4f;
    private const float MaxDropletRate = 30f;

    public float Duration { get; }

    /// <summary>A zero, negative or non-finite duration becomes 0.01 s, so progress never divides by zero.</summary>
    public SubmergeTimeline(float duration) => Duration = duration > 0.01f && float.IsFinite(duration) ? duration : 0.01f;

    public bool IsFinished(float t) => t >= Duration;

    /// <summary>Sinks slowly while the pool spreads, then faster, reaching -4.4 at the end.</summary>
    public float ModelOffset(float t)
    {
        float p = Progress(t);
        return SunkenOffset * p * p;
    }

    /// <summary>Visible until it is fully under.</summary>
    public bool IsModelVisible(float t) => t < Duration;

    /// <summary>1 is the untinted body; it darkens to a black shadow (0) by 60% of the dive.</summary>
    public float ShadowCoat(float t) => 1f - SmoothStep(Progress(t) / 0.6f);

    /// <summary>The pool grows in over the first 30% and stays open.</summary>
    public float PoolScale(float t) => SmoothStep(Progress(t) / 0.3f);

    /// <summary>Droplets per second: they swell to a peak mid-dive and stop at the end.</summary>
    public float DropletRate(float t) => Math.Max(0f, MaxDropletRate * MathF.Sin(MathF.PI * Progress(t)));

    private float Progress(float t) => Math.Clamp(t / Duration, 0f, 1f);

    private static float SmoothStep(float x)
    {
        x = Math.Clamp(x, 0f, 1f);
        return x * x * (3f - 2f * x);
    }
}
