/*
 * Deals one-shot damage whose size comes from a stat, and keeps no state between triggers.
 * ExecuteEffect resolves the effect target and the trigger source once, then passes each
 * configured entry to EmitDamage. Target entries hit the resolved target, and self entries hit the
 * holder's own core. For each entry, TryCreateDamageInfo picks a subject core, reads a stat from
 * it, converts that value and writes the result into a DamageInfo built from the template.
 * EmitDamage then sends that DamageInfo to direct damage or to an area hit check, depending on the
 * size of the template's hit box.
 */
using System;
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 属性缩放伤害。
    /// 这个 Effect 是触发式属性缩放伤害，不维护持续状态，也不会订阅属性刷新。
    /// </summary>
    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Effect,
        displayName: "属性缩放伤害",
        summary: "触发时读取指定对象属性，换算后写入 DamageInfo 并造成伤害。",
        detail: "TargetDamageInfos 遵守 Effect Target；SelfDamageInfos 始终作用到 Ability 持有者。每条配置会从 AbilityOwner、EffectTarget 或 TriggerSource 读取属性，经比例或公式换算后写入 DamageInfoTemplate 的指定数值字段，再通过现有 CombatUtilities 伤害链路结算。这个 Effect 是触发式属性缩放伤害，不维护持续状态，也不会订阅属性刷新。")]
    public class StatScaledDamageEffectData : EffectComponentData<StatScaledDamageEffect>, IDeathCascadeDamageEffectData
    {
        /// <summary>
        /// The target for these entries comes from TryResolveTarget. If this list is empty, or if
        /// the target does not resolve, no entry in it runs.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("遵守 Effect Target。")]
        public List<StatScaledDamageInfo> TargetDamageInfos { get; private set; } = new();

        /// <summary>
        /// These entries are aimed at the effect's own core. They run even when target resolution
        /// fails.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("始终作用到 Ability 持有者。")]
        public List<StatScaledDamageInfo> SelfDamageInfos { get; private set; } = new();
    }

    /// <summary>
    /// One damage entry: a template, the field that receives the computed number, how that number
    /// is written into it, and how the number is computed.
    /// </summary>
    [Serializable]
    public class StatScaledDamageInfo
    {
        /// <summary>
        /// The size of this template's HitBox picks the damage route in EmitDamage, so it is part
        /// of how the damage is delivered and not only a value.
        /// </summary>
        [field: SerializeField]
        public DamageInfo DamageInfoTemplate { get; private set; }

        [field: SerializeField]
        public DamageInfoValueType OutputValueType { get; private set; }

        [field: SerializeField]
        public AbilityDamageValueWriteMode OutputWriteMode { get; private set; }

        /// <summary>
        /// The field starts with an instance, but serialized data can still leave it null, so
        /// TryCreateDamageInfo checks it.
        /// </summary>
        [field: SerializeField]
        public AbilityStatCalculationData Calculation { get; private set; } = new();
    }

    public class StatScaledDamageEffect : EffectComponent<StatScaledDamageEffectData>
    {
        #region Execution

        public override void ExecuteEffect(Core target)
        {
            Core damageTargetCore = null;
            // The && short-circuits, so TryResolveTarget is skipped when there are no target
            // entries. In that case damageTargetCore stays null.
            bool shouldHitTarget = data.TargetDamageInfos is { Count: > 0 } &&
                                   TryResolveTarget(target, out damageTargetCore);
            // The source is resolved once and shared by the target entries and the self entries.
            var triggerSourceCore = ResolveSource();

            if (shouldHitTarget)
            {
                foreach (var info in data.TargetDamageInfos)
                    EmitDamage(info, damageTargetCore, triggerSourceCore);
            }

            // A null self list ends here. An empty list simply runs no loop.
            if (data.SelfDamageInfos == null) return;
            foreach (var info in data.SelfDamageInfos)
                EmitDamage(info, core, triggerSourceCore);
        }

        private void EmitDamage(StatScaledDamageInfo info, Core damageTargetCore, Core triggerSourceCore)
        {
            // Every early return logs a warning and skips only this entry, so the other entries in
            // the list still run.
            if (info == null)
            {
                Debug.LogWarning("StatScaledDamageEffect skipped: damage info is null.");
                return;
            }

            if (!damageTargetCore)
            {
                Debug.LogWarning("StatScaledDamageEffect skipped: damage target is missing.");
                return;
            }

            if (!TryCreateDamageInfo(info, damageTargetCore, triggerSourceCore, out var damageInfo))
                return;

            // A zero-size hit box means no area check, so damage goes straight to the target core.
            // For example, size (0,0) calls CheckDamage, while size (2,1) calls
            // CheckHitsAndDamage.
            if (damageInfo.HitBox.size == Vector2.zero)
            {
                CombatUtilities.CheckDamage(
                    damageInfo,
                    spawnSource,
                    core,
                    damageTargetCore);
                return;
            }

            // The area path needs a DamageReceiver, because the hit check is centred on its
            // Position rather than on the owner.
            if (!damageTargetCore.TryGetCoreComponent(out DamageReceiver damageReceiver))
            {
                Debug.LogWarning($"StatScaledDamageEffect skipped: {damageTargetCore.name} has no DamageReceiver.");
                return;
            }

            CombatUtilities.CheckHitsAndDamage(
                damageInfo,
                spawnSource,
                core,
                damageReceiver.Position);
        }

        private bool TryCreateDamageInfo(
            StatScaledDamageInfo info,
            Core damageTargetCore,
            Core triggerSourceCore,
            out DamageInfo damageInfo)
        {
            // damageInfo stays default on every failure path, so callers must check the return
            // value before using it.
            damageInfo = default;
            var calculation = info.Calculation;
            if (calculation == null)
            {
                Debug.LogWarning("StatScaledDamageEffect skipped: calculation is null.");
                return false;
            }

            // SourceSubject chooses which core supplies the stat: the owner, the damage target or
            // the trigger source.
            if (!AbilityStatCalculationUtility.TryResolveSubject(
                    core,
                    damageTargetCore,
                    triggerSourceCore,
                    calculation.SourceSubject,
                    out var sourceCore))
            {
                Debug.LogWarning(
                    $"StatScaledDamageEffect skipped: failed to resolve source subject {calculation.SourceSubject}.");
                return false;
            }

            // A missing Stats component and a failed stat read both end in the same warning.
            if (!sourceCore.TryGetCoreComponent(out Stats statsComponent) ||
                !AbilityStatCalculationUtility.TryReadStat(
                    statsComponent,
                    calculation.SourceStatType,
                    calculation.SourceValueMode,
                    out float sourceValue))
            {
                Debug.LogWarning(
                    $"StatScaledDamageEffect skipped: failed to read {calculation.SourceStatType} from {sourceCore.name}.");
                return false;
            }

            // Calculate receives both the owner core and the stat's source core, together with the
            // raw stat value.
            float outputValue = AbilityStatCalculationUtility.Calculate(
                sourceValue,
                calculation,
                core,
                sourceCore);

            // OutputValueType chooses the DamageInfo field, and OutputWriteMode chooses how
            // outputValue is written into it. The returned DamageInfo is what gets dealt.
            damageInfo = AbilityStatCalculationUtility.ApplyDamageValue(
                info.DamageInfoTemplate,
                info.OutputValueType,
                info.OutputWriteMode,
                outputValue);
            return true;
        }
        #endregion
    }
}
