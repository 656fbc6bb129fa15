/*
 * BepInEx entry point that loads the Mahoraga asset bundle, registers its indoor enemy and, when
 * valid, a separate outdoor variant with LethalLib, then installs the Harmony patches. Awake runs
 * in a fixed order: network behaviour initializers, config binding, asset loading and validation,
 * prefab and enemy registration, and patches last. A disabled config, a missing bundle, a missing
 * indoor type or prefab, or a prefab without MahoragaAI each return early, before any registration
 * or patching. Audio clips and the bestiary node are kept in static properties for other code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using MahoragaLC.AI;
using MahoragaLC.Config;
using MahoragaLC.Patches;
using UnityEngine;

namespace MahoragaLC;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(ImperiumSpawningPatch.PluginGuid,
    BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "Tallera.MahoragaLC";
    public const string PluginName = "MahoragaLC";
    public const string PluginVersion = "1.1.1";
    private const string AssetBundleName = "mahoraga_assets";

    /// <summary>
    /// Each is looked up by exact asset name; a missing clip is only logged as a warning.
    /// </summary>
    private static readonly string[] RequiredAudioClipNames =
    [
        "mahoraga_wheel_turn",
        "mahoraga_footstep_1",
        "mahoraga_footstep_2",
        "mahoraga_slash",
        "mahoraga_impact",
        "mahoraga_roar",
        "mahoraga_death",
        "mahoraga_summon"
    ];

    internal static ManualLogSource Logger { get; private set; } = null!;
    internal static AssetBundle? ModAssets { get; private set; }
    internal static MahoragaConfig BoundConfig { get; private set; } = null!;
    internal static string PluginDirectory { get; private set; } = string.Empty;
    /// <summary>
    /// Ordinal comparison so lookups match asset names exactly, case included.
    /// </summary>
    internal static Dictionary<string, AudioClip> CachedAudioClips { get; } =
        new(StringComparer.Ordinal);
    internal static TerminalNode? BestiaryNode { get; private set; }

    private Harmony _harmony = null!;

    private void Awake()
    {
        Logger = base.Logger;
        PluginDirectory = Path.GetDirectoryName(Info.Location) ?? string.Empty;
        // Runs before every early return below, so it happens even when the mod is disabled or
        // assets are missing.
        InitializeNetworkBehaviours();

        BoundConfig = MahoragaConfig.Bind(Config);
        if (!BoundConfig.EnableMod.Value)
        {
            Logger.LogInfo("Tallera.MahoragaLC is disabled via configuration (EnableMod = false).");
            return;
        }

        var assetBundlePath = Path.Combine(PluginDirectory, AssetBundleName);
        if (!File.Exists(assetBundlePath))
        {
            Logger.LogError(
                $"Missing AssetBundle 'mahoraga_assets' at '{assetBundlePath}'. Mod cannot register Mahoraga.");
            return;
        }

        ModAssets = AssetBundle.LoadFromFile(assetBundlePath);
        if (ModAssets == null)
        {
            Logger.LogError($"Failed to load AssetBundle 'mahoraga_assets' from '{assetBundlePath}'.");
            return;
        }

        var enemyType = ModAssets.LoadAsset<EnemyType>("MahoragaEnemyType");
        var enemyPrefab = ModAssets.LoadAsset<GameObject>("MahoragaPrefab");
        var dedicatedOutdoorType = ModAssets.LoadAsset<EnemyType>("MahoragaEnemyType_Outside");
        var dedicatedOutdoorPrefab = ModAssets.LoadAsset<GameObject>("MahoragaPrefab_Outside");
        var bestiaryNode = ModAssets.LoadAsset<TerminalNode>("MahoragaTerminalNode");
        var bestiaryKeyword = ModAssets.LoadAsset<TerminalKeyword>("MahoragaTerminalKeyword");
        // Stored before validation, so it is set even if a later check stops registration.
        BestiaryNode = bestiaryNode;
        if (enemyType == null)
        {
            Logger.LogError("AssetBundle 'mahoraga_assets' is missing 'MahoragaEnemyType'.");
            return;
        }

        // A missing standalone prefab falls back to the one the enemy type already references.
        if (enemyPrefab == null)
        {
            enemyPrefab = enemyType.enemyPrefab;
        }

        if (enemyPrefab == null)
        {
            Logger.LogError("AssetBundle 'mahoraga_assets' is missing 'MahoragaPrefab'.");
            return;
        }

        if (!enemyPrefab.TryGetComponent(out MahoragaAI mahoragaAI))
        {
            Logger.LogError("'MahoragaPrefab' is missing its MahoragaAI component.");
            return;
        }

        // Same fallback for the outdoor pair.
        if (dedicatedOutdoorPrefab == null && dedicatedOutdoorType != null)
        {
            dedicatedOutdoorPrefab = dedicatedOutdoorType.enemyPrefab;
        }

        // The outdoor pair is used only when it is complete, distinct from the indoor assets and
        // carries its own MahoragaAI; otherwise both are nulled, only indoor spawning is
        // registered and Imperium gets no outdoor type.
        if (dedicatedOutdoorType == null ||
            dedicatedOutdoorType == enemyType ||
            dedicatedOutdoorPrefab == null ||
            dedicatedOutdoorPrefab == enemyPrefab ||
            !dedicatedOutdoorPrefab.TryGetComponent(out MahoragaAI dedicatedOutdoorAI))
        {
            Logger.LogWarning(
                "AssetBundle 'mahoraga_assets' has no valid dedicated outdoor assets. Rebuild the bundle to enable natural outdoor spawning.");
            dedicatedOutdoorType = null;
            dedicatedOutdoorPrefab = null;
        }
        else
        {
            dedicatedOutdoorAI.enemyType = dedicatedOutdoorType;
        }

        // Set only after validation, so the type spawns this prefab and the prefab's AI reports
        // this type.
        enemyType.enemyPrefab = enemyPrefab;
        mahoragaAI.enemyType = enemyType;
        CacheBundleAudioClips(ModAssets);

        enemyType.PowerLevel = BoundConfig.PowerLevel.Value;
        enemyType.MaxCount = BoundConfig.MaxCount.Value;
        // Forced to an interior, night-time enemy whatever the asset itself specifies.
        enemyType.isOutsideEnemy = false;
        enemyType.isDaytimeEnemy = false;

        Utilities.FixMixerGroups(enemyPrefab);
        NetworkPrefabs.RegisterNetworkPrefab(enemyPrefab);

        if (dedicatedOutdoorType != null && dedicatedOutdoorPrefab != null)
        {
            dedicatedOutdoorType.enemyPrefab = dedicatedOutdoorPrefab;
            dedicatedOutdoorType.PowerLevel = BoundConfig.OutdoorPowerLevel.Value;
            dedicatedOutdoorType.MaxCount = BoundConfig.OutdoorMaxCount.Value;
            dedicatedOutdoorType.isOutsideEnemy = true;
            dedicatedOutdoorType.isDaytimeEnemy = false;

            Utilities.FixMixerGroups(dedicatedOutdoorPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(dedicatedOutdoorPrefab);
        }

        // Vanilla and modded moons start with the same rarity before ApplyMoonOverrides receives
        // both dictionaries.
        var interiorLevels = new Dictionary<Levels.LevelTypes, int>
        {
            [Levels.LevelTypes.All] = BoundConfig.DefaultInteriorRarity.Value,
            [Levels.LevelTypes.Modded] = BoundConfig.DefaultInteriorRarity.Value
        };
        var interiorCustomLevels = new Dictionary<string, int>();
        BoundConfig.ApplyMoonOverrides(interiorLevels, interiorCustomLevels);
        Enemies.RegisterEnemy(enemyType, Enemies.SpawnType.Default,
            interiorLevels, interiorCustomLevels, bestiaryNode, bestiaryKeyword);

        // Same condition as the branch below, kept for the final log line; the outdoor type is
        // registered without bestiary node or keyword.
        var hasDedicatedOutdoor = BoundConfig.AllowOutdoorSpawn.Value && dedicatedOutdoorType != null;
        if (BoundConfig.AllowOutdoorSpawn.Value && dedicatedOutdoorType != null)
        {
            var outdoorLevels = new Dictionary<Levels.LevelTypes, int>
            {
                [Levels.LevelTypes.All] = BoundConfig.OutdoorRarity.Value,
                [Levels.LevelTypes.Modded] = BoundConfig.OutdoorRarity.Value
            };
            var outdoorCustomLevels = new Dictionary<string, int>();
            BoundConfig.ApplyOutdoorMoonOverrides(outdoorLevels, outdoorCustomLevels);
            Enemies.RegisterEnemy(dedicatedOutdoorType, Enemies.SpawnType.Outside
                , outdoorLevels, outdoorCustomLevels, null, null);
        }

        // Patches are applied only after successful registration, so a disabled or incomplete
        // install leaves the game unpatched by this plugin.
        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll(typeof(ExplosionTrackingPatch));
        _harmony.PatchAll(typeof(PlayerFootstepPatch));
        _harmony.PatchAll(typeof(EnemyHitSourcePatch));
        _harmony.PatchAll(typeof(OldBirdCompatibilityPatch));
        ImperiumSpawningPatch.Install(_harmony, enemyType, dedicatedOutdoorType);
        Logger.LogInfo(
            $"{PluginGuid} v{PluginVersion} loaded! " +
            $"Interior rarity={BoundConfig.DefaultInteriorRarity.Value}, " +
            $"Outdoor={hasDedicatedOutdoor} (rarity={BoundConfig.OutdoorRarity.Value}, " +
            $"dedicatedAssets={dedicatedOutdoorType != null}), " +
            $"MaxHP={BoundConfig.MaxHP.Value}, " +
            $"HitsPerAdaptationStage={BoundConfig.HitsPerAdaptationStage.Value}.");
    }

    private static void CacheBundleAudioClips(AssetBundle bundle)
    {
        // Cleared first so a repeated call holds only clips from the given bundle.
        CachedAudioClips.Clear();
        // Stored under the asset's own name and not in the required list, so its absence is not
        // logged.
        var main = bundle.LoadAsset<AudioClip>("mahoraga_music_main");
        if (main != null)
        {
            CachedAudioClips[main.name] = main;
        }

        for (var i = 0; i < RequiredAudioClipNames.Length; i++)
        {
            var name = RequiredAudioClipNames[i];
            var clip = bundle.LoadAsset<AudioClip>(name);
            if (clip != null)
            {
                CachedAudioClips[name] = clip;
            }
            else
            {
                Logger.LogWarning($"Optional fallback AudioClip '{name}' not found directly by name in 'mahoraga_assets'.");
            }
        }
    }

    /// <summary>
    /// Invokes every non-public, static, parameterless method in this assembly that carries
    /// RuntimeInitializeOnLoadMethodAttribute, running those initializers directly rather than
    /// relying on Unity to find them.
    /// </summary>
    private static void InitializeNetworkBehaviours()
    {
        Type[] types;
        try
        {
            types = Assembly.GetExecutingAssembly().GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            // When some types fail to load, the ones that did load are still scanned; the null
            // entries for failed types are removed.
            types = Array.FindAll(exception.Types, static type => type != null)!;
        }

        for (var i = 0; i < types.Length; i++)
        {
            var type = types[i];
            // Only non-public methods are searched; instance methods match these flags but are
            // skipped by the IsStatic check below.
            var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var method in methods)
            {
                if (!method.IsStatic || method.GetParameters().Length != 0)
                {
                    continue;
                }

                var attributes = method.GetCustomAttributes(
                    typeof(RuntimeInitializeOnLoadMethodAttribute), inherit: false);
                if (attributes.Length != 0)
                {
                    method.Invoke(null, null);
                }
            }
        }
    }
}
