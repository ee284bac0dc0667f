/*
 * Builds a deterministic room blueprint from a request and a content snapshot. Generate validates
 * the inputs, then GenerateCore walks global steps from 1, or from just after a migration prefix's
 * resume cursor, up to MaxSteps. At each step ResolvePrimaryRoom picks the first door and
 * ResolveBattleRoom may add a second door. Every random draw comes from a stream keyed by a domain
 * and a (cycle, step, ordinal) coordinate, so each decision depends on its position and not on
 * earlier draws. Cooldown, quota and ticket dictionaries are created in GenerateCore and mutated
 * by the helpers across steps. At the end the blueprint is hashed and returned with its variant
 * log, diagnostics and metrics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALVOLIX;
using UnityEngine;

namespace DALROVO.Utilities.BlueprintV2
{
    /// <summary>
    /// Certified blueprint generator. It derives all randomness from the request
    /// descriptor without touching Unity scene state.
    /// </summary>
    public static class BlueprintV2Generator
    {
        /// <summary>
        /// Upper bound on request.MaxSteps, enforced in ValidateRequest. It caps loop length and
        /// keeps step arithmetic well inside int range.
        /// </summary>
        private const int MaximumSupportedSteps = 100_000;
        /// <summary>
        /// Together with LegacyEarlyTicketRange, this scales a special room's ticket count from
        /// 1.0× its weight at the start of its step range down toward 0.3× at the end. For a
        /// 10-step range the factor at the last step is 0.3 + 0.7 / 10 = 0.37.
        /// </summary>
        private const float LegacyEarlyTicketFloor = 0.3f;
        private const float LegacyEarlyTicketRange = 0.7f;
        /// <summary>
        /// Used in the fallback pick of TrySelectSpecialRoom, whose probability is 1 / (cooldown −
        /// 0.5). A cooldown of 3 gives 1 / 2.5 = 0.4.
        /// </summary>
        private const double LegacyFallbackCooldownOffset = 0.5;
        /// <summary>
        /// Room types with more than one room and a cooldown at or below this value get extra
        /// placements in BuildPlacementQuota.
        /// </summary>
        private const int ShortCooldownThreshold = 3;
        private const double ShortCooldownExtraPlacementChance = 0.05;
        /// <summary>
        /// Each special room adds (round(weight) − 1) / 2 placements, using integer division. A
        /// weight of 5 adds 2 and a weight of 2 adds 0.
        /// </summary>
        private const int ExtraPlacementWeightDivisor = 2;

        /// <summary>
        /// Entry point. A validation failure is returned as-is. Any exception thrown during
        /// generation is turned into an InternalError result carrying the exception's type name and
        /// message, instead of propagating to the caller.
        /// </summary>
        public static BlueprintGenerationResult Generate(
            BlueprintGenerationRequest request,
            BlueprintContentSnapshot content)
        {
            var invalid = ValidateRequest(request, content);
            if (invalid != null)
            {
                return invalid;
            }

            try
            {
                return GenerateCore(request, content);
            }
            catch (Exception exception)
            {
                return BlueprintGenerationResult.Failure(
                    BlueprintGenerationErrorCode.InternalError,
                    exception.GetType().Name,
                    exception.Message);
            }
        }

        /// <summary>
        /// Main loop. It builds lookup tables, sets up per-run state, then resolves one RoomStep
        /// per global step. Cycle state is reset whenever the computed cycle index changes, and the
        /// variant is re-resolved whenever a level is entered. The method returns early with a
        /// failure on the first step that cannot be resolved.
        /// </summary>
        private static BlueprintGenerationResult GenerateCore(
            BlueprintGenerationRequest request,
            BlueprintContentSnapshot content)
        {
            // ToDictionary throws on duplicate keys, so repeated room ids or repeated keys in the
            // tables below surface as an InternalError through Generate.
            var roomTypes = content.Rooms.ToDictionary(
                room => room.RoomId,
                room => room.RoomType,
                StringComparer.Ordinal);
            // Negative cooldowns are clamped to 0, and CommitCooldown treats 0 as "no cooldown".
            var cooldownByType = content.RoomCooldowns.ToDictionary(
                value => value.RoomType,
                value => Math.Max(0, value.Cooldown));
            // Maps a room id to the level that follows it. Placing such a room as the primary door
            // switches currentLevel for the next step.
            var transitionsByRoomId = content.LevelTransitions.ToDictionary(
                value => value.RoomId,
                value => value.NextLevel,
                StringComparer.Ordinal);
            // Only the EndRoom entry of this map is read. ResolvePrimaryRoom uses it to place the
            // end room at the final step of a non-endless run.
            var uniqueRooms = content.UniqueRooms.ToDictionary(
                value => value.RoomType,
                value => value.RoomId);
            var startRooms = content.StartRooms.ToDictionary(
                value => value.Level,
                value => value.RoomId);

            var catalog = BlueprintGenerationCatalog.Create(content);
            // Either the endless profile or the run mode can switch on endless cycling. Cycling
            // changes how step indices split into cycles and which rooms force a boundary.
            bool endless = request.EndlessProfile?.Enabled == true ||
                request.Descriptor.RunMode == GameRunMode.Endless;
            int cycleLength = DetermineCycleLength(
                content,
                request.MaxSteps,
                endless);
            // A resumed run continues right after the prefix's last step. The checked addition
            // throws on overflow, which Generate reports as an InternalError.
            int firstStep = request.MigrationPrefix == null
                ? 1
                : checked(request.MigrationPrefix.ResumeCursor.GlobalStep + 1);

            var blueprint = new Blueprint
            {
                SeedString = TALVOLIXSeedUtility.Encode(request.Descriptor.RawSeed, true)
            };
            var diagnostics = new BlueprintGenerationDiagnostics();
            var variantLog = new List<VariantDecision>();
            // Collects every global step at which each non-battle primary room was placed. It
            // becomes SpecialStepList and the SpecialRoomCount metric.
            var cooldownRoomIndices = new Dictionary<string, List<int>>(StringComparer.Ordinal);

            // Copies are taken so generation never writes into the prefix's dictionaries. These
            // eligibility maps are not cleared at cycle boundaries, so a cooldown started near the
            // end of one cycle still applies at the start of the next.
            var placementEligibility = CopyTypeEligibility(request.MigrationPrefix);
            var roomEligibility = CopyRoomEligibility(request.MigrationPrefix);
            // The stream factory is disposed when GenerateCore returns. Nothing that holds it,
            // such as the reward bag, may outlive this method.
            using var streams = new BlueprintRandomStreamFactory(request.Descriptor.ToRandomRoot());
            var rewardBag = new CoordinateRewardBag(catalog.RewardWeights, streams);
            var currentLevel = ResolveInitialLevel(request.MigrationPrefix);
            BlueprintVariant currentVariant = null;
            bool variantResolved = false;
            // A fresh run starts by entering Level_1, so its first step takes a start room. A
            // resumed run is assumed to be mid-level and does not re-enter.
            bool nextStepEnters = request.MigrationPrefix == null;
            // −1 guarantees the reset block fires on a fresh run's first step. A resumed run keeps
            // its cursor's cycle, so the reset only fires if the computed cycle differs. In that
            // case the level goes back to Level_1 and the resumed level is discarded.
            int currentCycleIndex = request.MigrationPrefix == null
                ? -1
                : Math.Max(0, request.MigrationPrefix.ResumeCursor.CycleIndex);
            // Counts level entries within the current cycle. It is part of the variant coordinate,
            // so two entries of the same level in one cycle draw independently.
            int cycleEntryOrdinal = 0;
            // Both quotas stay null until the first reset block or the fallback builders below
            // create them.
            Dictionary<RoomType, int> remainingQuota = null;
            Dictionary<RoomType, int> remainingPlacementQuota = null;
            // Per-room counters of remaining skipped tickets, used by TrySelectSpecialRoom. Unlike
            // the eligibility maps, they are cleared at every new cycle.
            var legacyTicketCooldownByRoom = new Dictionary<string, int>(StringComparer.Ordinal);

            for (int globalStep = firstStep; globalStep <= request.MaxSteps; globalStep++)
            {
                // With cycleLength 20, global step 21 gives cycle 1, step-in-cycle 1, and step 20
                // gives cycle 0, step 20. Outside endless mode everything stays in cycle 0 and
                // step-in-cycle equals the global step.
                int cycleIndex = endless ? (globalStep - 1) / cycleLength : 0;
                int stepInCycle = endless ? ((globalStep - 1) % cycleLength) + 1 : globalStep;

                // On a new cycle, the level, variant, quotas and ticket counters restart and the
                // next step enters Level_1. Eligibility maps and the reward bag cache are kept.
                if (cycleIndex != currentCycleIndex)
                {
                    currentCycleIndex = cycleIndex;
                    cycleEntryOrdinal = 0;
                    currentLevel = LevelType.Level_1;
                    currentVariant = null;
                    variantResolved = false;
                    nextStepEnters = true;
                    // The placement quota draws from a stream keyed by the cycle index, so each
                    // cycle's extra placements differ but are reproducible.
                    remainingQuota = BuildTypeQuota(content, cycleLength);
                    remainingPlacementQuota = BuildPlacementQuota(content, cooldownByType, streams, currentCycleIndex);
                    legacyTicketCooldownByRoom.Clear();
                }

                // Covers resumed runs whose cursor cycle matched, where the reset block was
                // skipped and the quotas were still null.
                remainingQuota ??= BuildTypeQuota(content, cycleLength);
                remainingPlacementQuota ??= BuildPlacementQuota(content, cooldownByType, streams, currentCycleIndex);

                // The variant is resolved once per level entry and then reused for every step of
                // that level. An unknown certified override aborts the whole generation with an
                // InvariantViolation.
                if (!variantResolved)
                {
                    currentVariant = ResolveVariant(
                        request,
                        content,
                        streams,
                        cycleIndex,
                        currentLevel,
                        cycleEntryOrdinal,
                        globalStep,
                        variantLog,
                        out string variantError);
                    if (variantError != null)
                    {
                        return BlueprintGenerationResult.Failure(
                            BlueprintGenerationErrorCode.InvariantViolation,
                            $"step:{globalStep}/variant",
                            variantError);
                    }
                    variantResolved = true;
                }

                // Picks the first door. This call mutates the eligibility maps, quotas,
                // diagnostics and ticket counters.
                var primary = ResolvePrimaryRoom(
                    request,
                    content,
                    catalog,
                    roomTypes,
                    startRooms,
                    uniqueRooms,
                    cooldownByType,
                    placementEligibility,
                    roomEligibility,
                    diagnostics,
                    streams,
                    currentVariant,
                    currentLevel,
                    nextStepEnters,
                    endless,
                    cycleIndex,
                    stepInCycle,
                    globalStep,
                    remainingQuota,
                    remainingPlacementQuota,
                    legacyTicketCooldownByRoom);
                if (!primary.Success)
                {
                    return BlueprintGenerationResult.Failure(
                        primary.ErrorCode,
                        $"step:{globalStep}",
                        primary.ErrorMessage);
                }

                // Level is recorded before any transition below, so a transition room belongs to
                // the level it was placed in.
                var step = new RoomStep
                {
                    Index = globalStep,
                    CycleIndex = cycleIndex,
                    StepInCycle = stepInCycle,
                    SingleDoor = primary.SingleDoor,
                    Level = currentLevel
                };

                // Rewards are coordinate-addressed and therefore independent of
                // prefix length.
                var usedRewards = new HashSet<RewardType>();
                // Door ordinal 0. The reward is taken from the bag only when the primary room is a
                // battle room; other types get RewardType.NULL.
                step.Doors.Add(new DoorInfo
                {
                    RoomName = primary.RoomId,
                    RoomType = primary.RoomType,
                    Reward = ResolveReward(rewardBag, cycleIndex, globalStep, 0, primary.RoomType, usedRewards),
                    IsCycleBoundary = primary.IsCycleBoundary
                });

                // A second door is always a battle room drawn with decision ordinal 1. That gives
                // it a random stream independent of the primary door's, and the shared usedRewards
                // set steers it toward a different reward.
                if (!primary.SingleDoor)
                {
                    var door2 = ResolveBattleRoom(
                        catalog,
                        streams,
                        currentVariant,
                        currentLevel,
                        cycleIndex,
                        globalStep,
                        1);
                    if (!door2.Success)
                    {
                        return BlueprintGenerationResult.Failure(
                            door2.ErrorCode,
                            $"step:{globalStep}/door:1",
                            door2.ErrorMessage);
                    }

                    step.Doors.Add(new DoorInfo
                    {
                        RoomName = door2.RoomId,
                        RoomType = door2.RoomType,
                        Reward = ResolveReward(rewardBag, cycleIndex, globalStep, 1, door2.RoomType, usedRewards)
                    });
                }

                blueprint.Steps.Add(step);
                // Only non-battle primary rooms are tracked; the second door is always a battle
                // room and is never recorded.
                if (primary.RoomType != RoomType.Battle)
                {
                    if (!cooldownRoomIndices.TryGetValue(primary.RoomId, out var indices))
                    {
                        cooldownRoomIndices[primary.RoomId] = indices = new List<int>();
                    }
                    indices.Add(globalStep);
                }

                // A non-endless run stops at its end room even when MaxSteps has not been reached.
                // Endless runs never stop early.
                if (!endless && primary.RoomType == RoomType.EndRoom)
                {
                    break;
                }

                // After a transition room the next step enters the new level: it takes that
                // level's start room, and a fresh variant is resolved at the next step's
                // coordinate.
                nextStepEnters = false;
                if (transitionsByRoomId.TryGetValue(primary.RoomId, out var nextLevel))
                {
                    currentLevel = nextLevel;
                    nextStepEnters = true;
                    cycleEntryOrdinal++;
                    currentVariant = null;
                    variantResolved = false;
                }
            }

            // Sorted by room id with ordinal comparison so the list, and therefore the hash, does
            // not depend on dictionary order.
            blueprint.SpecialStepList = cooldownRoomIndices
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new SpecialStepInfo { Room = pair.Key, Steps = pair.Value })
                .ToList();
            var blueprintHash = BlueprintFingerprint.ComputeBlueprintHash(request, blueprint, variantLog);
            // A resumed run reports a hash that combines the prefix hash, the resume cursor and
            // the hash of the newly generated part.
            var publicHash = request.MigrationPrefix == null
                ? blueprintHash
                : BlueprintFingerprint.ComputeHybridHash(
                    request.MigrationPrefix.PrefixHash,
                    request.MigrationPrefix.ResumeCursor,
                    blueprintHash);
            return new BlueprintGenerationResult
            {
                Success = true,
                Blueprint = blueprint,
                BlueprintHash = publicHash,
                GenerationIdentityHash = BlueprintFingerprint.ComputeGenerationIdentity(
                    request.Descriptor.Identity),
                VariantDecisionLog = variantLog.ToArray(),
                Diagnostics = diagnostics,
                Metrics = new BlueprintDistributionMetrics
                {
                    StepCount = blueprint.Steps.Count,
                    DoorCount = blueprint.Steps.Sum(step => step.Doors.Count),
                    SpecialRoomCount = cooldownRoomIndices.Values.Sum(steps => steps.Count)
                }
            };
        }

        /// <summary>
        /// Checks sources in a fixed priority order and returns the first match. The order is: the
        /// endless cycle-end room at step 1 of cycles after the first; the end room at the last
        /// step of a non-endless run; the start room when entering a level; the static room for
        /// this step; then a type-axis draw that leads to a special room or a battle room. Every
        /// non-battle result commits its cooldown before returning.
        /// </summary>
        private static ResolvedRoom ResolvePrimaryRoom(
            BlueprintGenerationRequest request,
            BlueprintContentSnapshot content,
            BlueprintGenerationCatalog catalog,
            IReadOnlyDictionary<string, RoomType> roomTypes,
            IReadOnlyDictionary<LevelType, string> startRooms,
            IReadOnlyDictionary<RoomType, string> uniqueRooms,
            IReadOnlyDictionary<RoomType, int> cooldownByType,
            IDictionary<RoomType, int> nextEligibleByType,
            IDictionary<string, int> nextEligibleByRoom,
            BlueprintGenerationDiagnostics diagnostics,
            BlueprintRandomStreamFactory streams,
            BlueprintVariant variant,
            LevelType level,
            bool enteringLevel,
            bool endless,
            int cycleIndex,
            int stepInCycle,
            int globalStep,
            IDictionary<RoomType, int> remainingQuota,
            IDictionary<RoomType, int> remainingPlacementQuota,
            IDictionary<string, int> legacyTicketCooldownByRoom)
        {
            // Applies only when the configured cycle-end room id exists among the content's rooms.
            // Otherwise step 1 falls through to the start-room branch, because the reset set
            // enteringLevel. Cycle 0 never takes this branch.
            if (endless && cycleIndex > 0 && stepInCycle == 1 &&
                !string.IsNullOrEmpty(content.Endless.CycleEndRoomId) &&
                roomTypes.TryGetValue(content.Endless.CycleEndRoomId, out RoomType cycleEndType))
            {
                var resolved = ResolvedRoom.Room(
                    content.Endless.CycleEndRoomId,
                    cycleEndType,
                    true,
                    true);
                CommitCooldown(resolved, globalStep, cooldownByType, nextEligibleByType, nextEligibleByRoom);
                return resolved;
            }

            // Requires both a unique EndRoom entry and a known room type. If either is missing,
            // the last step is resolved like any other.
            if (!endless && globalStep == request.MaxSteps &&
                uniqueRooms.TryGetValue(RoomType.EndRoom, out string endRoom) &&
                roomTypes.TryGetValue(endRoom, out RoomType endType))
            {
                var resolved = ResolvedRoom.Room(endRoom, endType, true);
                CommitCooldown(resolved, globalStep, cooldownByType, nextEligibleByType, nextEligibleByRoom);
                return resolved;
            }

            if (enteringLevel)
            {
                // A variant's start room takes precedence over the level's default start room. If
                // neither resolves to a known room, an entering step falls through to the static
                // and type-axis choices.
                string startRoomId = variant?.StartRoomId;
                if (string.IsNullOrEmpty(startRoomId))
                {
                    startRooms.TryGetValue(level, out startRoomId);
                }
                if (!string.IsNullOrEmpty(startRoomId) &&
                    roomTypes.TryGetValue(startRoomId, out RoomType startType))
                {
                    var resolved = ResolvedRoom.Room(startRoomId, startType, true);
                    CommitCooldown(resolved, globalStep, cooldownByType, nextEligibleByType, nextEligibleByRoom);
                    return resolved;
                }
            }

            // When the variant defines any static rooms, only those are used. Such a variant gives
            // no static room at steps it does not list, even if the catalog has one there.
            var staticCandidates = GetStaticCandidates(
                catalog,
                variant,
                stepInCycle);
            if (staticCandidates.Length > 0)
            {
                var selected = WeightedPick(
                    staticCandidates,
                    value => value.Weight,
                    streams.Create(
                        BlueprintRandomDomain.FixedRoom,
                        new BlueprintRandomCoordinate(cycleIndex, globalStep, 0)));
                // In endless mode, a static room whose type is in the insert sequence is forced to
                // a single door.
                var resolved = ResolvedRoom.Room(
                    selected.RoomId,
                    selected.RoomType,
                    selected.SingleDoor || (endless &&
                        content.Endless.InsertSequence.Contains(selected.RoomType)));
                CommitCooldown(resolved, globalStep, cooldownByType, nextEligibleByType, nextEligibleByRoom);
                // A static placement uses up a placement slot of its type but not the type quota,
                // which only type-axis draws consume.
                DecrementQuota(remainingPlacementQuota, resolved.RoomType);
                return resolved;
            }

            var roomType = ResolveRoomType(
                catalog,
                nextEligibleByType,
                remainingQuota,
                remainingPlacementQuota,
                streams,
                cycleIndex,
                stepInCycle,
                globalStep);
            // Counts how often each type was drawn on the type axis, including draws that later
            // fall back to a battle room.
            diagnostics.TypeAxisSelections[roomType] =
                diagnostics.TypeAxisSelections.TryGetValue(roomType, out int observed)
                    ? observed + 1
                    : 1;

            if (roomType == RoomType.Battle)
            {
                DecrementQuota(remainingQuota, RoomType.Battle);
                return ResolveBattleRoom(catalog, streams, variant, level, cycleIndex, globalStep, 0);
            }
            // The type quota is spent as soon as a special type is drawn, even if no room of that
            // type is selected below. The placement quota is only spent on an actual placement.
            DecrementQuota(remainingQuota, roomType);

            // Step ranges are inclusive on both ends and compared against the step within the
            // cycle.
            var specialCandidates = catalog.GetSpecialRooms(roomType)
                .Where(room => stepInCycle >= room.RangeMin && stepInCycle <= room.RangeMax)
                .ToArray();
            if (!TrySelectSpecialRoom(
                    specialCandidates,
                    streams,
                    cooldownByType,
                    nextEligibleByRoom,
                    legacyTicketCooldownByRoom,
                    cycleIndex,
                    stepInCycle,
                    globalStep,
                    out BlueprintSpecialRoom selectedSpecial))
            {
                // When no special room can be placed, the step becomes a battle room at door
                // ordinal 0 and no cooldown is committed.
                return ResolveBattleRoom(catalog, streams, variant, level, cycleIndex, globalStep, 0);
            }

            // Special rooms get a single door only in endless mode, and only when their type is in
            // the insert sequence.
            bool consumesEndlessSlot = endless &&
                content.Endless.InsertSequence.Contains(selectedSpecial.RoomType);
            var final = ResolvedRoom.Room(selectedSpecial.RoomId, selectedSpecial.RoomType, consumesEndlessSlot);
            CommitCooldown(final, globalStep, cooldownByType, nextEligibleByType, nextEligibleByRoom);
            DecrementQuota(remainingPlacementQuota, roomType);
            return final;
        }

        /// <summary>
        /// Picks a special room by shuffled tickets. Each candidate gets tickets in proportion to
        /// its weight, scaled down later in its range. For weight 4 and range 1–10: at step 1 the
        /// share is 10/10, giving 4 tickets; at step 10 it is 1/10, and 4 × 0.37 rounds to 1
        /// ticket. If every ticket is rejected, a probabilistic fallback may still pick one.
        /// </summary>
        private static bool TrySelectSpecialRoom(
            IReadOnlyList<BlueprintSpecialRoom> candidates,
            BlueprintRandomStreamFactory streams,
            IReadOnlyDictionary<RoomType, int> cooldownByType,
            IDictionary<string, int> nextEligibleByRoom,
            IDictionary<string, int> legacyTicketCooldownByRoom,
            int cycleIndex,
            int stepInCycle,
            int globalStep,
            out BlueprintSpecialRoom selected)
        {
            // Early-step weights are materialized as tickets.
            var tickets = new List<BlueprintSpecialRoom>();
            foreach (BlueprintSpecialRoom candidate in candidates)
            {
                // Weights below one still yield at least one ticket, so every candidate in range
                // can be drawn.
                int baseWeight = Math.Max(1, Mathf.RoundToInt(candidate.Weight));
                int span = Math.Max(1, candidate.RangeMax - candidate.RangeMin + 1);
                float remainingShare = (candidate.RangeMax - stepInCycle + 1f) / span;
                int stored = Math.Max(1, Mathf.RoundToInt(
                    baseWeight * (LegacyEarlyTicketFloor + LegacyEarlyTicketRange * remainingShare)));
                for (int ticket = 0; ticket < stored; ticket++)
                {
                    tickets.Add(candidate);
                }
            }

            var random = streams.Create(
                BlueprintRandomDomain.SpecialRoom,
                new BlueprintRandomCoordinate(cycleIndex, globalStep, 0));
            // Fisher–Yates shuffle seeded by the step's coordinate, so the ticket order is
            // reproducible for a given cycle and step.
            for (int index = tickets.Count - 1; index > 0; index--)
            {
                int swapIndex = random.NextInt(index + 1);
                (tickets[index], tickets[swapIndex]) = (tickets[swapIndex], tickets[index]);
            }

            // Tickets are walked in shuffled order. A room with remaining legacy tickets loses one
            // counter per ticket encountered and is skipped. The first ticket whose room has
            // passed its step cooldown wins and sets its counter to typeCooldown − 1, so later
            // tickets for that room are skipped on later steps.
            foreach (BlueprintSpecialRoom ticket in tickets)
            {
                int remainingTickets = GetNextEligible(legacyTicketCooldownByRoom, ticket.RoomId);
                if (remainingTickets > 0)
                {
                    legacyTicketCooldownByRoom[ticket.RoomId] = remainingTickets - 1;
                    continue;
                }
                if (globalStep >= GetNextEligible(nextEligibleByRoom, ticket.RoomId))
                {
                    cooldownByType.TryGetValue(ticket.RoomType, out int typeCooldown);
                    legacyTicketCooldownByRoom[ticket.RoomId] = Math.Max(0, typeCooldown - 1);
                    selected = ticket;
                    return true;
                }
            }

            // The fallback applies only when there are at least two candidates and their type has
            // a positive cooldown. All candidates share one type because they come from
            // GetSpecialRooms for a single type. Ordinal 1 gives a stream separate from the
            // shuffle's.
            if (candidates.Count > 1 &&
                cooldownByType.TryGetValue(candidates[0].RoomType, out int cooldown) &&
                cooldown > 0)
            {
                var offsetRandom = streams.Create(
                    BlueprintRandomDomain.SpecialRoom,
                    new BlueprintRandomCoordinate(cycleIndex, globalStep, 1));
                double offsetProbability = 1d / Math.Max(
                    1d,
                    cooldown - LegacyFallbackCooldownOffset);
                // The fallback ignores the legacy ticket counters and checks only each room's step
                // cooldown.
                BlueprintSpecialRoom[] offsetEligible = candidates
                    .Where(room => globalStep >= GetNextEligible(nextEligibleByRoom, room.RoomId))
                    .ToArray();
                if (offsetEligible.Length > 0 &&
                    offsetRandom.NextDouble01() < offsetProbability)
                {
                    selected = WeightedPick(
                        offsetEligible,
                        room => room.Weight,
                        offsetRandom);
                    legacyTicketCooldownByRoom[selected.RoomId] = Math.Max(0, cooldown - 1);
                    return true;
                }
            }

            selected = default;
            return false;
        }

        /// <summary>
        /// Draws a room type uniformly, not by weight, from the types that are currently eligible.
        /// Battle needs a positive type quota. A special type needs a positive placement quota and
        /// at least one room whose range covers this step. Any type also needs its step cooldown to
        /// have passed. With none eligible the result is Battle.
        /// </summary>
        private static RoomType ResolveRoomType(
            BlueprintGenerationCatalog catalog,
            IDictionary<RoomType, int> nextEligibleByType,
            IDictionary<RoomType, int> remainingQuota,
            IDictionary<RoomType, int> remainingPlacementQuota,
            BlueprintRandomStreamFactory streams,
            int cycleIndex,
            int stepInCycle,
            int globalStep)
        {
            var eligible = remainingQuota.Keys
                .Union(remainingPlacementQuota.Keys)
                .Where(type => type == RoomType.Battle
                    ? remainingQuota.TryGetValue(type, out int value) && value > 0
                    : remainingPlacementQuota.TryGetValue(type, out int placementValue) && placementValue > 0)
                .Where(type => globalStep >= GetNextEligible(nextEligibleByType, type))
                .Where(type => type == RoomType.Battle ||
                    catalog.GetSpecialRooms(type).Any(room =>
                        room.RoomType == type &&
                        stepInCycle >= room.RangeMin &&
                        stepInCycle <= room.RangeMax))
                .OrderBy(type => (int)type)
                .ToArray();
            if (eligible.Length == 0)
            {
                return RoomType.Battle;
            }

            var random = streams.Create(
                BlueprintRandomDomain.TypeAxis,
                new BlueprintRandomCoordinate(cycleIndex, globalStep, 0));
            return eligible[random.NextInt(eligible.Length)];
        }

        /// <summary>
        /// Prefers the variant's battle rooms. If it has none, the catalog rooms for the level are
        /// used, and failing those, Level_1's. The catalog arrays are already sorted by id, and
        /// variant rooms are sorted here, so a weighted pick is reproducible. The decision ordinal
        /// separates the first and second door of a step.
        /// </summary>
        private static ResolvedRoom ResolveBattleRoom(
            BlueprintGenerationCatalog catalog,
            BlueprintRandomStreamFactory streams,
            BlueprintVariant variant,
            LevelType level,
            int cycleIndex,
            int globalStep,
            int decisionOrdinal)
        {
            BlueprintBattleRoom[] candidates = variant != null &&
                variant.BattleRooms.Count > 0
                    ? variant.BattleRooms
                        .OrderBy(room => room.RoomId, StringComparer.Ordinal)
                        .ToArray()
                    : catalog.GetBattleRooms(level);
            if (candidates.Length == 0 && level != LevelType.Level_1)
            {
                candidates = catalog.GetBattleRooms(LevelType.Level_1);
            }
            if (candidates.Length == 0)
            {
                // ValidateRequest requires some battle rooms, but they may all belong to levels
                // other than the current one and Level_1, which makes this reachable.
                return ResolvedRoom.Failure(
                    BlueprintGenerationErrorCode.EmptyBattlePool,
                    $"No battle rooms for {level} or Level_1.");
            }

            var selected = WeightedPick(
                candidates,
                value => value.Weight,
                streams.Create(
                    BlueprintRandomDomain.BattleRoom,
                    new BlueprintRandomCoordinate(cycleIndex, globalStep, decisionOrdinal)));
            return ResolvedRoom.Room(selected.RoomId, RoomType.Battle, false);
        }

        /// <summary>
        /// Non-battle rooms always carry RewardType.NULL and leave usedRewards untouched.
        /// </summary>
        private static RewardType ResolveReward(
            CoordinateRewardBag rewardBag,
            int cycleIndex,
            int globalStep,
            int decisionOrdinal,
            RoomType roomType,
            ISet<RewardType> usedRewards)
        {
            return roomType == RoomType.Battle
                ? rewardBag.Resolve(cycleIndex, globalStep, decisionOrdinal, usedRewards)
                : RewardType.NULL;
        }

        /// <summary>
        /// Chooses the variant for one level entry. Overrides are looked up first in the prefix's
        /// known decisions and then in the request's overrides. Each source is tried at the exact
        /// entry coordinate, then at a level-wide coordinate (cycle −1, ordinal 0, step 0). An
        /// override that names no variant of this level is an error. Without an override, a
        /// weighted random pick happens only when a variant policy is set and variants are enabled.
        /// </summary>
        private static BlueprintVariant ResolveVariant(
            BlueprintGenerationRequest request,
            BlueprintContentSnapshot content,
            BlueprintRandomStreamFactory streams,
            int cycleIndex,
            LevelType level,
            int entryOrdinal,
            int entryStep,
            ICollection<VariantDecision> log,
            out string error)
        {
            error = null;
            var coordinate = new VariantSelectionCoordinate(cycleIndex, level, entryOrdinal, entryStep);
            var levelWideCoordinate = new VariantSelectionCoordinate(-1, level, 0, 0);

            string overrideId = null;
            var knownDecisions = request.MigrationPrefix?.KnownVariantDecisions;
            if (knownDecisions != null)
            {
                knownDecisions.TryGetValue(coordinate, out overrideId);
                if (string.IsNullOrEmpty(overrideId))
                {
                    knownDecisions.TryGetValue(levelWideCoordinate, out overrideId);
                }
            }
            if (string.IsNullOrEmpty(overrideId) && request.VariantOverrides != null)
            {
                request.VariantOverrides.TryGetValue(coordinate, out overrideId);
                if (string.IsNullOrEmpty(overrideId))
                {
                    request.VariantOverrides.TryGetValue(levelWideCoordinate, out overrideId);
                }
            }

            // Sorted by id so that both the weighted pick and the Default lookup are reproducible.
            BlueprintVariant[] candidates = content.Variants
                .Where(value => value.Level == level)
                .OrderBy(value => value.VariantId, StringComparer.Ordinal)
                .ToArray();
            BlueprintVariant selected = null;
            if (!string.IsNullOrEmpty(overrideId))
            {
                selected = candidates.FirstOrDefault(
                    value => StringComparer.Ordinal.Equals(value.VariantId, overrideId));
                if (selected == null)
                {
                    error = $"Certified variant override '{overrideId}' is unavailable for {level}.";
                    return null;
                }
            }
            else if (request.VariantPolicy != default && content.EnableVariants)
            {
                // Eligibility is tested against the global entry step, not the step within the
                // cycle.
                BlueprintVariant[] eligible = candidates
                    .Where(value => IsVariantEligible(value, entryStep))
                    .ToArray();
                if (eligible.Length > 0)
                {
                    selected = WeightedPick(
                        eligible,
                        value => value.Weight,
                        streams.Create(
                            BlueprintRandomDomain.Variant,
                            new BlueprintRandomCoordinate(cycleIndex, entryStep, entryOrdinal)));
                }
                else if (candidates.Length > 0)
                {
                    // When variants exist but none is eligible, a variant with id "Default" is
                    // used. Without one, an error is logged and generation goes on with no
                    // variant, so catalog pools apply.
                    selected = candidates.FirstOrDefault(
                        value => StringComparer.Ordinal.Equals(value.VariantId, "Default"));
                    if (selected == null)
                    {
                        Debug.LogError(
                            $"[Variant] No eligible variant for {level} at entry step {entryStep}, " +
                            "and no Default fallback was found.");
                    }
                }
            }

            // Only chosen variants are logged. The log feeds the blueprint hash and the returned
            // decision log.
            if (selected != null)
            {
                log.Add(new VariantDecision(coordinate, selected.VariantId));
            }
            return selected;
        }

        /// <summary>
        /// A variant without step ranges is always eligible. Otherwise the step must fall inside
        /// one of its inclusive ranges.
        /// </summary>
        private static bool IsVariantEligible(BlueprintVariant variant, int step)
        {
            if (!variant.UseEligibleStepRanges)
            {
                return true;
            }
            return variant.EligibleStepRanges.Any(range => step >= range.Min && step <= range.Max);
        }

        private static BlueprintStaticRoom[] GetStaticCandidates(
            BlueprintGenerationCatalog catalog,
            BlueprintVariant variant,
            int stepInCycle)
        {
            if (variant == null || variant.StaticRooms.Count == 0)
            {
                return catalog.GetStaticRooms(stepInCycle);
            }
            return variant.StaticRooms
                .Where(room => room.GlobalStep == stepInCycle)
                .OrderBy(room => room.RoomId, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Splits the cycle length among special types in proportion to their summed weights,
        /// rounding halves away from zero; Battle gets the remainder, but at least 1. Example:
        /// cycle length 10 with type weights 1 and 2 gives 3.33→3 and 6.67→7, and Battle gets
        /// max(1, 0) = 1. With total weight 0 every special type gets 0 and Battle gets the whole
        /// cycle.
        /// </summary>
        private static Dictionary<RoomType, int> BuildTypeQuota(
            BlueprintContentSnapshot content,
            int cycleLength)
        {
            var weightByType = content.SpecialRooms
                .GroupBy(room => room.RoomType)
                .ToDictionary(
                    group => group.Key,
                    group => group.Sum(room => (double)Math.Max(0f, room.Weight)));
            var quota = new Dictionary<RoomType, int>();
            double totalWeight = weightByType.Values.Sum();
            foreach (KeyValuePair<RoomType, double> pair in weightByType.OrderBy(pair => (int)pair.Key))
            {
                quota[pair.Key] = totalWeight <= 0d
                    ? 0
                    : Math.Max(0, (int)Math.Round(
                        cycleLength * pair.Value / totalWeight,
                        MidpointRounding.AwayFromZero));
            }
            quota[RoomType.Battle] = Math.Max(1, cycleLength - quota.Values.Sum());
            return quota;
        }

        /// <summary>
        /// Sets how many times each special type may be placed in a cycle. Example: three rooms
        /// with weights 1, 3, 5 and a type cooldown of 2 give 3 base placements, +2 for the short
        /// cooldown, possibly +1 at 5% chance, and +0+1+2 from weights, for 8 or 9. Battle is set
        /// to int.MaxValue so it is never limited here.
        /// </summary>
        private static Dictionary<RoomType, int> BuildPlacementQuota(
            BlueprintContentSnapshot content,
            IReadOnlyDictionary<RoomType, int> cooldownByType,
            BlueprintRandomStreamFactory streams,
            int cycleIndex)
        {
            var quota = new Dictionary<RoomType, int>();
            foreach (IGrouping<RoomType, BlueprintSpecialRoom> group in content.SpecialRooms.GroupBy(room => room.RoomType))
            {
                BlueprintSpecialRoom[] rooms = group.ToArray();
                int placements = rooms.Length;
                if (rooms.Length > 1 &&
                    cooldownByType.TryGetValue(group.Key, out int cooldown) &&
                    cooldown <= ShortCooldownThreshold)
                {
                    placements += rooms.Length - 1;
                    // Step 0 is never a loop step, and 100 plus the type value gives each type its
                    // own coordinate, so this draw does not collide with per-step draws.
                    var random = streams.Create(
                        BlueprintRandomDomain.TypeAxis,
                        new BlueprintRandomCoordinate(cycleIndex, 0, 100 + (int)group.Key));
                    if (random.NextDouble01() < ShortCooldownExtraPlacementChance)
                    {
                        placements++;
                    }
                }
                placements += rooms.Sum(room =>
                    Math.Max(0, (Mathf.RoundToInt(room.Weight) - 1) / ExtraPlacementWeightDivisor));
                quota[group.Key] = placements;
            }
            quota[RoomType.Battle] = int.MaxValue;
            return quota;
        }

        /// <summary>
        /// Records when a placed room and its type may next be used. Placing at step 7 with
        /// cooldown 3 makes both eligible again from step 10. Types without a positive cooldown
        /// leave the maps unchanged.
        /// </summary>
        private static void CommitCooldown(
            ResolvedRoom room,
            int globalStep,
            IReadOnlyDictionary<RoomType, int> cooldownByType,
            IDictionary<RoomType, int> nextEligibleByType,
            IDictionary<string, int> nextEligibleByRoom)
        {
            if (!cooldownByType.TryGetValue(room.RoomType, out int cooldown) || cooldown <= 0)
            {
                return;
            }
            int nextEligible = checked(globalStep + cooldown);
            nextEligibleByType[room.RoomType] = nextEligible;
            nextEligibleByRoom[room.RoomId] = nextEligible;
        }

        /// <summary>
        /// Derives the cycle length from the highest static EndRoom step, or MaxSteps + 1 when
        /// there is none. A non-endless run uses that step if it is in (1, MaxSteps]. An endless
        /// cycle is one shorter, because the next cycle's first step places the cycle-end room in
        /// that slot. Example: EndRoom at 30 with MaxSteps 200 gives 29 in endless mode; with no
        /// EndRoom the result is MaxSteps. The result is at least 1, so the modulo in GenerateCore
        /// is safe.
        /// </summary>
        private static int DetermineCycleLength(
            BlueprintContentSnapshot content,
            int maxSteps,
            bool endless)
        {
            int endStep = content.StaticRooms
                .Where(room => room.RoomType == RoomType.EndRoom)
                .Select(room => room.GlobalStep)
                .DefaultIfEmpty(maxSteps + 1)
                .Max();
            if (!endless)
            {
                return endStep > 1 && endStep <= maxSteps ? endStep : maxSteps;
            }
            int cycleLength = endStep - 1;
            return cycleLength > 1 && cycleLength <= maxSteps ? cycleLength : maxSteps;
        }

        /// <summary>
        /// A resume cursor whose level index is not a defined LevelType falls back to Level_1.
        /// </summary>
        private static LevelType ResolveInitialLevel(LegacyRunPrefix prefix)
        {
            if (prefix == null)
            {
                return LevelType.Level_1;
            }
            int levelIndex = prefix.ResumeCursor.LevelIndex;
            return Enum.IsDefined(typeof(LevelType), levelIndex)
                ? (LevelType)levelIndex
                : LevelType.Level_1;
        }

        private static Dictionary<RoomType, int> CopyTypeEligibility(LegacyRunPrefix prefix)
        {
            return prefix?.NextEligibleStepByType != null
                ? prefix.NextEligibleStepByType.ToDictionary(pair => pair.Key, pair => pair.Value)
                : new Dictionary<RoomType, int>();
        }

        private static Dictionary<string, int> CopyRoomEligibility(LegacyRunPrefix prefix)
        {
            return prefix?.NextEligibleStepByRoomId != null
                ? prefix.NextEligibleStepByRoomId.ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value,
                    StringComparer.Ordinal)
                : new Dictionary<string, int>(StringComparer.Ordinal);
        }

        /// <summary>
        /// A missing key returns int.MinValue, so any step is at or past it and the room or type
        /// counts as eligible.
        /// </summary>
        private static int GetNextEligible<TKey>(IDictionary<TKey, int> eligibility, TKey key)
        {
            return eligibility != null && eligibility.TryGetValue(key, out int value)
                ? value
                : int.MinValue;
        }

        /// <summary>
        /// Never drops below zero, and leaves types without an entry untouched.
        /// </summary>
        private static void DecrementQuota(IDictionary<RoomType, int> quota, RoomType type)
        {
            if (quota.TryGetValue(type, out int value) && value > 0)
            {
                quota[type] = value - 1;
            }
        }

        /// <summary>
        /// Cumulative-weight pick in list order, with negative weights treated as 0. If all weights
        /// are 0 the first candidate is returned. Example: weights 1 and 3 with roll 2.5 go 2.5 →
        /// 1.5 → −1.5, selecting the second. The final return covers floating-point leftovers.
        /// Callers pass non-empty lists.
        /// </summary>
        private static T WeightedPick<T>(
            IReadOnlyList<T> candidates,
            Func<T, float> getWeight,
            Pcg32 random)
        {
            double totalWeight = 0d;
            for (int index = 0; index < candidates.Count; index++)
            {
                totalWeight += Math.Max(0f, getWeight(candidates[index]));
            }
            if (totalWeight <= 0d)
            {
                return candidates[0];
            }

            double roll = random.NextDouble01() * totalWeight;
            for (int index = 0; index < candidates.Count; index++)
            {
                roll -= Math.Max(0f, getWeight(candidates[index]));
                if (roll < 0d)
                {
                    return candidates[index];
                }
            }
            return candidates[candidates.Count - 1];
        }

        /// <summary>
        /// Returns null when the request can be generated, otherwise the first failing check. The
        /// content revision is recomputed from the snapshot and must match the descriptor, so a
        /// request is bound to the exact content it was issued for. A Level_1 start room is
        /// required because every cycle restarts at Level_1.
        /// </summary>
        private static BlueprintGenerationResult ValidateRequest(
            BlueprintGenerationRequest request,
            BlueprintContentSnapshot content)
        {
            if (request?.Descriptor?.Identity == null || content == null)
            {
                return BlueprintGenerationResult.Failure(
                    BlueprintGenerationErrorCode.InvalidRequest,
                    "request",
                    "Request, descriptor, identity, and content are required.");
            }
            if (request.MaxSteps <= 0 || request.MaxSteps > MaximumSupportedSteps)
            {
                return BlueprintGenerationResult.Failure(
                    BlueprintGenerationErrorCode.InvalidRequest,
                    "maxSteps",
                    $"MaxSteps must be in [1, {MaximumSupportedSteps}].");
            }
            if (!StringComparer.Ordinal.Equals(request.Descriptor.Identity.AlgorithmId, "pob.blueprint") ||
                request.Descriptor.Identity.AlgorithmVersion != 2)
            {
                return BlueprintGenerationResult.Failure(
                    BlueprintGenerationErrorCode.UnsupportedAlgorithm,
                    "identity",
                    "Only the BP2 algorithm identity is supported.");
            }
            string contentRevision = BlueprintFingerprint.ComputeContentRevision(content);
            if (!StringComparer.Ordinal.Equals(request.Descriptor.Identity.ContentRevision, contentRevision))
            {
                return BlueprintGenerationResult.Failure(
                    BlueprintGenerationErrorCode.ContentRevisionMismatch,
                    "contentRevision",
                    "Request content revision does not match the immutable snapshot.");
            }
            if (content.StartRooms.All(room => room.Level != LevelType.Level_1))
            {
                return BlueprintGenerationResult.Failure(
                    BlueprintGenerationErrorCode.MissingStartRoom,
                    "Level_1",
                    "Level_1 start room is required.");
            }
            if (content.BattleRooms.Count == 0)
            {
                return BlueprintGenerationResult.Failure(
                    BlueprintGenerationErrorCode.EmptyBattlePool,
                    "battleRooms",
                    "At least one battle room is required.");
            }
            return null;
        }

        /// <summary>
        /// Gives each cycle its own shuffled reward sequence, built on first use and then cached.
        /// Each reward type gets round(weight × 10) tickets, and at least one.
        /// </summary>
        private sealed class CoordinateRewardBag
        {
            private readonly BlueprintRewardWeight[] _weights;
            private readonly BlueprintRandomStreamFactory _streams;
            private readonly Dictionary<int, RewardType[]> _bags = new Dictionary<int, RewardType[]>();

            internal CoordinateRewardBag(
                BlueprintRewardWeight[] weights,
                BlueprintRandomStreamFactory streams)
            {
                _weights = weights ?? Array.Empty<BlueprintRewardWeight>();
                _streams = streams;
            }

            internal RewardType Resolve(
                int cycleIndex,
                int globalStep,
                int decisionOrdinal,
                ISet<RewardType> usedRewards)
            {
                RewardType[] bag = GetBag(cycleIndex);
                if (bag.Length == 0)
                {
                    return RewardType.NULL;
                }
                // The read position depends on the step and door, not on earlier draws.
                // Consecutive steps move two slots and the two doors of a step read adjacent
                // slots. Example: bag length 7, step 5, door 1 gives (4 × 2 + 1) % 7 = 2. The long
                // arithmetic avoids overflow.
                int start = (int)((Math.Max(0, globalStep - 1) * 2L + decisionOrdinal) % bag.Length);
                // Scans forward from the start position for a reward not yet used at this step. If
                // every slot is used, the result is NULL.
                for (int offset = 0; offset < bag.Length; offset++)
                {
                    RewardType candidate = bag[(start + offset) % bag.Length];
                    if (usedRewards == null || !usedRewards.Contains(candidate))
                    {
                        usedRewards?.Add(candidate);
                        return candidate;
                    }
                }
                return RewardType.NULL;
            }

            private RewardType[] GetBag(int cycleIndex)
            {
                if (_bags.TryGetValue(cycleIndex, out RewardType[] existing))
                {
                    return existing;
                }

                var values = new List<RewardType>();
                foreach (BlueprintRewardWeight weight in _weights)
                {
                    int tickets = Math.Max(1, Mathf.RoundToInt(weight.Weight * 10f));
                    for (int ticket = 0; ticket < tickets; ticket++)
                    {
                        values.Add(weight.Reward);
                    }
                }

                // Shuffled with a stream keyed only by the cycle, so every step in a cycle reads
                // the same bag.
                var random = _streams.Create(
                    BlueprintRandomDomain.Reward,
                    new BlueprintRandomCoordinate(cycleIndex, 0, 0));
                for (int index = values.Count - 1; index > 0; index--)
                {
                    int swapIndex = random.NextInt(index + 1);
                    (values[index], values[swapIndex]) = (values[swapIndex], values[index]);
                }

                RewardType[] materialized = values.ToArray();
                _bags[cycleIndex] = materialized;
                return materialized;
            }
        }

        /// <summary>
        /// Pre-groups the content by level, static step and room type, with each group sorted by
        /// ordinal room id, so every weighted pick iterates a fixed order. Static rooms are keyed
        /// by their GlobalStep value but are looked up with the step within the cycle.
        /// </summary>
        private sealed class BlueprintGenerationCatalog
        {
            private readonly Dictionary<LevelType, BlueprintBattleRoom[]> _battleRooms;
            private readonly Dictionary<int, BlueprintStaticRoom[]> _staticRooms;
            private readonly Dictionary<RoomType, BlueprintSpecialRoom[]> _specialRooms;

            internal BlueprintRewardWeight[] RewardWeights { get; }

            private BlueprintGenerationCatalog(
                Dictionary<LevelType, BlueprintBattleRoom[]> battleRooms,
                Dictionary<int, BlueprintStaticRoom[]> staticRooms,
                Dictionary<RoomType, BlueprintSpecialRoom[]> specialRooms,
                BlueprintRewardWeight[] rewardWeights)
            {
                _battleRooms = battleRooms;
                _staticRooms = staticRooms;
                _specialRooms = specialRooms;
                RewardWeights = rewardWeights;
            }

            internal static BlueprintGenerationCatalog Create(
                BlueprintContentSnapshot content)
            {
                return new BlueprintGenerationCatalog(
                    content.BattleRooms
                        .GroupBy(room => room.Level)
                        .ToDictionary(
                            group => group.Key,
                            group => group.OrderBy(room => room.RoomId, StringComparer.Ordinal).ToArray()),
                    content.StaticRooms
                        .GroupBy(room => room.GlobalStep)
                        .ToDictionary(
                            group => group.Key,
                            group => group.OrderBy(room => room.RoomId, StringComparer.Ordinal).ToArray()),
                    content.SpecialRooms
                        .GroupBy(room => room.RoomType)
                        .ToDictionary(
                            group => group.Key,
                            group => group.OrderBy(room => room.RoomId, StringComparer.Ordinal).ToArray()),
                    content.RewardWeights.OrderBy(value => (int)value.Reward).ToArray());
            }

            internal BlueprintBattleRoom[] GetBattleRooms(LevelType level)
            {
                return _battleRooms.TryGetValue(level, out BlueprintBattleRoom[] values)
                    ? values
                    : Array.Empty<BlueprintBattleRoom>();
            }

            internal BlueprintStaticRoom[] GetStaticRooms(int step)
            {
                return _staticRooms.TryGetValue(step, out BlueprintStaticRoom[] values)
                    ? values
                    : Array.Empty<BlueprintStaticRoom>();
            }

            internal BlueprintSpecialRoom[] GetSpecialRooms(RoomType type)
            {
                return _specialRooms.TryGetValue(
                    type,
                    out BlueprintSpecialRoom[] values)
                    ? values
                    : Array.Empty<BlueprintSpecialRoom>();
            }
        }

        /// <summary>
        /// Result of resolving one door: either a placed room with its door flags, or a failure
        /// code and message. Callers check Success before reading the room fields.
        /// </summary>
        private readonly struct ResolvedRoom
        {
            internal readonly bool Success;
            internal readonly string RoomId;
            internal readonly RoomType RoomType;
            internal readonly bool SingleDoor;
            /// <summary>
            /// Set only for the endless cycle-end room, and copied onto the first door's DoorInfo.
            /// </summary>
            internal readonly bool IsCycleBoundary;
            internal readonly BlueprintGenerationErrorCode ErrorCode;
            internal readonly string ErrorMessage;

            private ResolvedRoom(
                bool success,
                string roomId,
                RoomType roomType,
                bool singleDoor,
                bool isCycleBoundary,
                BlueprintGenerationErrorCode errorCode,
                string errorMessage)
            {
                Success = success;
                RoomId = roomId;
                RoomType = roomType;
                SingleDoor = singleDoor;
                IsCycleBoundary = isCycleBoundary;
                ErrorCode = errorCode;
                ErrorMessage = errorMessage;
            }

            internal static ResolvedRoom Room(
                string roomId,
                RoomType roomType,
                bool singleDoor,
                bool isCycleBoundary = false)
            {
                return new ResolvedRoom(
                    true,
                    roomId,
                    roomType,
                    singleDoor,
                    isCycleBoundary,
                    BlueprintGenerationErrorCode.None,
                    null);
            }

            internal static ResolvedRoom Failure(
                BlueprintGenerationErrorCode code,
                string message)
            {
                return new ResolvedRoom(
                    false,
                    null,
                    RoomType.Battle,
                    false,
                    false,
                    code,
                    message);
            }
        }
    }
}
