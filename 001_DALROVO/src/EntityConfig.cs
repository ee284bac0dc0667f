/*
 * A ScriptableObject asset that supplies the target anticipation particle prefab, preferring one
 * assigned in the inspector and otherwise loading one from a fixed address through
 * ConfigPrefabAddressableCache.Load. EntityName wraps a single searchable entity name so that it
 * can be serialized.
 */
using System;
using UnityEngine;
using Sirenix.OdinInspector;
using UnityEngine.AddressableAssets;
using Cysharp.Threading.Tasks;
using DALROVO.FSMSystem;
using DALROVO.Weapons;
using DALROVO.Runtime;
using UnityEngine.Serialization;

namespace DALROVO
{
    [System.Serializable]
    public class EntityName
    {
        [SearchableString(nameof(SearchableProvider.GetAllEntityNames))] public string Name;
    }
    [CreateAssetMenu(fileName = "EntityConfig", menuName = "POB/ConfigData/EntityConfig")]
    public class EntityConfig : ConfigInitSingleton<EntityConfig>
    {
        private const string TargetAnticipateParticleAddress = "Assets/Assets/_Prefabs/Particles/Enemy/B1/AnticipateParticle.prefab";
        /// <summary>
        /// FormerlySerializedAs maps data stored under the auto-property backing-field name onto
        /// this field, so assets saved under that name still load their reference.
        /// </summary>
        [FormerlySerializedAs("<TargetAnticipateParticle>k__BackingField")] [SerializeField] private GameObject targetAnticipateParticle;
        /// <summary>
        /// Unity's object truth test is false for both unassigned and destroyed objects, and in
        /// either case the getter falls back to loading by address.
        /// </summary>
        public GameObject TargetAnticipateParticle =>
            targetAnticipateParticle ? targetAnticipateParticle :
            ConfigPrefabAddressableCache.Load(TargetAnticipateParticleAddress, nameof(EntityConfig));
    }
}
