/*
 * Changes the current value of stats such as health or shield, not their base values, on up to
 * three recipients: the resolved effect target, the ability holder and the player. ExecuteEffect
 * picks each recipient and calls ModifyStats with the matching dictionary. ModifyStats works out a
 * rounded amount per stat from a flat part plus a percentage of either the maximum or the current
 * value. It applies that amount through the recipient's Stats component and shows a damage number
 * when health goes down.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.AbilityEffect,
        "改当前属性",
        "直接改变当前生命、护盾等当前值，而不是基础/附加属性。",
        "TargetCurrentStats 遵守 Effect Target；SourceCurrentStats 始终作用到 Ability 持有者；PlayerCurrentStats 始终作用到玩家。适合瞬时回血、扣蓝、回盾、消耗当前资源等场景。")]
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class ChangeCurrentStatsAbilityData : EffectComponentData<ChangeCurrentStatsAbility>
    {
        [field: SerializeField]
        [field: Tooltip("遵守 Effect Target。")]
        public Dictionary<StatType, CurrentStatModification> TargetCurrentStats { get; private set; } = new();

        [field: SerializeField]
        [field: Tooltip("始终作用到 Ability 持有者。")]
        public Dictionary<StatType, CurrentStatModification> SourceCurrentStats { get; private set; } = new();

        [field: SerializeField]
        [field: Tooltip("始终作用到玩家。")]
        public Dictionary<StatType, CurrentStatModification> PlayerCurrentStats { get; private set; } = new();
    }

    [MovedFrom(true, null, "POB.Runtime", null)]
    public class ChangeCurrentStatsAbility : EffectComponent<ChangeCurrentStatsAbilityData>
    {
        public override void ExecuteEffect(CoreSystem.Core target)
        {
            // Target resolution is tried only when there are target stats. If it fails, the method
            // returns early and skips the source and player changes as well.
            if (data.TargetCurrentStats is { Count: > 0 })
            {
                if (!TryResolveTarget(target, out var resolvedTarget)) return;
                ModifyStats(resolvedTarget, data.TargetCurrentStats);
            }
            
            ModifyStats(core, data.SourceCurrentStats);
            // When no Player instance exists, playerCore is null and ModifyStats returns without
            // doing anything.
            var playerCore = PersistentSingleton<Player>.Instance ? PersistentSingleton<Player>.Instance.Core : null;
            ModifyStats(playerCore, data.PlayerCurrentStats);
           
        }

        private void ModifyStats(CoreSystem.Core target,  Dictionary<StatType, CurrentStatModification> modifications)
        {
            if (modifications == null || modifications.Count <= 0) return;
            CoreSystem.Stats stats;
            // Recipients that are null, falsy or lack a Stats component are skipped without error.
            if (!target || !target.TryGetCoreComponent(out stats)) return;
            foreach (var (type, modification) in modifications)
            {
                // The base value is read before this stat is changed. Example: UseMaxPercentage
                // true, MaxValue 120, FlatValue 5, PercentageValue 0.1 gives 5 + 12 = 17.
                var statValue = modification.UseMaxPercentage ? stats.GetStat(type).MaxValue : stats.GetStat(type).CurrentValue;
                // Mathf.Round rounds halves to the nearest even number, so 2.5 becomes 2 and 3.5
                // becomes 4.
                var value = Mathf.Round(modification.FlatValue + statValue * modification.PercentageValue);
                value = value < 1 && value > 0 ? 1 : value;
                stats.IncreaseCurrent(type, value, modification.Force);
                //炸字伤害
                if (value < 0 && type == StatType.Health)
                {
                    // Shows a loss as a positive true-damage number. For example, a value of -10
                    // displays 10.
                    target.SpawnTextAndEffects(Mathf.Abs(value), DamageType.True);
                }
            }
        }
    }
}
