/*
 * Derives a Pcg32 generator for a random domain and coordinate by hashing a fixed record with
 * SHA-256. The constructor encodes one record per domain from the root's seed, algorithm and
 * profile fields, the domain tag and three zero Int32 placeholders. Create overwrites the last 12
 * bytes with the coordinate, hashes the record and splits the digest into seed and sequence. Every
 * call reuses the cached buffers and the single SHA256 instance, so each Create mutates shared
 * state. Dispose releases the hash object.
 */
using System;
using System.Security.Cryptography;

namespace DALROVO.Utilities.BlueprintV2
{
    public sealed class BlueprintRandomStreamFactory : IDisposable
    {
        private const int CoordinateByteCount = 12;

        /// <summary>
        /// Holds one cached record per domain, indexed by the enum's numeric value, so every domain
        /// value must lie in 0 through 7 or the constructor's store throws.
        /// </summary>
        private readonly byte[][] _buffers = new byte[8][];
        private readonly SHA256 _sha256 = SHA256.Create();

        public BlueprintRandomStreamFactory(BlueprintRandomRoot root)
        {
            foreach (BlueprintRandomDomain domain in Enum.GetValues(typeof(BlueprintRandomDomain)))
            {
                var writer = new BlueprintCanonicalWriter();
                writer.WriteString("POB-BP2-RANDOM-STREAM");
                writer.WriteUInt32(root.RawSeed);
                writer.WriteString(root.AlgorithmId);
                writer.WriteInt32(root.AlgorithmVersion);
                writer.WriteString(root.ProfileId);
                writer.WriteInt32(root.ProfileVersion);
                writer.WriteString(BlueprintRandomStreams.GetDomainTag(domain));
                writer.WriteInt32(0);
                writer.WriteInt32(0);
                writer.WriteInt32(0);
                _buffers[(int)domain] = writer.ToArray();
            }
        }

        public Pcg32 Create(
            BlueprintRandomDomain domain,
            BlueprintRandomCoordinate coordinate)
        {
            // A value outside the array, or a slot the constructor never filled, leaves the buffer
            // null and raises ArgumentOutOfRangeException.
            byte[] buffer = (int)domain >= 0 && (int)domain < _buffers.Length
                ? _buffers[(int)domain]
                : null;
            if (buffer == null)
                throw new ArgumentOutOfRangeException(nameof(domain), domain, null);

            // This relies on the three trailing zero Int32 writes occupying the final 12 bytes of
            // each record.
            int offset = buffer.Length - CoordinateByteCount;
            WriteInt32LittleEndian(buffer, offset, coordinate.CycleIndex);
            WriteInt32LittleEndian(buffer, offset + 4, coordinate.GlobalStep);
            WriteInt32LittleEndian(
                buffer,
                offset + 8,
                coordinate.DecisionOrdinal);

            byte[] digest = _sha256.ComputeHash(buffer);
            // Digest bytes 0 to 7 become the seed and bytes 8 to 15 the sequence; the remaining 16
            // bytes are unused.
            ulong seed = BlueprintRandomStreams.ReadUInt64LittleEndian(
                digest,
                0);
            ulong sequence = BlueprintRandomStreams.ReadUInt64LittleEndian(
                digest,
                8);
            return new Pcg32(seed, sequence);
        }

        public void Dispose()
        {
            _sha256.Dispose();
        }

        private static void WriteInt32LittleEndian(
            byte[] buffer,
            int offset,
            int value)
        {
            // For example, -2 becomes 0xFFFFFFFE and is stored as FE FF FF FF, lowest byte first.
            uint unsigned = unchecked((uint)value);
            buffer[offset] = (byte)unsigned;
            buffer[offset + 1] = (byte)(unsigned >> 8);
            buffer[offset + 2] = (byte)(unsigned >> 16);
            buffer[offset + 3] = (byte)(unsigned >> 24);
        }
    }
}
