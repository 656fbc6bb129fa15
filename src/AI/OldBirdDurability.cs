namespace MahoragaLC.AI;

public static class OldBirdDurability
{
    /// <summary>
    /// Durability one strike takes from an Old Bird: a cleave 1, a slam 2, times the growth scale,
    /// so a grown Mahoraga hits proportionally harder.
    /// </summary>
    public static float StrikeDamage(bool isSlam, float scale) => (isSlam ? 2f : 1f) * scale;
}
