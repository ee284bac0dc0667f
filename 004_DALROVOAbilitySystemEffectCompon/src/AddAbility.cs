/*
 * Adds cards to a resolved Core in one of three modes. In SpecificOrSelection, a player target
 * gets a card selection panel offering Cards, and any other target gets an AddCardEvent per entry.
 * Random draws Count cards from the non-null Cards entries. RandomFromAllCards takes Count cards
 * from CardUtility. Direct additions all go through AddCardEvent on the target Core, and both
 * random modes mark them as an EffectReward mutation.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 添加技能实现
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime")]
    public class AddAbility : EffectComponent<AddAbilityData>
    {
        public override void ExecuteEffect(DALROVO.CoreSystem.Core target)
        {
            if (!TryResolveTarget(target, out DALROVO.CoreSystem.Core targetCore))
                return;

            // A Mode value outside these three cases does nothing.
            switch (data.Mode)
            {
                case AddAbilityMode.SpecificOrSelection:
                    AddSpecificOrSelectCards(targetCore);
                    break;
                case AddAbilityMode.Random:
                    AddRandomCards(targetCore);
                    break;
                case AddAbilityMode.RandomFromAllCards:
                    AddRandomFromAllCards(targetCore);
                    break;
            }
        }

        private void AddSpecificOrSelectCards(DALROVO.CoreSystem.Core targetCore)
        {
            if (data.Cards == null) return;

            if (targetCore.IsPlayer)
            {
                CardDataSO[] cards = data.Cards;
                // Cards is captured, so the candidate delegate returns the configured array
                // whatever argument it receives. The final flag is false while training is active.
                GameplaySelectionPanelRouter.TryOpenCardSelection(CardSelectionRequest.ForCandidateCards(targetCore,
                    CardSelectType.Cards, null, _ => cards, null, !TrainingService.IsTrainingActive));
                return;
            }

            // Here each CardDataSO is passed directly rather than wrapped in an EffectReward
            // context. Null entries are not skipped on this path.
            foreach (var cardData in data.Cards)
                SubjectEvent<AddCardEvent, DALROVO.CoreSystem.Core, CardMutationContext>.Trigger(targetCore, cardData);
        }

        private void AddRandomCards(DALROVO.CoreSystem.Core targetCore)
        {
            CardDataSO[] cards = data.Cards;
            if (cards == null || cards.Length <= 0)
                return;

            // Only non-null cards are eligible. SelectRandom decides what comes back when Count
            // exceeds that pool or is zero.
            IReadOnlyList<CardDataSO> selected = AbilityRandomSelectionUtility.SelectRandom(
                data.Cards,
                data.Count,
                card => card != null);

            foreach (CardDataSO cardData in selected)
            {
                SubjectEvent<AddCardEvent, DALROVO.CoreSystem.Core, CardMutationContext>.Trigger(
                    targetCore,
                    new CardMutationContext(cardData, CardMutationReason.EffectReward));
            }
        }

        private void AddRandomFromAllCards(DALROVO.CoreSystem.Core targetCore)
        {
            // Count is passed through unchanged. Null entries in the returned array are skipped
            // below.
            CardDataSO[] cards = CardUtility.GetCards(targetCore, data.Count);
            if (cards == null || cards.Length <= 0)
                return;

            foreach (var cardData in cards)
            {
                if (cardData == null)
                    continue;

                SubjectEvent<AddCardEvent, DALROVO.CoreSystem.Core, CardMutationContext>.Trigger(
                    targetCore,
                    new CardMutationContext(cardData, CardMutationReason.EffectReward));
            }
        }
    }

    /// <summary>
    /// 添加技能效果数据
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "POB.Runtime")]
    [AbilityComponentDoc(AbilityComponentDocCategory.Ability, "添加 Ability",
        "按指定/选卡或随机规则向角色添加新的 Ability。",
        "默认指定/选择添加模式保持旧逻辑：玩家目标打开选卡面板，非玩家目标添加 Cards 全部内容。随机添加模式只从 Cards 配置候选池中过滤空值后按 Count 抽取。全卡池随机添加会复用普通 CardPickup 的可选卡规则直接添加 Count 张。随机直加都会通过 AddCardEvent 添加到 Effect Target 解析出的 Core。")]
    public class AddAbilityData : EffectComponentData<AddAbility>
    {
        [field: SerializeField, Tooltip("指定/选择添加保持旧逻辑；随机添加从 Cards 候选池中抽取 Count 张；全卡池随机添加按普通 CardPickup 规则直接添加 Count 张。")]
        public AddAbilityMode Mode { get; private set; } = AddAbilityMode.SpecificOrSelection;

        /// <summary>
        /// Inspector visibility helpers: Count matters to both random modes, and Cards to every
        /// mode except RandomFromAllCards.
        /// </summary>
        private bool ShowCount => Mode == AddAbilityMode.Random || Mode == AddAbilityMode.RandomFromAllCards;
        private bool ShowCards => Mode == AddAbilityMode.SpecificOrSelection || Mode == AddAbilityMode.Random;

        /// <summary>
        /// Min(0) permits zero, in which case the count passed to selection is zero.
        /// </summary>
        [field: SerializeField, Tooltip("随机模式下添加的数量。"), Min(0)]
        public int Count { get; private set; } = 1;

        [field: SerializeField, Tooltip("指定/选择添加模式下是展示或添加列表；随机添加模式下是候选池。全卡池随机添加不使用此字段。")]
        public CardDataSO[] Cards { get; private set; } = Array.Empty<CardDataSO>();
    }
}
