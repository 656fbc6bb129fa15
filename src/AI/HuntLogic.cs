namespace MahoragaLC.AI;

/// <summary>Hysteresis: from inside, the position counts as outside only above -80;
/// once outside, it stays outside down to -100, so the boundary surface cannot oscillate.</summary>
public static class HuntLogic
{
    /// <summary>
    /// Between -100 and -80, the result keeps the current state.
    /// </summary>
    public static bool IsOutsideAt(float y, bool currentlyOutside) => currentlyOutside ? y >= -100f : y > -80f;
}
