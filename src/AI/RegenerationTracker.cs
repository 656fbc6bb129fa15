namespace MahoragaLC.AI;

/// <summary>
/// Out-of-combat regeneration. MaxHP x percentPerSecond accrues each second once delaySeconds have
/// passed since the last damage; whole points are handed out and the fraction is kept. At MaxHP 18
/// and 0.01 that is 0.18 HP/s, so an empty bar refills in 100 s.
/// </summary>
public sealed class RegenerationTracker
{
    private float _accrued;

    /// <summary>Returns the whole HP to heal now, never more than is missing.</summary>
    public int Tick(float dt, float now, float lastDamageTime, int hp, int maxHP, float delaySeconds, float percentPerSecond)
    {
        // Damage within the delay, or a full bar, stops regeneration and drops the fraction.
        if (hp >= maxHP || now - lastDamageTime < delaySeconds)
        {
            _accrued = 0f;
            return 0;
        }
        if (dt > 0f && percentPerSecond > 0f) _accrued += maxHP * percentPerSecond * dt;
        int heal = (int)_accrued;
        _accrued -= heal;
        return heal < maxHP - hp ? heal : maxHP - hp;
    }

    public void Reset() => _accrued = 0f;
}
