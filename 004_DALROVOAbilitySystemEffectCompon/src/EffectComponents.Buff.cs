/*
 * Holds the serialized setup for applying buffs, and a component that attaches stat modifiers to
 * buff data and later detaches them. BuffAbilityData sorts fixed buffs and random series entries
 * into three destinations: the effect target, the ability holder and the player. BuffModifier
 * walks BuffModificationData.BuffModifications when it executes and hands each usable entry to
 * BuffModifierManager, with abilityDataSo as the owner. OnRemove walks the same list again and
 * removes exactly those modifiers. Restoring a persistent effect re-runs the execute path, so
 * apply and remove must keep skipping the same entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.BuffSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.ModifierSystem;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.AbilityEffect,
        "施加 Buff",
        "给目标、来源或玩家施加 Buff，也支持随机系列 Buff。",
        "BuffTarget 和 RandomTarget 遵守 Effect Target；BuffSource 和 RandomSource 始终作用到 Ability 持有者，BuffPlayer 始终作用到玩家。")]
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class BuffAbilityData : EffectComponentData<BuffAbility>
    {
        [field: SerializeField]
        public bool Persistent { get; private set; }

        /// <summary>
        /// Keyed by BuffType, so each buff type appears at most once per destination. Like the
        /// other collections here, it starts as an empty instance rather than null.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("遵守 Effect Target。")]
        public Dictionary<BuffType, BuffAbleInfo> BuffTarget { get; private set; } =
            new Dictionary<BuffType, BuffAbleInfo>();

        [field: SerializeField]
        [field: Tooltip("始终作用到 Ability 持有者。")]
        public Dictionary<BuffType, BuffAbleInfo> BuffSource { get; private set; } =
            new Dictionary<BuffType, BuffAbleInfo>();

        [field: SerializeField]
        [field: Tooltip("始终作用到玩家。")]
        public Dictionary<BuffType, BuffAbleInfo> BuffPlayer { get; private set; } =
            new Dictionary<BuffType, BuffAbleInfo>();

        /// <summary>
        /// Random series entries are kept in a list, not a dictionary, so the same series can be
        /// listed more than once.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("遵守 Effect Target。")]
        public List<RandomSeriesEntry> RandomTarget { get; private set; } = new List<RandomSeriesEntry>();

        [field: SerializeField]
        [field: Tooltip("始终作用到 Ability 持有者。")]
        public List<RandomSeriesEntry> RandomSource { get; private set; } = new List<RandomSeriesEntry>();

        [field: SerializeField]
        [field: Tooltip("始终作用到玩家。")]
        public List<RandomSeriesEntry> RandomPlayer { get; private set; } = new List<RandomSeriesEntry>();
    }

    [MovedFrom(true, null, "POB.Runtime", null)]
    public class BuffModifier : EffectComponent<BuffModifierData>, IRestorePersistentEffect
    {
        /// <summary>
        /// The target argument is never read: modifiers are keyed by the buff data and
        /// abilityDataSo, not by a Core, so every execution registers the same contribution.
        /// </summary>
        public override void ExecuteEffect(CoreSystem.Core target)
        {
            var modifications = data.BuffModifications;
            // A null or empty list means there is nothing to apply. This exits before the loop, so
            // the loop never enumerates null.
            if (modifications == null || modifications.Count <= 0) return;
            foreach (var entry in data.BuffModifications)
            {
                if (entry == null) continue;
                var modifiers = entry.Modifiers;
                // Entries with a null or empty modifier dictionary are skipped here and also in
                // OnRemove, so no removal call is ever made for something that was never added.
                if (modifiers == null || modifiers.Count <= 0) continue;
                //修改BUff属性
                BuffModifierManager.AddModifiers(entry.Buff, entry.Modifiers, abilityDataSo);
            }
        }

        /// <summary>
        /// Re-reads data.BuffModifications instead of a list recorded at execute time, so it relies
        /// on the data being unchanged since ExecuteEffect.
        /// </summary>
        public override void OnRemove()
        {
            var modifications = data.BuffModifications;
            if (modifications == null || modifications.Count <= 0) return;
            foreach (var entry in data.BuffModifications)
            {
                if (entry == null) continue;
                var modifiers = entry.Modifiers;
                if (modifiers == null || modifiers.Count <= 0) continue;
                // Passes the same abilityDataSo owner used when adding, so the manager can match
                // these modifiers to what this ability contributed.
                BuffModifierManager.RemoveModifiers(entry.Buff, entry.Modifiers, abilityDataSo);
            }
        }

        /// <summary>
        /// Used to rebuild the effect when a save is loaded. It applies the modifiers directly,
        /// without going through any other effect.
        /// </summary>
        public void RestorePersistentEffect(CoreSystem.Core target)
        {
            ExecuteEffect(target);
        }
    }

    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.AbilityEffect,
        "修改 Buff",
        "运行时调整指定 Buff 的数值参数。",
        "适合做“让某个 Buff 更强、更久、更多层”的强化效果。和直接施加 Buff 不同，它改的是已有 Buff 配置的统计值。玩家读档恢复 OnAdd-only + UsageLimit 能力时，已执行过的贡献会直接重建，不会重放同链其他 Effect。")]
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class BuffModifierData : EffectComponentData<BuffModifier>
    {
        [field: SerializeField] public List<BuffModification> BuffModifications { get; private set; } =
            new List<BuffModification>();
    }

    [Serializable]
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class BuffModification
    {
        [field: SerializeField] public BuffData Buff { get; private set; }

        /// <summary>
        /// Each buff stat maps to a list, so several StatModifiers can stack on one stat of the
        /// referenced buff.
        /// </summary>
        [field: SerializeField]
        public Dictionary<BuffStatType, List<StatModifier>> Modifiers { get; private set; } =
            new Dictionary<BuffStatType, List<StatModifier>>();
    }
}
