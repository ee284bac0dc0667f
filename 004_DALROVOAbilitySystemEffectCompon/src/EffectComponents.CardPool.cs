/*
 * Lets an ability add a rule that allows or blocks cards among random draw candidates, and takes
 * the rule away when the effect is removed. ExecuteEffect resolves the target, converts the
 * serialized data into a CardPoolModifierRule and registers it in CardPoolModifierRegistry under
 * that target and this instance. Registered targets are remembered so OnRemove can unregister each
 * of them and then reset.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    public class CardPoolModifierEffect : EffectComponent<CardPoolModifierEffectData>
    {
        /// <summary>
        /// Holds each target this instance registered on, at most once per target, so OnRemove
        /// knows where to unregister.
        /// </summary>
        private readonly HashSet<CoreSystem.Core> registeredTargets = new();

        public override void ExecuteEffect(CoreSystem.Core target)
        {
            // Without a resolved target, the effect neither registers nor records anything, so
            // OnRemove has nothing to undo for it.
            if (!TryResolveTarget(target, out var resolvedTarget)) return;
            // This instance is the registration key, so several effects can each own a rule on the
            // same target.
            CardPoolModifierRegistry.Register(resolvedTarget, this, data.ToRule());
            registeredTargets.Add(resolvedTarget);
        }

        public override void OnRemove()
        {
            foreach (var target in registeredTargets)
            {
                CardPoolModifierRegistry.Unregister(target, this);
            }

            // Emptying the set after unregistering means a repeated OnRemove makes no further
            // registry calls.
            registeredTargets.Clear();
        }
    }

    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.AbilityEffect,
        "修改卡池",
        "按规则允许或屏蔽随机抽卡候选，适合自选难度、遗物或事件改变卡池。",
        "这个 Effect 不直接抽卡，也不立即发放卡牌，而是注册一条由 CardUtility.GetCards 查询的卡池规则。" +
        "默认用于普通随机抽卡，可按负面卡、卡牌系列或指定卡牌匹配候选。" +
        "Effect 卸载时会注销本实例注册的规则；多条规则同时命中同一张卡时，Effect Order 更小的规则优先，同 Order 下 Block 优先。")]
    public class CardPoolModifierEffectData : EffectComponentData<CardPoolModifierEffect>
    {
        [field: SerializeField]
        [field: Tooltip("当前只支持普通随机抽卡候选，即 CardUtility.GetCards 的出卡池。")]
        public CardPoolModifierScope Scope { get; private set; }

        [field: SerializeField]
        [field: Tooltip("Allow 放行命中的卡牌，Block 屏蔽命中的卡牌。多条规则同时命中时，Effect Order 更小的规则优先；同 Order 下 Block 优先。")]
        public CardPoolModifierAction Action { get; private set; }

        [field: SerializeField]
        [field: Tooltip("选择这条规则按负面类型、卡牌系列，还是指定卡牌匹配候选。")]
        public CardPoolModifierMatchMode MatchMode { get; private set; }

        [field: SerializeField]
        [field: Tooltip("留空表示匹配所有带 NegativeTypes 的卡；填写后只匹配包含任一指定负面类型的卡。")]
        public ItemNegativeType[] NegativeTypes { get; private set; } = Array.Empty<ItemNegativeType>();

        [field: SerializeField]
        [field: Tooltip("匹配卡牌主系列或 ExtraSeries；留空时不匹配任何卡。")]
        public ItemSeries[] ItemSeries { get; private set; } = Array.Empty<ItemSeries>();

        [field: SerializeField]
        [field: Tooltip("直接引用要匹配的 CardDataSO，适合本项目内稳定资产。")]
        public CardDataSO[] Cards { get; private set; } = Array.Empty<CardDataSO>();

        [field: SerializeField]
        [field: Tooltip("按卡牌 ID 精确匹配，适合跨资产引用不稳定或只想写 ID 的配置；空字符串会被忽略。")]
        public string[] CardIds { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// Creates a fresh rule from the current field values each time it is called. Order comes
        /// from the base data class.
        /// </summary>
        public CardPoolModifierRule ToRule()
        {
            return new CardPoolModifierRule(
                Scope,
                Action,
                MatchMode,
                NegativeTypes,
                ItemSeries,
                Cards,
                CardIds,
                Order);
        }
    }
}
