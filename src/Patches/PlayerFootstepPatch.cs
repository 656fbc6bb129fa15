/*
 * Records which player is running a footstep method so other code can read Source during that
 * call. The prefix saves the previous value and the finalizer restores it even if the method
 * throws, so nested calls unwind correctly; ThreadStatic keeps each thread's value separate.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;

namespace MahoragaLC.Patches
{
    [HarmonyPatch]
    internal static class PlayerFootstepPatch
    {
        [System.ThreadStatic]
        private static PlayerControllerB _source;
        internal static PlayerControllerB Source => _source;

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlayerControllerB), "PlayFootstepLocal");
            yield return AccessTools.Method(typeof(PlayerControllerB), "PlayFootstepServer");
        }

        private static void Prefix(PlayerControllerB __instance, out PlayerControllerB __state)
        {
            __state = _source;
            _source = __instance;
        }

        private static void Finalizer(PlayerControllerB __state)
        {
            _source = __state;
        }
    }
}
