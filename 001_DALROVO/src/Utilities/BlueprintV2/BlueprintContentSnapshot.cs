/*
 * Bundles every input the blueprint generator needs into one object fixed at construction. The
 * constructor copies each row sequence into its own array, so later edits to the source
 * collections are not seen and a null sequence becomes an empty list. A null content set id
 * becomes an empty string, and a null endless section becomes an empty BlueprintEndlessContent.
 * The selected weekly rules are kept as the reference passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALROVO.Utilities.BlueprintV2
{
    public sealed class BlueprintContentSnapshot
    {
        public BlueprintContentSnapshot(string contentSetId, bool enableVariants,
            IEnumerable<BlueprintRoomDefinition> rooms,
            IEnumerable<BlueprintRoomCooldown> roomCooldowns,
            IEnumerable<BlueprintRewardWeight> rewardWeights,
            IEnumerable<BlueprintStartRoom> startRooms,
            IEnumerable<BlueprintLevelTransition> levelTransitions,
            IEnumerable<BlueprintUniqueRoom> uniqueRooms,
            IEnumerable<BlueprintSpecialRoom> specialRooms,
            IEnumerable<BlueprintBattleRoom> battleRooms,
            IEnumerable<BlueprintStaticRoom> staticRooms,
            IEnumerable<BlueprintVariant> variants,
            BlueprintEndlessContent endless,
            SelectedWeeklyRuleSet selectedWeeklyRules)
        {
            // Readers can rely on a non-null id; null and empty input both end up as the empty
            // string.
            ContentSetId = contentSetId ?? string.Empty;
            EnableVariants = enableVariants;
            Rooms = Copy(rooms);
            RoomCooldowns = Copy(roomCooldowns);
            RewardWeights = Copy(rewardWeights);
            StartRooms = Copy(startRooms);
            LevelTransitions = Copy(levelTransitions);
            UniqueRooms = Copy(uniqueRooms);
            SpecialRooms = Copy(specialRooms);
            BattleRooms = Copy(battleRooms);
            StaticRooms = Copy(staticRooms);
            Variants = Copy(variants);
            // The fallback is built from null, zero and empty arrays, so readers of Endless need
            // no null check.
            Endless = endless ?? new BlueprintEndlessContent(null, 0, Array.Empty<RoomType>(), Array.Empty<BlueprintBattleReplacement>());
            SelectedWeeklyRules = selectedWeeklyRules;
        }

        public string ContentSetId { get; }
        public bool EnableVariants { get; }
        public IReadOnlyList<BlueprintRoomDefinition> Rooms { get; }
        public IReadOnlyList<BlueprintRoomCooldown> RoomCooldowns { get; }
        public IReadOnlyList<BlueprintRewardWeight> RewardWeights { get; }
        public IReadOnlyList<BlueprintStartRoom> StartRooms { get; }
        public IReadOnlyList<BlueprintLevelTransition> LevelTransitions { get; }
        public IReadOnlyList<BlueprintUniqueRoom> UniqueRooms { get; }
        public IReadOnlyList<BlueprintSpecialRoom> SpecialRooms { get; }
        public IReadOnlyList<BlueprintBattleRoom> BattleRooms { get; }
        public IReadOnlyList<BlueprintStaticRoom> StaticRooms { get; }
        public IReadOnlyList<BlueprintVariant> Variants { get; }
        public BlueprintEndlessContent Endless { get; }
        public SelectedWeeklyRuleSet SelectedWeeklyRules { get; }

        /// <summary>
        /// Returns a cached empty array for null and a fresh array otherwise, the same rule as
        /// BlueprintVariant's helper.
        /// </summary>
        private static T[] Copy<T>(IEnumerable<T> values)
        {
            return values == null ? Array.Empty<T>() : values.ToArray();
        }
    }
}
