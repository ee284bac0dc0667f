/*
 * Passes only when the trigger source traces back to one of the configured TriggerDataSO assets,
 * and an empty or null set accepts every source. ContainsTriggerDataSource unwraps hit contexts,
 * shadow-attack contexts and projectiles recursively until it reaches a TriggerDataSO or runs out
 * of matching types.
 */
using System.Collections.Generic;
using DALROVO.Projectiles;
using DALROVO.Weapons;
using DALROVO.CoreSystem;
using UnityEngine;
using APIUpdating = UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    public class SourceCondition : ConditionComponent<SourceConditionData>
    {
        public override bool CheckCondition(Core target, object source)
        {
            if (data.TriggerData == null || data.TriggerData.Count == 0) return true;

            return ContainsTriggerDataSource(source);
        }

        private bool ContainsTriggerDataSource(object source)
        {
            // Checks the direct Source first, then SourceContext. The reference comparison skips
            // SourceContext when it is the same object that was already checked.
            if (source is IncomingHitContext resolution)
            {
                if (ContainsTriggerDataSource(resolution.Source)) return true;

                var sourceContext = resolution.SourceContext;
                return sourceContext != null && sourceContext != resolution.Source
                    && ContainsTriggerDataSource(sourceContext);
            }

            if (source is ShadowAttackContext shadowContext)
            {
                if (ContainsTriggerDataSource(shadowContext.Source)) return true;

                // The shadow context's runtime source is looked up through
                // ShadowAttackReplayService rather than read from a field.
                var sourceContext = ShadowAttackReplayService.GetRuntimeSourceContext(shadowContext);
                return sourceContext != null && sourceContext != shadowContext.Source
                    && ContainsTriggerDataSource(sourceContext);
            }

            if (source is TriggerDataSO triggerData)
                return data.TriggerData.Contains(triggerData);

            // A projectile matches through its spawn source, spawn weapon or projectile data,
            // tried in that order, and the first match wins.
            if (source is Projectile projectile)
            {
                return ContainsTriggerDataSource(projectile.SpawnSource)
                    || ContainsTriggerDataSource(projectile.SpawnWeapon)
                    || ContainsTriggerDataSource(projectile.ProjectileData);
            }

            // A null source or any other type fails.
            return false;
        }
    }

    [System.Serializable]
    [APIUpdating.MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(AbilityComponentDocCategory.Condition, "来源条件", "要求 source 来自指定 TriggerDataSO/数据来源。", "当同一个 Ability 可能被多种来源触发时，可以用 SourceCondition 把响应范围收窄到特定来源。它会直接匹配 TriggerDataSO，也会从 IncomingHitContext 的 Source/SourceContext 和 Projectile 上解析实际的武器、投射物、能力、卡牌或物品数据来源。适合区分不同被动、不同卡牌、不同武器或不同外部触发器。")]
    public class SourceConditionData : ConditionComponentData<SourceCondition>
    {
        [field: SerializeField] public HashSet<TriggerDataSO> TriggerData { get; private set; }= new HashSet<TriggerDataSO>();
    }
}
