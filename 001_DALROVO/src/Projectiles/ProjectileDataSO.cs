/*
 * Holds one projectile's settings as a ScriptableObject asset: level, dissolve time, hit flags,
 * attached abilities, and component data keyed by type name. Other code reads the ordered
 * dependency types from AllDependencies or fetches one component's data with GetComponentData.
 */
using System.Linq;
using Sirenix.Serialization;
using System;
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using UnityEngine;

namespace DALROVO.Projectiles
{
    [ManageableData]
    [CreateAssetMenu(fileName = "newProjectileData", menuName = "POB/ItemData/Projectile Data")]
    public class ProjectileDataSO : TriggerDataSO
    {
        [field: SerializeField] public int Level { get; private set; }

        [field: SerializeField] public float DissloveDuration { get; private set; } = 0.5f;

        [field: SerializeField] public bool HitAll { get; private set; } = false;
        [field: SerializeField] public bool HitAlly { get; private set; } = false;

        [field: SerializeField] public List<AbilityDataSO> AbilityData { get; private set; } = new();

        [field: SerializeField] public Dictionary<string, ProjectileComponentData> ComponentData { get; private set; } = new();

        // 缓存依赖类型，避免每帧重新计算
        private List<Type> cachedDependencies;

        /// <summary>
        /// The list is built on first read and then reused for the asset's lifetime. Null entries
        /// are skipped and the rest are sorted by GetOrder, so changes to ComponentData made after
        /// the first read do not show up here.
        /// </summary>
        public List<Type> AllDependencies
        {
            get
            {
                return cachedDependencies ?? (cachedDependencies = ComponentData
                    .Where(pair => pair.Value != null)
                    .OrderBy(pair => pair.Value.GetOrder())
                    .Select(pair => pair.Value.GetDependencyType())
                    .ToList());
            }
        }

        public T GetComponentData<T>() where T : ProjectileComponentData
        {
            // The lookup uses the short type name, so the dictionary key must equal
            // typeof(T).Name. A missing key, or an entry of a different type, returns null.
            ComponentData.TryGetValue(typeof(T).Name, out var data);
            return data as T;
        }
    }
}
