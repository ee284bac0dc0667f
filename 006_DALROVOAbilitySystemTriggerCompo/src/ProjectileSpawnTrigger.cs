/*
 * Counts projectiles spawned by this core that match the configured ProjectileData set and fires
 * on every Nth match, passing the spawned projectile along with the core.
 */
using System;
using DALROVO.CoreSystem;
using DALROVO.Projectiles;
using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class ProjectileSpawnTrigger : TriggerComponent<ProjectileSpawnTriggerData>
    {
        /// <summary>
        /// Matching spawns since the last firing; reset in OnAdd.
        /// </summary>
        private int spawnCounter;

        public override void OnAdd()
        {
            spawnCounter = 0;
            SubjectEvent<ProjectileSpawnEvent, Core, Projectile>.Register(core, HandleProjectileSpawn);
        }

        public override void OnRemove()
        {
            SubjectEvent<ProjectileSpawnEvent, Core, Projectile>.Unregister(core, HandleProjectileSpawn);
        }

        private void HandleProjectileSpawn(Projectile projectile)
        {
            // With no data, the spawn is logged and ignored without being counted.
            if (data == null)
            {
                Debug.LogWarning("trigger miss!");
                return;
            }

            // An empty set matches every projectile.
            if (data.TriggerData.Count == 0 || data.TriggerData.Contains(projectile.ProjectileData))
            {
                spawnCounter++;
                // With a threshold of 3, spawns one and two only count and the third fires and
                // resets; a threshold of 1 or less fires on every spawn.
                if (spawnCounter >= data.TriggerThreshold)
                {
                    Trigger(core, projectile);
                    spawnCounter = 0;
                }
            }
        }
    }
}
