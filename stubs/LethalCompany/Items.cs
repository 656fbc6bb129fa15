// Stand-in for the game's (Lethal Company, Assembly-CSharp) items and hazards as they reach
// enemies: held weapons that hit, a landmine explosion, a flash grenade and the zap gun, and the
// walkie-talkie's transmission of one-shot sounds.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public PlayerControllerB playerHeldBy;
    public bool isHeld;
}

public class Shovel : GrabbableObject { }

public class KnifeItem : GrabbableObject { }

public class ShotgunItem : GrabbableObject { }

public class PatcherTool : GrabbableObject { }

public class WalkieTalkie : GrabbableObject
{
    /// <summary>What was sent over the walkie-talkies: the source it played on and the clip.</summary>
    public static List<(AudioSource source, AudioClip clip, float volume)> Transmitted { get; } = new();

    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        if (audioSource == null || clip == null) return;
        Transmitted.Add((audioSource, clip, vol));
    }
}

public class Landmine : NetworkBehaviour
{
    /// <summary>Hits every living enemy within the damage range (force 6) and hurts players in it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f,
        int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        if (RoundManager.Instance == null) return;
        foreach (var enemy in RoundManager.Instance.SpawnedEnemies.ToList())
            if (enemy != null && !enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, explosionPosition) <= damageRange)
                enemy.HitEnemyOnLocalClient(6, (enemy.transform.position - explosionPosition).normalized);
        if (StartOfRound.Instance == null) return;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || player.isPlayerDead) continue;
            float d = Vector3.Distance(player.transform.position, explosionPosition);
            if (d <= killRange) player.DamagePlayer(100, true, true, CauseOfDeath.Blast);
            else if (d <= damageRange) player.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast);
        }
    }
}

public class StunGrenadeItem : GrabbableObject
{
    public float enemyStunTime = 7.5f;
    public PlayerControllerB playerThrownBy;
    public bool hasExploded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExplodeStunGrenade(bool destroy = false)
    {
        if (hasExploded) return;
        hasExploded = true;
        StunExplosion(transform.position, true, 1f, enemyStunTime, 1f, isHeld, playerHeldBy, playerThrownBy);
        if (destroy) Destroy(gameObject);
    }

    /// <summary>Stuns every living enemy within 12 m of the flash for enemyStunTime.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StunExplosion(Vector3 explosionPosition, bool affectAudio, float flashSeverityMultiplier, float enemyStunTime,
        float flashSeverityDistanceRolloff = 1f, bool isHeldItem = false, PlayerControllerB playerHeldBy = null, PlayerControllerB playerThrownBy = null,
        float addToFlashSeverity = 0f)
    {
        if (RoundManager.Instance == null) return;
        foreach (var enemy in RoundManager.Instance.SpawnedEnemies.ToList())
            if (enemy != null && !enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, explosionPosition) <= 12f)
                enemy.SetEnemyStunned(true, enemyStunTime, playerThrownBy);
    }
}
