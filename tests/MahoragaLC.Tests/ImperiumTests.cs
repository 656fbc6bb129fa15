/*
 * Checks spawning through Imperium's ObjectManager. With the real Imperium loaded, the Mahoraga
 * type spawns as an outdoor variant at height 0 or as the indoor type at -200, and an Old Bird
 * spawns as a registered clone with no nest prefab and zero power level, dropped onto nav mesh
 * within 8 m. Without Imperium, the clone is registered once, even across a second
 * GameNetworkManager start, and nothing in Imperium is patched. With FakeImperium, whose spawn
 * list reads the enemy types twice, the patch is skipped and logged while the plugin still loads.
 */
using System.Linq;
using BepInEx;
using HarmonyLib;
using MahoragaLC.AI;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace MahoragaLC.Tests
{
    public class ImperiumTests
    {
        /// <summary>The game's Old Bird prefab, kept out of the scene, in the network prefab list.</summary>
        private static RadMechAI AddOldBird(Host host)
        {
            // The holder is inactive, so the prefab child never runs in the scene but can still be
            // instantiated.
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            var prefab = new GameObject("RadMech");
            prefab.transform.SetParent(holder.transform);
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<NavMeshAgent>();
            var ai = prefab.AddComponent<RadMechAI>();
            ai.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            ai.enemyType.enemyName = "Old Bird";
            ai.enemyType.enemyPrefab = prefab;
            ai.enemyType.nestSpawnPrefab = new GameObject("RadMechNest");
            // A power level of 3 and a nest prefab, which the tests later check are left untouched
            // on the original type.
            ai.enemyType.PowerLevel = 3f;
            ai.enemyType.requireNestObjectsToSpawn = true;
            host.Network.AddNetworkPrefab(prefab);
            return ai;
        }

        /// <summary>
        /// Full type name looked up by reflection in whichever assembly is loaded.
        /// </summary>
        private const string Manager = "Imperium.Core.Lifecycle.ObjectManager";

        /// <summary>
        /// Clone prefabs are found by name in the network config's prefab list.
        /// </summary>
        private static GameObject[] Clones(Host host) =>
            host.Network.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab).Where(p => p.name == "MahoragaLC_ManualOldBird").ToArray();

        [Fact]
        public void ImperiumSpawnsPickVariantAndOldBirdClone()
        {
            using var host = new Host(load: false);
            host.Load(typeof(Imperium.Imperium).Assembly.Location);
            host.StartRound();
            // Nav mesh at height 0, from -40 to 40 on x and z, used to place the Old Bird clone.
            NavMesh.AddRectangle(new Vector3(-40f, 0f, -40f), new Vector3(40f, 0f, 40f));
            var oldBird = AddOldBird(host);
            Host.Run(0.02f);
            var objects = Imperium.Imperium.ObjectManager;

            objects.FetchGlobalSpawnLists();
            Assert.Contains(host.IndoorType, objects.LoadedEntities);
            Assert.Contains(oldBird.enemyType, objects.LoadedEntities);
            // The outdoor Mahoraga type must not show up in Imperium's loaded list.
            Assert.DoesNotContain(objects.LoadedEntities, t => t.enemyName == "Mahoraga" && t.isOutsideEnemy);

            var outdoor = objects.OnSpawnEntity(host.IndoorType, new Vector3(0f, 0f, 0f)).GetComponent<MahoragaAI>();
            var indoor = objects.OnSpawnEntity(host.IndoorType, new Vector3(0f, -200f, 0f)).GetComponent<MahoragaAI>();
            Assert.True(outdoor.enemyType.isOutsideEnemy && outdoor.removedPowerLevel);
            Assert.True(indoor.enemyType == host.IndoorType && indoor.removedPowerLevel);

            // Spawned at y = 5, the bird lands at y = 0 on the nav mesh, while the original type
            // keeps its nest and power level.
            var bird = objects.OnSpawnEntity(oldBird.enemyType, new Vector3(3f, 5f, 3f)).GetComponent<RadMechAI>();
            Assert.Equal("MahoragaLC_ManualOldBird(Clone)", bird.name);
            Assert.Null(bird.enemyType.nestSpawnPrefab);
            Assert.Equal(0f, bird.enemyType.PowerLevel);
            Assert.Equal(new Vector3(3f, 0f, 3f), bird.transform.position);
            Assert.True(bird.NetworkObject.IsSpawned);
            var far = objects.OnSpawnEntity(oldBird.enemyType, new Vector3(3f, 9f, 3f)); // no mesh within 8 m: kept
            Assert.Equal(new Vector3(3f, 9f, 3f), far.transform.position);
            Assert.Equal(3f, oldBird.enemyType.PowerLevel);
            Assert.NotNull(oldBird.enemyType.nestSpawnPrefab);
        }

        [Fact]
        public void WithoutImperiumOnlyTheCloneIsRegisteredOnce()
        {
            using var host = new Host();
            host.StartRound();
            var oldBird = AddOldBird(host);
            Host.Run(0.02f);
            // Adding a GameNetworkManager runs Start again; the clone must still appear once in
            // both prefab lists.
            host.Network.gameObject.AddComponent<GameNetworkManager>(); // a second Start
            Host.Run(0.02f);
            Assert.Single(Clones(host));
            Assert.Single(LethalLib.Modules.NetworkPrefabs.registeredPrefabs, p => p.name == "MahoragaLC_ManualOldBird");
            Assert.Equal(3f, oldBird.enemyType.PowerLevel);
            // GetPatchInfo returns null here, meaning no patch was placed on OnSpawnEntity.
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(Imperium.Imperium).Assembly.GetType(Manager), "OnSpawnEntity")));
        }

        [Fact]
        public void ImperiumCallingFetchTwiceIsLeftUnpatched()
        {
            using var host = new Host(load: false);
            host.Load(typeof(FakeImperium).Assembly.Location);
            var type = typeof(FakeImperium).Assembly.GetType(Manager);
            // The patch is placed without transpilers when Imperium's method reads the types
            // twice, and a warning line is logged.
            Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(type, "OnSpawnEntity")).Transpilers);
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Could not install Imperium spawning compatibility"));
            Assert.True(BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Plugin.PluginGuid));
        }
    }

    /// <summary>An Imperium whose spawn list looks its types up twice: the patch cannot know which call to take.</summary>
    [BepInPlugin("giosuel.Imperium", "Imperium", "2.0.0")]
    public class FakeImperium : BaseUnityPlugin;
}

namespace Imperium.Core.Lifecycle
{
    /// <summary>
    /// An ObjectManager under Imperium's type name inside the test assembly, loaded through
    /// FakeImperium.
    /// </summary>
    public class ObjectManager
    {
        /// <summary>
        /// Two FindObjectsOfTypeAll&lt;EnemyType&gt; calls in one method, so the patch can't tell
        /// which one to take.
        /// </summary>
        public int FetchGlobalSpawnLists() => Resources.FindObjectsOfTypeAll<EnemyType>().Length + Resources.FindObjectsOfTypeAll<EnemyType>().Length;
        public GameObject OnSpawnEntity(EnemyType type, Vector3 at) => Object.Instantiate(type.enemyPrefab, at, Quaternion.identity);
    }
}
