/*
 * Adjusts manual enemy spawning done through the Imperium plugin and prepares a separate Old Bird
 * prefab for it. Install always adds a postfix to GameNetworkManager.Start that builds and
 * registers a cloned RadMechAI prefab, then, if Imperium is loaded, rewrites one call in each of
 * two Imperium methods. The fetched enemy-type list drops the outdoor Mahoraga type, and
 * Imperium's instantiate call is routed to InstantiateManualEnemy. That method swaps the Old Bird
 * prefab for the clone and picks the indoor or outdoor Mahoraga prefab from the spawn height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using MahoragaLC.AI;

namespace MahoragaLC.Patches;

internal static class ImperiumSpawningPatch
{
    internal const string PluginGuid = "giosuel.Imperium";

    /// <summary>
    /// Set by Install before the spawn transpiler is applied; InstantiateManualEnemy dereferences
    /// it without a null check.
    /// </summary>
    private static EnemyType _indoorMahoraga = null!;
    /// <summary>
    /// Null when the bundle has no valid outdoor assets; then Mahoraga spawns always use the indoor
    /// prefab.
    /// </summary>
    private static EnemyType? _outdoorMahoraga;
    private static GameObject? _oldBirdPrefab;
    /// <summary>
    /// Network-registered copy of the game's Old Bird prefab whose enemy type has no nest
    /// requirement, zero power level and no prefab link; built once and reused on later Start
    /// calls.
    /// </summary>
    private static GameObject? _manualOldBirdPrefab;

    internal static void Install(
        Harmony harmony,
        EnemyType indoor,
        EnemyType? outdoor)
    {
        _indoorMahoraga = indoor;
        _outdoorMahoraga = outdoor;

        harmony.Patch(
            AccessTools.Method(typeof(GameNetworkManager), "Start"),
            postfix: new HarmonyMethod(
                typeof(ImperiumSpawningPatch),
                nameof(RegisterManualOldBirdPrefab)));

        // Without Imperium only the Old Bird prefab registration above is installed.
        if (
            !Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info) ||
            info.Instance == null)
        {
            return;
        }

        var objectManagerType = info.Instance.GetType().Assembly.GetType(
            "Imperium.Core.Lifecycle.ObjectManager");
        var spawnMethod = objectManagerType is null
            ? null
            : AccessTools.DeclaredMethod(objectManagerType, "OnSpawnEntity");
        var fetchMethod = objectManagerType is null
            ? null
            : AccessTools.DeclaredMethod(objectManagerType, "FetchGlobalSpawnLists");

        if (spawnMethod is null || fetchMethod is null)
        {
            Plugin.Logger.LogWarning(
                "Imperium's entity spawning methods were not found.");
            return;
        }

        // If either transpiler throws, both are removed so Imperium is not left half-patched;
        // ReplaceCall throws when the expected call is missing or occurs more than once.
        try
        {
            harmony.Patch(
                spawnMethod,
                transpiler: new HarmonyMethod(
                    typeof(ImperiumSpawningPatch),
                    nameof(PatchSpawn)));
            harmony.Patch(
                fetchMethod,
                transpiler: new HarmonyMethod(
                    typeof(ImperiumSpawningPatch),
                    nameof(PatchCatalog)));
        }
        catch (Exception exception)
        {
            harmony.Unpatch(spawnMethod, HarmonyPatchType.Transpiler, harmony.Id);
            harmony.Unpatch(fetchMethod, HarmonyPatchType.Transpiler, harmony.Id);
            Plugin.Logger.LogWarning(
                $"Could not install Imperium spawning compatibility: {exception.Message}");
        }
    }

    private static void RegisterManualOldBirdPrefab()
    {
        var manager = NetworkManager.Singleton;
        if (manager == null)
        {
            return;
        }

        // The clone is built once; later calls only add it back to the prefab list when it is
        // absent.
        if (_manualOldBirdPrefab == null)
        {
            // Requires the prefab's RadMechAI enemy type to point back at that same prefab, which
            // excludes the clone made here, whose type has enemyPrefab set to null.
            _oldBirdPrefab = manager.NetworkConfig.Prefabs.Prefabs
                .Select(static entry => entry.Prefab)
                .FirstOrDefault(prefab => prefab != null &&
                                          prefab.TryGetComponent<RadMechAI>(out var ai) &&
                                          ai.enemyType != null &&
                                          ai.enemyType.enemyPrefab == prefab);
            if (_oldBirdPrefab == null)
            {
                return;
            }

            // The enemy type is instantiated as a copy so these edits leave the original Old Bird
            // type untouched.
            var type = UnityEngine.Object.Instantiate(
                _oldBirdPrefab.GetComponent<RadMechAI>().enemyType);
            type.name = "MahoragaLC_ManualOldBirdType";
            type.hideFlags = HideFlags.HideAndDontSave;
            type.nestSpawnPrefab = null;
            type.requireNestObjectsToSpawn = false;
            type.PowerLevel = 0f;
            type.enemyPrefab = null;

            _manualOldBirdPrefab = LethalLib.Modules.NetworkPrefabs.CloneNetworkPrefab(
                _oldBirdPrefab,
                "MahoragaLC_ManualOldBird");
            _manualOldBirdPrefab.GetComponent<RadMechAI>().enemyType = type;
        }

        if (!manager.NetworkConfig.Prefabs.Contains(_manualOldBirdPrefab))
        {
            manager.AddNetworkPrefab(_manualOldBirdPrefab);
        }
    }

    private static IEnumerable<CodeInstruction> PatchCatalog(
        IEnumerable<CodeInstruction> instructions)
    {
        // The delegate exists only to obtain the MethodInfo of the exact overload to search for.
        Func<EnemyType[]> original = Resources.FindObjectsOfTypeAll<EnemyType>;
        return ReplaceCall(instructions, original.Method, nameof(FindManuallySpawnableEnemyTypes));
    }

    private static IEnumerable<CodeInstruction> PatchSpawn(
        IEnumerable<CodeInstruction> instructions)
    {
        Func<GameObject, Vector3, Quaternion, GameObject> original = UnityEngine.Object.Instantiate;
        return ReplaceCall(instructions, original.Method, nameof(InstantiateManualEnemy));
    }

    /// <summary>
    /// Edits the list in place: exactly one call to original must exist, and its operand becomes
    /// the same-named static method on this class, which must match the original's parameters and
    /// return type.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceCall(
        IEnumerable<CodeInstruction> instructions,
        MethodInfo original,
        string replacement)
    {
        var codes = instructions.ToList();
        var instruction = codes.SingleOrDefault(
            code => code.Calls(original));
        if (instruction is null)
        {
            throw new InvalidOperationException(
                $"Imperium no longer calls {original.Name} at the expected spawn hook.");
        }

        instruction.operand = AccessTools.DeclaredMethod(typeof(ImperiumSpawningPatch), replacement);
        return codes;
    }

    private static EnemyType[] FindManuallySpawnableEnemyTypes()
    {
        return Resources.FindObjectsOfTypeAll<EnemyType>()
            .Where(type => type != _outdoorMahoraga)
            .ToArray();
    }

    private static GameObject InstantiateManualEnemy(
        GameObject prefab,
        Vector3 position,
        Quaternion rotation)
    {
        // Old Bird spawns use the clone, moved to the nearest NavMesh point within 8 units that
        // fits the agent's type and area mask; if none is found the requested position is kept.
        if (prefab == _oldBirdPrefab && _manualOldBirdPrefab != null)
        {
            prefab = _manualOldBirdPrefab;
            if (prefab.TryGetComponent<NavMeshAgent>(out var agent))
            {
                var filter = new NavMeshQueryFilter
                {
                    agentTypeID = agent.agentTypeID,
                    areaMask = agent.areaMask
                };
                if (NavMesh.SamplePosition(position, out var hit, 8f, filter))
                {
                    position = hit.position;
                }
            }
            return UnityEngine.Object.Instantiate(prefab, position, rotation);
        }

        // Any prefab other than the two Mahoraga prefabs is spawned unchanged.
        if (prefab != _indoorMahoraga.enemyPrefab &&
            prefab != _outdoorMahoraga?.enemyPrefab)
        {
            return UnityEngine.Object.Instantiate(prefab, position, rotation);
        }

        // With outdoor assets, either Mahoraga prefab is replaced by the one HuntLogic.IsOutsideAt
        // picks for the spawn height, so choosing the indoor entry can still yield the outdoor
        // variant.
        if (_outdoorMahoraga != null)
        {
            prefab = HuntLogic.IsOutsideAt(position.y, false)
                ? _outdoorMahoraga.enemyPrefab
                : _indoorMahoraga.enemyPrefab;
        }

        var enemy = UnityEngine.Object.Instantiate(prefab, position, rotation);
        // Only Mahoraga spawns reach this line, so Old Birds and other enemies never get
        // removedPowerLevel set here.
        enemy.GetComponent<MahoragaAI>().removedPowerLevel = true;
        return enemy;
    }
}
