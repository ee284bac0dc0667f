/*
 * Holds reward and loot settings in a config singleton and turns a reward type into a list of
 * loaded prefabs. GetRewards finds the first matching RoomRewards entry through TryGetReward. It
 * then filters each prefab entry and rolls it against its chance, and loads the ones that pass
 * through the shared addressable prefab cache. Loot tables per room and resource, the reward
 * distance and room icons are stored here for other code to read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Sirenix.Serialization;
using DALROVO.Runtime;
using TelnoLio.Formula;
namespace DALROVO
{
    [CreateAssetMenu(fileName = "RewardData", menuName = "POB/LevelData/RewardData")]
    public class RewardConfig : ConfigInitSingleton<RewardConfig>
    {
        public List<GameObject> GetRewards(RewardType rewardType)
        {
            // A missing entry and an entry with a null list both return null rather than an empty
            // list, so callers must check for null.
            if (!TryGetReward(rewardType, out RewardStruct reward) || reward.Rewards == null)
            {
                Debug.LogWarning("reward null!");
                return null;
            }

            List<GameObject> rewards = new List<GameObject>();
            for (int i = 0; i < reward.Rewards.Count; i++)
            {
                RewardPrefabEntry entry = reward.Rewards[i];
                // Null entries, entries whose addressable key is not valid and entries with a
                // chance of zero or below are skipped before any random number is drawn.
                if (entry?.Prefab == null || !entry.Prefab.RuntimeKeyIsValid() || entry.Chance <= 0f)
                {
                    continue;
                }

                // A chance of 1 or more is always kept and draws no number. A fractional chance
                // keeps the entry when the roll is at most the chance: with 0.25, a roll of 0.1
                // keeps it and a roll of 0.4 skips it.
                if (entry.Chance < 1f
                    && RngUtility.ExtraRewardRng.NextDouble() > entry.Chance)
                {
                    continue;
                }

                GameObject rewardPrefab = LoadRewardPrefab(entry);
                // A load that yields a null or destroyed object is dropped, so the list can be
                // shorter than the number of entries that passed the roll.
                if (rewardPrefab)
                {
                    rewards.Add(rewardPrefab);
                }
            }

            return rewards;
        }

        /// <summary>
        /// This is a linear scan. With duplicate reward types the first entry in RoomRewards wins,
        /// and a null list or null entries are passed over.
        /// </summary>
        public bool TryGetReward(RewardType rewardType, out RewardStruct reward)
        {
            if (RoomRewards != null)
            {
                for (int i = 0; i < RoomRewards.Count; i++)
                {
                    RewardConfigEntry entry = RoomRewards[i];
                    if (entry != null && entry.RewardType == rewardType)
                    {
                        reward = entry.Reward;
                        return true;
                    }
                }
            }

            // On no match, reward is the default value, so only the return value says whether it
            // can be used.
            reward = default;
            return false;
        }

        static GameObject LoadRewardPrefab(RewardPrefabEntry entry)
        {
            // The runtime key is passed to the cache together with the config's name.
            return ConfigPrefabAddressableCache.Load(entry.Prefab.RuntimeKey, nameof(RewardConfig));
        }

        [field: SerializeField] public Dictionary<RoomType, Dictionary<ResourceType, RoomLootResourceConfig>> RoomLoots { get; private set; } = new();
        [field: SerializeField] public float RewardDistance { get; private set; } = 5;

        [field: SerializeField] public List<RewardConfigEntry> RoomRewards { get; private set; } = new();

        [field: SerializeField] public Dictionary<RoomType, Sprite> RoomIcon { get; private set; } = new();
    }

    [Serializable]
    public sealed class RoomLootResourceConfig
    {
        /// <summary>
        /// FormerlySerializedAs and PreviouslySerializedAs let data stored under the
        /// MultiplierFormula backing-field name load into Formula for both Unity and Odin
        /// serialization.
        /// </summary>
        [field: SerializeField, FormerlySerializedAs("<MultiplierFormula>k__BackingField"), PreviouslySerializedAs("<MultiplierFormula>k__BackingField")] public FormulaAsset Formula { get; private set; }
    }
    [Serializable]
    public class LootEntry
    {
        [field: SerializeField] public GameObject Item { get; private set; }
        [field: SerializeField] public ResourceType ResourceType { get; private set; }
        [field: SerializeField] public int MinAmount { get; private set; }
        [field: SerializeField] public int MaxAmount { get; private set; }
        /// <summary>
        /// Range limits editing in the inspector to values from 0 to 1.
        /// </summary>
        [field: SerializeField][field: Range(0f, 1f)] public float DropChance { get; private set; }
    }

    /// <summary>
    /// 特定敌人掉落配置条目
    /// </summary>
    [Serializable]
    public class SpecificLootEntry
    {
        [field: SerializeField] public string EnemyType { get; private set; }
        [field: SerializeField] public List<LootEntry> LootEntries { get; private set; }
    }
}
