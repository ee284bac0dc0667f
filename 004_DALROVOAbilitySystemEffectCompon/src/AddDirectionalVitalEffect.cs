/*
 * Injects directional vitals on targets through a DirectionalVitalTrigger that belongs to another
 * ability installed on this Core. If InjectTargetTrigger is unset or its instance is not found,
 * nothing happens. SingleTarget mode gives the resolved Effect Target one vital, opposite the side
 * reported for the owner's horizontal position. AllEligibleTargets mode gives every active Core
 * the trigger accepts one vital on each side. An optional second trigger first releases those
 * sides.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;
using DALROVO.AbilitySystem;
using DALROVO.AbilitySystem.TriggerComponents;
using DALROVO.CoreSystem;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 直接注入方向破绽的效果。破绽挂在被注入目标身上。
    /// </summary>
    public class AddDirectionalVitalEffect : EffectComponent<AddDirectionalVitalEffectData>
    {
        public override void ExecuteEffect(DALROVO.CoreSystem.Core triggerTarget)
        {
            if (!data.InjectTargetTrigger)
                return;

            // The trigger instance is looked up on core (the owner), not on the trigger target.
            if (!DirectionalVitalTrigger.TryFindInstance(core, data.InjectTargetTrigger, out DirectionalVitalTrigger trigger))
                return;

            if (data.Mode == AddDirectionalVitalMode.AllEligibleTargets)
            {
                InjectAllEligibleTargets(trigger);
                return;
            }

            // Target resolution is needed only in single-target mode. The all-targets branch
            // returns before it.
            if (!TryResolveTarget(triggerTarget, out DALROVO.CoreSystem.Core target))
                return;
            InjectOppositeOfOwner(trigger, target);
        }

        private void InjectOppositeOfOwner(DirectionalVitalTrigger trigger, DALROVO.CoreSystem.Core target)
        {
            if (!target)
                return;

            // Only the x coordinates of the two DamagePositions are compared, with zero tolerance.
            // A None result aborts without injecting.
            DirectionalVitalSide ownerSide = DirectionalVitalSideUtility.ResolveWorldSide(
                core.DamagePosition.x, target.DamagePosition.x, 0f);
            if (ownerSide == DirectionalVitalSide.None)
                return;

            // The vital goes on the side opposite the owner's side.
            trigger.TryInjectVital(
                target,
                DirectionalVitalSideUtility.Opposite(ownerSide));
        }

        /// <summary>
        /// 高级方向破绽模式：Effect Target 不参与，直接扫描全场目标并按 InjectTargetTrigger
        /// 自身的配置逐个询问 CanInjectVital，两侧各注入一个破绽。
        /// </summary>
        private void InjectAllEligibleTargets(DirectionalVitalTrigger trigger)
        {
            // 坐标驱逐：若配置了互斥 Ability，预先清空每个目标上由它占据的同侧坑位。
            DirectionalVitalTrigger coordinateTrigger = null;
            // Optional. If the ability is set but its trigger isn't found, coordinateTrigger stays
            // null and eviction is skipped.
            if (data.CoordinateEvictTrigger)
                DirectionalVitalTrigger.TryFindInstance(core, data.CoordinateEvictTrigger, out coordinateTrigger);

            // Iterates a copy of ActiveCores, so changes to the live set during injection do not
            // disturb the loop.
            foreach (DALROVO.CoreSystem.Core candidate in new List<DALROVO.CoreSystem.Core>(CoreSystem.CoreManager.ActiveCores))
            {
                if (!candidate)
                    continue;
                // Eligibility comes entirely from the trigger's own filter, and Effect Target
                // plays no part.
                if (!trigger.CanInjectVital(candidate))
                    continue;

                // Both sides are released before injecting, so the new vitals can take positions
                // the other trigger held.
                coordinateTrigger?.ForceReleaseSide(candidate, DirectionalVitalSide.WorldLeft);
                coordinateTrigger?.ForceReleaseSide(candidate, DirectionalVitalSide.WorldRight);

                // Each side is attempted independently. A failed left injection does not prevent
                // the right one.
                trigger.TryInjectVital(candidate, DirectionalVitalSide.WorldLeft);
                trigger.TryInjectVital(candidate, DirectionalVitalSide.WorldRight);
            }
        }
    }

    [Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Ability, "注入方向破绽",
        "对目标注入一次性方向破绽，或对全场合格目标两侧铺满破绽；由目标 DirectionalVitalTrigger 实例的自身效果链发放打破奖励。",
        "SingleTarget 模式遵守 Effect Target 解析目标，向持有者当前所处位置的对侧注入一个破绽（适合冲刺/位移类命中，穿身后回头即可打）；AllEligibleTargets 模式忽略 Effect Target，扫描 CoreManager.ActiveCores，对每个通过 InjectTargetTrigger 自身 TargetEntityTypes/RequireHostileToOwner 过滤的目标两侧各注入一个破绽（适合终极技能铺场）。InjectTargetTrigger 引用承载注入结果的 DirectionalVitalTrigger 所属 AbilityDataSO；该 Ability 必须已安装在同一 Core 上，否则本次调用静默跳过。注入的破绽属于 Injected 类别：不占用目标 Trigger 的 MaxMarkedTargets 配额、不参与自动换边或重生，打破或到期后直接消失；若目标 Trigger 自身的自动循环（Managed）已占用同一侧，Managed 优先并会驱逐该侧的注入。AllEligibleTargets 模式下可选配置 CoordinateEvictTrigger，指向另一个 DirectionalVitalTrigger 所属 Ability；注入前会先调用其 ForceReleaseSide 清空该目标同一侧现有的破绽（不发奖励），用于让终极技能的高级破绽接管普通破绽正在占用的侧位。打破后触发的奖励效果固定属于 InjectTargetTrigger 自身的 Ability 效果链，与本 Effect 所在的 Ability 无关。")]
    public class AddDirectionalVitalEffectData : EffectComponentData<AddDirectionalVitalEffect>
    {
        [field: SerializeField, Tooltip("单目标：遵守 Effect Target，向持有者当前位置的对侧注入。全场：忽略 Effect Target，按 InjectTargetTrigger 自身的过滤条件扫描全场目标两侧注入。")]
        public AddDirectionalVitalMode Mode { get; private set; }

        [field: SerializeField, Tooltip("承载注入结果、发放打破奖励的 DirectionalVitalTrigger 所属 Ability；必须已安装在同一 Core 上。")]
        public AbilityDataSO InjectTargetTrigger { get; private set; }

        [field: SerializeField, Tooltip("可选：另一个 DirectionalVitalTrigger 所属 Ability，注入前会清空其在同一目标同一侧的破绽（不发奖励），用于跨 Ability 侧位仲裁。")]
        public AbilityDataSO CoordinateEvictTrigger { get; private set; }

        /// <summary>
        /// True only in AllEligibleTargets mode, the only mode that reads CoordinateEvictTrigger.
        /// </summary>
        private bool IsAllEligibleTargetsMode => Mode == AddDirectionalVitalMode.AllEligibleTargets;
    }
}
