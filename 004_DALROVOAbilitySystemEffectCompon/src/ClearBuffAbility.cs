/*
 * Removes buffs by exact type or by whole category, from the resolved effect target and from the
 * ability holder, in four independent passes. Target resolution is attempted only when a target
 * list is non-empty, and if it then fails the method returns before any pass runs, source passes
 * included.
 */
using DALROVO.CoreSystem;
using UnityEngine;
using System.Collections.Generic;
using DALROVO.BuffSystem;
using UnityEngine.Scripting.APIUpdating;
namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class ClearBuffAbility : EffectComponent<ClearBuffAbilityData>
    {
        public override void ExecuteEffect(Core target)
        {
            // Empty and null lists count the same, so an effect with only source lists never
            // resolves a target.
            var hasTargetBuffs = data.TargetBuffsToClear != null && data.TargetBuffsToClear.Count > 0;
            var hasTargetCategories = data.TargetCategoriesToClear != null && data.TargetCategoriesToClear.Length > 0;
            Core targetCore = null;
            // targetCore is assigned only here; the later target passes rely on it having been
            // resolved, since each checks the matching has-flag first.
            if ((hasTargetBuffs || hasTargetCategories) && !TryResolveTarget(target, out targetCore))
            {
                return;
            }

            // Each pass looks up the BuffReceiver on its own, so a Core without one silently skips
            // that pass while the rest still run.
            if (hasTargetBuffs && targetCore.TryGetCoreComponent(out BuffReceiver targetBuffReceiver))
            {
                targetBuffReceiver.ClearBuffs(data.TargetBuffsToClear);
            }

            // Source passes use core, the ability holder, regardless of the effect target.
            if (data.SourceBuffsToClear != null && data.SourceBuffsToClear.Count > 0 && core.TryGetCoreComponent(out BuffReceiver sourceBuffReceiver))
            {
                sourceBuffReceiver.ClearBuffs(data.SourceBuffsToClear);
            }

            // Category clears run after the per-type clears, on the target first and the holder
            // second.
            if (hasTargetCategories && targetCore.TryGetCoreComponent(out BuffReceiver targetCategoryReceiver))
            {
                targetCategoryReceiver.ClearBuffCategories(data.TargetCategoriesToClear);
            }

            if (data.SourceCategoriesToClear != null && data.SourceCategoriesToClear.Length > 0 && core.TryGetCoreComponent(out BuffReceiver sourceCategoryReceiver))
            {
                sourceCategoryReceiver.ClearBuffCategories(data.SourceCategoriesToClear);
            }
        }
    }
    [DALROVO.AbilitySystem.AbilityComponentDoc(
        DALROVO.AbilitySystem.AbilityComponentDocCategory.Actor,
        "清除 Buff",
        "移除指定 Buff 或整类 Buff。",
        "TargetBuffsToClear 和 TargetCategoriesToClear 遵守 Effect Target；SourceBuffsToClear 和 SourceCategoriesToClear 始终作用到 Ability 持有者。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class ClearBuffAbilityData : EffectComponentData<ClearBuffAbility>
    {
        [field: SerializeField, Tooltip("遵守 Effect Target。")]
        public Dictionary<BuffType, BuffAbleInfo> TargetBuffsToClear { get; private set; } = new();

        [field: SerializeField, Tooltip("始终作用到 Ability 持有者。")]
        public Dictionary<BuffType, BuffAbleInfo> SourceBuffsToClear { get; private set; } = new();

        [field: SerializeField, Tooltip("遵守 Effect Target。")]
        public BuffCategoryType[] TargetCategoriesToClear { get; private set; } = new BuffCategoryType[0];

        [field: SerializeField, Tooltip("始终作用到 Ability 持有者。")]
        public BuffCategoryType[] SourceCategoriesToClear { get; private set; } = new BuffCategoryType[0];
    }
}
