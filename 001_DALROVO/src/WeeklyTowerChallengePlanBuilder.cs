/*
 * Builds a ten-slot weekly tower challenge plan from a validated config, a cycle seed and a UTC
 * cycle start, and checks such plans afterwards against their stored hashes. Build draws every
 * random choice from streams created by one BlueprintRandomStreamFactory, each keyed by a domain
 * and a coordinate. Cycle-wide rules are chosen once and merged into every slot with that slot's
 * own per-challenge rules. Each slot is hashed first, and the plan hash is then taken over the
 * slot hashes. Validate, TryResolveGameplayRules and TrySelectWeapon later re-read a stored plan,
 * recompute those hashes and map frozen rule snapshots back to the config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using DALROVO.Utilities.BlueprintV2;

namespace DALROVO
{
    public static class WeeklyTowerChallengePlanBuilder
    {
        private const string ProfileId = "weekly-tower";

        /// <summary>
        /// Throws if the config fails validation or the start is not a positive UTC instant. Floors
        /// numbered 1 to 10 must exist, because the slot loop indexes the floor dictionary
        /// directly.
        /// </summary>
        public static WeeklyTowerChallengePlan Build(
            WeeklyTowerChallengeConfig config,
            uint cycleSeed,
            DateTime cycleStartUtc)
        {
            WeeklyTowerChallengeConfigValidator.ValidateOrThrow(config);
            if (cycleStartUtc.Kind != DateTimeKind.Utc || cycleStartUtc.Ticks <= 0L)
                throw new ArgumentException("Weekly tower cycle start must be a valid UTC instant.", nameof(cycleStartUtc));

            // TrySelectWeapon rebuilds this same root from the plan's seed and profile version, so
            // the two roots must stay in step.
            using var random = new BlueprintRandomStreamFactory(
                new BlueprintRandomRoot(cycleSeed, "pob.blueprint", 2, ProfileId, config.ProfileVersion));

            // Scope coordinate 0 is used for the cycle-wide rules, and per-slot selections use the
            // slot number. Cycle draws therefore use different coordinates from slots 1 to 10.
            var cycleRules = SelectRules(config, false, 0, random);
            // ToDictionary throws if two floors share a FloorNumber.
            var floorsByNumber = config.Floors.ToDictionary(value => value.FloorNumber);

            var plan = new WeeklyTowerChallengePlan
            {
                SchemaVersion = config.SchemaVersion,
                ProfileVersion = config.ProfileVersion,
                RulesetRevision = config.RulesetRevision,
                CycleStartUtcTicks = cycleStartUtc.Ticks,
                CycleSeed = cycleSeed,
            };

            for (int slotNumber = 1; slotNumber <= 10; slotNumber++)
            {
                // The merged list is sorted by ordinal RuleId because Validate rejects slots whose
                // rule IDs are unsorted or repeated. A cycle rule and a per-slot rule with the
                // same ID would therefore give a plan that fails validation.
                var rules = cycleRules
                    .Concat(SelectRules(config, true, slotNumber, random))
                    .OrderBy(value => value.RuleId, StringComparer.Ordinal)
                    .ToList();
                var floor = floorsByNumber[slotNumber];
                // Entity rules are sorted before the pick, so the index drawn does not depend on
                // the order in the config.
                var entityRule = Pick(
                    floor.EntityRules.OrderBy(value => value.RuleId, StringComparer.Ordinal).ToList(),
                    random,
                    BlueprintRandomDomain.BattleRoom,
                    slotNumber,
                    0);
                var entitySpawns = ResolveEntitySpawns(entityRule, random, slotNumber);
                // The layout stream's coordinate includes the floor revision, so bumping a floor's
                // revision changes its SpawnLayoutSeed even with the same cycle seed.
                var layoutRandom = random.Create(
                    BlueprintRandomDomain.FixedRoom,
                    new BlueprintRandomCoordinate(slotNumber, floor.Revision, 0));

                var slot = new WeeklyTowerChallengeSlotSnapshot
                {
                    SlotNumber = slotNumber,
                    SlotId = slotNumber.ToString("00", CultureInfo.InvariantCulture),
                    Rules = rules.Select(value => new WeeklyTowerRuleSnapshot
                    {
                        RuleId = value.RuleId,
                        Revision = value.RuleRevision,
                        ParameterHash = ComputeRuleParameterHash(value),
                    }).ToList(),
                    FloorRevision = floor.Revision,
                    RoomId = floor.RoomId,
                    SpawnArea = floor.SpawnArea,
                    EntityRuleId = entityRule.RuleId,
                    EntityRuleRevision = entityRule.Revision,
                    SpawnLayoutVersion = 1,
                    SpawnLayoutSeed = layoutRandom.NextUInt(),
                    EntitySpawns = entitySpawns,
                };
                // The slot hash must be set only after every other slot field, because
                // ComputeSlotHash reads all of them.
                slot.SlotHash = ComputeSlotHash(slot);
                plan.Slots.Add(slot);
            }

            // The plan hash covers only the header and the slot hashes already stored, so it must
            // come after the loop.
            plan.PlanHash = ComputePlanHash(plan);
            return plan;
        }

        /// <summary>
        /// Returns false with a message at the first failed check, in this order: header, each
        /// slot's structure, its rules, its spawns and its hash, then the plan hash. Recomputing
        /// the hashes catches any edit to a field they cover.
        /// </summary>
        public static bool Validate(WeeklyTowerChallengePlan plan, out string error)
        {
            error = null;
            // Schema versions below 7 are rejected, and exactly ten slots are required.
            if (plan == null
                || plan.SchemaVersion < 7
                || plan.ProfileVersion <= 0
                || string.IsNullOrWhiteSpace(plan.RulesetRevision)
                || plan.CycleStartUtcTicks <= 0L
                || plan.Slots == null
                || plan.Slots.Count != 10)
            {
                error = "Weekly tower plan header or slot count is invalid.";
                return false;
            }

            for (int index = 0; index < plan.Slots.Count; index++)
            {
                var slot = plan.Slots[index];
                // Slot IDs are two-digit and zero-padded, so index 0 expects "01" and index 9
                // expects "10".
                string expectedSlotId = (index + 1).ToString("00", CultureInfo.InvariantCulture);
                if (slot == null
                    || slot.SlotNumber != index + 1
                    || !StringComparer.Ordinal.Equals(slot.SlotId, expectedSlotId)
                    || slot.FloorRevision <= 0
                    || string.IsNullOrWhiteSpace(slot.RoomId)
                    || !WeeklyTowerChallengeConfigValidator.IsValidSpawnArea(slot.SpawnArea)
                    || string.IsNullOrWhiteSpace(slot.EntityRuleId)
                    || slot.EntityRuleRevision <= 0
                    || slot.SpawnLayoutVersion != 1
                    || slot.EntitySpawns == null
                    || slot.EntitySpawns.Count == 0
                    || slot.Rules == null
                    || slot.Rules.Count == 0)
                {
                    error = $"Weekly tower slot {expectedSlotId} is structurally invalid.";
                    return false;
                }

                // Rule IDs must be non-blank, strictly increasing in ordinal order and unique,
                // matching how Build sorts the merged rules.
                if (!IsOrderedDistinct(slot.Rules.Select(value => value == null ? null : value.RuleId))
                    || slot.Rules.Any(value => value == null || value.Revision <= 0 || string.IsNullOrWhiteSpace(value.ParameterHash)))
                {
                    error = $"Weekly tower slot {expectedSlotId} contains non-canonical rules.";
                    return false;
                }

                for (int spawnIndex = 0; spawnIndex < slot.EntitySpawns.Count; spawnIndex++)
                {
                    var spawn = slot.EntitySpawns[spawnIndex];
                    // Spawn indices must match list positions 0, 1, 2 and so on, as
                    // ResolveEntitySpawns assigns them.
                    if (spawn == null
                        || spawn.SpawnIndex != spawnIndex
                        || string.IsNullOrWhiteSpace(spawn.EntityId))
                    {
                        error = $"Weekly tower slot {expectedSlotId} contains non-canonical entity spawns.";
                        return false;
                    }
                }
                // A slot hash is checked before the plan hash because the plan hash is built only
                // from the stored slot hashes.
                if (!StringComparer.Ordinal.Equals(slot.SlotHash, ComputeSlotHash(slot)))
                {
                    error = $"Weekly tower slot {expectedSlotId} hash does not match its content.";
                    return false;
                }
            }

            if (!StringComparer.Ordinal.Equals(plan.PlanHash, ComputePlanHash(plan)))
            {
                error = "Weekly tower plan hash does not match its frozen content.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds the single cycle-wide rule that has weapon IDs. It resolves slot 1's frozen rules
        /// against the config, then requires that every slot carries an identical snapshot of that
        /// rule, with the same ID, revision and parameter hash.
        /// </summary>
        internal static bool TryResolveWeaponRule(
            WeeklyTowerChallengeConfig config,
            WeeklyTowerChallengePlan plan,
            out WeeklyTowerChallengeRule weaponRule,
            out string error)
        {
            weaponRule = null;
            error = null;
            if (plan == null)
            {
                error = "Weekly tower weapon rule resolution requires a plan.";
                return false;
            }
            // The plan must pass its own validation first. Only then is indexing Slots[0] below
            // guaranteed to work.
            if (!plan.Validate(out error) || plan.Slots.Count == 0)
                return false;

            if (!TryResolveGameplayRules(config, plan.Slots[0], out var cycleRules, out error))
                return false;

            // A rule counts as the weapon rule only when it has at least one weapon ID. Zero or
            // several such rules are rejected.
            var weaponRules = cycleRules.OfType<WeeklyTowerChallengeRule>()
                .Where(value => value.WeaponIds != null && value.WeaponIds.Count > 0)
                .ToArray();
            if (weaponRules.Length != 1)
            {
                error = "Weekly tower plan must resolve exactly one cycle-wide weapon-and-balance rule.";
                return false;
            }
            weaponRule = weaponRules[0];
            string weaponRuleId = weaponRule.RuleId;
            // Single is expected to succeed, because the resolved rules came from slot 1's own
            // snapshots.
            var frozenRule = plan.Slots[0].Rules.Single(value => StringComparer.Ordinal.Equals(value.RuleId, weaponRuleId));
            if (plan.Slots.Any(slot => !slot.Rules.Any(value =>
                    value != null
                    && StringComparer.Ordinal.Equals(value.RuleId, frozenRule.RuleId)
                    && value.Revision == frozenRule.Revision
                    && StringComparer.Ordinal.Equals(value.ParameterHash, frozenRule.ParameterHash))))
            {
                weaponRule = null;
                error = "Weekly tower weapon-and-balance rule is not frozen consistently across all slots.";
                return false;
            }
            return true;
        }

        public static bool TrySelectWeapon(
            WeeklyTowerChallengeConfig config,
            WeeklyTowerChallengePlan plan,
            int ordinal,
            out WeeklyTowerWeaponSnapshot weapon,
            out string error)
            => TrySelectWeapon(config, plan, ordinal, out weapon, out error, null);

        /// <summary>
        /// With no weapon type, any ID in the rule qualifies. With a type, an ID needs a
        /// WeaponDataProvider entry whose type matches and whose rarity equals the rule's rarity.
        /// For one plan and one candidate set, a given ordinal always maps to the same position.
        /// </summary>
        public static bool TrySelectWeapon(
            WeeklyTowerChallengeConfig config,
            WeeklyTowerChallengePlan plan,
            int ordinal,
            out WeeklyTowerWeaponSnapshot weapon,
            out string error,
            WeaponType? weaponType)
        {
            weapon = null;
            error = null;
            if (ordinal < 0)
            {
                error = "Weekly tower weapon generation ordinal is invalid.";
                return false;
            }
            if (!TryResolveWeaponRule(config, plan, out var weaponRule, out error))
                return false;

            // Candidates are sorted ordinally so the drawn index does not depend on the order of
            // WeaponIds in the config.
            var candidates = weaponRule.WeaponIds
                .Where(id =>
                    !weaponType.HasValue ||
                    (WeaponDataProvider.TryGetEntry(id, out var entry)
                     && entry.WeaponType == weaponType.Value
                     && entry.Rarity == weaponRule.WeaponRarity))
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToList();
            if (candidates.Count == 0)
            {
                error = $"Weekly tower weapon rule has no matching {weaponType} candidates.";
                return false;
            }

            using var random = new BlueprintRandomStreamFactory(
                new BlueprintRandomRoot(plan.CycleSeed, "pob.blueprint", 2, ProfileId, plan.ProfileVersion));
            // The Variant stream is keyed by ordinal, rule revision and the constant 1. For
            // example, ordinal 3 with revision 2 always uses coordinate (3, 2, 1), so changing the
            // rule revision reshuffles every pick.
            var values = random.Create(
                BlueprintRandomDomain.Variant,
                new BlueprintRandomCoordinate(ordinal, weaponRule.RuleRevision, 1));
            weapon = new WeeklyTowerWeaponSnapshot
            {
                WeaponId = candidates[values.NextInt(candidates.Count)],
                WeaponRarity = weaponRule.WeaponRarity,
                WeaponEnhancementLevel = weaponRule.WeaponEnhancementLevel,
            };
            return true;
        }

        /// <summary>
        /// Maps each frozen rule snapshot in a slot back to the config rule with the same ID. It
        /// requires the same revision and a matching recomputed parameter hash. The result keeps
        /// the slot's order.
        /// </summary>
        public static bool TryResolveGameplayRules(
            WeeklyTowerChallengeConfig config,
            WeeklyTowerChallengeSlotSnapshot slot,
            out List<WeeklyChallengeRule> rules,
            out string error)
        {
            rules = new List<WeeklyChallengeRule>();
            error = null;
            if (config == null || slot?.Rules == null)
            {
                error = "Weekly tower rule resolution requires a config and slot snapshot.";
                return false;
            }

            Dictionary<string, WeeklyTowerChallengeRule> rulesById;
            try
            {
                // A config that fails validation, or repeats a RuleId across selection slots
                // (which makes ToDictionary throw), comes back as a false result carrying the
                // exception message.
                WeeklyTowerChallengeConfigValidator.ValidateOrThrow(config);
                rulesById = (config.RuleSelectionSlots ?? new List<WeeklyTowerRuleSelectionSlot>())
                    .SelectMany(value => value.CandidateRules)
                    .ToDictionary(value => value.RuleId, StringComparer.Ordinal);
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }

            foreach (var selected in slot.Rules)
            {
                if (selected == null
                    || !rulesById.TryGetValue(selected.RuleId, out var candidate)
                    || candidate.RuleRevision != selected.Revision
                    || !StringComparer.Ordinal.Equals(ComputeRuleParameterHash(candidate), selected.ParameterHash))
                {
                    // The list is cleared so a caller never sees a partial resolution. A null
                    // snapshot shows up as an empty ID in the message.
                    error = $"Weekly tower gameplay rule '{selected?.RuleId}' no longer matches the frozen slot.";
                    rules.Clear();
                    return false;
                }
                rules.Add(candidate);
            }
            return true;
        }

        /// <summary>
        /// Writes the slot's fields in a fixed order behind the V7 tag, with counts before each
        /// list. Reordering fields or changing the tag changes every hash, so stored plans would
        /// then fail Validate.
        /// </summary>
        internal static string ComputeSlotHash(WeeklyTowerChallengeSlotSnapshot slot)
        {
            var writer = new BlueprintCanonicalWriter();
            writer.WriteString("POB-WEEKLY-TOWER-SLOT-V7");
            writer.WriteInt32(slot.SlotNumber);
            writer.WriteString(slot.SlotId);
            writer.WriteInt32(slot.Rules.Count);
            foreach (var rule in slot.Rules)
            {
                writer.WriteString(rule.RuleId);
                writer.WriteInt32(rule.Revision);
                writer.WriteString(rule.ParameterHash);
            }
            writer.WriteInt32(slot.FloorRevision);
            writer.WriteString(slot.RoomId);
            // The spawn area is hashed as four singles, so any change to its float values changes
            // the hash.
            writer.WriteSingle(slot.SpawnArea.x);
            writer.WriteSingle(slot.SpawnArea.y);
            writer.WriteSingle(slot.SpawnArea.width);
            writer.WriteSingle(slot.SpawnArea.height);
            writer.WriteString(slot.EntityRuleId);
            writer.WriteInt32(slot.EntityRuleRevision);
            writer.WriteInt32(slot.SpawnLayoutVersion);
            writer.WriteUInt32(slot.SpawnLayoutSeed);
            writer.WriteInt32(slot.EntitySpawns.Count);
            foreach (var spawn in slot.EntitySpawns)
            {
                writer.WriteInt32(spawn.SpawnIndex);
                writer.WriteString(spawn.EntityId);
            }
            return ComputeHash(writer);
        }

        internal static string ComputePlanHash(WeeklyTowerChallengePlan plan)
        {
            var writer = new BlueprintCanonicalWriter();
            writer.WriteString("POB-WEEKLY-TOWER-PLAN-V7");
            writer.WriteInt32(plan.SchemaVersion);
            writer.WriteInt32(plan.ProfileVersion);
            writer.WriteString(plan.RulesetRevision);
            // The ticks value is cast to unsigned. Build and Validate both require it to be
            // positive.
            writer.WriteUInt64((ulong)plan.CycleStartUtcTicks);
            writer.WriteUInt32(plan.CycleSeed);
            writer.WriteInt32(plan.Slots.Count);
            foreach (var slot in plan.Slots)
                writer.WriteString(slot.SlotHash);
            return ComputeHash(writer);
        }

        /// <summary>
        /// Selection slots are filtered by their repeat flag and sorted by SelectionId, and their
        /// position in that sorted list becomes the coordinate's second part. Adding or removing a
        /// selection slot can therefore shift the draws of the slots that sort after it.
        /// </summary>
        private static List<WeeklyTowerChallengeRule> SelectRules(
            WeeklyTowerChallengeConfig config,
            bool repeatPerChallenge,
            int scopeCoordinate,
            BlueprintRandomStreamFactory random)
        {
            var slots = (config.RuleSelectionSlots ?? new List<WeeklyTowerRuleSelectionSlot>())
                .Where(value => value.RepeatPerChallenge == repeatPerChallenge)
                .OrderBy(value => value.SelectionId, StringComparer.Ordinal)
                .ToArray();
            var selected = new List<WeeklyTowerChallengeRule>();
            for (int index = 0; index < slots.Length; index++)
            {
                var slot = slots[index];
                // A probability of zero or less skips the slot. A probability of 1 or more
                // includes it with no roll.
                if (slot.Probability <= 0f) continue;
                if (slot.Probability < 1f)
                {
                    var roll = random.Create(BlueprintRandomDomain.WeeklyRule, new BlueprintRandomCoordinate(scopeCoordinate, index, 0));
                    // The roll uses ordinal 0, and the picks below use ordinals from 1 up, so the
                    // roll and the picks never share a coordinate. For example, probability 0.25
                    // keeps the slot on a roll of 0.1 and skips it on a roll of 0.3.
                    if (roll.NextDouble01() >= slot.Probability) continue;
                }

                var candidates = slot.CandidateRules
                    .OrderBy(value => value.RuleId, StringComparer.Ordinal)
                    .ToList();
                // Picks are made without replacement. From [A, B, C], a first draw of 1 takes B,
                // which leaves [A, C] for the second draw.
                for (int ordinal = 0; ordinal < slot.Quantity; ordinal++)
                {
                    var values = random.Create(
                        BlueprintRandomDomain.WeeklyRule,
                        new BlueprintRandomCoordinate(scopeCoordinate, index, ordinal + 1));
                    int candidateIndex = values.NextInt(candidates.Count);
                    selected.Add(candidates[candidateIndex]);
                    candidates.RemoveAt(candidateIndex);
                }
            }
            return selected;
        }

        private static WeeklyTowerChallengeRule ResolveWeaponRule(IReadOnlyList<WeeklyTowerChallengeRule> rules)
        {
            var weaponRules = rules
                .Where(value => value.WeaponIds != null && value.WeaponIds.Count > 0)
                .ToArray();
            if (weaponRules.Length != 1)
                throw new InvalidOperationException("Weekly tower cycle must select exactly one weapon-and-balance rule.");
            return weaponRules[0];
        }

        /// <summary>
        /// Expands each entity into Count copies in ordinal EntityId order, shuffles them with a
        /// Fisher–Yates pass, then numbers them from 0.
        /// </summary>
        private static List<WeeklyTowerEntitySpawnSnapshot> ResolveEntitySpawns(
            WeeklyTowerEntityRuleDefinition rule,
            BlueprintRandomStreamFactory random,
            int slotNumber)
        {
            var ids = new List<string>(rule.TotalCount);
            foreach (var value in rule.Entities.OrderBy(value => value.EntityId, StringComparer.Ordinal))
            {
                for (int copy = 0; copy < value.Count; copy++)
                    ids.Add(value.EntityId);
            }

            var values = random.Create(
                BlueprintRandomDomain.SpecialRoom,
                new BlueprintRandomCoordinate(slotNumber, rule.Revision, 0));
            // Each position from the end swaps with a drawn index at or below it. For [a, a, b],
            // index 2 swaps with NextInt(3) and index 1 with NextInt(2), and index 0 is never
            // drawn.
            for (int index = ids.Count - 1; index > 0; index--)
            {
                int other = values.NextInt(index + 1);
                (ids[index], ids[other]) = (ids[other], ids[index]);
            }
            return ids.Select((entityId, index) => new WeeklyTowerEntitySpawnSnapshot
            {
                SpawnIndex = index,
                EntityId = entityId,
            }).ToList();
        }

        /// <summary>
        /// Throws when there is nothing to pick from. The coordinate puts the slot number first and
        /// the ordinal third, with 0 in the middle.
        /// </summary>
        private static T Pick<T>(
            IReadOnlyList<T> candidates,
            BlueprintRandomStreamFactory random,
            BlueprintRandomDomain domain,
            int slotNumber,
            int ordinal)
        {
            if (candidates == null || candidates.Count == 0)
                throw new InvalidOperationException($"Weekly tower {domain} candidate list is empty.");
            var values = random.Create(domain, new BlueprintRandomCoordinate(slotNumber, 0, ordinal));
            return candidates[values.NextInt(candidates.Count)];
        }

        /// <summary>
        /// Hashes every gameplay-relevant field of a rule behind the V5 tag. Enums are written as
        /// their integer values, so renumbering an enum changes the hash and breaks resolution of
        /// stored plans.
        /// </summary>
        private static string ComputeRuleParameterHash(WeeklyTowerChallengeRule rule)
        {
            var writer = new BlueprintCanonicalWriter();
            writer.WriteString("POB-WEEKLY-TOWER-RULE-V5");
            writer.WriteString(rule.RuleId);
            writer.WriteInt32(rule.RuleRevision);
            writer.WriteInt32((int)rule.RuleType);
            writer.WriteInt32((int)rule.WeaponBanMode);
            // Sets are sorted before writing, so config order does not matter. A null collection
            // is written as count 0 and hashes the same as an empty one.
            WriteOrderedInts(writer, rule.BannedWeaponSeries?.Select(value => (int)value));
            writer.WriteInt32((int)rule.CardBanMode);
            WriteOrderedInts(writer, rule.BannedCardSeries?.Select(value => (int)value));
            writer.WriteString(rule.StartWeaponId);
            WriteOrderedStrings(writer, rule.StartCardIds);
            writer.WriteInt32(rule.OverrideMaxSteps);
            writer.WriteInt32((int)rule.FixedClassType);
            writer.WriteInt32((int)rule.FixedClassTier);
            writer.WriteInt32((int)rule.FixedDifficulty);
            // Null ability references are skipped, and only each reference's AssetGUID goes into
            // the hash.
            WriteOrderedStrings(writer, rule.AdditionalAbilityReferences?
                .Where(value => value != null)
                .Select(value => value.AssetGUID));
            WriteOrderedStrings(writer, rule.WeaponIds);
            writer.WriteInt32((int)rule.WeaponRarity);
            writer.WriteInt32(rule.WeaponEnhancementLevel);
            return ComputeHash(writer);
        }

        /// <summary>
        /// An empty sequence passes. Any null or blank entry fails, as does any entry out of
        /// ordinal order or repeated.
        /// </summary>
        private static bool IsOrderedDistinct(IEnumerable<string> values)
        {
            var array = (values ?? Array.Empty<string>()).ToArray() ?? Array.Empty<string>();
            return array.All(value => !string.IsNullOrWhiteSpace(value))
                && array.SequenceEqual(array.OrderBy(value => value, StringComparer.Ordinal))
                && array.Distinct(StringComparer.Ordinal).Count() == array.Length;
        }

        private static void WriteOrderedStrings(BlueprintCanonicalWriter writer, IEnumerable<string> values)
        {
            var ordered = (values ?? Array.Empty<string>()).OrderBy(value => value, StringComparer.Ordinal).ToArray();
            // The length is written before the items, so adjacent lists cannot run together in the
            // hash input.
            writer.WriteInt32(ordered.Length);
            foreach (var value in ordered)
                writer.WriteString(value);
        }

        private static void WriteOrderedInts(BlueprintCanonicalWriter writer, IEnumerable<int> values)
        {
            var ordered = (values ?? Array.Empty<int>()).OrderBy(value => value).ToArray();
            writer.WriteInt32(ordered.Length);
            foreach (var value in ordered)
                writer.WriteInt32(value);
        }

        /// <summary>
        /// Returns the SHA-256 of the written bytes as 64 lowercase hex characters, which the
        /// Validate comparisons expect when they compare hashes ordinally.
        /// </summary>
        private static string ComputeHash(BlueprintCanonicalWriter writer)
        {
            using var sha256 = SHA256.Create();
            return string.Concat(sha256.ComputeHash(writer.ToArray()).Select(value => value.ToString("x2")));
        }
    }
}
