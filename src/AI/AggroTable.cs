using System;
using System.Collections.Generic;

namespace MahoragaLC.AI;

/// <summary>
/// Decaying aggression per id: each entry's weight halves every HalfLifeSeconds, and an entry counts
/// only while its decayed weight is above LiveFloor.
/// </summary>
public sealed class AggroTable
{
    private const float LiveFloor = 0.1f;

    /// <summary>A new target must outweigh a live current one by this factor to take over.</summary>
    private const float SwitchMargin = 1.25f;

    private readonly Dictionary<int, (float Weight, float Time)> _entries = new();

    public float HalfLifeSeconds { get; set; }

    public AggroTable(float halfLifeSeconds) => HalfLifeSeconds = halfLifeSeconds;

    /// <summary>Adds to the entry's weight decayed to now, so repeated hits stack.</summary>
    public void Add(int id, float weight, float now) => _entries[id] = (WeightAt(id, now) + weight, now);

    public bool Has(int id, float now) => WeightAt(id, now) > LiveFloor;

    /// <summary>The heaviest live entry that accept passes (every live entry when accept is null).</summary>
    public bool TryGetTop(float now, out int id, out float weight, Func<int, bool> accept)
    {
        id = -1;
        weight = 0f;
        foreach (KeyValuePair<int, (float Weight, float Time)> entry in _entries)
        {
            float decayed = Decay(entry.Value, now);
            if (decayed <= LiveFloor || decayed <= weight || (accept != null && !accept(entry.Key))) continue;
            id = entry.Key;
            weight = decayed;
        }
        return weight > 0f;
    }

    /// <summary>
    /// Anti-oscillation hysteresis: a current target with no live weight is always left; otherwise
    /// the top must outweigh it by SwitchMargin.
    /// </summary>
    public bool ShouldSwitch(int currentId, int topId, float now)
    {
        if (currentId == topId) return false;
        float top = WeightAt(topId, now);
        if (top <= LiveFloor) return false;
        float current = WeightAt(currentId, now);
        return current <= LiveFloor || top > current * SwitchMargin;
    }

    public void Remove(int id) => _entries.Remove(id);

    public void Clear() => _entries.Clear();

    private float WeightAt(int id, float now) => _entries.TryGetValue(id, out var entry) ? Decay(entry, now) : 0f;

    private float Decay((float Weight, float Time) entry, float now)
    {
        // A zero or negative half-life would divide by zero; it is treated as a very fast decay.
        float halfLife = Math.Max(0.001f, HalfLifeSeconds);
        return entry.Weight * MathF.Pow(0.5f, Math.Max(0f, now - entry.Time) / halfLife);
    }
}
