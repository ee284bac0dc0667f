/*
 * Computes deterministic SHA-256 fingerprints for run commits. Compute writes a fixed tag and then
 * each manifest field, in a fixed order, through a canonical writer. That covers the descriptor,
 * weekly rules, hashes, checkpoint, sequence and a sorted replica list, and the method returns the
 * hex digest of the resulting bytes. ComputePayloadDigest applies the same hex hashing directly to
 * raw payload bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using DALROVO.Utilities.BlueprintV2;

namespace DALROVO
{
    public static class RunCommitHasher
    {
        /// <summary>
        /// Throws ArgumentException if the manifest, its descriptor or the descriptor's identity is
        /// null, because WriteDescriptor reads identity fields unchecked. Every write below is
        /// order-sensitive: moving, adding or dropping one changes every hash.
        /// </summary>
        public static string Compute(RunCommitManifest manifest)
        {
            if (manifest?.Descriptor?.Identity == null)
            {
                throw new ArgumentException("Commit manifest descriptor identity is required.", nameof(manifest));
            }

            BlueprintCanonicalWriter writer = new BlueprintCanonicalWriter();
            writer.WriteString("POB-RUN-COMMIT");
            writer.WriteInt32(manifest.SchemaVersion);
            writer.WriteString(manifest.RunId);
            WriteDescriptor(writer, manifest.Descriptor, manifest.SchemaVersion);
            WriteWeeklyRules(writer, manifest.SelectedWeeklyRules);
            writer.WriteString(manifest.BlueprintHash);
            writer.WriteString(manifest.HybridHash);
            writer.WriteString(manifest.CheckpointId);
            writer.WriteUInt64((ulong)manifest.CommitSequence);

            // Sorting by Kind, then StorageKey with ordinal comparison, makes the hash independent
            // of list order; a null list counts as empty and writes a count of 0.
            RunReplicaDigest[] replicas = (manifest.Replicas ?? new List<RunReplicaDigest>())
                .OrderBy(replica => (int)replica.Kind)
                .ThenBy(replica => replica.StorageKey, StringComparer.Ordinal)
                .ToArray();
            writer.WriteInt32(replicas.Length);
            foreach (RunReplicaDigest replica in replicas)
            {
                writer.WriteInt32((int)replica.Kind);
                writer.WriteString(replica.StorageKey);
                writer.WriteString(replica.PayloadSha256);
                writer.WriteBool(replica.Required);
            }

            return Hash(writer.ToArray());
        }

        public static string ComputePayloadDigest(byte[] payload)
        {
            // A null payload hashes as an empty array, so it yields the same digest as an
            // explicitly empty payload.
            return Hash(payload ?? Array.Empty<byte>());
        }

        private static void WriteDescriptor(
            BlueprintCanonicalWriter writer,
            RunGenerationDescriptor descriptor,
            int schemaVersion)
        {
            writer.WriteString(descriptor.RunId);
            writer.WriteInt32((int)descriptor.RunMode);
            writer.WriteUInt32(descriptor.RawSeed);
            var identity = descriptor.Identity;
            writer.WriteString(identity.AlgorithmId);
            writer.WriteInt32(identity.AlgorithmVersion);
            writer.WriteString(identity.ContentSetId);
            writer.WriteString(identity.ContentRevision);
            writer.WriteString(identity.ProfileId);
            writer.WriteInt32(identity.ProfileVersion);
            writer.WriteString(identity.RulesetRevision);
            writer.WriteInt32((int)descriptor.Migration);
            writer.WriteInt32((int)descriptor.Eligibility);
            writer.WriteInt32(descriptor.EligibilityRevision);
            // Below schema 2, MaxSteps and CompetitiveBoardKey are left out of the stream, so
            // those manifests hash without them.
            if (schemaVersion >= 2)
            {
                writer.WriteInt32(descriptor.MaxSteps);
                writer.WriteString(descriptor.CompetitiveBoardKey);
            }
        }

        private static void WriteWeeklyRules(
            BlueprintCanonicalWriter writer,
            SelectedWeeklyRuleSet rules)
        {
            // The presence flag makes a null rule set hash differently from a present one; after
            // false nothing more is written.
            writer.WriteBool(rules != null);
            if (rules == null)
            {
                return;
            }

            writer.WriteInt32(rules.RuleSetSchemaVersion);
            writer.WriteString(rules.GenerationProjectionHash);
            writer.WriteString(rules.FullRuleSetHash);
            writer.WriteInt32(rules.Entries.Count);
            // Entries are written in list order, unsorted, so reordering the same entries changes
            // the hash.
            foreach (SelectedWeeklyRule entry in rules.Entries)
            {
                writer.WriteInt32(entry.SlotIndex);
                writer.WriteString(entry.RuleId);
                writer.WriteInt32(entry.RuleRevision);
                writer.WriteBytes(entry.CanonicalParameterPayload);
                writer.WriteBytes(entry.GenerationParameterPayload);
            }
        }

        private static string Hash(byte[] bytes)
        {
            // The 32 digest bytes become 64 lowercase hex characters, two per byte.
            using (SHA256 sha256 = SHA256.Create())
            {
                return string.Concat(sha256.ComputeHash(bytes).Select(value => value.ToString("x2")));
            }
        }
    }
}
