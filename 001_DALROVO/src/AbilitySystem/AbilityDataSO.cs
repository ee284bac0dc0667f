/*
 * Stores an ability's trigger, condition and effect component data in three string-keyed
 * dictionaries, each keyed by the runtime type name of the data object. Triggers and conditions
 * keep only the first entry of each type. Effects accept repeats by adding a numeric suffix to the
 * key. Runtime modifiers are not stored on the asset; they are fetched from the shared modifier
 * manager, using this asset as the lookup key.
 */
using DALROVO.AbilitySystem.TriggerComponents;
using DALROVO.ModifierSystem;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.AbilitySystem
{
    [ManageableData]
    [CreateAssetMenu(fileName = "NewAbilityData", menuName = "POB/AbilityData/BaseData")]
    public class AbilityDataSO : TriggerDataSO
    {
        /// <summary>
        /// 将Trigger的数据添加到字典中
        /// </summary>
        /// <param name="data"></param>
        public void AddTriggerComponentData(TriggerComponentData data)
        {
            // Recreates the dictionary if it is null, so adding works even when no dictionary was
            // assigned.
            TriggerData ??= new();
            var key = data.GetType().Name;
            // TryAdd drops a second object of the same type, so the first one registered stays in
            // place.
            TriggerData.TryAdd(key, data);
        }

        public void AddConditionComponentData(ConditionComponentData data)
        {
            ConditionData ??= new();
            var key = data.GetType().Name;
            ConditionData.TryAdd(key, data);
        }

        public void AddEffectComponentData(EffectComponentData data)
        {
            EffectData ??= new();
            var key = data.GetType().Name;
            if (EffectData.TryAdd(key, data))
            {
                return;
            }

            var newKey = key;
            var i = 1;
            do
            {
                // Example: if "DamageEffect" and "DamageEffect_1" already exist, the loop tries
                // "DamageEffect_1" (taken) and then "DamageEffect_2" (free), and stores the data
                // under "DamageEffect_2".
                newKey = $"{key}_{i++}";
            } while (EffectData.ContainsKey(newKey));
            EffectData.Add(newKey, data);
        }

        private Dictionary<object, List<ComponentData>> RuntimeAbilityModifiers =>
            ComponentModifierManagerBase<AbilityDataSO, AbilityHandler, ComponentData>.GetModifiers(this);

        [field: SerializeField]
        public Dictionary<string, TriggerComponentData> TriggerData { get; private set; } = new();
        
        [field: SerializeField]
        public Dictionary<string, ConditionComponentData> ConditionData { get; private set; } = new();
        
        [field: SerializeField]
        public Dictionary<string, EffectComponentData> EffectData { get; private set; } = new();
    }
}
