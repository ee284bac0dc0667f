/*
 * Spawns each prefab in the data's prefab-to-offset map from the generic pool around either the
 * owner or the target, using that core's facing direction. Each spawn runs inside a pickup source
 * scope named after the owner's root, and a failed spawn is only logged.
 */
using System.Collections.Generic;
using DALROVO;
using DALROVO.AbilitySystem;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class SpawnObjectFromPool : EffectComponent<SpawnObjectFromPoolData>
    {
        public override void ExecuteEffect(Core target)
        {
            Dictionary<GameObject, Vector3> prefabs = data.Objects;
            if (prefabs == null || prefabs.Count <= 0)
            {
                return;
            }

            AbilityTriggerContext triggerContext = AbilityHandler.CurrentContext;
            // UseOwnerPosition picks the owner; otherwise the target is used, and a null target
            // ends the call.
            Core spawnCore = data.UseOwnerPosition ? core : target;
            if (!spawnCore)
            {
                return;
            }

            int dir = spawnCore.TryGetCoreComponent<Movement>(out Movement movement) ? movement.FacingDirection : 1;
            // The base point comes from the trigger context, given the spawn core's position and
            // the UseTriggerSourcePosition flag.
            Vector3 worldOffSet = triggerContext.GetPosition(spawnCore.transform.position, data.UseTriggerSourcePosition);
            // Keys are prefabs, so each prefab spawns at most once per call.
            foreach (KeyValuePair<GameObject, Vector3> prefabToOffSet in data.Objects)
            {
                // The scope is entered for each spawn; without a live owner root, the class name
                // serves as the source name.
                using (PickupSpawnRegistry.WithSource(PickupSpawnSource.Named(PickupSpawnSourceKind.StateAction, core && core.Root ? core.Root.name : nameof(SpawnObjectFromPool))))
                {
                    GameObject spawnObject = AssetsManager.Spawn<GameObject>(
                        prefabToOffSet.Key,
                        VectorUtilities.PosFromOffSet(worldOffSet, prefabToOffSet.Value, dir),
                        PoolType.Generic);
                    if (spawnObject == null)
                    {
                        // Failure is only logged; the remaining prefabs still spawn.
                        Debug.LogWarning($"[VFX] 特效生成失败: prefab={prefabToOffSet.Key?.name ?? "null"}, source={core?.Root?.name}");
                    }
                }
            }
        }
    }
}
