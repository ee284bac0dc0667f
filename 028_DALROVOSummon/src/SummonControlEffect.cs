/*
 * Acts on one owner's summons. Depending on Operation, it clears existing summons through
 * SummonRuntime, registers a spawn block in SummonSpawnBlockRegistry, or does both, filtered by
 * SummonGroupKey and EntityName. Each instance remembers which owners it blocked. OnRemove lifts
 * exactly those blocks and empties the list, so the blocks last only as long as the effect.
 */
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Summon
{
    public class SummonControlEffect : EffectComponent<SummonControlEffectData>
    {
        /// <summary>
        /// Owners this instance has blocked, compared by reference; it lets OnRemove undo only the
        /// blocks this instance added.
        /// </summary>
        private readonly List<Core> blockedOwners = new();
        public override void ExecuteEffect(Core target)
        {
            // If the target cannot be resolved to an owner core, nothing is cleared or blocked.
            if (!TryResolveTarget(target, out Core ownerCore))
            {
                return;
            }

            // Clearing runs before blocking, so with ClearAndBlock the current summons are removed
            // first and only then are further spawns stopped.
            if (data.Operation == SummonControlOperation.ClearExisting || data.Operation == SummonControlOperation.ClearAndBlock)
            {
                SummonRuntime.ClearSummons(ownerCore, data.SummonGroupKey, data.EntityName, data.RemovalReason);
            }

            if (data.Operation == SummonControlOperation.BlockFuture || data.Operation == SummonControlOperation.ClearAndBlock)
            {
                AddBlock(ownerCore);
            }
        }

        public override void OnRemove()
        {
            for (int i = 0; i < blockedOwners.Count; i++)
            {
                // Passes the same group and entity filters that AddBlock used, so each removal
                // matches the block it registered.
                SummonSpawnBlockRegistry.RemoveBlock(
                    blockedOwners[i],
                    data.SummonGroupKey,
                    data.EntityName
                );
            }

            blockedOwners.Clear();
        }

        private void AddBlock(Core ownerCore)
        {
            // Keeps one block per owner: executing again on the same owner registers no second
            // block, so the single RemoveBlock in OnRemove balances it.
            if (HasBlockedOwner(ownerCore))
            {
                return;
            }

            SummonSpawnBlockRegistry.AddBlock(
                ownerCore,
                data.SummonGroupKey,
                data.EntityName
            );
            blockedOwners.Add(ownerCore);
        }

        private bool HasBlockedOwner(Core ownerCore)
        {
            for (int i = 0; i < blockedOwners.Count; i++)
            {
                if (ReferenceEquals(blockedOwners[i], ownerCore))
                {
                    return true;
                }
            }

            return false;
        }
    }

    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Summon,
        "控制召唤",
        "清理指定召唤物并可阻止同一 owner 后续补召。",
        "可按召唤分组和 EntityName 过滤，空值表示影响全部组或全部实体。ClearExisting 只清理当前已有召唤，BlockFuture 只阻止后续生成，ClearAndBlock 会同时清理并阻止；Effect 卸载时会解除本实例添加过的阻止。"
    )]
    public class SummonControlEffectData : EffectComponentData<SummonControlEffect>
    {
        [field: SerializeField]
        [field: Tooltip("清理现有召唤、阻止后续召唤，或两者都执行。")]
        public SummonControlOperation Operation { get; private set; } = SummonControlOperation.ClearAndBlock;

        /// <summary>
        /// Both filters default to empty rather than null, so a new instance never passes null to
        /// SummonRuntime or the registry.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("留空影响该 owner 的所有召唤分组。")]
        public string SummonGroupKey { get; private set; } = string.Empty;

        [field: SerializeField]
        [field: Tooltip("留空影响该 owner 的所有召唤实体。")]
        [field: SearchableString(nameof(SearchableProvider.GetAllEntityNames))]
        public string EntityName { get; private set; } = string.Empty;

        [field: SerializeField]
        [field: Tooltip("清理现有召唤时传给召唤物移除流程的原因。")]
        public SummonRemovalReason RemovalReason { get; private set; }
    }
}
