/*
 * Defines the immutable value rows that the blueprint generator reads: rooms with their types,
 * cooldowns, reward weights, start rooms, level transitions, and the special, battle, static and
 * variant entries. Each struct only stores its constructor arguments in readonly fields, so a row
 * can't change once built. BlueprintVariant is a class instead: it copies its sequences into
 * arrays when constructed, so later edits to the caller's collections don't reach it, and a null
 * sequence becomes an empty list.
 */
using System.Collections.Generic;

namespace DALROVO.Utilities.BlueprintV2
{
    // Source-independent value rows keep ScriptableObject lifetimes outside generation.
    public readonly struct BlueprintRoomDefinition
    {
        /// <summary>
        /// Stored exactly as passed, with no null or range checks; a default instance carries a
        /// null RoomId and the enum's zero value.
        /// </summary>
        public readonly string RoomId;
        public readonly RoomType RoomType;

        public BlueprintRoomDefinition(string roomId, RoomType roomType)
        {
            RoomId = roomId;
            RoomType = roomType;
        }
    }

    public readonly struct BlueprintRoomCooldown
    {
        public readonly RoomType RoomType;
        /// <summary>
        /// Kept as given with no clamping, so zero or negative values reach whichever code reads
        /// the cooldown.
        /// </summary>
        public readonly int Cooldown;

        public BlueprintRoomCooldown(RoomType roomType, int cooldown)
        {
            RoomType = roomType;
            Cooldown = cooldown;
        }
    }

    public readonly struct BlueprintRewardWeight
    {
        public readonly RewardType Reward;
        /// <summary>
        /// A relative weight stored unvalidated; nothing here normalises it against other rows.
        /// </summary>
        public readonly float Weight;

        public BlueprintRewardWeight(RewardType reward, float weight)
        {
            Reward = reward;
            Weight = weight;
        }
    }

    public readonly struct BlueprintStartRoom
    {
        public readonly LevelType Level;
        public readonly string RoomId;

        public BlueprintStartRoom(LevelType level, string roomId)
        {
            Level = level;
            RoomId = roomId;
        }
    }

    public readonly struct BlueprintLevelTransition
    {
        public readonly string RoomId;
        public readonly LevelType NextLevel;

        public BlueprintLevelTransition(string roomId, LevelType nextLevel)
        {
            RoomId = roomId;
            NextLevel = nextLevel;
        }
    }

    public readonly struct BlueprintUniqueRoom
    {
        public readonly RoomType RoomType;
        public readonly string RoomId;

        public BlueprintUniqueRoom(RoomType roomType, string roomId)
        {
            RoomType = roomType;
            RoomId = roomId;
        }
    }

    public readonly struct BlueprintSpecialRoom
    {
        public readonly string RoomId;
        public readonly RoomType RoomType;
        /// <summary>
        /// The pair is stored as given; nothing here checks that RangeMin is at most RangeMax.
        /// </summary>
        public readonly int RangeMin;
        public readonly int RangeMax;
        public readonly float Weight;

        public BlueprintSpecialRoom(string roomId, RoomType roomType, int rangeMin, int rangeMax,
            float weight)
        {
            RoomId = roomId;
            RoomType = roomType;
            RangeMin = rangeMin;
            RangeMax = rangeMax;
            Weight = weight;
        }
    }

    public readonly struct BlueprintBattleRoom
    {
        public readonly LevelType Level;
        public readonly string RoomId;
        public readonly float Weight;

        public BlueprintBattleRoom(LevelType level, string roomId, float weight)
        {
            Level = level;
            RoomId = roomId;
            Weight = weight;
        }
    }

    public readonly struct BlueprintStaticRoom
    {
        public readonly string RoomId;
        public readonly RoomType RoomType;
        /// <summary>
        /// Taken as given, with no conversion between zero-based and one-based counting in this
        /// struct.
        /// </summary>
        public readonly int GlobalStep;
        public readonly bool SingleDoor;
        public readonly float Weight;

        public BlueprintStaticRoom(string roomId, RoomType roomType, int globalStep, bool singleDoor,
            float weight)
        {
            RoomId = roomId;
            RoomType = roomType;
            GlobalStep = globalStep;
            SingleDoor = singleDoor;
            Weight = weight;
        }
    }

    public sealed class BlueprintVariant
    {
        /// <summary>
        /// Every sequence argument is enumerated once, here, into a fresh array, so a lazy sequence
        /// runs at construction time; the string arguments may stay null.
        /// </summary>
        public BlueprintVariant(LevelType level, string variantId, float weight,
            bool useEligibleStepRanges,
            IEnumerable<BlueprintStepRange> eligibleStepRanges,
            IEnumerable<BlueprintBattleRoom> battleRooms, string startRoomId,
            IEnumerable<BlueprintStaticRoom> staticRooms)
        {
            Level = level;
            VariantId = variantId;
            Weight = weight;
            // The flag is stored apart from the ranges, which are copied whether or not it is set.
            UseEligibleStepRanges = useEligibleStepRanges;
            EligibleStepRanges = Copy(eligibleStepRanges);
            BattleRooms = Copy(battleRooms);
            StartRoomId = startRoomId;
            StaticRooms = Copy(staticRooms);
        }

        public LevelType Level { get; }
        public string VariantId { get; }
        public float Weight { get; }
        public bool UseEligibleStepRanges { get; }
        public IReadOnlyList<BlueprintStepRange> EligibleStepRanges { get; }
        public IReadOnlyList<BlueprintBattleRoom> BattleRooms { get; }
        public string StartRoomId { get; }
        public IReadOnlyList<BlueprintStaticRoom> StaticRooms { get; }

        /// <summary>
        /// Materialising into an array snapshots the source, and the IReadOnlyList properties offer
        /// no add or remove.
        /// </summary>
        private static T[] Copy<T>(IEnumerable<T> values) => values != null
            ? System.Linq.Enumerable.ToArray(values)
            : System.Array.Empty<T>();
    }
}
