/*
 * Tracks, per thread, which explosion or stun-grenade code is running by bracketing game methods
 * with Harmony prefixes and finalizers. Finalizers run even when the patched method throws, so
 * depth counters and saved sources are always restored. Landmine.SpawnExplosion calls made while a
 * RadMechAI's SetExplosion or DoFootstepCycle runs are tagged with that RadMechAI and a blast
 * number.
 */
using System;
using HarmonyLib;
using MahoragaLC.AI;
using UnityEngine;

namespace MahoragaLC.Patches;

[HarmonyPatch]
internal static class ExplosionTrackingPatch
{
    [ThreadStatic]
    private static int _explosionDepth;

    [ThreadStatic]
    private static uint _blastSequence;

    [ThreadStatic]
    private static RadMechAI? _missileSource;

    [ThreadStatic]
    private static StunGrenadeItem? _grenade;

    [ThreadStatic]
    private static int _flashDepth;

    internal static bool InExplosion => _explosionDepth > 0;

    /// <summary>
    /// Only the outermost explosion is attributed: a nested SpawnExplosion at depth 2 or more
    /// yields null.
    /// </summary>
    internal static RadMechAI? MissileSource =>
        _explosionDepth == 1 ? _missileSource : null;

    /// <summary>
    /// Zero means no attributed blast, which is why the sequence below skips zero.
    /// </summary>
    internal static uint MissileBlastId =>
        MissileSource != null ? _blastSequence : 0;

    internal static uint LastOldBirdBlastId => _blastSequence;

    internal static StunGrenadeItem? FlashGrenade => _grenade;
    internal static bool InFlash => _flashDepth > 0;

    [HarmonyPatch(typeof(Landmine), nameof(Landmine.SpawnExplosion))]
    [HarmonyPrefix]
    private static void EnterExplosion()
    {
        // The counter advances only when an outermost explosion starts under a RadMechAI source,
        // and a wrap from uint.MaxValue to 0 becomes 1. Two missile blasts in a row give 1 then 2,
        // while a plain landmine with no source leaves the number unchanged.
        if (_explosionDepth++ == 0 && _missileSource != null &&
            ++_blastSequence == 0u)
        {
            _blastSequence = 1u;
        }
    }

    [HarmonyPatch(typeof(Landmine), nameof(Landmine.SpawnExplosion))]
    [HarmonyFinalizer]
    private static void LeaveExplosion()
    {
        _explosionDepth--;
    }

    [HarmonyPatch(typeof(RadMechAI), nameof(RadMechAI.SetExplosion))]
    [HarmonyPrefix]
    private static void EnterMissile(
        RadMechAI __instance, out RadMechAI? __state)
    {
        EnterOldBirdBlast(__instance, out __state);
    }

    [HarmonyPatch(typeof(RadMechAI), nameof(RadMechAI.SetExplosion))]
    [HarmonyFinalizer]
    private static void LeaveMissile(RadMechAI? __state)
    {
        // Restores the source saved by the prefix, so a nested RadMechAI call does not leave the
        // outer call's source overwritten.
        _missileSource = __state;
    }

    [HarmonyPatch(typeof(RadMechAI), "DoFootstepCycle")]
    [HarmonyPrefix]
    private static void EnterCharge(
        RadMechAI __instance, out RadMechAI? __state)
    {
        EnterOldBirdBlast(__instance, out __state);
    }

    [HarmonyPatch(typeof(RadMechAI), "DoFootstepCycle")]
    [HarmonyFinalizer]
    private static void LeaveCharge(RadMechAI? __state)
    {
        _missileSource = __state;
    }

    private static void EnterOldBirdBlast(
        RadMechAI source, out RadMechAI? previous)
    {
        previous = _missileSource;
        _missileSource = source;
    }

    [HarmonyPatch(typeof(StunGrenadeItem), nameof(StunGrenadeItem.StunExplosion))]
    [HarmonyPrefix]
    private static void EnterFlash()
    {
        _flashDepth++;
    }

    [HarmonyPatch(typeof(StunGrenadeItem), nameof(StunGrenadeItem.StunExplosion))]
    [HarmonyFinalizer]
    private static void LeaveFlash()
    {
        _flashDepth--;
    }

    [HarmonyPatch(typeof(StunGrenadeItem), nameof(StunGrenadeItem.ExplodeStunGrenade))]
    [HarmonyPrefix]
    private static void EnterGrenade(
        StunGrenadeItem __instance,
        out StunGrenadeItem? __state)
    {
        // Saves the outer grenade so the finalizer can put it back after a nested call.
        __state = _grenade;
        _grenade = __instance;
    }

    [HarmonyPatch(typeof(StunGrenadeItem), nameof(StunGrenadeItem.ExplodeStunGrenade))]
    [HarmonyFinalizer]
    private static void LeaveGrenade(StunGrenadeItem? __state)
    {
        _grenade = __state;
    }
}
