/*
 * Turns a SharedRunCodePayload into text of the form prefix, URL-safe Base64 of a binary payload,
 * a dash, and eight upper-case hex digits from the payload's SHA-256, and parses such text back.
 * Encode validates the payload, serializes it field by field with BlueprintCanonicalWriter, and
 * appends the checksum. TryDecode checks prefix, layout, Base64 and checksum, and CanonicalReader
 * then reads the fields back in the same order. After that it rechecks codec version, byte
 * lengths, weekly rule hashes, trailing bytes and the profile-rule pairing. It reports the first
 * failure as a SharedRunCodeError instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DALROVO.Utilities.BlueprintV2
{
    public static class SharedRunCodeCodec
    {
        private const string Prefix = "BR2-";
        private const int CurrentCodecVersion = 1;

        /// <summary>
        /// Bad payloads throw ArgumentNullException or ArgumentException here. Only TryDecode
        /// reports problems through SharedRunCodeError.
        /// </summary>
        public static string Encode(SharedRunCodePayload payload)
        {
            ValidateForEncode(payload);
            byte[] bytes = WritePayload(payload);
            return Prefix + ToBase64Url(bytes) + "-" + ComputeChecksum(bytes);
        }

        public static bool TryDecode(string text, out SharedRunCodePayload payload, out SharedRunCodeError error)
        {
            payload = null; error = SharedRunCodeError.None;
            // Any exception from the steps below lands in the catch-all and is reported as
            // InvalidPayload, so bad input comes back as false rather than an exception.
            try
            {
                if (string.IsNullOrWhiteSpace(text)) { error = SharedRunCodeError.InvalidFormat; return false; }
                string value = text.Trim();
                if (!value.StartsWith(Prefix, StringComparison.Ordinal)) { error = SharedRunCodeError.InvalidPrefix; return false; }
                // LastIndexOf is needed because the Base64Url alphabet itself contains '-', while
                // the hex checksum never does.
                int separator = value.LastIndexOf('-');
                // The last dash must sit exactly nine characters from the end, which leaves eight
                // checksum characters. It must also come after the prefix, so the Base64 body
                // cannot be empty.
                if (separator <= Prefix.Length || separator != value.Length - 9) { error = SharedRunCodeError.InvalidFormat; return false; }
                if (!TryFromBase64Url(value.Substring(Prefix.Length, separator - Prefix.Length), out byte[] bytes)) { error = SharedRunCodeError.InvalidBase64; return false; }
                string checksum = value.Substring(separator + 1);
                // The comparison is case-sensitive against the upper-case form, so a checksum
                // typed in lower case fails here.
                if (!StringComparer.Ordinal.Equals(checksum, ComputeChecksum(bytes))) { error = SharedRunCodeError.ChecksumMismatch; return false; }
                if (!TryReadPayload(bytes, out payload, out error)) { payload = null; return false; }
                return true;
            }
            catch { payload = null; error = SharedRunCodeError.InvalidPayload; return false; }
        }

        /// <summary>
        /// The field order here defines the wire layout and must match TryReadPayload; codes
        /// produced before a change to it will no longer decode. A null RulesetRevision is written
        /// as an empty string, so it decodes as empty, not null.
        /// </summary>
        private static byte[] WritePayload(SharedRunCodePayload payload)
        {
            var writer = new BlueprintCanonicalWriter();
            writer.WriteInt32(payload.CodecVersion);
            writer.WriteUInt32(payload.RawSeed);
            writer.WriteString(payload.AlgorithmId);
            writer.WriteInt32(payload.AlgorithmVersion);
            // ContentRevision is written as its 32 raw bytes, not as hex text.
            writer.WriteBytes(ParseHex(payload.ContentRevision));
            writer.WriteString(payload.ProfileId);
            writer.WriteInt32(payload.ProfileVersion);
            writer.WriteString(payload.RulesetRevision ?? string.Empty);
            // The presence flag comes before the weekly block so the reader knows whether to
            // expect it.
            writer.WriteBool(payload.SelectedWeeklyRules != null);
            if (payload.SelectedWeeklyRules != null)
            {
                SelectedWeeklyRuleSet ruleSet = payload.SelectedWeeklyRules;
                writer.WriteInt32(ruleSet.RuleSetSchemaVersion);
                writer.WriteInt32(ruleSet.Entries.Count);
                foreach (SelectedWeeklyRule entry in ruleSet.Entries)
                {
                    writer.WriteInt32(entry.SlotIndex);
                    writer.WriteString(entry.RuleId);
                    writer.WriteInt32(entry.RuleRevision);
                    writer.WriteBytes(entry.CanonicalParameterPayload);
                    writer.WriteBytes(entry.GenerationParameterPayload);
                }
                writer.WriteString(ruleSet.GenerationProjectionHash);
                writer.WriteString(ruleSet.FullRuleSetHash);
            }
            return writer.ToArray();
        }

        private static bool TryReadPayload(byte[] bytes, out SharedRunCodePayload payload, out SharedRunCodeError error)
        {
            // InvalidPayload is the starting error, so every bare return false below reports it.
            // Only the specific checks replace it.
            payload = null; error = SharedRunCodeError.InvalidPayload;
            var reader = new CanonicalReader(bytes);
            if (!reader.TryReadInt32(out int codecVersion)) return false;
            // The version is read before any other field, so a different layout is rejected as
            // UnsupportedCodecVersion instead of being misread.
            if (codecVersion != CurrentCodecVersion) { error = SharedRunCodeError.UnsupportedCodecVersion; return false; }
            if (!reader.TryReadUInt32(out uint rawSeed) || !reader.TryReadString(out string algorithmId)
                || !reader.TryReadInt32(out int algorithmVersion) || !reader.TryReadBytes(out byte[] contentBytes)
                || contentBytes == null || contentBytes.Length != 32 || !reader.TryReadString(out string profileId)
                || !reader.TryReadInt32(out int profileVersion) || !reader.TryReadString(out string rulesetRevision)
                || !reader.TryReadBool(out bool weekly)) return false;
            SelectedWeeklyRuleSet ruleSet = null;
            if (weekly)
            {
                // The entry count must be between 0 and 64 before the list is allocated, so a
                // corrupt count cannot ask for a huge list.
                if (!reader.TryReadInt32(out int schema) || !reader.TryReadInt32(out int count) || count < 0 || count > 64) return false;
                var entries = new List<SelectedWeeklyRule>(count);
                for (int i = 0; i < count; i++)
                {
                    if (!reader.TryReadInt32(out int slot) || !reader.TryReadString(out string ruleId)
                        || !reader.TryReadInt32(out int revision) || !reader.TryReadBytes(out byte[] param)
                        || !reader.TryReadBytes(out byte[] generation)) return false;
                    entries.Add(new SelectedWeeklyRule(slot, ruleId, revision, param, generation));
                }
                if (!reader.TryReadString(out string generationHash) || !reader.TryReadString(out string fullHash)) return false;
                // Create may reject the entries with ArgumentException, which is treated as an
                // invalid payload. The two stored hashes must then equal the ones on the rule set
                // Create built; otherwise the error is RuleSetHashMismatch.
                try { ruleSet = SelectedWeeklyRuleSet.Create(schema, entries); }
                catch (ArgumentException) { return false; }
                if (!StringComparer.Ordinal.Equals(generationHash, ruleSet.GenerationProjectionHash)
                    || !StringComparer.Ordinal.Equals(fullHash, ruleSet.FullRuleSetHash))
                { error = SharedRunCodeError.RuleSetHashMismatch; return false; }
            }
            // Any bytes left after the last expected field make the payload invalid.
            if (!reader.AtEnd) return false;
            bool profileIsWeekly = StringComparer.Ordinal.Equals(profileId, "weekly");
            // A rule set must be present exactly when the profile id is "weekly", the same rule
            // ValidateForEncode enforces.
            if (profileIsWeekly != (ruleSet != null)) { error = SharedRunCodeError.ProfileRuleMismatch; return false; }
            // ContentRevision is rebuilt as lower-case hex, so an upper-case hex string given to
            // Encode comes back lower-case.
            payload = new SharedRunCodePayload { CodecVersion = codecVersion, RawSeed = rawSeed, AlgorithmId = algorithmId, AlgorithmVersion = algorithmVersion,
                ContentRevision = ToHex(contentBytes), ProfileId = profileId, ProfileVersion = profileVersion, RulesetRevision = rulesetRevision, SelectedWeeklyRules = ruleSet };
            error = SharedRunCodeError.None;
            return true;
        }

        /// <summary>
        /// Enforces everything Encode relies on: the current codec version, non-empty algorithm and
        /// profile ids with positive versions, a 64-digit hex ContentRevision, and the weekly
        /// profile/rule pairing.
        /// </summary>
        private static void ValidateForEncode(SharedRunCodePayload payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (payload.CodecVersion != CurrentCodecVersion) throw new ArgumentException("Unsupported shared-code codec version.", nameof(payload));
            if (string.IsNullOrEmpty(payload.AlgorithmId) || payload.AlgorithmVersion <= 0
                || string.IsNullOrEmpty(payload.ProfileId) || payload.ProfileVersion <= 0)
                throw new ArgumentException("Shared-code generation identity is incomplete.", nameof(payload));
            // Called only for its exceptions. The bytes are discarded here and parsed again in
            // WritePayload.
            ParseHex(payload.ContentRevision);
            bool profileIsWeekly = StringComparer.Ordinal.Equals(payload.ProfileId, "weekly");
            if (profileIsWeekly != (payload.SelectedWeeklyRules != null))
                throw new ArgumentException("Weekly profile requires rules; non-weekly profile forbids them.", nameof(payload));
        }

        /// <summary>
        /// Takes exactly 64 hex digits in either case, two per byte with the high nibble first; for
        /// example, "a3" becomes 0xA3.
        /// </summary>
        private static byte[] ParseHex(string hex)
        {
            if (hex == null || hex.Length != 64) throw new ArgumentException("ContentRevision must be a full 32-byte SHA-256 hex string.");
            var bytes = new byte[32];
            for (int i = 0; i < bytes.Length; i++)
            {
                int high = HexValue(hex[i * 2]);
                int low = HexValue(hex[i * 2 + 1]);
                if (high < 0 || low < 0) throw new ArgumentException("ContentRevision contains non-hex characters.");
                bytes[i] = (byte)((high << 4) | low);
            }
            return bytes;
        }

        private static int HexValue(char value)
        {
            if (value >= '0' && value <= '9') return value - '0';
            if (value >= 'a' && value <= 'f') return value - 'a' + 10;
            if (value >= 'A' && value <= 'F') return value - 'A' + 10;
            return -1;
        }

        private static string ComputeChecksum(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(bytes).Take(4).Select(value => value.ToString("X2")));
        }

        private static string ToBase64Url(byte[] bytes)
        {
            // Standard Base64 with the padding removed, '+' changed to '-' and '/' changed to '_',
            // so the code contains no '=' or slash.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static bool TryFromBase64Url(string text, out byte[] bytes)
        {
            bytes = null;
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits. Those pass this
            // filter, but FromBase64String then throws, and the method returns false.
            if (string.IsNullOrEmpty(text) || text.Any(character => !char.IsLetterOrDigit(character) && character != '-' && character != '_')) return false;
            string value = text.Replace('-', '+').Replace('_', '/');
            int missing = value.Length % 4;
            // A remainder of 1 can never come from Base64. Remainders of 2 or 3 are padded back;
            // for example, a 7-character body gets one '=' to reach 8.
            if (missing == 1) return false;
            if (missing > 0) value = value.PadRight(value.Length + (4 - missing), '=');
            try { bytes = Convert.FromBase64String(value); return true; }
            catch (FormatException) { return false; }
        }

        private static string ToHex(byte[] bytes)
        {
            return string.Concat(bytes.Select(value => value.ToString("x2")));
        }

        /// <summary>
        /// Reads little-endian 32-bit integers, one-byte booleans, and byte arrays prefixed by a
        /// 32-bit length where -1 means null, moving _offset forward. Each Try method returns false
        /// rather than reading past the end.
        /// </summary>
        private sealed class CanonicalReader
        {
            /// <summary>
            /// Throws on invalid UTF-8 instead of substituting characters, which TryReadString
            /// turns into a failed read.
            /// </summary>
            private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
            private readonly byte[] _bytes;
            private int _offset;

            internal CanonicalReader(byte[] bytes) { _bytes = bytes ?? Array.Empty<byte>(); }
            internal bool AtEnd => _offset == _bytes.Length;

            internal bool TryReadUInt32(out uint value)
            {
                // Compares against the length minus four instead of adding to the offset, so the
                // check cannot overflow.
                value = 0; if (_offset > _bytes.Length - 4) return false;
                value = (uint)(_bytes[_offset] | (_bytes[_offset + 1] << 8) | (_bytes[_offset + 2] << 16) | (_bytes[_offset + 3] << 24));
                _offset += 4; return true;
            }

            /// <summary>
            /// Reinterprets the bits, so the bytes FF FF FF FF read as -1.
            /// </summary>
            internal bool TryReadInt32(out int value) { bool success = TryReadUInt32(out uint raw); value = (int)raw; return success; }

            internal bool TryReadBool(out bool value)
            {
                value = false; if (_offset >= _bytes.Length) return false;
                // Only the bytes 0 and 1 are accepted; any other value fails the read.
                byte raw = _bytes[_offset++]; if (raw > 1) return false; value = raw == 1; return true;
            }

            internal bool TryReadString(out string value)
            {
                value = null; if (!TryReadBytes(out byte[] bytes)) return false;
                // A length of -1 gives a null string and still counts as success.
                if (bytes == null) return true;
                try { value = StrictUtf8.GetString(bytes); return true; } catch (DecoderFallbackException) { return false; }
            }

            internal bool TryReadBytes(out byte[] value)
            {
                // Lengths below -1 are rejected, and the length must fit in the bytes that remain.
                // A length of 0 gives an empty array.
                value = null; if (!TryReadInt32(out int length) || length < -1) return false;
                if (length == -1) return true;
                if (length > _bytes.Length - _offset) return false;
                value = new byte[length];
                Buffer.BlockCopy(_bytes, _offset, value, 0, length);
                _offset += length;
                return true;
            }
        }
    }
}
