/*
 * Defines the outcome of an endless-mode companion rebuild, a snapshot of run state (identity,
 * vitals, difficulty, bans, restore flags), and a codec that turns the snapshot into bytes and
 * back. Encode writes the fields in one fixed order with a BinaryWriter, and TryDecode reads them
 * back in the same order, so a field added to one must be added to the other at the same place.
 * Collections are written sorted by ordinal order, so equal contents encode to equal bytes.
 * Decoding rejects empty payloads, bad counts, empty or repeated keys and trailing bytes, and
 * reports failures as false plus an error text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALROVO
{
    public sealed class EndlessCompanionRebuildResult
    {
        public bool Success;
        public EndlessCompanionRebuildError Error;
        public string Message;
        public EndlessSaveData Data;

        /// <summary>
        /// Builds a failed result; Data stays null.
        /// </summary>
        internal static EndlessCompanionRebuildResult Failure(
            EndlessCompanionRebuildError error,
            string message)
        {
            return new EndlessCompanionRebuildResult
            {
                Success = false,
                Error = error,
                Message = message
            };
        }
    }

    [Serializable]
    public sealed class EndlessCompanionSnapshot
    {
        /// <summary>
        /// Written as the first field of the encoded form.
        /// </summary>
        public int SchemaVersion = 1;
        public string RunId;
        public string CheckpointId;
        public long CommitSequence;
        public string RunCommitHash;

        public float SnapshotHealth;
        public float SnapshotBloodEnergy;
        public bool HasPlayerVitalsSnapshot;

        public bool HasDifficultySnapshot;
        public DifficultyType SnapshotDifficultyType;
        public Dictionary<string, int> SnapshotDifficultyInfo = new Dictionary<string, int>();

        public bool HasWeaponBanSnapshot;
        public HashSet<string> SnapshotWeaponBanV2 = new HashSet<string>();
        public bool HasCardBanSnapshot;
        public HashSet<string> SnapshotCardBanV2 = new HashSet<string>();
        public bool SnapshotDisableNegativeEffectCards;

        public bool HasRestoreStateSnapshot;
        public string RestoreRunToken;
        public bool RestoreApplied;
        public bool HasSessionRestoreSnapshot;
        public bool SessionRestorePending;
    }

    public static class EndlessCompanionSnapshotCodec
    {
        /// <summary>
        /// The upper bound checked by ReadCount. It keeps a corrupted count from asking for an
        /// enormous collection.
        /// </summary>
        private const int MaximumCollectionCount = 100000;

        public static byte[] Encode(EndlessCompanionSnapshot snapshot)
        {
            // Unlike decoding, encoding throws on a null snapshot.
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            using System.IO.MemoryStream stream = new System.IO.MemoryStream();
            // leaveOpen lets the stream outlive the writer. Disposing the writer at the end of
            // this block flushes it before ToArray reads the bytes.
            using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(
                stream,
                System.Text.Encoding.UTF8,
                leaveOpen: true))
            {
                // This order must match TryDecode field for field; any shift misreads every later
                // value.
                writer.Write(snapshot.SchemaVersion);
                WriteString(writer, snapshot.RunId);
                WriteString(writer, snapshot.CheckpointId);
                writer.Write(snapshot.CommitSequence);
                writer.Write(snapshot.SnapshotHealth);
                writer.Write(snapshot.SnapshotBloodEnergy);
                writer.Write(snapshot.HasPlayerVitalsSnapshot);
                writer.Write(snapshot.HasDifficultySnapshot);
                // The enum is stored as its int value.
                writer.Write((int)snapshot.SnapshotDifficultyType);
                WriteDictionary(writer, snapshot.SnapshotDifficultyInfo);
                writer.Write(snapshot.HasWeaponBanSnapshot);
                WriteSet(writer, snapshot.SnapshotWeaponBanV2);
                writer.Write(snapshot.HasCardBanSnapshot);
                WriteSet(writer, snapshot.SnapshotCardBanV2);
                writer.Write(snapshot.SnapshotDisableNegativeEffectCards);
                writer.Write(snapshot.HasRestoreStateSnapshot);
                WriteString(writer, snapshot.RestoreRunToken);
                writer.Write(snapshot.RestoreApplied);
                writer.Write(snapshot.HasSessionRestoreSnapshot);
                writer.Write(snapshot.SessionRestorePending);
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Every failure returns false with an error text and a null snapshot.
        /// </summary>
        public static bool TryDecode(
            byte[] payload,
            out EndlessCompanionSnapshot snapshot,
            out string error)
        {
            snapshot = null;
            error = null;
            if (payload == null || payload.Length == 0)
            {
                error = "Snapshot payload is empty.";
                return false;
            }

            // A truncated payload makes a read throw. The catch below turns that into an error
            // text starting with the exception's type name.
            try
            {
                using System.IO.MemoryStream stream = new System.IO.MemoryStream(payload, writable: false);
                using System.IO.BinaryReader reader = new System.IO.BinaryReader(
                    stream,
                    System.Text.Encoding.UTF8,
                    leaveOpen: false);
                // Object initializers run in written order, which is what keeps these reads in
                // stream order.
                snapshot = new EndlessCompanionSnapshot
                {
                    SchemaVersion = reader.ReadInt32(),
                    RunId = ReadString(reader),
                    CheckpointId = ReadString(reader),
                    CommitSequence = reader.ReadInt64(),
                    SnapshotHealth = reader.ReadSingle(),
                    SnapshotBloodEnergy = reader.ReadSingle(),
                    HasPlayerVitalsSnapshot = reader.ReadBoolean(),
                    HasDifficultySnapshot = reader.ReadBoolean(),
                    SnapshotDifficultyType = (DifficultyType)reader.ReadInt32(),
                    SnapshotDifficultyInfo = ReadDictionary(reader),
                    HasWeaponBanSnapshot = reader.ReadBoolean(),
                    SnapshotWeaponBanV2 = ReadSet(reader),
                    HasCardBanSnapshot = reader.ReadBoolean(),
                    SnapshotCardBanV2 = ReadSet(reader),
                    SnapshotDisableNegativeEffectCards = reader.ReadBoolean(),
                    HasRestoreStateSnapshot = reader.ReadBoolean(),
                    RestoreRunToken = ReadString(reader),
                    RestoreApplied = reader.ReadBoolean(),
                    HasSessionRestoreSnapshot = reader.ReadBoolean(),
                    SessionRestorePending = reader.ReadBoolean()
                };
                // The whole payload must be consumed. Bytes left after the last field mean the
                // layout does not match, so the result is discarded.
                if (stream.Position != stream.Length)
                {
                    snapshot = null;
                    error = "Snapshot payload contains trailing bytes.";
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                snapshot = null;
                error = exception.GetType().Name + ": " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// The presence flag tells null from empty. Null writes one false byte; "" writes a true
        /// byte and then a zero length prefix.
        /// </summary>
        private static void WriteString(System.IO.BinaryWriter writer, string value)
        {
            writer.Write(value != null);
            if (value != null) writer.Write(value);
        }

        private static string ReadString(System.IO.BinaryReader reader)
        {
            // BinaryReader.ReadString reads a length-prefixed UTF-8 string, matching
            // BinaryWriter.Write(string).
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }

        private static void WriteDictionary(
            System.IO.BinaryWriter writer,
            IReadOnlyDictionary<string, int> values)
        {
            // A null dictionary is written as count 0, so it decodes as empty.
            values ??= new Dictionary<string, int>();
            // Sorting by key makes the bytes independent of insertion order.
            var ordered = values.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray();
            writer.Write(ordered.Length);
            foreach (var pair in ordered)
            {
                WriteString(writer, pair.Key);
                writer.Write(pair.Value);
            }
        }

        private static Dictionary<string, int> ReadDictionary(System.IO.BinaryReader reader)
        {
            int count = ReadCount(reader);
            // The capacity comes from a count that ReadCount has already bounded.
            Dictionary<string, int> result = new Dictionary<string, int>(count, StringComparer.Ordinal);
            for (int index = 0; index < count; index++)
            {
                string key = ReadString(reader);
                // A null, empty or repeated key throws InvalidDataException, which TryDecode turns
                // into false.
                if (string.IsNullOrEmpty(key) || result.ContainsKey(key))
                {
                    throw new System.IO.InvalidDataException(
                        "Snapshot difficulty keys must be unique and non-empty.");
                }
                result.Add(key, reader.ReadInt32());
            }
            return result;
        }

        private static void WriteSet(System.IO.BinaryWriter writer, IEnumerable<string> values)
        {
            // Sorting here too keeps equal sets encoding to identical bytes.
            string[] ordered = (values ?? Array.Empty<string>())
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray();
            writer.Write(ordered.Length);
            foreach (string value in ordered) WriteString(writer, value);
        }

        private static HashSet<string> ReadSet(System.IO.BinaryReader reader)
        {
            int count = ReadCount(reader);
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < count; index++)
            {
                string value = ReadString(reader);
                // A null, empty or repeated value throws and fails the decode.
                if (string.IsNullOrEmpty(value) || !result.Add(value))
                {
                    throw new System.IO.InvalidDataException(
                        "Snapshot set values must be unique and non-empty.");
                }
            }
            return result;
        }

        private static int ReadCount(System.IO.BinaryReader reader)
        {
            // A count outside 0 to 100000 throws before any allocation.
            int count = reader.ReadInt32();
            if (count < 0 || count > MaximumCollectionCount)
            {
                throw new System.IO.InvalidDataException(
                    "Snapshot collection count is invalid: " + count);
            }
            return count;
        }
    }
}
