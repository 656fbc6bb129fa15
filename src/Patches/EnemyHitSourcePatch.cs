/*
 * Records, while an enemy's collision trigger runs, which non-Mahoraga enemy is touching a
 * server-side Mahoraga, so code reached during that trigger can ask who hit it. The prefix saves
 * the previous pair and the finalizer restores it, so nested triggers unwind to the outer pair.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using MahoragaLC.AI;
using UnityEngine;

namespace MahoragaLC.Patches;

[HarmonyPatch(typeof(EnemyAICollisionDetect), "OnTriggerStay")]
internal static class EnemyHitSourcePatch
{
    [ThreadStatic]
    private static EnemyAI? _attacker;

    [ThreadStatic]
    private static MahoragaAI? _victim;

    /// <summary>
    /// Returns the attacker only when asked about the same victim recorded for the current trigger;
    /// any other victim gets null.
    /// </summary>
    internal static EnemyAI? GetAttacker(MahoragaAI victim)
    {
        return _victim == victim ? _attacker : null;
    }

    private static void Prefix(
        EnemyAICollisionDetect __instance,
        Collider other,
        out (EnemyAI? Attacker, MahoragaAI? Victim) __state)
    {
        __state = (_attacker, _victim);

        if (__instance.mainScript != null &&
            __instance.mainScript is not MahoragaAI &&
            __instance.canCollideWithEnemies &&
            other != null &&
            other.TryGetComponent<EnemyAICollisionDetect>(out var collider) &&
            collider.mainScript is MahoragaAI victim &&
            victim.IsServer)
        {
            _attacker = __instance.mainScript;
            _victim = victim;
        }
        else
        {
            // Clearing on a non-match keeps an outer trigger's pair from being reported during
            // this one.
            _attacker = null;
            _victim = null;
        }
    }

    private static void Finalizer((EnemyAI? Attacker, MahoragaAI? Victim) __state)
    {
        (_attacker, _victim) = __state;
    }
}
