/*
 * Serializable records that pin down a weekly tower challenge: a plan hashed as a whole, slots
 * each naming a room, spawn area, rule revisions and entity spawns, and snapshots of weapons.
 * Retry data stores the plan hash and a slot's ID, hash and room. Matches accepts it only while
 * the plan still holds that exact slot, so a regenerated plan or a changed slot invalidates the
 * retry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO
{
    [Serializable]
    public sealed class WeeklyTowerRetryData
    {
        public string PlanHash;
        public string SlotId;
        public string SlotHash;
        public string RoomId;
        public string PrimaryWeaponId;
        public string SecondaryWeaponId;

        public WeeklyTowerRetryData Copy()
        {
            // A shallow copy is enough here because every field is a string.
            return (WeeklyTowerRetryData)MemberwiseClone();
        }

        public bool Matches(WeeklyTowerChallengePlan plan)
        {
            // All comparisons are ordinal and case-sensitive. A stored empty hash never matches,
            // even against an empty plan hash. A primary weapon is required, while the secondary
            // weapon may be blank.
            return plan != null &&
                   !string.IsNullOrEmpty(PlanHash) &&
                   StringComparer.Ordinal.Equals(PlanHash, plan.PlanHash) &&
                   !string.IsNullOrWhiteSpace(PrimaryWeaponId) &&
                   !string.IsNullOrEmpty(SlotId) &&
                   plan.TryGetSlot(SlotId, out var slot) &&
                   !string.IsNullOrEmpty(SlotHash) &&
                   StringComparer.Ordinal.Equals(SlotHash, slot.SlotHash) &&
                   !string.IsNullOrEmpty(RoomId) &&
                   StringComparer.Ordinal.Equals(RoomId, slot.RoomId);
        }
    }

    [Serializable]
    public sealed class WeeklyTowerChallengePlan
    {
        public int SchemaVersion;
        public int ProfileVersion;
        public string RulesetRevision;
        public long CycleStartUtcTicks;
        public uint CycleSeed;
        public List<WeeklyTowerChallengeSlotSnapshot> Slots = new List<WeeklyTowerChallengeSlotSnapshot>();
        public string PlanHash;

        public bool Validate(out string error)
        {
            return WeeklyTowerChallengePlanBuilder.Validate(this, out error);
        }

        public bool TryGetSlot(string slotId, out WeeklyTowerChallengeSlotSnapshot slot)
        {
            // Returns the first slot whose ID matches exactly. A null Slots list or null entries
            // give false rather than throwing.
            slot = Slots?.FirstOrDefault(value =>
                value != null && StringComparer.Ordinal.Equals(value.SlotId, slotId));
            return slot != null;
        }
    }

    [Serializable]
    public sealed class WeeklyTowerWeaponSnapshot
    {
        public string WeaponId;
        public ItemRarity WeaponRarity;
        public int WeaponEnhancementLevel;

        public WeeklyTowerWeaponSnapshot Copy()
        {
            return new WeeklyTowerWeaponSnapshot
            {
                WeaponId = WeaponId,
                WeaponRarity = WeaponRarity,
                WeaponEnhancementLevel = WeaponEnhancementLevel
            };
        }
    }

    [Serializable]
    public sealed class WeeklyTowerChallengeSlotSnapshot
    {
        public int SlotNumber;
        public string SlotId;
        public int FloorRevision;
        public string RoomId;
        public Rect SpawnArea;
        public string EntityRuleId;
        public int EntityRuleRevision;
        public int SpawnLayoutVersion;
        public uint SpawnLayoutSeed;
        public string SlotHash;
        public List<WeeklyTowerRuleSnapshot> Rules = new List<WeeklyTowerRuleSnapshot>();
        public List<WeeklyTowerEntitySpawnSnapshot> EntitySpawns = new List<WeeklyTowerEntitySpawnSnapshot>();
    }

    [Serializable]
    public sealed class WeeklyTowerRuleSnapshot
    {
        public string RuleId;
        public int Revision;
        public string ParameterHash;
    }

    [Serializable]
    public sealed class WeeklyTowerEntitySpawnSnapshot
    {
        public int SpawnIndex;
        public string EntityId;
    }
}
