using System;

namespace MahoragaLC.AI;

/// <summary>
/// The summoning rise. Every time is a fixed fraction of Duration, so the sequence stretches to fit;
/// at the default 4.8 s the pool opens until 1.2, the body rises from 1.2 to 3.0, the wheel turns
/// one spoke from 3.3 to 3.9, the roar comes at 3.9 and the pool dissolves by 4.8.
/// </summary>
public sealed class SummonTimeline
{
    private const float SunkenOffset = -4.4f;
    private const float WheelSpokeDegrees = 45f;
    private const float MaxDropletRate = 30f;

    public float Duration { get; }
    public float EmergeStart => Duration * 0.25f;
    public float EmergeEnd => Duration * 0.625f;
    public float WheelStart => Duration * 0.6875f;
    private float WheelEnd => Duration * 0.8125f;
    public float RoarTime => Duration * 0.8125f;

    /// <summary>A zero, negative or non-finite duration becomes 0.01 s, so progress never divides by zero.</summary>
    public SummonTimeline(float duration) => Duration = duration > 0.01f && float.IsFinite(duration) ? duration : 0.01f;

    public bool IsFinished(float t) => t >= Duration;

    /// <summary>-4.4 until EmergeStart, then rising to 0 at EmergeEnd.</summary>
    public float ModelOffset(float t) => SunkenOffset * (1f - SmoothStep(Phase(t, EmergeStart, EmergeEnd)));

    public bool IsModelVisible(float t) => t >= EmergeStart;

    /// <summary>Black (0) through the emergence, back to the untinted body (1) by the end.</summary>
    public float ShadowCoat(float t) => SmoothStep(Phase(t, EmergeEnd, Duration));

    /// <summary>Grows in before the rise, stays open through it and dissolves by the end.</summary>
    public float PoolScale(float t) =>
        t < EmergeEnd ? SmoothStep(Phase(t, 0f, EmergeStart)) : 1f - SmoothStep(Phase(t, EmergeEnd, Duration));

    /// <summary>Droplets per second, only during the rise, peaking halfway up.</summary>
    public float DropletRate(float t) => Math.Max(0f, MaxDropletRate * MathF.Sin(MathF.PI * Phase(t, EmergeStart, EmergeEnd)));

    /// <summary>0 until WheelStart, then turning one spoke (45 degrees) by the end of the wheel turn.</summary>
    public float WheelExtraAngle(float t) => WheelSpokeDegrees * SmoothStep(Phase(t, WheelStart, WheelEnd));

    /// <summary>0 before start, 1 from end on, linear in between.</summary>
    private static float Phase(float t, float start, float end) =>
        end > start ? Math.Clamp((t - start) / (end - start), 0f, 1f) : t >= end ? 1f : 0f;

    private static float SmoothStep(float x) => x * x * (3f - 2f * x);
}
