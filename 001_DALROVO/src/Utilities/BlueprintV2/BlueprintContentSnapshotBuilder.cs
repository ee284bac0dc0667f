/*
 * Turns a LevelConfig and an EndlessConfig into a BlueprintContentSnapshot made of flat arrays.
 * Each dictionary is sorted before it is flattened, string keys by ordinal comparison and enum
 * keys by their integer value, so the arrays come out in the same order whatever order the
 * dictionaries enumerate in. A null dictionary or nested collection yields an empty result rather
 * than an exception. Build drives the work, BuildVariants and the two Flatten helpers turn nested
 * level and variant catalogs into rows, and GetRoomType fills in room types by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALROVO.Utilities.BlueprintV2
{
    public static class BlueprintContentSnapshotBuilder
    {
        public static BlueprintContentSnapshot Build(
            LevelConfig levelConfig,
            EndlessConfig endlessConfig,
            SelectedWeeklyRuleSet selectedWeeklyRules)
        {
            // Both configs are required; selectedWeeklyRules is not checked and reaches the
            // snapshot as given.
            if (levelConfig == null)
            {
                throw new ArgumentNullException(nameof(levelConfig));
            }

            if (endlessConfig == null)
            {
                throw new ArgumentNullException(nameof(endlessConfig));
            }

            // Ordinal ordering compares raw char codes, so it ignores the current culture; for
            // example "B" sorts before "a".
            var rooms = (levelConfig.RoomNameToType ?? new Dictionary<string, RoomType>())
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new BlueprintRoomDefinition(pair.Key, pair.Value))
                .ToArray();

            // Enum keys are cast to int, so the order follows the declared numeric values.
            var roomCooldowns = (levelConfig.RoomCD ?? new Dictionary<RoomType, int>())
                .OrderBy(pair => (int)pair.Key)
                .Select(pair => new BlueprintRoomCooldown(pair.Key, pair.Value))
                .ToArray();

            var rewardWeights = (levelConfig.RewardWeight ?? new Dictionary<RewardType, float>())
                .OrderBy(pair => (int)pair.Key)
                .Select(pair => new BlueprintRewardWeight(pair.Key, pair.Value))
                .ToArray();

            var startRooms = (levelConfig.StartRooms ?? new Dictionary<LevelType, string>())
                .OrderBy(pair => (int)pair.Key)
                .Select(pair => new BlueprintStartRoom(pair.Key, pair.Value))
                .ToArray();

            var levelTransitions = (levelConfig.LastLevelRooms ?? new Dictionary<string, LevelType>())
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new BlueprintLevelTransition(pair.Key, pair.Value))
                .ToArray();

            var uniqueRooms = (levelConfig.UniqueRoom ?? new Dictionary<RoomType, string>())
                .OrderBy(pair => (int)pair.Key)
                .Select(pair => new BlueprintUniqueRoom(pair.Key, pair.Value))
                .ToArray();

            // The room type is found by name in RoomNameToType; a name missing there is recorded
            // as Battle.
            var specialRooms = (levelConfig.SpecialRooms ?? new Dictionary<string, SpecialRoomInfo>())
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new BlueprintSpecialRoom(
                    pair.Key,
                    GetRoomType(levelConfig, pair.Key),
                    pair.Value.Range.Min,
                    pair.Value.Range.Max,
                    pair.Value.Weight))
                .ToArray();

            var battleRooms = FlattenBattleRooms(levelConfig.BattleRooms);
            var staticRooms = FlattenStaticRooms(levelConfig, levelConfig.StaticRooms);
            var variants = BuildVariants(levelConfig);

            // BattleReplacements is null when the config list is null, and BlueprintEndlessContent
            // then stores an empty list; otherwise this lazy Select runs when that constructor
            // copies it.
            var endless = new BlueprintEndlessContent(
                endlessConfig.CycleEndRoomName,
                endlessConfig.BattlesBetween,
                endlessConfig.InsertSequence,
                endlessConfig.BattleReplacements?.Select(entry =>
                    new BlueprintBattleReplacement(entry.RoomType, entry.Chance)));

            // The first argument is the fixed string "production"; all other values come from the
            // configs or the arrays built above.
            return new BlueprintContentSnapshot(
                "production",
                levelConfig.EnableVariantSystem,
                rooms,
                roomCooldowns,
                rewardWeights,
                startRooms,
                levelTransitions,
                uniqueRooms,
                specialRooms,
                battleRooms,
                staticRooms,
                variants,
                endless,
                selectedWeeklyRules);
        }

        /// <summary>
        /// Builds one BlueprintVariant per non-null VariantEntry, with levels in enum order and
        /// entries by ordinal VariantId. Battle rooms, start room and static rooms for an entry are
        /// each looked up in their own two-level dictionary, first by level and then by VariantId,
        /// and fall back to empty or null when either key is missing.
        /// </summary>
        private static BlueprintVariant[] BuildVariants(LevelConfig levelConfig)
        {
            if (levelConfig.LevelVariants == null)
            {
                return Array.Empty<BlueprintVariant>();
            }

            var variants = new List<BlueprintVariant>();
            foreach (var levelPair in levelConfig.LevelVariants.OrderBy(pair => (int)pair.Key))
            {
                foreach (var entry in (levelPair.Value ?? new List<VariantEntry>())
                             .Where(entry => entry != null)
                             .OrderBy(entry => entry.VariantId, StringComparer.Ordinal))
                {
                    IEnumerable<BlueprintBattleRoom> battleOverrides = Array.Empty<BlueprintBattleRoom>();
                    if (levelConfig.VariantBattleRooms != null &&
                        levelConfig.VariantBattleRooms.TryGetValue(levelPair.Key, out var variantBattleRooms) &&
                        variantBattleRooms.TryGetValue(entry.VariantId, out var battleCatalog))
                    {
                        battleOverrides = battleCatalog
                            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                            .Select(pair => new BlueprintBattleRoom(levelPair.Key, pair.Key, pair.Value));
                    }

                    // Stays null when no start room is set for this level and variant; TryGetValue
                    // also writes null on a miss.
                    string startRoom = null;
                    if (levelConfig.VariantStartRooms != null &&
                        levelConfig.VariantStartRooms.TryGetValue(levelPair.Key, out var variantStarts))
                    {
                        variantStarts.TryGetValue(entry.VariantId, out startRoom);
                    }

                    IEnumerable<BlueprintStaticRoom> staticOverrides = Array.Empty<BlueprintStaticRoom>();
                    if (levelConfig.VariantStaticRooms != null &&
                        levelConfig.VariantStaticRooms.TryGetValue(levelPair.Key, out var variantStatics) &&
                        variantStatics.TryGetValue(entry.VariantId, out var staticCatalog))
                    {
                        staticOverrides = FlattenStaticRooms(levelConfig, staticCatalog);
                    }

                    // When EligibleStepRanges is null, null rather than an empty sequence is
                    // passed on.
                    variants.Add(new BlueprintVariant(
                        levelPair.Key,
                        entry.VariantId,
                        entry.Weight,
                        entry.UseEligibleStepRanges,
                        entry.EligibleStepRanges?.Select(range => new BlueprintStepRange(range.Min, range.Max)),
                        battleOverrides,
                        startRoom,
                        staticOverrides));
                }
            }

            return variants.ToArray();
        }

        /// <summary>
        /// Produces one row per level and room name, levels in enum order and then rooms by ordinal
        /// name; a level whose inner dictionary is null adds no rows. For example {L: {"b": 2, "a":
        /// 1}} gives (L, "a", 1) then (L, "b", 2).
        /// </summary>
        private static BlueprintBattleRoom[] FlattenBattleRooms(Dictionary<LevelType, Dictionary<string, float>> source)
        {
            if (source == null)
            {
                return Array.Empty<BlueprintBattleRoom>();
            }

            return source
                .OrderBy(pair => (int)pair.Key)
                .SelectMany(levelPair => (levelPair.Value ?? new Dictionary<string, float>())
                    .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                    .Select(roomPair => new BlueprintBattleRoom(levelPair.Key, roomPair.Key, roomPair.Value)))
                .ToArray();
        }

        private static BlueprintStaticRoom[] FlattenStaticRooms(LevelConfig levelConfig,
            Dictionary<string, StaticInfo[]> source)
        {
            if (source == null)
            {
                return Array.Empty<BlueprintStaticRoom>();
            }

            // Within one room name, entries sort by ShowUpTotalRoom, then non-unique before
            // unique, then by the weight's raw float bits; for non-negative weights this bit order
            // matches numeric order, so 0.5 comes before 2.0.
            return source
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .SelectMany(pair => (pair.Value ?? Array.Empty<StaticInfo>())
                    .OrderBy(info => info.ShowUpTotalRoom)
                    .ThenBy(info => info.IsUnic ? 1 : 0)
                    .ThenBy(info => BitConverter.SingleToInt32Bits(info.Weight))
                    .Select(info => new BlueprintStaticRoom(
                        pair.Key,
                        GetRoomType(levelConfig, pair.Key),
                        info.ShowUpTotalRoom,
                        info.IsUnic,
                        info.Weight)))
                .ToArray();
        }

        /// <summary>
        /// Returns the mapped type for a room name, or RoomType.Battle when the map is null or
        /// lacks the name.
        /// </summary>
        private static RoomType GetRoomType(LevelConfig config, string roomId)
        {
            return config.RoomNameToType != null && config.RoomNameToType.TryGetValue(roomId, out var roomType)
                ? roomType
                : RoomType.Battle;
        }
    }
}
