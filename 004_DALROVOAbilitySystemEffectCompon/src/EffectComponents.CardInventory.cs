/*
 * Lets an ability register a rule that allows or blocks installing card and bond abilities, and
 * withdraws that rule when the effect is removed. ExecuteEffect resolves the effect target, builds
 * a rule from the serialized data and registers it in CardAbilityInstallModifierRegistry, keyed by
 * target and by this component instance. Each target that gets a rule is remembered, so OnRemove
 * can unregister from every one of them. The rule carries a deferred display-name callback, so the
 * source name is worked out when the registry asks for it, not when the rule is registered.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    public class CardAbilityInstallModifierEffect : EffectComponent<CardAbilityInstallModifierEffectData>
    {
        /// <summary>
        /// Tracks the targets that got a rule. As a set, it records a repeated execution on the
        /// same target only once, so OnRemove unregisters that target once.
        /// </summary>
        private readonly HashSet<CoreSystem.Core> registeredTargets = new();

        public override void ExecuteEffect(CoreSystem.Core target)
        {
            // If no target can be resolved, nothing is registered or recorded.
            if (!TryResolveTarget(target, out var resolvedTarget)) return;
            CardAbilityInstallModifierRegistry.Register(
                resolvedTarget,
                this,
                data.ToRule(),
                ResolveDisplaySourceNameResolver());
            registeredTargets.Add(resolvedTarget);
        }

        public override void OnRemove()
        {
            foreach (var target in registeredTargets)
            {
                CardAbilityInstallModifierRegistry.Unregister(target, this);
            }

            // Clearing the set stops a second OnRemove from unregistering again. It also lets a
            // later execution start fresh.
            registeredTargets.Clear();
        }

        /// <summary>
        /// Returns a closure, not a string, so spawnSource and abilityDataSo are read each time the
        /// name is requested.
        /// </summary>
        private Func<string> ResolveDisplaySourceNameResolver()
        {
            return () =>
            {
                var spawnSourceName = CardAbilityInstallModifierRegistry.BuildDisplaySourceName(spawnSource);
                // Null, empty or whitespace-only names fall through, so the ability asset's name
                // is the fallback whenever the spawn source yields no usable name.
                if (!string.IsNullOrWhiteSpace(spawnSourceName))
                {
                    return spawnSourceName;
                }

                return CardAbilityInstallModifierRegistry.BuildDisplaySourceName(abilityDataSo);
            };
        }
    }

    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.AbilityEffect,
        "修改卡能力安装",
        "按规则允许或阻止卡牌与羁绊 Ability 的安装，适合职业被动、遗物或事件改变已获得卡的能力生效范围。",
        "这个 Effect 不改变抽卡候选，也不直接发放或移除卡牌，而是在 CardInventory 安装卡牌/羁绊 Ability 前注册一条安装规则。" +
        "默认只影响规则注册后的后续安装；多条规则同时命中时，Effect Order 更大的规则优先，同 Order 下 Block 优先。")]
    public class CardAbilityInstallModifierEffectData : EffectComponentData<CardAbilityInstallModifierEffect>
    {
        [field: SerializeField]
        [field: Tooltip("Allow 放行命中的安装请求，Block 阻止命中的安装请求。")]
        public CardAbilityInstallModifierAction Action { get; private set; } =
            CardAbilityInstallModifierAction.Block;

        [field: SerializeField]
        [field: Tooltip("选择规则影响卡牌 Ability、羁绊 Ability，或两者。")]
        public CardAbilityInstallTarget InstallTarget { get; private set; } =
            CardAbilityInstallTarget.Both;

        [field: SerializeField]
        [field: Tooltip("选择按全部、负面类型、卡牌系列或指定卡牌匹配安装来源。")]
        public CardAbilityInstallMatchMode MatchMode { get; private set; }

        [field: SerializeField]
        [field: Tooltip("留空表示匹配所有带 NegativeTypes 的来源；填写后只匹配包含任一指定负面类型的来源。")]
        public ItemNegativeType[] NegativeTypes { get; private set; } = Array.Empty<ItemNegativeType>();

        [field: SerializeField]
        [field: Tooltip("卡牌来源匹配主系列或 ExtraSeries；羁绊来源匹配自身 ItemSeries；留空时不匹配任何来源。")]
        public ItemSeries[] ItemSeries { get; private set; } = Array.Empty<ItemSeries>();

        [field: SerializeField]
        [field: Tooltip("直接引用要匹配的 CardDataSO；只匹配卡牌 Ability，不匹配羁绊 Ability。")]
        public CardDataSO[] Cards { get; private set; } = Array.Empty<CardDataSO>();

        [field: SerializeField]
        [field: Tooltip("按卡牌 ID 精确匹配；只匹配卡牌 Ability，不匹配羁绊 Ability。")]
        public string[] CardIds { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// Builds a new rule on each call from the current field values. Order comes from the base
        /// data class, not from a field declared here.
        /// </summary>
        public CardAbilityInstallModifierRule ToRule()
        {
            return new CardAbilityInstallModifierRule(
                Action,
                InstallTarget,
                MatchMode,
                NegativeTypes,
                ItemSeries,
                Cards,
                CardIds,
                Order);
        }
    }
}
