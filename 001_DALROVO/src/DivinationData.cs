/*
 * Defines serializable divination reward entries and applies them to a Core. Resolve hands each
 * entry to ResolveOne, which splits the multiplier into a sign and a magnitude; a negative value
 * marks the outcome as inverted. Inverted buff-style rewards are skipped with a warning and card
 * and weapon rewards are skipped silently. Gold and health flip sign, and buff removals ignore the
 * multiplier. Effects go out through SubjectEvent triggers or through the Core's Stats and
 * BuffReceiver components.
 */
using System;
using System.Collections.Generic;
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.BuffSystem;
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    #region Reward

    /// <summary>
    /// 占卜奖励条目（数据定义）。
    /// 可序列化并在 Inspector 中编辑，包含奖励类型、Buff 引用和基础数值。
    /// </summary>
    [Serializable]
    public struct DivinationReward
    {
        /// <summary>
        /// Selects the branch in DivinationRewardResolver.ResolveOne. IntValue is the base amount
        /// that is scaled there for buff stacks, gold and health.
        /// </summary>
        [field: SerializeField] public DivinationRewardType Type { get; private set; }
        /// <summary>
        /// Only its BuffType is read when resolving; a null reference makes buff-style rewards do
        /// nothing.
        /// </summary>
        [field: SerializeField] public BuffData BuffRef { get; private set; }
        [field: SerializeField] public int IntValue { get; private set; }
        [field: SerializeField] public float FloatValue { get; private set; }
        [field: SerializeField] public float Weight { get; private set; }
        [field: SerializeField] public string Description { get; private set; }
    }

    #endregion

    #region Resolver

    /// <summary>
    /// 奖励结算器——确定性奖励效果的应用。
    /// </summary>
    public static class DivinationRewardResolver
    {
        public static void Resolve(Core core, DivinationReward[] rewards, float effectMultiplier = 1f)
        {
            // A null core or array is a silent no-op. Individual null entries cannot occur because
            // the struct is a value type.
            if (rewards == null || core == null) return;
            
            foreach (var reward in rewards)
                ResolveOne(core, reward, effectMultiplier);
        }

        private static void ResolveOne(Core core, DivinationReward reward, float effectMultiplier)
        {
            // Example: -1.5 gives inverted true and magnitude 1.5. A multiplier of 0 counts as not
            // inverted, with magnitude 0.
            bool inverted = effectMultiplier < 0f;
            float adjustedMultiplier = Mathf.Abs(effectMultiplier);
            
            switch (reward.Type)
            {
                case DivinationRewardType.Buff:
                case DivinationRewardType.DeBuff:
                case DivinationRewardType.MaxHealth:
                case DivinationRewardType.StatModifier:
                    // These four kinds are not inverted, so an inverted roll logs a warning and
                    // skips them instead of granting them.
                    if (TrySkipUnsupportedInversion(reward, inverted))
                        break;
                    TriggerBuff(core, reward, adjustedMultiplier);
                    break;
                
                case DivinationRewardType.Card:
                    if (!inverted)
                        ApplyCard(core);
                    break;
                
                case DivinationRewardType.Gold:
                    // Gold and health take the re-signed magnitude, so an inverted roll turns a
                    // gain into a loss of the same size.
                    ApplyGold(core, reward, inverted ? -adjustedMultiplier : adjustedMultiplier);
                    break;
                
                case DivinationRewardType.Health:
                    ApplyHealth(core, reward, inverted ? -adjustedMultiplier : adjustedMultiplier);
                    break;
                
                case DivinationRewardType.Weapon:
                    if (!inverted)
                        ApplyWeapon(core, reward);
                    break;
                
                // Removal ignores both the multiplier and inversion, so it clears the whole
                // category either way.
                case DivinationRewardType.RemoveBuffs:
                    RemoveBuffsByCategory(core, BuffCategoryType.Buff);
                    break;
                
                case DivinationRewardType.RemoveDeBuffs:
                    RemoveBuffsByCategory(core, BuffCategoryType.DeBuff);
                    break;
            }
        }

        private static void TriggerBuff(Core core, DivinationReward reward, float multiplier)
        {
            // 从 BuffRef 获取 BuffType，用 reward.IntValue 作为层数
            if (reward.BuffRef == null) return;
            
            // Reached with 0 when Resolve was called with multiplier 0; no event is raised then.
            if (multiplier <= 0f) return;

            // Mathf.RoundToInt rounds halves to even: IntValue 3 at 1.5 gives 4.5 and so 4 stacks.
            // IntValue 1 at 0.4 gives 0, and the buff is dropped.
            int stacks = Mathf.RoundToInt(reward.IntValue * multiplier);
            if (stacks <= 0) return;
            
            var buffInfo = new BuffAbleInfo();
            buffInfo.SetStacks(stacks);
            var buffDict = new Dictionary<BuffType, BuffAbleInfo> { [reward.BuffRef.BuffType] = buffInfo };

            // The event carries the tag "Divination", the core again inside the payload, and a
            // single-entry buff dictionary.
            SubjectEvent<BuffEvent, Core, (string, Core, Dictionary<BuffType, BuffAbleInfo>)>
                .Trigger(core, ("Divination", core, buffDict));
        }

        private static void ApplyCard(Core core)
        {
        }

        private static void ApplyGold(Core core, DivinationReward reward, float multiplier)
        {
            // Example: IntValue 20 at -0.5 gives -10, which raises a decrease of 10 coins. A
            // rounded 0 raises nothing.
            int amount = Mathf.RoundToInt(reward.IntValue * multiplier);
            if (amount > 0)
            {
                var resource = new Dictionary<ResourceType, int> { [ResourceType.Coin] = amount };
                SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>
                    .Trigger(core, resource);
            }
            else if (amount < 0)
            {
                // The decrease event takes a positive amount, so the sign is flipped back here.
                var resource = new Dictionary<ResourceType, int> { [ResourceType.Coin] = -amount };
                SubjectFuncEvent<DecreaseResourceEvent, Core, Dictionary<ResourceType, int>, bool>
                    .Trigger(core, resource);
            }
        }

        private static void ApplyHealth(Core core, DivinationReward reward, float multiplier)
        {
            int amount = Mathf.RoundToInt(reward.IntValue * multiplier);
            if (amount == 0) return;
            
            var stats = core.GetCoreComponent<Stats>();
            if (stats == null) return;
            
            if (amount > 0)
            {
                // 受当前已扣除生命值限制
                float currentHp = stats.Health.CurrentValue;
                float maxHp = stats.Health.MaxValue;
                // Healing is capped to missing health: an amount of 30 at 80 of 100 restores 20,
                // and a full bar restores nothing.
                float actualRecovery = Mathf.Min(amount, maxHp - currentHp);
                if (actualRecovery > 0f)
                    stats.IncreaseCurrent(StatType.Health, actualRecovery);
            }
            else
            {
                // 负数生命值 = 扣除
                stats.DecreaseCurrent(StatType.Health, -amount);
            }
        }

        private static void ApplyWeapon(Core core, DivinationReward reward)
        {
        }

        private static bool TrySkipUnsupportedInversion(DivinationReward reward, bool inverted)
        {
            // Returning true tells the caller to skip the reward; the non-inverted path never
            // logs.
            if (!inverted) return false;

            Debug.LogWarning($"[DivinationRewardResolver] {reward.Type} 奖励在负倍率下无法反转，已跳过结算。");
            return true;
        }

        private static void RemoveBuffsByCategory(Core core, BuffCategoryType category)
        {
            var buffReceiver = core.GetCoreComponent<BuffReceiver>();
            // A core without a BuffReceiver is left untouched.
            if (buffReceiver == null) return;
            buffReceiver.ClearBuffCategories(new[] { category });
        }
    }

    #endregion
}
