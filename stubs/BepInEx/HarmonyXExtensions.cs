// Stand-in for the part of HarmonyX (shipped with BepInEx) that Lib.Harmony lacks:
// Harmony.PatchAll(Type), which patches the one annotated class.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Patches the [HarmonyPatch] methods of the given class, as HarmonyX's PatchAll(Type) does.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
