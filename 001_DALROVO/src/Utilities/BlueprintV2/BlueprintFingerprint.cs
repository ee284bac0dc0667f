/*
 * Turns blueprint content, generation identities, a generation request with its produced
 * blueprint, and hybrid prefix/suffix pairings into SHA-256 hex fingerprints. Each public method
 * first writes its own leading tag string into a BlueprintCanonicalWriter. It then writes its
 * fields in a fixed order, and Hash digests the writer's bytes. Collections go through
 * WriteSequence, which writes a count before the elements, and most are first sorted on stable
 * keys so the caller's list order does not change the result. Field order, sort keys and tags
 * together define every fingerprint, so changing any of them changes all hashes produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

namespace DALROVO.Utilities.BlueprintV2
{
    public static class BlueprintFingerprint
    {
        /// <summary>
        /// Fingerprints the content set: its id, the variant flag, every room table, the variants
        /// and the endless settings. Each table is sorted by its key with ordinal string
        /// comparison, so two snapshots holding the same records in different list orders yield the
        /// same revision string.
        /// </summary>
        public static string ComputeContentRevision(BlueprintContentSnapshot content)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }

            var writer = new BlueprintCanonicalWriter();
            // The tag keeps this digest apart from the other methods' digests even if the bytes
            // that follow happened to match.
            writer.WriteString("POB-BP2-CONTENT");
            writer.WriteString(content.ContentSetId);
            writer.WriteBool(content.EnableVariants);

            WriteSequence(writer, content.Rooms.OrderBy(value => value.RoomId, StringComparer.Ordinal),
                (w, value) => { w.WriteString(value.RoomId); w.WriteInt32((int)value.RoomType); });
            WriteSequence(writer, content.RoomCooldowns.OrderBy(value => (int)value.RoomType),
                (w, value) => { w.WriteInt32((int)value.RoomType); w.WriteInt32(value.Cooldown); });
            WriteSequence(writer, content.RewardWeights.OrderBy(value => (int)value.Reward),
                (w, value) => { w.WriteInt32((int)value.Reward); w.WriteSingle(value.Weight); });
            WriteSequence(writer, content.StartRooms.OrderBy(value => (int)value.Level),
                (w, value) => { w.WriteInt32((int)value.Level); w.WriteString(value.RoomId); });
            WriteSequence(writer, content.LevelTransitions.OrderBy(value => value.RoomId, StringComparer.Ordinal),
                (w, value) => { w.WriteString(value.RoomId); w.WriteInt32((int)value.NextLevel); });
            WriteSequence(writer, content.UniqueRooms.OrderBy(value => (int)value.RoomType),
                (w, value) => { w.WriteInt32((int)value.RoomType); w.WriteString(value.RoomId); });
            WriteSequence(writer, content.SpecialRooms.OrderBy(value => value.RoomId, StringComparer.Ordinal),
                (w, value) =>
                {
                    w.WriteString(value.RoomId);
                    w.WriteInt32((int)value.RoomType);
                    w.WriteInt32(value.RangeMin);
                    w.WriteInt32(value.RangeMax);
                    w.WriteSingle(value.Weight);
                });
            WriteSequence(
                writer,
                content.BattleRooms.OrderBy(value => (int)value.Level).ThenBy(value => value.RoomId, StringComparer.Ordinal),
                WriteBattleRoom);
            // Static rooms may share step and id, so SingleDoor and then the raw float bits of
            // Weight break ties. SingleToInt32Bits orders by the integer bit pattern rather than
            // the numeric value, which still gives one fixed order.
            WriteSequence(
                writer,
                content.StaticRooms.OrderBy(value => value.GlobalStep)
                    .ThenBy(value => value.RoomId, StringComparer.Ordinal)
                    .ThenBy(value => value.SingleDoor)
                    .ThenBy(value => BitConverter.SingleToInt32Bits(value.Weight)),
                WriteStaticRoom);
            WriteSequence(
                writer,
                content.Variants.OrderBy(value => (int)value.Level).ThenBy(value => value.VariantId, StringComparer.Ordinal),
                WriteVariant);

            writer.WriteString(content.Endless.CycleEndRoomId);
            writer.WriteInt32(content.Endless.BattlesBetween);
            // Unlike the other tables, the insert sequence is not sorted, so the same entries in a
            // different order produce a different hash.
            WriteSequence(writer, content.Endless.InsertSequence, (w, value) => w.WriteInt32((int)value));
            WriteSequence(
                writer,
                content.Endless.BattleReplacements
                    .OrderBy(value => (int)value.RoomType)
                    .ThenBy(value => BitConverter.SingleToInt32Bits(value.Chance)),
                (w, value) => { w.WriteInt32((int)value.RoomType); w.WriteSingle(value.Chance); });

            return Hash(writer.ToArray());
        }

        /// <summary>
        /// Hashes only the seven identity fields, the same block ComputeBlueprintHash embeds, but
        /// under a different tag so the two digests differ even for the same identity.
        /// </summary>
        public static string ComputeGenerationIdentity(BlueprintGenerationIdentity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }

            var writer = new BlueprintCanonicalWriter();
            writer.WriteString("POB-BP2-GENERATION-IDENTITY");
            WriteIdentity(writer, identity);
            return Hash(writer.ToArray());
        }

        /// <summary>
        /// Fingerprints one generation run. It covers the inputs that steer generation (identity,
        /// seed, run mode, step limit, variant policy and overrides, endless profile, weekly-rule
        /// projection, migration prefix), then the produced steps and the variant decisions. A
        /// request without a descriptor or identity fails with ArgumentException before anything is
        /// written.
        /// </summary>
        public static string ComputeBlueprintHash(
            BlueprintGenerationRequest request,
            Blueprint blueprint,
            IEnumerable<VariantDecision> variantDecisions)
        {
            if (request?.Descriptor?.Identity == null)
            {
                throw new ArgumentException("Request descriptor and identity are required.", nameof(request));
            }

            if (blueprint == null)
            {
                throw new ArgumentNullException(nameof(blueprint));
            }

            var writer = new BlueprintCanonicalWriter();
            writer.WriteString("POB-BP2-BLUEPRINT");
            WriteIdentity(writer, request.Descriptor.Identity);
            writer.WriteUInt32(request.Descriptor.RawSeed);
            writer.WriteInt32((int)request.Descriptor.RunMode);
            // The step limit hashed is the request's, not Descriptor.MaxSteps; the descriptor's
            // copy is not part of this hash.
            writer.WriteInt32(request.MaxSteps);
            writer.WriteInt32((int)request.VariantPolicy);
            // A null override map is replaced by an empty one, so null and empty give the same
            // fingerprint; entries are sorted by coordinate key.
            var overrides = request.VariantOverrides
                ?? new Dictionary<VariantSelectionCoordinate, string>();
            WriteSequence(
                writer,
                overrides.OrderBy(pair => pair.Key),
                (w, pair) => { WriteCoordinate(w, pair.Key); w.WriteString(pair.Value); });
            // A presence flag precedes this optional block, so an absent profile and a profile
            // holding default values write different bytes.
            writer.WriteBool(request.EndlessProfile != null);
            if (request.EndlessProfile != null)
            {
                writer.WriteBool(request.EndlessProfile.Enabled);
                writer.WriteInt32(request.EndlessProfile.InitialCycleIndex);
            }

            writer.WriteString(request.SelectedWeeklyRules?.GenerationProjectionHash);

            // Same presence-flag scheme: the prefix hash, resume cursor and completeness are
            // written only when a prefix exists.
            writer.WriteBool(request.MigrationPrefix != null);
            if (request.MigrationPrefix != null)
            {
                writer.WriteString(request.MigrationPrefix.PrefixHash);
                WriteCursor(writer, request.MigrationPrefix.ResumeCursor);
                writer.WriteInt32((int)request.MigrationPrefix.Completeness);
            }

            // Steps and doors are written in blueprint order with explicit counts, so reordering
            // steps or doors, or moving a door to another step, changes the hash.
            writer.WriteInt32(blueprint.Steps.Count);
            foreach (RoomStep step in blueprint.Steps)
            {
                writer.WriteInt32(step.Index);
                writer.WriteInt32(step.CycleIndex);
                writer.WriteInt32(step.StepInCycle);
                writer.WriteBool(step.SingleDoor);
                writer.WriteInt32((int)step.Level);
                writer.WriteInt32(step.Doors.Count);
                foreach (DoorInfo door in step.Doors)
                {
                    writer.WriteString(door.RoomName);
                    writer.WriteInt32((int)door.RoomType);
                    writer.WriteInt32((int)door.Reward);
                    writer.WriteBool(door.IsCycleBoundary);
                }
            }

            // Decisions are sorted by coordinate, then by variant id, so the log's order does not
            // matter; a null enumerable counts as zero decisions.
            VariantDecision[] decisions = (variantDecisions ?? Array.Empty<VariantDecision>())
                .OrderBy(value => value.Coordinate)
                .ThenBy(value => value.VariantId, StringComparer.Ordinal)
                .ToArray();
            writer.WriteInt32(decisions.Length);
            foreach (VariantDecision decision in decisions)
            {
                WriteCoordinate(writer, decision.Coordinate);
                writer.WriteString(decision.VariantId);
            }

            return Hash(writer.ToArray());
        }

        /// <summary>
        /// Combines a legacy prefix hash, the cursor where generation resumed, and the generated
        /// suffix's blueprint hash into one digest; no argument is checked here.
        /// </summary>
        public static string ComputeHybridHash(string prefixHash, ResumeCursor cursor, string suffixBlueprintHash)
        {
            var writer = new BlueprintCanonicalWriter();
            writer.WriteString("POB-HYBRID-BP2");
            writer.WriteString(prefixHash);
            WriteCursor(writer, cursor);
            writer.WriteString(suffixBlueprintHash);
            return Hash(writer.ToArray());
        }

        /// <summary>
        /// Identity hashing and blueprint hashing both depend on this field order, so reordering it
        /// changes both kinds of hash.
        /// </summary>
        static void WriteIdentity(BlueprintCanonicalWriter writer, BlueprintGenerationIdentity identity)
        {
            writer.WriteString(identity.AlgorithmId);
            writer.WriteInt32(identity.AlgorithmVersion);
            writer.WriteString(identity.ContentSetId);
            writer.WriteString(identity.ContentRevision);
            writer.WriteString(identity.ProfileId);
            writer.WriteInt32(identity.ProfileVersion);
            writer.WriteString(identity.RulesetRevision);
        }

        static void WriteCoordinate(BlueprintCanonicalWriter writer, VariantSelectionCoordinate coordinate)
        {
            writer.WriteInt32(coordinate.CycleIndex);
            writer.WriteInt32((int)coordinate.LevelType);
            writer.WriteInt32(coordinate.EntryOrdinal);
            writer.WriteInt32(coordinate.EntryStep);
        }

        static void WriteCursor(BlueprintCanonicalWriter writer, ResumeCursor cursor)
        {
            writer.WriteInt32(cursor.GlobalStep);
            writer.WriteInt32(cursor.CycleIndex);
            writer.WriteInt32(cursor.LevelIndex);
            writer.WriteInt32(cursor.StepInCycle);
        }

        /// <summary>
        /// Shared by the top-level battle-room table and each variant's battle rooms.
        /// </summary>
        static void WriteBattleRoom(BlueprintCanonicalWriter writer, BlueprintBattleRoom room)
        {
            writer.WriteInt32((int)room.Level);
            writer.WriteString(room.RoomId);
            writer.WriteSingle(room.Weight);
        }

        static void WriteStaticRoom(BlueprintCanonicalWriter writer, BlueprintStaticRoom room)
        {
            writer.WriteString(room.RoomId);
            writer.WriteInt32((int)room.RoomType);
            writer.WriteInt32(room.GlobalStep);
            writer.WriteBool(room.SingleDoor);
            writer.WriteSingle(room.Weight);
        }

        /// <summary>
        /// Within a variant, battle rooms sort by id only and static rooms by step then id. The
        /// top-level static table's SingleDoor and Weight tie-breakers are not used here.
        /// </summary>
        static void WriteVariant(BlueprintCanonicalWriter writer, BlueprintVariant variant)
        {
            writer.WriteInt32((int)variant.Level);
            writer.WriteString(variant.VariantId);
            writer.WriteSingle(variant.Weight);
            writer.WriteBool(variant.UseEligibleStepRanges);
            WriteSequence(
                writer,
                variant.EligibleStepRanges.OrderBy(value => value.Min).ThenBy(value => value.Max),
                (w, value) => { w.WriteInt32(value.Min); w.WriteInt32(value.Max); });
            WriteSequence(
                writer,
                variant.BattleRooms.OrderBy(value => value.RoomId, StringComparer.Ordinal),
                WriteBattleRoom);
            writer.WriteString(variant.StartRoomId);
            WriteSequence(
                writer,
                variant.StaticRooms.OrderBy(value => value.GlobalStep)
                    .ThenBy(value => value.RoomId, StringComparer.Ordinal),
                WriteStaticRoom);
        }

        /// <summary>
        /// Writes the element count and then each element through the callback. The count keeps
        /// adjacent sequences apart: [a,b],[c] and [a],[b,c] write counts 2,1 versus 1,2 and so
        /// hash differently. A null sequence is written exactly like an empty one, as count 0.
        /// </summary>
        static void WriteSequence<T>(
            BlueprintCanonicalWriter writer,
            IEnumerable<T> values,
            Action<BlueprintCanonicalWriter, T> write)
        {
            T[] array = values?.ToArray() ?? Array.Empty<T>();
            writer.WriteInt32(array.Length);
            foreach (T value in array)
            {
                write(writer, value);
            }
        }

        /// <summary>
        /// Returns the 32-byte SHA-256 digest of the canonical bytes as hex text through
        /// SelectedWeeklyRuleSet.ToHex.
        /// </summary>
        static string Hash(byte[] bytes)
        {
            using SHA256 sha = SHA256.Create();
            return SelectedWeeklyRuleSet.ToHex(sha.ComputeHash(bytes));
        }
    }
}
