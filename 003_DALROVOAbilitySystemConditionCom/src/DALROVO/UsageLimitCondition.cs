/*
 * Caps how many times an ability can run: each execute event raises a counter, and the condition
 * passes while the counter is below MaxUsage. For player cores the counter is stored as a run save
 * key named after the ability asset. That key is read back when the component is added.
 */
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    public class UsageLimitCondition : ConditionComponent<UsageLimitConditionData>, IExactPersistentRestoreUsageState
    {
        int usedTimes = 0;

        private string saveKey => GetSaveKey(abilityDataSo);

        private static string GetSaveKey(AbilityDataSO dataSo)
        {
            // Built from the asset name alone, so two ability assets with the same name share one
            // counter.
            return dataSo.name + "Usage";
        }

        public static int LoadPersistedUsage(Core sourceCore, AbilityDataSO dataSo)
        {
            // Non-player cores and a missing asset always start from 0.
            if (sourceCore == null || !sourceCore.IsPlayer || dataSo == null)
            {
                return 0;
            }

            return SaveUtilities.LoadRunKey(GetSaveKey(dataSo), 0);
        }

        public int LoadPersistedUsage()
        {
            return LoadPersistedUsage(core, abilityDataSo);
        }

        /// <summary>
        /// Only a single-use limit is reported as exactly restorable.
        /// </summary>
        public bool SupportsExactPersistentRestore => data != null && data.MaxUsage == 1;

        public override void OnAdd()
        {
            usedTimes = LoadPersistedUsage();
            OnExecuteAbilityEvent.Register((core, abilityDataSo), IncrementUsage);
        }
        public override void OnRemove()
        {
            OnExecuteAbilityEvent.Unregister((core, abilityDataSo), IncrementUsage);
        }

        private void IncrementUsage(Core target)
        {
            usedTimes++;
            if (core.IsPlayer)
            {
                SaveUtilities.AddRunKey(saveKey, usedTimes);
            }
        }
        public override bool CheckCondition(Core target, object source)
        {
            // Example: with MaxUsage 1 the condition passes until the first execution raises
            // usedTimes to 1.
            return usedTimes < data.MaxUsage;
        }
    }

    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Condition,
        "次数上限",
        "限制条件通过次数，适合一次性或有限次触发。",
        "当能力只想生效 1 次或固定次数时使用。和冷却不同，它不是等时间恢复，而是硬性消耗次数。")]
    public class UsageLimitConditionData : ConditionComponentData<UsageLimitCondition>
    {
        [field: SerializeField, Min(1), Tooltip("Maximum number of times this condition can be triggered.")]
        public int MaxUsage { get; private set; } = 1;
    }
}
