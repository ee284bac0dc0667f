/*
 * Recalls projectiles owned by the resolved target Core through ProjectileRegistry, filtered by
 * the configured group and projectile assets. The data defaults the effect's target to the ability
 * holder.
 */
using System;
using DALROVO.CoreSystem;
using DALROVO.Projectiles;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    public sealed class RecallProjectilesEffect : EffectComponent<RecallProjectilesEffectData>
    {
        public override void ExecuteEffect(Core target)
        {
            // Returns without recalling anything when the target cannot be resolved.
            if (!TryResolveTarget(target, out Core owner)) return;
            // The group string and asset array are passed through unchanged, so an empty group and
            // an empty array reach the registry as-is.
            ProjectileRegistry.Recall(owner, data.Group, data.Projectiles);
        }
    }

    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Gameplay,
        "召回投射物",
        "召回目标角色拥有的可召回弹体，按分组和弹体资产筛选。",
        "默认 Target=Self，只召回 Ability 持有者的弹体，不包含队友或召唤物。Group 与 Projectiles 同时配置时取交集，全部留空表示该角色所有可召回弹体。附着、停留、拔出伤害和返程穿刺由弹体的 RecallableProjectileData 配置；重复召回不会重复结算。")]
    public sealed class RecallProjectilesEffectData : EffectComponentData<RecallProjectilesEffect>
    {
        [field: SerializeField] public string Group { get; private set; } = "";
        [field: SerializeField] public ProjectileDataSO[] Projectiles { get; private set; } = Array.Empty<ProjectileDataSO>();

        /// <summary>
        /// Sets the target mode to Self on construction, which serialized data can later override.
        /// </summary>
        public RecallProjectilesEffectData() => Target = BaseTargetMode.Self;
    }
}
