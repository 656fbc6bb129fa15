/*
 * Loads the real plug-in through the BepInEx chain loader inside a Host and checks what start-up
 * leaves behind: the config file, the LethalLib enemy and network-prefab registrations, the
 * Harmony patches and the log lines. Configs are written into the host's folder before loading.
 * LoadEdited can instead load from a plugins folder whose asset bundle was rewritten, to drive
 * each early return. The last tests spawn Mahoraga in a started round and step time with Host.Run
 * to follow its summon into patrol.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;
using MahoragaLC.AI;
using MahoragaLC.Config;
using UnityEngine;
using Xunit;
using static LethalLib.Modules.Levels.LevelTypes;

namespace MahoragaLC.Tests;

/// <summary>The plug-in loads, reads its per-moon weights and live config, and a spawned Mahoraga summons itself.</summary>
public class StartTests
{
    /// <summary>
    /// Writes the given text as the plug-in's config file before the host would load it. Passing
    /// load false leaves the loading to LoadEdited.
    /// </summary>
    private static Host WithConfig(string cfg, bool load = true) =>
        new(dir => File.WriteAllText(Path.Combine(dir, Plugin.PluginGuid + ".cfg"), cfg), load);

    /// <summary>
    /// True when any line captured by the BepInEx logger contains the text.
    /// </summary>
    private static bool Logged(string text) => BepInEx.Logging.Logger.Lines.Any(l => l.Contains(text));

    /// <summary>Loads the plug-in from a plugins folder holding the DLL and the bundle with the edits
    /// (regex, replacement pairs) made; null edits leave the bundle out.</summary>
    private static void LoadEdited(Host host, string[] edits)
    {
        // Builds plugins/MahoragaLC under the host root and copies the compiled plug-in assembly
        // into it under its shipped file name.
        string dir = Directory.CreateDirectory(Path.Combine(host.Root, "plugins", "MahoragaLC")).FullName;
        string dll = Path.Combine(dir, "Tallera.MahoragaLC.dll");
        File.Copy(typeof(Plugin).Assembly.Location, dll);
        if (edits != null)
        {
            // The bundle beside the test assembly is read as text so its lines can be rewritten.
            string text = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "mahoraga_assets"));
            // Edits come as pattern, replacement pairs applied in order. Multiline lets ^ and $
            // anchor at each line of the bundle.
            for (int i = 0; i < edits.Length; i += 2) text = Regex.Replace(text, edits[i], edits[i + 1], RegexOptions.Multiline);
            File.WriteAllText(Path.Combine(dir, "mahoraga_assets"), text);
        }
        // Both LethalLib and the copied DLL go to the chain loader, and the registrations checked
        // afterwards are read from LethalLib's Enemies and NetworkPrefabs.
        Chainloader.LoadPlugins(typeof(LethalLib.Plugin).Assembly.Location, dll);
    }

    [Fact]
    public void Load_WritesConfig_RegistersBothTypes_InstallsPatches()
    {
        // PowerLevel and MaxCount are read back from the registered type further down.
        using var host = WithConfig("[Spawning]\nPowerLevel = 4.5\nMaxCount = 2\n");
        string file = File.ReadAllText(host.ConfigFile);
        // Every ConfigEntryBase property of the current config must appear as its own "Key =
        // value" line, so loading writes out each entry, whether set or not.
        foreach (var entry in typeof(MahoragaConfig).GetProperties().Select(p => p.GetValue(MahoragaConfig.Current)).OfType<ConfigEntryBase>())
            Assert.Contains($"\n{entry.Definition.Key} = {entry.GetSerializedValue()}", file);

        // Exactly one indoor type and one outside type are registered; Single fails on any other
        // count.
        var indoor = Enemies.spawnableEnemies.Single(e => e.spawnType == Enemies.SpawnType.Default);
        var outdoor = Enemies.spawnableEnemies.Single(e => e.spawnType == Enemies.SpawnType.Outside);
        var type = indoor.enemy;
        // Each prefab's MahoragaAI points back at the type it was registered with, and the two
        // types use separate prefabs.
        Assert.Same(type, type.enemyPrefab.GetComponent<MahoragaAI>().enemyType);
        Assert.Same(outdoor.enemy, outdoor.enemy.enemyPrefab.GetComponent<MahoragaAI>().enemyType);
        Assert.NotSame(type.enemyPrefab, outdoor.enemy.enemyPrefab);
        Assert.False(type.isOutsideEnemy || type.isDaytimeEnemy);
        Assert.True(outdoor.enemy.isOutsideEnemy);
        Assert.Equal((4.5f, 2), (type.PowerLevel, type.MaxCount));
        Assert.Equal("Mahoraga", indoor.terminalNode.creatureName);
        Assert.Equal("mahoraga", indoor.infoKeyword.word);
        // Both prefabs are registered for networking, indoor first.
        Assert.Equal(new[] { type.enemyPrefab, outdoor.enemy.enemyPrefab }, NetworkPrefabs.registeredPrefabs);
        Assert.Equal(9, Plugin.CachedAudioClips.Count);
        Assert.True(Harmony.HasAnyPatches(Plugin.PluginGuid));
        // The default interior rarity is 20, with outdoor spawning on.
        Assert.True(Logged("v1.1.1 loaded! Interior rarity=20, Outdoor=True"));
    }

    /// <summary>
    /// A null attribute value passed as the whole params array reaches LoadEdited as null, which
    /// leaves the bundle out. The other rows rename the enemy type or the prefab, or strip
    /// MahoragaAI from the prefab's line, to hit each missing-asset check.
    /// </summary>
    [Theory]
    [InlineData("[Spawning]\nEnableMod = false\n", "disabled via configuration")]
    [InlineData("", "Missing AssetBundle", null)]
    [InlineData("", "missing 'MahoragaEnemyType'", @"\bMahoragaEnemyType\b", "Other")]
    [InlineData("", "missing 'MahoragaPrefab'", @"enemyPrefab=MahoragaPrefab$", "", @"\bMahoragaPrefab\b", "Other")]
    [InlineData("", "missing its MahoragaAI", @"(?<=^MahoragaPrefab .*) MahoragaAI\S*", "")]
    public void Load_EarlyReturn_LogsAndRegistersNothing(string cfg, string error, params string[] edits)
    {
        using var host = WithConfig(cfg, load: false);
        LoadEdited(host, edits);
        // Every early return logs why and leaves no enemy, network prefab or Harmony patch behind.
        Assert.True(Logged(error));
        Assert.Empty(Enemies.spawnableEnemies);
        Assert.Empty(NetworkPrefabs.registeredPrefabs);
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
    }

    /// <summary>
    /// Turning outdoor spawning off still registers both network prefabs. Stripping MahoragaAI from
    /// the outside prefab logs a warning and registers only the indoor one. Either way, only the
    /// indoor type spawns and the patches still go in.
    /// </summary>
    [Theory]
    [InlineData("[Spawning]\nAllowOutdoorSpawn = false\n", false)]
    [InlineData("", true, @"(?<=^MahoragaPrefab_Outside .*) MahoragaAI\S*", "")]
    public void Load_WithoutOutdoorProfile_RegistersIndoorOnly(string cfg, bool invalidAssets, params string[] edits)
    {
        using var host = WithConfig(cfg, load: false);
        LoadEdited(host, edits);
        Assert.Equal(Enemies.SpawnType.Default, Enemies.spawnableEnemies.Single().spawnType);
        Assert.Equal(invalidAssets, Logged("no valid dedicated outdoor assets"));
        Assert.Equal(invalidAssets ? 1 : 2, NetworkPrefabs.registeredPrefabs.Count);
        Assert.True(Harmony.HasAnyPatches(Plugin.PluginGuid));
    }

    [Fact]
    public void MoonOverrides_SplitVanillaAndCustom_OutdoorLayered()
    {
        // titan and dineLEVEL match vanilla levels whatever their case. Vow's -4 becomes 0, "bad"
        // is dropped, and the unknown "46 Infernis" becomes a custom entry.
        using var host = WithConfig("[Spawning]\nMoonRarityOverrides = titan:35, 46 Infernis:25, bad, Vow:-4, dineLEVEL:7\n" +
                                    "OutdoorMoonRarityOverrides = Titan:0\n");
        var indoor = Enemies.spawnableEnemies.Single(e => e.spawnType == Enemies.SpawnType.Default);
        var outdoor = Enemies.spawnableEnemies.Single(e => e.spawnType == Enemies.SpawnType.Outside);
        var custom = new Dictionary<string, int> { ["46 Infernis"] = 25 };
        Assert.Equal(new Dictionary<Levels.LevelTypes, int> { [All] = 20, [Modded] = 20, [TitanLevel] = 35, [VowLevel] = 0, [DineLevel] = 7 }, indoor.levelRarities);
        Assert.Equal(custom, indoor.customLevelRarities);
        // The outdoor table starts from its own 14 for All and Modded, takes the indoor overrides,
        // then applies its own. So only Titan drops to 0, while Vow and Dine stay as the indoor
        // line set them.
        Assert.Equal(new Dictionary<Levels.LevelTypes, int> { [All] = 14, [Modded] = 14, [TitanLevel] = 0, [VowLevel] = 0, [DineLevel] = 7 }, outdoor.levelRarities);
        Assert.Equal(custom, outdoor.customLevelRarities);
    }

    [Fact]
    public void LiveConfig_RebuildsAdaptation_DropsOrphans_Clamps()
    {
        using var host = WithConfig("[Combat]\nMaxHP = 500\nRetiredKey = 3\n");
        var cfg = MahoragaConfig.Current;
        string file = File.ReadAllText(host.ConfigFile);
        // Loading writes MaxHP back clamped to 100 and removes the orphaned key.
        Assert.Contains("MaxHP = 100", file);
        Assert.DoesNotContain("RetiredKey", file);

        var before = cfg.Adaptation;
        cfg.Stage1Resistance.Value = 0.55f;
        // Changing a resistance entry builds a new Adaptation object rather than editing the old
        // one, so a reference held from before keeps the old values.
        Assert.NotSame(before, cfg.Adaptation);
        Assert.Equal(0.55f, cfg.Adaptation.StageResistances[0]);
        // 5 is clamped to 0.9, and the clamped value is saved back to the file.
        cfg.Stage1Resistance.Value = 5f;
        Assert.Equal(0.9f, cfg.Adaptation.StageResistances[0]);
        Assert.Contains("Stage1Resistance = 0.9", File.ReadAllText(host.ConfigFile));
    }

    [Fact]
    public void Spawn_Summons_Invulnerable_ThenPatrols()
    {
        using var host = new Host();
        host.StartRound();
        // The player stands 5 m away on the same level as the spawn.
        host.Player.transform.position = new Vector3(5f, -200f, 5f);
        var ai = host.Spawn(new Vector3(0f, -200f, 0f));
        // The summon moves the SummonOffset child, not the root, so its local height tracks the
        // rise.
        var model = ai.transform.Find("SummonOffset");
        Host.Run(0.5f);
        Assert.Equal((int)MahoragaState.Summoning, ai.currentBehaviourStateIndex);
        // Half a second in, the model is still sunk below -4 and hidden.
        Assert.True(model.localPosition.y < -4f && !ai.skinnedMeshRenderers[0].enabled);
        // Hits and stuns during the summon are ignored: HP stays at MaxHP and no stun timer
        // starts.
        ai.HitEnemy(5, host.Player);
        ai.SetEnemyStunned(true, 3f, host.Player);
        Assert.Equal(MahoragaConfig.Current.MaxHP.Value, ai.enemyHP);
        Assert.True(ai.stunNormalizedTimer <= 0f);

        // At two seconds the model is visible and partway up.
        Host.Run(1.5f);
        Assert.InRange(model.localPosition.y, -4f, -0.1f);
        Assert.True(ai.skinnedMeshRenderers[0].enabled);
        // By 5.2 s the summon is over: a search is under way, the model sits level and the light
        // is turned to 45 degrees.
        Host.Run(3.2f);
        Assert.Equal((int)MahoragaState.Patrolling, ai.currentBehaviourStateIndex);
        Assert.True(ai.currentSearch.inProgress);
        Assert.Equal(0f, model.localPosition.y, 3);
        Assert.Equal(45f, ai.GetComponentInChildren<Light>(true).transform.localEulerAngles.y, 1);
        // Every clip played so far must be one of the summon, wheel-turn and roar sounds.
        var played = ai.GetComponentsInChildren<AudioSource>(true).SelectMany(s => s.Played).Select(p => p.Clip.name).ToList();
        Assert.Subset(played.ToHashSet(), new HashSet<string> { "mahoraga_summon", "mahoraga_wheel_turn", "mahoraga_roar" });
        Assert.Contains(ScreenShakeType.Big, HUDManager.Instance.Shakes);
    }

    [Fact]
    public void Spawn_WithSummonOff_PatrolsAtOnce()
    {
        // With the sequence off, it starts patrolling within 0.3 s, already visible and moving
        // away from the spawn point, and it never plays the summon clip.
        using var host = WithConfig("[Summoning]\nEnableSummonSequence = false\n");
        host.StartRound();
        var ai = host.Spawn(new Vector3(0f, -200f, 0f));
        Host.Run(0.3f);
        Assert.Equal((int)MahoragaState.Patrolling, ai.currentBehaviourStateIndex);
        Assert.True(ai.currentSearch.inProgress && ai.skinnedMeshRenderers[0].enabled);
        Assert.NotEqual(new Vector3(0f, -200f, 0f), ai.transform.position);
        Assert.DoesNotContain(ai.GetComponentsInChildren<AudioSource>(true).SelectMany(s => s.Played), p => p.Clip.name == "mahoraga_summon");
    }
}
