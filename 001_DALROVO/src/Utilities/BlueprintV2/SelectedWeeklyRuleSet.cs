/*
 * Holds the weekly rules selected for a set, each with a slot, an id, a revision and two byte
 * payloads, and fingerprints the set with two SHA-256 hashes. Create copies the rules, sorts them
 * by slot and then ordinal id, and rejects negative slots, empty ids and repeated ids. It stores
 * one hash over the generation payloads and one over the canonical payloads. The fields stay
 * public and serializable, so Validate re-checks order, uniqueness and both hashes on a loaded
 * instance. ContentEquals validates both sides before comparing entries field by field, and
 * Entries and Copy hand out copies rather than stored rows.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace DALROVO.Utilities.BlueprintV2
{
    [Serializable]
    public sealed class SelectedWeeklyRule
    {
        public int SlotIndex;
        public string RuleId;
        public int RuleRevision;
        public byte[] CanonicalParameterPayload;
        public byte[] GenerationParameterPayload;

        /// <summary>
        /// This parameterless form serves deserialization, and the payloads start empty rather than
        /// null.
        /// </summary>
        public SelectedWeeklyRule()
        {
            CanonicalParameterPayload = Array.Empty<byte>();
            GenerationParameterPayload = Array.Empty<byte>();
        }

        public SelectedWeeklyRule(
            int slotIndex,
            string ruleId,
            int ruleRevision,
            byte[] canonicalParameterPayload,
            byte[] generationParameterPayload)
        {
            SlotIndex = slotIndex;
            RuleId = ruleId;
            RuleRevision = ruleRevision;
            // Cloning means later edits to the caller's arrays do not reach this rule, and a null
            // payload becomes an empty array.
            CanonicalParameterPayload = Clone(canonicalParameterPayload);
            GenerationParameterPayload = Clone(generationParameterPayload);
        }

        internal SelectedWeeklyRule Copy()
        {
            // Goes through the public constructor so both payload arrays are cloned; RuleId is a
            // string and is shared.
            return new SelectedWeeklyRule(
                SlotIndex,
                RuleId,
                RuleRevision,
                CanonicalParameterPayload,
                GenerationParameterPayload);
        }

        private static byte[] Clone(byte[] bytes)
        {
            return bytes?.Clone() as byte[] ?? Array.Empty<byte>();
        }
    }

    [Serializable]
    public sealed class SelectedWeeklyRuleSet
    {
        public int RuleSetSchemaVersion;
        public string GenerationProjectionHash;
        public string FullRuleSetHash;

        [ES3Serializable]
        private SelectedWeeklyRule[] _entries;

        /// <summary>
        /// Builds a new array of copies on every read, so each access allocates; a null stored
        /// entry maps to null instead of throwing.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<SelectedWeeklyRule> Entries
            => Array.AsReadOnly((_entries ?? Array.Empty<SelectedWeeklyRule>())
                .Select(entry => entry?.Copy()).ToArray());

        /// <summary>
        /// Schema 0 and null hashes mean an instance made here fails Validate until deserialization
        /// fills it.
        /// </summary>
        public SelectedWeeklyRuleSet()
        {
            _entries = Array.Empty<SelectedWeeklyRule>();
        }

        private SelectedWeeklyRuleSet(
            int schemaVersion,
            SelectedWeeklyRule[] entries)
        {
            RuleSetSchemaVersion = schemaVersion;
            _entries = entries;
            GenerationProjectionHash = ComputeHash(entries, schemaVersion, true);
            FullRuleSetHash = ComputeHash(entries, schemaVersion, false);
        }

        public static SelectedWeeklyRuleSet Create(
            int schemaVersion,
            System.Collections.Generic.IEnumerable<SelectedWeeklyRule> entries)
        {
            if (schemaVersion <= 0)
                throw new ArgumentOutOfRangeException(nameof(schemaVersion));
            if (entries == null) throw new ArgumentNullException(nameof(entries));

            // The null check runs lazily and throws only when ToArray enumerates. Example:
            // (2,"b"), (0,"z"), (2,"a") sort to (0,"z"), (2,"a"), (2,"b"). An empty sequence
            // passes every check and yields a set with no rows.
            SelectedWeeklyRule[] normalized = entries
                .Select(entry => entry?.Copy() ?? throw new ArgumentException(
                    "Rule entry cannot be null.",
                    nameof(entries)))
                .OrderBy(entry => entry.SlotIndex)
                .ThenBy(entry => entry.RuleId, StringComparer.Ordinal)
                .ToArray();
            if (normalized.Any(entry => entry.SlotIndex < 0))
                throw new ArgumentException(
                    "Weekly rule slot must be non-negative.",
                    nameof(entries));
            if (normalized.Any(entry => string.IsNullOrEmpty(entry.RuleId)))
                throw new ArgumentException(
                    "Weekly RuleId must be non-empty.",
                    nameof(entries));
            // Ids must be unique across the whole set, not just within a slot, so two slots both
            // using "a" are rejected.
            if (normalized.GroupBy(entry => entry.RuleId, StringComparer.Ordinal)
                .Any(group => group.Count() > 1))
                throw new ArgumentException(
                    "Weekly RuleIds must be unique.",
                    nameof(entries));

            return new SelectedWeeklyRuleSet(schemaVersion, normalized);
        }

        public bool Validate(out string error)
        {
            error = null;
            if (RuleSetSchemaVersion <= 0 || _entries == null)
            {
                error = "Weekly rule-set schema or entries are invalid.";
                return false;
            }
            if (_entries.Any(entry => entry == null || entry.SlotIndex < 0 ||
                string.IsNullOrEmpty(entry.RuleId) ||
                entry.CanonicalParameterPayload == null ||
                entry.GenerationParameterPayload == null))
            {
                error = "Weekly rule-set contains an invalid entry.";
                return false;
            }
            SelectedWeeklyRule[] canonical = _entries
                .OrderBy(entry => entry.SlotIndex)
                .ThenBy(entry => entry.RuleId, StringComparer.Ordinal)
                .ToArray();
            // canonical reorders the same objects and the class defines no Equals, so
            // SequenceEqual compares references. It passes only if the stored order already
            // follows slot-then-id order.
            if (!_entries.SequenceEqual(canonical) ||
                _entries.GroupBy(
                    entry => entry.RuleId,
                    StringComparer.Ordinal).Any(group => group.Count() > 1))
            {
                error = "Weekly rule-set entries are not canonical.";
                return false;
            }
            // Recomputing both hashes catches edits to ids, revisions or payloads made after
            // Create, because the stored strings no longer match.
            if (!StringComparer.Ordinal.Equals(
                    GenerationProjectionHash,
                    ComputeHash(_entries, RuleSetSchemaVersion, true)) ||
                !StringComparer.Ordinal.Equals(
                    FullRuleSetHash,
                    ComputeHash(_entries, RuleSetSchemaVersion, false)))
            {
                error = "Weekly rule-set hash does not match its entries.";
                return false;
            }
            return true;
        }

        public static bool ContentEquals(
            SelectedWeeklyRuleSet left,
            SelectedWeeklyRuleSet right)
        {
            // A null or invalid side gives false, including when both sides are null.
            if (left == null || right == null ||
                !left.Validate(out _) || !right.Validate(out _) ||
                left.RuleSetSchemaVersion != right.RuleSetSchemaVersion ||
                !StringComparer.Ordinal.Equals(
                    left.GenerationProjectionHash,
                    right.GenerationProjectionHash) ||
                !StringComparer.Ordinal.Equals(
                    left.FullRuleSetHash,
                    right.FullRuleSetHash))
                return false;

            // Matching hashes are not taken as proof, so every field is compared, payloads byte by
            // byte.
            if (left._entries.Length != right._entries.Length) return false;
            for (int index = 0; index < left._entries.Length; index++)
            {
                SelectedWeeklyRule lhs = left._entries[index];
                SelectedWeeklyRule rhs = right._entries[index];
                if (lhs.SlotIndex != rhs.SlotIndex ||
                    lhs.RuleRevision != rhs.RuleRevision ||
                    !StringComparer.Ordinal.Equals(lhs.RuleId, rhs.RuleId) ||
                    !lhs.CanonicalParameterPayload
                        .SequenceEqual(rhs.CanonicalParameterPayload) ||
                    !lhs.GenerationParameterPayload
                        .SequenceEqual(rhs.GenerationParameterPayload))
                    return false;
            }
            return true;
        }

        private static string ComputeHash(
            System.Collections.Generic.IEnumerable<SelectedWeeklyRule> entries,
            int schemaVersion,
            bool generationOnly)
        {
            var writer = new BlueprintCanonicalWriter();
            // The different leading tags keep the two hashes distinct even when both payloads hold
            // identical bytes.
            writer.WriteString(generationOnly
                ? "POB-WEEKLY-GENERATION-PROJECTION"
                : "POB-WEEKLY-FULL-RULESET");
            writer.WriteInt32(schemaVersion);
            SelectedWeeklyRule[] rows = entries.ToArray();
            writer.WriteInt32(rows.Length);
            foreach (SelectedWeeklyRule entry in rows)
            {
                writer.WriteInt32(entry.SlotIndex);
                writer.WriteString(entry.RuleId);
                writer.WriteInt32(entry.RuleRevision);
                // The generation hash ignores canonical payloads, so sets that differ only there
                // share a GenerationProjectionHash but not a FullRuleSetHash.
                writer.WriteBytes(generationOnly
                    ? entry.GenerationParameterPayload
                    : entry.CanonicalParameterPayload);
            }
            using (SHA256 sha = SHA256.Create())
                return ToHex(sha.ComputeHash(writer.ToArray()));
        }

        internal static string ToHex(byte[] bytes)
        {
            // Writes each byte as two lowercase hex digits, for example 0x0A as "0a", so a SHA-256
            // digest gives 64 characters.
            return string.Concat(bytes.Select(value => value.ToString("x2")));
        }
    }
}
