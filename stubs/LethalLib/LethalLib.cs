// Stand-in for LethalLib (the evaisa.lethallib plug-in): records the enemies, bestiary entries and
// network prefabs registered with it, clones network prefabs, routes audio to the game's mixer,
// and hands the network prefabs to the network manager when the game's network starts.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin(ModGUID, "LethalLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "evaisa.lethallib";

        private void Awake()
        {
            new Harmony(ModGUID).Patch(AccessTools.Method(typeof(GameNetworkManager), "Start"),
                postfix: new HarmonyMethod(typeof(Modules.NetworkPrefabs), nameof(Modules.NetworkPrefabs.AddToNetworkManager)));
        }
    }
}

namespace LethalLib.Modules
{
    public static class Levels
    {
        [System.Flags]
        public enum LevelTypes
        {
            None = 1 << 0,
            ExperimentationLevel = 1 << 2,
            AssuranceLevel = 1 << 3,
            VowLevel = 1 << 4,
            OffenseLevel = 1 << 5,
            MarchLevel = 1 << 6,
            RendLevel = 1 << 7,
            DineLevel = 1 << 8,
            TitanLevel = 1 << 9,
            AdamanceLevel = 1 << 11,
            ArtificeLevel = 1 << 12,
            EmbrionLevel = 1 << 13,
            Vanilla = ExperimentationLevel | AssuranceLevel | VowLevel | OffenseLevel | MarchLevel | RendLevel | DineLevel | TitanLevel | AdamanceLevel | ArtificeLevel | EmbrionLevel,
            Modded = 1 << 10,
            All = ~0
        }
    }

    public static class Enemies
    {
        public enum SpawnType { Default, Outside }

        public class SpawnableEnemy
        {
            public EnemyType enemy;
            public SpawnType spawnType;
            public Dictionary<Levels.LevelTypes, int> levelRarities;
            public Dictionary<string, int> customLevelRarities;
            public TerminalNode terminalNode;
            public TerminalKeyword infoKeyword;
        }

        public static List<SpawnableEnemy> spawnableEnemies = new();

        public static void RegisterEnemy(EnemyType enemy, SpawnType spawnType, Dictionary<Levels.LevelTypes, int> levelRarities = null,
            Dictionary<string, int> customLevelRarities = null, TerminalNode infoNode = null, TerminalKeyword infoKeyword = null)
        {
            spawnableEnemies.Add(new SpawnableEnemy
            {
                enemy = enemy, spawnType = spawnType,
                levelRarities = levelRarities ?? new Dictionary<Levels.LevelTypes, int>(),
                customLevelRarities = customLevelRarities ?? new Dictionary<string, int>(),
                terminalNode = infoNode, infoKeyword = infoKeyword
            });
        }
    }

    public static class NetworkPrefabs
    {
        private static GameObject _container;

        /// <summary>Every prefab registered, in order; added to the network manager when the game's network starts.</summary>
        public static List<GameObject> registeredPrefabs = new();

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab != null && !registeredPrefabs.Contains(prefab)) registeredPrefabs.Add(prefab);
        }

        /// <summary>A copy of the prefab kept out of the scene (under an inactive holder) and registered.</summary>
        public static GameObject CloneNetworkPrefab(GameObject prefabToClone, string newName = null)
        {
            if (_container == null)
            {
                _container = new GameObject("LethalLibNetworkPrefabs");
                _container.SetActive(false);
                _container.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(_container);
            }
            var clone = Object.Instantiate(prefabToClone, _container.transform);
            if (newName != null) clone.name = newName;
            RegisterNetworkPrefab(clone);
            return clone;
        }

        internal static void AddToNetworkManager()
        {
            var manager = NetworkManager.Singleton;
            if (manager == null) return;
            foreach (var prefab in registeredPrefabs.Where(p => p != null)) manager.AddNetworkPrefab(prefab);
        }
    }

    public static class Utilities
    {
        /// <summary>Prefabs whose audio sources were routed to the game's mixer groups.</summary>
        public static List<GameObject> fixedPrefabs = new();

        /// <summary>Points each audio source of the prefab that has a group at the game's group of the same name.</summary>
        public static void FixMixerGroups(GameObject prefab)
        {
            if (prefab == null) return;
            fixedPrefabs.Add(prefab);
            var mixer = SoundManager.Instance != null ? SoundManager.Instance.diageticMixer : null;
            if (mixer == null) return;
            foreach (var source in prefab.GetComponentsInChildren<AudioSource>(true))
            {
                if (source.outputAudioMixerGroup == null) continue;
                var match = mixer.FindMatchingGroups(source.outputAudioMixerGroup.name).FirstOrDefault();
                if (match != null) source.outputAudioMixerGroup = match;
            }
        }
    }
}
