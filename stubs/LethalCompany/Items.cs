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

    /// <summary>The living enemies whose colliders a ray meets within the reach, nearest first, each once with its distance.</summary>
    protected static List<(EnemyAI enemy, float distance)> EnemiesAlong(Vector3 origin, Vector3 direction, float reach)
    {
        var found = new List<(EnemyAI enemy, float distance)>();
        foreach (var hit in Physics.RaycastAll(new Ray(origin, direction), reach, 1 << 19 /* Enemies */, QueryTriggerInteraction.Collide))
        {
            var detect = hit.collider.GetComponent<EnemyAICollisionDetect>();
            var enemy = detect != null ? detect.mainScript : null;
            if (enemy != null && !enemy.isEnemyDead && !found.Any(f => f.enemy == enemy)) found.Add((enemy, hit.distance));
        }
        return found;
    }

    /// <summary>A melee swing from the holder's eyes: each enemy within reach ahead is hit by the holder.</summary>
    protected void Swing(float reach, int force, int hitID)
    {
        if (playerHeldBy == null) return;
        Transform eye = playerHeldBy.gameplayCamera != null ? playerHeldBy.gameplayCamera.transform : playerHeldBy.transform;
        foreach (var (enemy, _) in EnemiesAlong(eye.position, eye.forward, reach))
            enemy.HitEnemyOnLocalClient(force, eye.forward, playerHeldBy, true, hitID);
    }
}

public class Shovel : GrabbableObject
{
    public void HitShovel() => Swing(1.5f, 1, 1);
}

public class KnifeItem : GrabbableObject
{
    public void HitKnife() => Swing(1.2f, 1, 5);
}

public class ShotgunItem : GrabbableObject
{
    /// <summary>A shot from the holder: each enemy along the barrel within 30 m is hit, harder the closer it is (5 down to 1).</summary>
    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward)
    {
        foreach (var (enemy, distance) in EnemiesAlong(shotgunPosition, shotgunForward, 30f))
            enemy.HitEnemyOnLocalClient(Mathf.Clamp(5 - Mathf.FloorToInt(distance / 4f), 1, 5), shotgunForward, playerHeldBy, true, -1);
    }
}

public class PatcherTool : GrabbableObject
{
    public float shockStunTime = 1f;
    public EnemyAI shockedEnemy;

    /// <summary>The beam catches an enemy: it is held stunned (stunnedIndefinitely) and stunned by the holder.</summary>
    public void ShockEnemy(EnemyAI enemy)
    {
        StopShocking();
        if (enemy == null || enemy.isEnemyDead) return;
        shockedEnemy = enemy;
        enemy.stunnedIndefinitely++;
        enemy.SetEnemyStunned(true, shockStunTime, playerHeldBy);
    }

    /// <summary>The beam lets go: the hold ends and the timed stun runs out.</summary>
    public void StopShocking()
    {
        if (shockedEnemy == null) return;
        shockedEnemy.stunnedIndefinitely = Mathf.Max(0, shockedEnemy.stunnedIndefinitely - 1);
        shockedEnemy = null;
    }
}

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
