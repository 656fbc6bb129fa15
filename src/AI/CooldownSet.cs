using System.Collections.Generic;

namespace MahoragaLC.AI;

/// <summary>Ids blocked until a given time.</summary>
public sealed class CooldownSet
{
    private readonly Dictionary<int, float> _until = new();
    private readonly List<int> _expired = new();

    /// <summary>A block never shortens one already running.</summary>
    public void Block(int id, float until) =>
        _until[id] = _until.TryGetValue(id, out float current) && current > until ? current : until;

    public bool IsBlocked(int id, float now) => _until.TryGetValue(id, out float until) && now < until;

    /// <summary>Drops the entries whose block has run out.</summary>
    public void Prune(float now)
    {
        foreach (KeyValuePair<int, float> entry in _until)
            if (now >= entry.Value) _expired.Add(entry.Key);
        foreach (int id in _expired) _until.Remove(id);
        _expired.Clear();
    }

    public void Clear() => _until.Clear();
}
