/*
 * An immutable value holding every criterion a dialogue entry is checked against: its identity as
 * a data name plus start ID, reuse and reaction flags, a priority, prerequisite IDs, and optional
 * gates on relationship, level progress, run totals, owned weapons, cards, talents and resources,
 * a stat comparison, another actor's relationship and killers. The single constructor sets all
 * fields, and none can be reassigned afterward, so a different condition needs a new instance.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DALROVO.AbilitySystem;
using DALROVO.Item;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DALROVO
{
    /// <summary>
    /// As a readonly struct the fields cannot be reassigned, but the array and dictionary fields
    /// still point at shared objects, so every copy sees any change made to their contents.
    /// </summary>
    public readonly struct DialogueCondition
    {
        #region 核心字段
        public readonly string DataName;
        public readonly int StartID;
        public readonly bool Persistent;
        public readonly bool IsReaction;
        public readonly int Priority;
        public readonly int[] Preconditions;
        #endregion

        #region 条件优化字段
        public readonly int Relationship;
        public readonly bool CheckProgress;
        public readonly LevelType LevelProgress;
        public readonly int LevelRoomProgress;
        public readonly int TotalDeathTime;
        public readonly int TotalFinishTime;
        public readonly int TotalRoomCount;
        [SerializeField, SearchableString("GetWeaponIdOptions", typeof(POBUtilities.WeaponIdSelection))] public readonly string[] WeaponIds;
        [SerializeField] public readonly CardDataSO[] CardData;
        [SerializeField] public readonly TalentDataSO[] TalentData;
        /// <summary>
        /// Maps each resource type to an amount; it is stored exactly as passed and can be null.
        /// </summary>
        [SerializeField] public readonly Dictionary<ResourceType, int> Resources;
        public readonly bool CheckStats;
        public readonly ComparisonType ComparisonType;
        public readonly StatType StatType;
        public readonly bool IsPercentage; // true表示百分比阈值，false表示固定值阈值
        public readonly float StatThreshold;
        public readonly string OtherActor;
        public readonly int OtherRelationship;
        public readonly string[] Killer;
        #endregion

        /// <summary>
        /// Parameters map one-to-one, in order, onto the fields; many neighbours share a type
        /// (several ints, several string arrays), so swapping two positional arguments such as
        /// totalDeathTime and totalFinishTime still compiles.
        /// </summary>
        public DialogueCondition(
            string dataName,
            int startID,
            bool persistent,
            bool isReaction,
            int priority,
            int[] preconditions,
            int relationship,
            bool checkProgress,
            LevelType levelProgress,
            int levelRoomProgress,
            int totalDeathTime,
            int totalFinishTime,
            int totalRoomCount,
            string[] weaponIds,
            CardDataSO[] cardData,
            TalentDataSO[] talentData,
            Dictionary<ResourceType, int> resources,
            bool checkStats,
            ComparisonType comparisonType,
            StatType statType,
            bool isPercentage,
            float statThreshold,
            string otherActor, int otherRelationship, string[] killer)
        {
            DataName = dataName;
            StartID = startID;
            Persistent = persistent;
            IsReaction = isReaction;
            Priority = priority;
            Preconditions = preconditions;
            Relationship = relationship;
            CheckProgress = checkProgress;
            LevelProgress = levelProgress;
            LevelRoomProgress = levelRoomProgress;
            TotalDeathTime = totalDeathTime;
            TotalFinishTime = totalFinishTime;
            TotalRoomCount = totalRoomCount;
            // A null weapon list becomes an empty array so readers can iterate it directly;
            // Preconditions, CardData, TalentData, Killer and Resources get no such default and
            // keep a null if one is passed.
            WeaponIds = weaponIds ?? Array.Empty<string>();
            CardData = cardData;
            TalentData = talentData;
            Resources = resources;
            CheckStats = checkStats;
            ComparisonType = comparisonType;
            StatType = statType;
            IsPercentage = isPercentage;
            StatThreshold = statThreshold;
            OtherActor = otherActor;
            OtherRelationship = otherRelationship;
            Killer = killer;
        }

        /// <summary>
        /// Builds a label from the identity fields, for example DataName "Guard" with StartID 12
        /// gives "Guard (ID: 12)".
        /// </summary>
        private string GroupName => $"{DataName} (ID: {StartID})";
    }
}
