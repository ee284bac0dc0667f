/*
 * Configuration and value types used by the transition-room special resolver. The serialized
 * condition, price and entry classes are edited in the inspector and read through private-set
 * properties. The player snapshot and roll result are immutable structs passed into and out of a
 * roll. The roll state struct stores a roll's outcome in a serializable form by entry Id and spawn
 * index, not by entry reference.
 */
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DALROVO
{
    [System.Serializable]
    public sealed class TransitionRoomSpecialCondition
    {
        /// <summary>
        /// Type decides which fields the resolver reads. Hp types read PercentValue, resource types
        /// read ResourceType and IntValue, count types read IntValue, and NumericComparison reads
        /// NumericSource, Threshold and Comparison.
        /// </summary>
        [field: SerializeField] public TransitionRoomSpecialConditionType Type { get; private set; }
        /// <summary>
        /// Compared directly against the snapshot's HealthPercent, so both must use the 0–1 scale.
        /// </summary>
        [field: SerializeField, Range(0f, 1f)] public float PercentValue { get; private set; }
        [field: SerializeField] public ResourceType ResourceType { get; private set; }
        [field: SerializeField, Min(0)] public int IntValue { get; private set; }

        [field: SerializeField]
        [field: Tooltip("反转当前条件结果，可用于配置 NOT。")]
        public bool Negate { get; private set; }

        [field: SerializeField]
        [field: Tooltip("Type 为 NumericComparison 时读取的玩家数值。")]
        public TransitionRoomSpecialNumericSource NumericSource { get; private set; }

        [field: SerializeField]
        [field: Tooltip("Type 为 NumericComparison 时使用的比较阈值。")]
        public float Threshold { get; private set; }

        [field: SerializeField]
        [field: Tooltip("Type 为 NumericComparison 时使用的比较方式。")]
        public ComparisonType Comparison { get; private set; } = ComparisonType.GreaterThanOrEqualTo;
    }

    [System.Serializable]
    public sealed class TransitionRoomSpecialResourcePrice
    {
        [field: SerializeField] public ResourceType ResourceType { get; private set; }
        /// <summary>
        /// Zero amounts are skipped in affordability checks, so they add no cost.
        /// </summary>
        [field: SerializeField, Min(0)] public int Amount { get; private set; }
    }

    [System.Serializable]
    public sealed class TransitionRoomSpecialEntry
    {
        /// <summary>
        /// Copied into the roll state's EntryId, so Ids should be unique to identify the chosen
        /// entry later.
        /// </summary>
        [field: SerializeField] public string Id { get; private set; }
        /// <summary>
        /// Disabled entries are never candidates, whatever their conditions.
        /// </summary>
        [field: SerializeField] public bool Enabled { get; private set; } = true;
        [field: SerializeField] public TransitionRoomSpecialSpawnKind SpawnKind { get; private set; }
        /// <summary>
        /// Weights are relative to the other candidates in the same roll, and a weight of 0
        /// excludes the entry.
        /// </summary>
        [field: SerializeField, Min(0f)] public float Weight { get; private set; } = 1f;
        [field: SerializeField] public PoolType PoolType { get; private set; } = PoolType.Item;
        [field: SerializeField] public AssetReferenceT<GameObject> Prefab { get; private set; }
        /// <summary>
        /// When false, price fields are not checked when choosing candidates.
        /// </summary>
        [field: SerializeField] public bool RequiresAffordable { get; private set; } = true;

        [field: SerializeField]
        public List<TransitionRoomSpecialResourcePrice> BasePriceOverride { get; private set; }
            = new List<TransitionRoomSpecialResourcePrice>();

        /// <summary>
        /// A fraction of max health. A value of 0 means no health price.
        /// </summary>
        [field: SerializeField, Range(0f, 1f)]
        public float HealthPercentPriceOverride { get; private set; }

        /// <summary>
        /// Defaults to All, the first enum member.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("All 表示全部条件满足；Any 表示任一条件满足。空条件始终通过。")]
        public TransitionRoomSpecialConditionLogic ConditionLogic { get; private set; }

        [field: SerializeField]
        public List<TransitionRoomSpecialCondition> Conditions { get; private set; }
            = new List<TransitionRoomSpecialCondition>();

        public bool HasValidPrefab => Prefab != null && Prefab.RuntimeKeyIsValid();
        public string PrefabAssetGuid => Prefab?.AssetGUID;
        /// <summary>
        /// True when a health price or at least one resource price is set, whatever the individual
        /// amounts are.
        /// </summary>
        public bool HasPriceOverride => HealthPercentPriceOverride > 0f || (BasePriceOverride != null && BasePriceOverride.Count > 0);
    }

    public enum TransitionRoomSpecialConditionLogic
    {
        All,
        Any
    }

    public enum TransitionRoomSpecialConditionType
    {
        Always,
        HpPercentLessOrEqual,
        HpPercentGreaterOrEqual,
        ResourceAtLeast,
        ResourceAtMost,
        CardCountAtLeast,
        RelicCountAtLeast,
        WeaponCountAtLeast,
        NumericComparison
    }

    public enum TransitionRoomSpecialNumericSource
    {
        HealthPercent,
        CurrentHealth,
        MaxHealth,
        ResourceAmount,
        CardCount,
        RelicCount,
        WeaponCount
    }

    public enum TransitionRoomSpecialSpawnKind
    {
        Pickup,
        SpawnerPrefab,
        SelfContainedBlockPrefab
    }

    /// <summary>
    /// A read-only view of player state for one roll. Nothing in the resolver changes it.
    /// </summary>
    public readonly struct TransitionRoomSpecialPlayerSnapshot
    {
        public float HealthPercent { get; }
        public float CurrentHealth { get; }
        public float MaxHealth { get; }
        public IReadOnlyDictionary<ResourceType, int> Resources { get; }
        public int CardCount { get; }
        public int RelicCount { get; }
        public int WeaponCount { get; }

        public TransitionRoomSpecialPlayerSnapshot(float healthPercent, IReadOnlyDictionary<ResourceType, int> resources,
            int cardCount, int relicCount, int weaponCount, float currentHealth, float maxHealth)
        {
            HealthPercent = healthPercent;
            Resources = resources;
            CardCount = cardCount;
            RelicCount = relicCount;
            WeaponCount = weaponCount;
            CurrentHealth = currentHealth;
            MaxHealth = maxHealth;
        }

        public int GetResource(ResourceType resourceType)
        {
            // A missing dictionary or an absent key reads as 0, so conditions and prices never
            // fail on an absent resource.
            return Resources != null && Resources.TryGetValue(resourceType, out int amount)
                ? amount
                : 0;
        }
    }

    public readonly struct TransitionRoomSpecialRollResult
    {
        public bool ShouldSpawn { get; }
        public TransitionRoomSpecialEntry Entry { get; }
        public int SpawnPointIndex { get; }

        public TransitionRoomSpecialRollResult(
            bool shouldSpawn,
            TransitionRoomSpecialEntry entry,
            int spawnPointIndex)
        {
            ShouldSpawn = shouldSpawn;
            Entry = entry;
            SpawnPointIndex = spawnPointIndex;
        }

        /// <summary>
        /// No spawn, no entry and index -1. A new value is built on each access.
        /// </summary>
        public static TransitionRoomSpecialRollResult None => new TransitionRoomSpecialRollResult(false, null, -1);
    }

    [System.Serializable]
    public struct TransitionRoomSpecialRollState
    {
        public bool Rolled;
        public bool RolledNone;
        public string EntryId;
        public int SpawnPointIndex;

        /// <summary>
        /// This differs from default(TransitionRoomSpecialRollState), which would have a null
        /// EntryId and SpawnPointIndex 0, so use this property to mark an unrolled room.
        /// </summary>
        public static TransitionRoomSpecialRollState Unrolled => new TransitionRoomSpecialRollState
        {
            Rolled = false,
            RolledNone = false,
            EntryId = string.Empty,
            SpawnPointIndex = -1
        };

        /// <summary>
        /// Any result without a spawn or without an entry is recorded as rolled-none with index -1.
        /// Otherwise the entry Id and spawn index are copied, and Rolled is true in both cases.
        /// </summary>
        public static TransitionRoomSpecialRollState FromResult(TransitionRoomSpecialRollResult result)
        {
            if (!result.ShouldSpawn || result.Entry == null)
            {
                return new TransitionRoomSpecialRollState
                {
                    Rolled = true,
                    RolledNone = true,
                    EntryId = string.Empty,
                    SpawnPointIndex = -1
                };
            }

            return new TransitionRoomSpecialRollState
            {
                Rolled = true,
                RolledNone = false,
                EntryId = result.Entry.Id,
                SpawnPointIndex = result.SpawnPointIndex
            };
        }
    }
}
