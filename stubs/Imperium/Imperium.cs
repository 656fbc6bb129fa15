// Stand-in for the Imperium mod (the giosuel.Imperium plug-in): its object manager, whose entity
// spawn instantiates the chosen enemy's prefab and spawns it, and whose spawn lists are built
// from every EnemyType loaded.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace Imperium
{
    [BepInPlugin("giosuel.Imperium", "Imperium", "1.0.0")]
    public class Imperium : BaseUnityPlugin
    {
        public static Core.Lifecycle.ObjectManager ObjectManager { get; private set; }
        private void Awake() => ObjectManager = new Core.Lifecycle.ObjectManager();
    }
}

namespace Imperium.Core.Lifecycle
{
    public class ObjectManager
    {
        /// <summary>The enemy types the spawn list shows, by name.</summary>
        public List<EnemyType> LoadedEntities { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FetchGlobalSpawnLists()
        {
            LoadedEntities.Clear();
            LoadedEntities.AddRange(Resources.FindObjectsOfTypeAll<EnemyType>().OrderBy(type => type.enemyName));
        }

        /// <summary>Spawns an entity of the type by hand at the position, as Imperium's spawn menu does.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject OnSpawnEntity(EnemyType entity, Vector3 position)
        {
            var spawned = Object.Instantiate(entity.enemyPrefab, position, Quaternion.identity);
            var networkObject = spawned.GetComponent<NetworkObject>();
            if (networkObject != null) networkObject.Spawn(true);
            var enemy = spawned.GetComponent<EnemyAI>();
            if (enemy != null) RoundManager.Instance?.SpawnedEnemies.Add(enemy);
            return spawned;
        }
    }
}
