using System.Collections.Generic;

namespace MahoragaLC.AI;

/// <summary>Counts the distinct attackers seen within a sliding window.</summary>
public sealed class DistinctAttackerWindow
{
    private readonly Dictionary<int, float> _lastSeen = new();

    public void Register(int id, float now) => _lastSeen[id] = now;

    /// <summary>Distinct ids last seen no more than window seconds before now.</summary>
    public int Count(float now, float window)
    {
        int count = 0;
        foreach (float seen in _lastSeen.Values)
            if (now - seen <= window) count++;
        return count;
    }

    public void Clear() => _lastSeen.Clear();
}
