/*
 * Holds a deck's distinct card assets and a non-negative synergy score, plus the set of synergy
 * tiers that score has unlocked. UpdateSynergy moves the score and walks the supplied tier list.
 * It raises an add or remove synergy event on the core only when a tier actually enters or leaves
 * the active set, passing along the install reason.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// 卡牌状态：持有一个卡组中的所有cardDataSO，以及当前激活的羁绊数据集合
    /// </summary>
    [System.Serializable]
    public class CardStatus
    {
        /// <summary>
        /// A set, so each tier is active at most once and produces at most one add event.
        /// </summary>
        private readonly HashSet<CardSynergyDataSO> currentSynergyData = new HashSet<CardSynergyDataSO>();
        private readonly List<CardDataSO> cardsData = new List<CardDataSO>();
        public IReadOnlyList<CardDataSO> CardsData => cardsData;
        public float CurrentSynergy { get; private set; }
        public void UpdateSynergy(float value, bool isAdding, List<CardSynergyDataSO> synergyData, Core core, AbilitySystem.AbilityInstallReason installReason)
        {
            var changeValue = isAdding ? value : -value;
            // Clamped at zero. For example, a score of 3 minus 5 becomes 0, not -2.
            CurrentSynergy = Mathf.Max(CurrentSynergy + changeValue, 0);
            if (isAdding)
            {
                //遍历SynergyData，解锁的全部加上
                foreach (var temp in synergyData)
                {
                    // Only tiers in the passed list are considered, and each with threshold ≤
                    // score is activated. HashSet.Add returns false for one already active, which
                    // suppresses a duplicate event.
                    if (temp.UnlockSynergyValue <= CurrentSynergy)
                    {
                        if (currentSynergyData.Add(temp))
                        {
                            SubjectEvent<AddSynergyEvent, Core, SynergyMutationContext>.Trigger(
                                core,
                                new SynergyMutationContext(temp, installReason));
                        }
                        
                    }
                }
            }
            else
            {
                //倒序遍历SynergyData，低于解锁值且已激活的移除
                for (int i = synergyData.Count - 1; i >= 0; i--)
                {
                    CardSynergyDataSO temp = synergyData[i];
                    // Tiers still at or under the new score stay active. With thresholds 2 and 5
                    // and the score dropping from 6 to 4, only the 5 tier is removed.
                    if (temp.UnlockSynergyValue <= CurrentSynergy) continue;
                    if (currentSynergyData.Contains(temp))
                    {
                        currentSynergyData.Remove(temp);
                        SubjectEvent<RemoveSynergyEvent, Core, SynergyMutationContext>.Trigger(
                            core,
                            new SynergyMutationContext(temp, installReason));
                    }
                }
            }
        }

        public bool AddCard(CardDataSO data)
        {
            // Duplicate cards are rejected and reported as false. RemoveCard likewise returns
            // false for an absent card.
            if (cardsData.Contains(data))
            {
                return false;
            }
            cardsData.Add(data);
            return true;
        }

        public bool RemoveCard(CardDataSO data)
        {
            return cardsData.Remove(data);
        }
    }
}
