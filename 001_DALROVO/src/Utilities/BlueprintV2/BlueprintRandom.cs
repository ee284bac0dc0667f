/*
 * Derives reproducible Pcg32 random streams. A root (seed plus algorithm and profile identity), a
 * domain and a coordinate (cycle, global step, decision ordinal) are handed to
 * BlueprintRandomStreamFactory. The derivation tag, domain labels and little-endian reader are
 * internal helpers for that derivation.
 */
using System;
using System.Security.Cryptography;

namespace DALROVO.Utilities.BlueprintV2
{
    public readonly struct BlueprintRandomRoot
    {
        public readonly uint RawSeed;
        public readonly string AlgorithmId;
        public readonly int AlgorithmVersion;
        public readonly string ProfileId;
        public readonly int ProfileVersion;

        public BlueprintRandomRoot(
            uint rawSeed,
            string algorithmId,
            int algorithmVersion,
            string profileId,
            int profileVersion)
        {
            RawSeed = rawSeed;
            AlgorithmId = algorithmId;
            AlgorithmVersion = algorithmVersion;
            ProfileId = profileId;
            ProfileVersion = profileVersion;
        }
    }

    public readonly struct BlueprintRandomCoordinate
    {
        public readonly int CycleIndex;
        public readonly int GlobalStep;
        public readonly int DecisionOrdinal;

        public BlueprintRandomCoordinate(int cycleIndex, int globalStep, int decisionOrdinal)
        {
            CycleIndex = cycleIndex;
            GlobalStep = globalStep;
            DecisionOrdinal = decisionOrdinal;
        }
    }

    public static class BlueprintRandomStreams
    {
        internal const string DerivationTag = "POB-BP2-RANDOM-STREAM";

        public static Pcg32 Create(
            BlueprintRandomRoot root,
            BlueprintRandomDomain domain,
            BlueprintRandomCoordinate coordinate)
        {
            // A new factory is built and disposed on every call, so only the returned stream is
            // kept.
            using var factory = new BlueprintRandomStreamFactory(root);
            return factory.Create(domain, coordinate);
        }

        /// <summary>
        /// Maps each domain to a fixed text label; an undefined enum value throws
        /// ArgumentOutOfRangeException instead of producing a tag.
        /// </summary>
        internal static string GetDomainTag(BlueprintRandomDomain domain)
        {
            switch (domain)
            {
                case BlueprintRandomDomain.TypeAxis:
                    return "type-axis";
                case BlueprintRandomDomain.FixedRoom:
                    return "fixed-room";
                case BlueprintRandomDomain.SpecialRoom:
                    return "special-room";
                case BlueprintRandomDomain.BattleRoom:
                    return "battle-room";
                case BlueprintRandomDomain.Reward:
                    return "reward";
                case BlueprintRandomDomain.Variant:
                    return "variant";
                case BlueprintRandomDomain.WeeklyRule:
                    return "weekly-rule";
                default:
                    throw new ArgumentOutOfRangeException(nameof(domain), domain, null);
            }
        }

        /// <summary>
        /// Reads eight bytes starting at offset with the first byte least significant, whatever the
        /// machine's byte order. For example, bytes 01 02 00 00 00 00 00 00 give 0x0201 = 513. The
        /// array must hold offset + 8 bytes, or indexing throws.
        /// </summary>
        internal static ulong ReadUInt64LittleEndian(byte[] bytes, int offset)
        {
            ulong value = 0;
            for (var i = 0; i < 8; i++)
            {
                value |= (ulong)bytes[offset + i] << (i * 8);
            }

            return value;
        }
    }
}
