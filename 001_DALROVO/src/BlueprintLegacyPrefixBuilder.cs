/*
 * Turns a legacy level save and a content snapshot into a hashed run prefix, and converts that
 * prefix to and from a serializable snapshot. Build checks the save and its selected doors against
 * the content room catalog. It then rebuilds the ordered list of rooms entered, derives cooldown
 * eligibility steps from them, and gathers known variant decisions before hashing the result.
 * Capture flattens a prefix into snapshot lists. Restore rebuilds a prefix from those lists and
 * accepts it only if ComputePrefixHash reproduces the stored hash. Every input problem in Build
 * and Restore is returned as a failure result rather than thrown, except checked-arithmetic
 * overflow in Build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using DALROVO.Utilities;
using DALROVO.Utilities.BlueprintV2;
using TALVOLIX;

namespace DALROVO
{
    public static class BlueprintLegacyPrefixBuilder
    {
        /// <summary>
        /// Validation runs in order (null inputs, seed, cursor, room catalog, current room,
        /// selected doors), and the first problem found is returned as a failure. The decoded raw
        /// seed goes only into the result and never into the prefix or its hash.
        /// </summary>
        public static LegacyPrefixBuildResult Build(
            LevelSaveData save,
            BlueprintContentSnapshot content)
        {
            if (save == null || content == null)
            {
                return LegacyPrefixBuildResult.Failure(
                    LegacyPrefixBuildError.InvalidSave,
                    "Save and content snapshot are required.");
            }
            if (!TALVOLIXSeedUtility.TryDecode(save.saveSeed, out var rawSeed))
            {
                return LegacyPrefixBuildResult.Failure(LegacyPrefixBuildError.InvalidSeed, "Legacy save seed is invalid.");
            }
            // The total room count must be at least 1, the level room count cannot be negative,
            // and the level must be a defined LevelType value.
            if (save.saveTotalRoomCount <= 0 || save.saveLevelRoomCount < 0 ||
                !Enum.IsDefined(typeof(LevelType), save.saveLevel))
            {
                return LegacyPrefixBuildResult.Failure(
                    LegacyPrefixBuildError.InvalidCursor,
                    "Legacy save cursor is invalid.");
            }

            Dictionary<string, RoomType> roomTypes;
            try
            {
                // ToDictionary throws on a duplicate room ID, so a catalog that lists one ID twice
                // is reported as an invalid save instead of being silently deduplicated.
                roomTypes = content.Rooms.ToDictionary(
                    static room => room.RoomId,
                    static room => room.RoomType,
                    StringComparer.Ordinal);
            }
            catch (Exception error)
            {
                return LegacyPrefixBuildResult.Failure(
                    LegacyPrefixBuildError.InvalidSave,
                    "Content room catalog is invalid: " + error.Message);
            }
            if (string.IsNullOrEmpty(save.saveRoomName) || !roomTypes.ContainsKey(save.saveRoomName))
            {
                return LegacyPrefixBuildResult.Failure(
                    LegacyPrefixBuildError.UnknownRoom,
                    "Current room is unknown: " + (save.saveRoomName ?? "<null>"));
            }
            var currentRoomType = roomTypes[save.saveRoomName];
            // Only steps 0 through saveTotalRoomCount - 1 are kept, and they are sorted ascending.
            // Later code relies on this order: the last-visit-wins cooldown pass and the index
            // check in IsCompletePrefix both depend on it.
            var selected = (save.saveSelectedDoors ?? new Dictionary<int, DoorInfo>())
                .Where(pair => pair.Key >= 0 && pair.Key < save.saveTotalRoomCount)
                .OrderBy(static pair => pair.Key)
                .ToArray();
            foreach (var selectedDoorPair in selected)
            {
                RoomType selectedRoomType;
                // A door is accepted when its room exists and its stored type matches the catalog.
                // It is also accepted when the stored type is CycleEndRoom, or when it is the one
                // renamed type pair that IsKnownLegacyRoomTypeMigration allows.
                if (selectedDoorPair.Value == null || string.IsNullOrEmpty(selectedDoorPair.Value.RoomName) ||
                    !roomTypes.TryGetValue(selectedDoorPair.Value.RoomName, out selectedRoomType) ||
                    (selectedRoomType != selectedDoorPair.Value.RoomType &&
                     selectedDoorPair.Value.RoomType != RoomType.CycleEndRoom &&
                     !IsKnownLegacyRoomTypeMigration(
                         selectedDoorPair.Value.RoomName,
                         selectedDoorPair.Value.RoomType,
                         selectedRoomType)))
                {
                    return LegacyPrefixBuildResult.Failure(
                        LegacyPrefixBuildError.UnknownRoom,
                        $"Selected door at step {selectedDoorPair.Key} references an unknown or mismatched room.");
                }
                // The door at step saveTotalRoomCount - 1 becomes global step saveTotalRoomCount,
                // which is the room the save sits in. So it must name the current room, unless the
                // current room is a transition room.
                if (selectedDoorPair.Key == save.saveTotalRoomCount - 1 &&
                    !StringComparer.Ordinal.Equals(selectedDoorPair.Value.RoomName, save.saveRoomName) &&
                    currentRoomType != RoomType.TransitionRoom)
                {
                    return LegacyPrefixBuildResult.Failure(
                        LegacyPrefixBuildError.InvalidSave,
                        "The incoming selected door does not match the current room.");
                }
            }

            var knownRooms = new List<KnownRoom>();

            // The first Level_1 start room is recorded as global step 1, but only if the catalog
            // knows its ID. This keeps the roomTypes lookup in the cooldown loop from failing.
            var startRoom = content.StartRooms
                .Where(static value => value.Level == LevelType.Level_1)
                .Select(static value => (BlueprintStartRoom?)value)
                .FirstOrDefault();
            if (startRoom.HasValue && roomTypes.ContainsKey(startRoom.Value.RoomId))
            {
                knownRooms.Add(new KnownRoom(1, startRoom.Value.RoomId));
            }
            foreach (var selectedDoor in selected)
            {
                // Door keys are zero-based while global steps are one-based. For example, key 0
                // becomes step 1 and replaces the start room entry at that step.
                var globalStep = checked(selectedDoor.Key + 1);
                if (globalStep <= 1)
                {
                    knownRooms.RemoveAll(room => room.GlobalStep == globalStep);
                }
                knownRooms.RemoveAll(room => room.GlobalStep == globalStep);
                knownRooms.Add(new KnownRoom(globalStep, selectedDoor.Value.RoomName));
            }
            // The saved current room always occupies the final step saveTotalRoomCount. It
            // overwrites any door entry at that step or is appended, and the sort keeps the steps
            // ascending.
            knownRooms.RemoveAll(room => room.GlobalStep > save.saveTotalRoomCount);
            var current = new KnownRoom(save.saveTotalRoomCount, save.saveRoomName);
            var currentIndex = knownRooms.FindIndex(room => room.GlobalStep == current.GlobalStep);
            if (currentIndex >= 0)
            {
                knownRooms[currentIndex] = current;
            }
            else
            {
                knownRooms.Add(current);
            }
            knownRooms.Sort((left, right) => left.GlobalStep.CompareTo(right.GlobalStep));

            // Door indices are not kept in a legacy save, so each coordinate records only the
            // step, with door index 0.
            var selectedCoordinates = selected
                .Select(static pair => new SelectedDoorCoordinate(pair.Key + 1, 0))
                .ToArray();
            var typeEligibility = new Dictionary<RoomType, int>();
            var roomIdEligibility = new Dictionary<string, int>(StringComparer.Ordinal);
            // When a room type has several cooldown entries, the last one wins, and negative
            // cooldowns are clamped to 0 so the loop below skips them.
            var roomTypeCooldowns = content.RoomCooldowns
                .GroupBy(static value => value.RoomType)
                .ToDictionary(
                    static group => group.Key,
                    static group => Math.Max(0, group.Last().Cooldown));

            // Reconstruct the exact lockout only from certified room entries; never infer it
            // from final room contents or seeds.
            foreach (var knownRoom in knownRooms)
            {
                // The indexer cannot miss here: every known room was checked against roomTypes
                // when it was added.
                var roomType = roomTypes[knownRoom.RoomId];
                if (!roomTypeCooldowns.TryGetValue(roomType, out var cooldown) || cooldown <= 0)
                {
                    continue;
                }
                // Rooms are visited in ascending step order, so a later visit overwrites an
                // earlier one. For example, a room entered at step 5 with cooldown 3 is eligible
                // again at step 8. An overflow throws out of Build instead of becoming a failure
                // result.
                var nextEligibleStep = checked(knownRoom.GlobalStep + cooldown);
                typeEligibility[roomType] = nextEligibleStep;
                roomIdEligibility[knownRoom.RoomId] = nextEligibleStep;
            }

            var known = new Dictionary<VariantSelectionCoordinate, string>();
            foreach (var record in save.variantDecisionRecords ?? new List<VariantDecisionRecord>())
            {
                // A record is kept only if it has a variant ID, a defined level, and an entry step
                // no later than the current step. Records for the current level are also stored
                // under the level-wide coordinate (-1, level, 0, 0).
                if (record != null && !string.IsNullOrEmpty(record.VariantId) &&
                    Enum.IsDefined(typeof(LevelType), record.LevelTypeValue) &&
                    record.EntryStep <= save.saveTotalRoomCount)
                {
                    var decision = record.ToDecision();
                    known[decision.Coordinate] = decision.VariantId;
                    if (record.LevelTypeValue == (int)save.saveLevel)
                    {
                        known[new VariantSelectionCoordinate(-1, (LevelType)record.LevelTypeValue, 0, 0)] =
                            record.VariantId;
                    }
                }
            }
            // Per-level choices cover only levels up to the current one, and they fill the
            // level-wide coordinate only where no decision record already set it. Records
            // therefore take precedence.
            foreach (var choice in save.saveVariantChoices ?? new Dictionary<int, string>())
            {
                if (!string.IsNullOrEmpty(choice.Value) &&
                    Enum.IsDefined(typeof(LevelType), choice.Key) &&
                    choice.Key <= (int)save.saveLevel)
                {
                    var coordinate = new VariantSelectionCoordinate(-1, (LevelType)choice.Key, 0, 0);
                    if (!known.ContainsKey(coordinate))
                    {
                        known[coordinate] = choice.Value;
                    }
                }
            }

            var complete = IsCompletePrefix(selected, save.saveTotalRoomCount);
            // The cycle count is clamped to at least 0 and the level room count to at least 1
            // before they enter the cursor. A save with level room count 0 therefore resumes at
            // step-in-cycle 1.
            var prefix = new LegacyRunPrefix
            {
                Completeness = complete
                    ? PrefixCompleteness.Complete
                    : PrefixCompleteness.Partial,
                ResumeCursor = new ResumeCursor(
                    save.saveTotalRoomCount,
                    Math.Max(0, save.endlessCycleCount),
                    save.saveLevel,
                    Math.Max(1, save.saveLevelRoomCount)),
                VisitedRoomIds = knownRooms.Select(static room => room.RoomId).ToArray(),
                SelectedDoors = selectedCoordinates,
                NextEligibleStepByType = typeEligibility,
                NextEligibleStepByRoomId = roomIdEligibility,
                KnownVariantDecisions = known
            };
            // The hash is computed after every other field is set. PrefixHash itself is not part
            // of the hashed data, so assigning it here does not change the value.
            prefix.PrefixHash = ComputePrefixHash(prefix);
            return new LegacyPrefixBuildResult
            {
                Success = true,
                Prefix = prefix,
                RawSeed = rawSeed,
                ErrorCode = LegacyPrefixBuildError.None
            };
        }

        /// <summary>
        /// Allows exactly one mismatch: a door saved as SafeRoom whose room "GachaRoom" is now
        /// catalogued as GamblingRoom. Every other type change is rejected by Build.
        /// </summary>
        private static bool IsKnownLegacyRoomTypeMigration(
            string roomName,
            RoomType savedType,
            RoomType currentType)
        {
            return StringComparer.Ordinal.Equals(roomName, "GachaRoom") &&
                   savedType == RoomType.SafeRoom && currentType == RoomType.GamblingRoom;
        }

        /// <summary>
        /// Copies each prefix collection into a list-based snapshot, including the already computed
        /// hash. Restore later checks the snapshot against that hash.
        /// </summary>
        internal static LegacyRunPrefixSnapshot Capture(LegacyRunPrefix prefix)
        {
            if (prefix == null)
            {
                throw new ArgumentNullException(nameof(prefix));
            }
            return new LegacyRunPrefixSnapshot
            {
                Completeness = prefix.Completeness,
                GlobalStep = prefix.ResumeCursor.GlobalStep,
                CycleIndex = prefix.ResumeCursor.CycleIndex,
                LevelIndex = prefix.ResumeCursor.LevelIndex,
                StepInCycle = prefix.ResumeCursor.StepInCycle,
                VisitedRoomIds = prefix.VisitedRoomIds.ToList(),
                SelectedDoors = prefix.SelectedDoors.Select(static value => new SelectedDoorSnapshot
                {
                    GlobalStep = value.GlobalStep,
                    DoorIndex = value.DoorIndex
                }).ToList(),
                TypeEligibility = prefix.NextEligibleStepByType.Select(static pair => new RoomTypeEligibilitySnapshot
                {
                    RoomTypeValue = (int)pair.Key,
                    NextEligibleStep = pair.Value
                }).ToList(),
                RoomEligibility = prefix.NextEligibleStepByRoomId.Select(static pair => new RoomEligibilitySnapshot
                {
                    RoomId = pair.Key,
                    NextEligibleStep = pair.Value
                }).ToList(),
                KnownVariantDecisions = prefix.KnownVariantDecisions.Select(static pair =>
                    VariantDecisionRecord.FromDecision(new VariantDecision(pair.Key, pair.Value))).ToList(),
                PrefixHash = prefix.PrefixHash
            };
        }

        /// <summary>
        /// Any exception during the rebuild is turned into an InvalidSave failure. That covers an
        /// undefined level, duplicate keys in ToDictionary, and a hash mismatch. A successful
        /// result leaves RawSeed unset.
        /// </summary>
        internal static LegacyPrefixBuildResult Restore(LegacyRunPrefixSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return LegacyPrefixBuildResult.Failure(
                    LegacyPrefixBuildError.InvalidSave,
                    "The certified migration-prefix snapshot is missing.");
            }
            try
            {
                // Missing snapshot lists become empty collections. If the stored hash was computed
                // over non-empty data, the check below then rejects the snapshot.
                if (!Enum.IsDefined(typeof(LevelType), snapshot.LevelIndex))
                {
                    throw new InvalidOperationException("The migration-prefix level is invalid.");
                }
                var prefix = new LegacyRunPrefix
                {
                    Completeness = snapshot.Completeness,
                    ResumeCursor = new ResumeCursor(
                        snapshot.GlobalStep,
                        snapshot.CycleIndex,
                        snapshot.LevelIndex,
                        snapshot.StepInCycle),
                    VisitedRoomIds = (snapshot.VisitedRoomIds ?? new List<string>()).ToArray(),
                    SelectedDoors = (snapshot.SelectedDoors ?? new List<SelectedDoorSnapshot>())
                        .Select(static value => new SelectedDoorCoordinate(value.GlobalStep, value.DoorIndex))
                        .ToArray(),
                    NextEligibleStepByType = (snapshot.TypeEligibility ?? new List<RoomTypeEligibilitySnapshot>())
                        .ToDictionary(static value => (RoomType)value.RoomTypeValue,
                            static value => value.NextEligibleStep),
                    NextEligibleStepByRoomId = (snapshot.RoomEligibility ?? new List<RoomEligibilitySnapshot>())
                        .ToDictionary(static value => value.RoomId, static value => value.NextEligibleStep,
                            StringComparer.Ordinal),
                    KnownVariantDecisions = (snapshot.KnownVariantDecisions ?? new List<VariantDecisionRecord>())
                        .ToDictionary(static value => value.ToDecision().Coordinate,
                            static value => value.VariantId),
                    PrefixHash = snapshot.PrefixHash
                };
                // The frozen hash proves the exact prefix snapshot was not edited.
                var hash = ComputePrefixHash(prefix);
                // Recomputing the hash over the rebuilt prefix means that any edit to a step,
                // room, eligibility or decision changes the hash and causes rejection.
                if (!StringComparer.Ordinal.Equals(hash, snapshot.PrefixHash))
                {
                    throw new InvalidOperationException("The migration-prefix snapshot hash is invalid.");
                }
                return new LegacyPrefixBuildResult
                {
                    Success = true,
                    Prefix = prefix,
                    ErrorCode = LegacyPrefixBuildError.None
                };
            }
            catch (Exception error)
            {
                return LegacyPrefixBuildResult.Failure(
                    LegacyPrefixBuildError.InvalidSave,
                    "The certified migration-prefix snapshot is invalid: " + error.Message);
            }
        }

        /// <summary>
        /// The prefix counts as complete when there is at most one room, or when the selected keys
        /// are exactly 1 through totalRoomCount - 1 in order. For example, a total of 4 needs keys
        /// 1, 2 and 3.
        /// </summary>
        private static bool IsCompletePrefix(
            IReadOnlyList<KeyValuePair<int, DoorInfo>> selected,
            int totalRoomCount)
        {
            if (totalRoomCount <= 1)
            {
                return true;
            }
            if (selected.Count != totalRoomCount - 1)
            {
                return false;
            }
            for (var index = 0; index < selected.Count; index++)
            {
                if (selected[index].Key != index + 1)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes every field except PrefixHash in a fixed layout: a version tag string, then the
        /// cursor, then each collection preceded by its count. It returns the SHA-256 digest as 64
        /// lowercase hex characters.
        /// </summary>
        internal static string ComputePrefixHash(LegacyRunPrefix prefix)
        {
            var writer = new BlueprintCanonicalWriter();
            writer.WriteString("POB-LEGACY-PREFIX-V1");
            writer.WriteInt32((int)prefix.Completeness);
            writer.WriteInt32(prefix.ResumeCursor.GlobalStep);
            writer.WriteInt32(prefix.ResumeCursor.CycleIndex);
            writer.WriteInt32(prefix.ResumeCursor.LevelIndex);
            writer.WriteInt32(prefix.ResumeCursor.StepInCycle);
            writer.WriteInt32(prefix.VisitedRoomIds.Count);
            // Visited rooms are hashed in list order, so reordering them changes the hash even
            // when the set of rooms is the same.
            foreach (var roomId in prefix.VisitedRoomIds)
            {
                writer.WriteString(roomId);
            }
            writer.WriteInt32(prefix.SelectedDoors.Count);
            // Doors and both eligibility maps are sorted before writing, so the hash does not
            // depend on insertion order or dictionary enumeration order.
            foreach (var selected in prefix.SelectedDoors.OrderBy(static value => value.GlobalStep)
                .ThenBy(static value => value.DoorIndex))
            {
                writer.WriteInt32(selected.GlobalStep);
                writer.WriteInt32(selected.DoorIndex);
            }
            writer.WriteInt32(prefix.NextEligibleStepByType.Count);
            foreach (var eligibility in prefix.NextEligibleStepByType.OrderBy(static value => (int)value.Key))
            {
                writer.WriteInt32((int)eligibility.Key);
                writer.WriteInt32(eligibility.Value);
            }
            writer.WriteInt32(prefix.NextEligibleStepByRoomId.Count);
            foreach (var eligibility in prefix.NextEligibleStepByRoomId.OrderBy(
                         static value => value.Key, StringComparer.Ordinal))
            {
                writer.WriteString(eligibility.Key);
                writer.WriteInt32(eligibility.Value);
            }
            writer.WriteInt32(prefix.KnownVariantDecisions.Count);
            // Decisions are written in the coordinate type's default ordering. Each decision
            // contributes its four coordinate parts followed by its variant ID.
            foreach (var decision in prefix.KnownVariantDecisions.OrderBy(static value => value.Key))
            {
                writer.WriteInt32(decision.Key.CycleIndex);
                writer.WriteInt32((int)decision.Key.LevelType);
                writer.WriteInt32(decision.Key.EntryOrdinal);
                writer.WriteInt32(decision.Key.EntryStep);
                writer.WriteString(decision.Value);
            }
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(writer.ToArray())
                    .Select(static value => value.ToString("x2")));
            }
        }

        /// <summary>
        /// Pairs a one-based global step with the room ID entered at that step while Build
        /// reconstructs the visit order.
        /// </summary>
        private readonly struct KnownRoom
        {
            internal readonly int GlobalStep;
            internal readonly string RoomId;

            internal KnownRoom(int globalStep, string roomId)
            {
                GlobalStep = globalStep;
                RoomId = roomId;
            }
        }
    }
}
