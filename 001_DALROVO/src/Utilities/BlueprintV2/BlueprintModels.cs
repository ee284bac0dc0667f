/*
 * A seeded 32-bit PCG random generator, plus the record a shared run code carries. Pcg32 advances
 * a 64-bit linear congruential state and permutes the old state into each output. NextInt and
 * NextDouble01 are built on NextUInt. SharedRunCodePayload is the plain data that
 * SharedRunCodeCodec encodes and decodes.
 */
using System;

namespace DALROVO.Utilities.BlueprintV2
{
    public struct Pcg32
    {
        private const ulong Multiplier = 6364136223846793005ul;
        private ulong _state;
        private readonly ulong _increment;

        /// <summary>
        /// Seeding steps once from zero, adds the seed, then steps again. The shift-and-or makes
        /// the increment odd for every sequence value.
        /// </summary>
        public Pcg32(ulong seed, ulong sequence)
        {
            _state = 0ul;
            _increment = (sequence << 1) | 1ul;
            NextUInt();
            _state += seed;
            NextUInt();
        }

        public uint NextUInt()
        {
            ulong oldState = _state;
            _state = unchecked(oldState * Multiplier + _increment);
            uint xorShifted = (uint)(((oldState >> 18) ^ oldState) >> 27);
            int rotation = (int)(oldState >> 59);
            return (xorShifted >> rotation) | (xorShifted << ((-rotation) & 31));
        }

        public int NextInt(int maxExclusive)
        {
            if (maxExclusive <= 0) throw new ArgumentOutOfRangeException(nameof(maxExclusive));
            uint bound = (uint)maxExclusive;
            // threshold equals 2^32 mod bound. Rejecting samples below it leaves a count divisible
            // by bound, so the modulo is unbiased. For example, bound 3 gives threshold 1.
            uint threshold = (0u - bound) % bound;
            uint sample;
            do { sample = NextUInt(); } while (sample < threshold);
            return (int)(sample % bound);
        }

        public double NextDouble01()
        {
            // Joins 27 high bits and 26 low bits (2^26 = 67108864) into a 53-bit integer and
            // divides by 2^53, which gives a value in [0, 1).
            ulong high = NextUInt() >> 5;
            ulong low = NextUInt() >> 6;
            return (high * 67108864.0 + low) / 9007199254740992.0;
        }
    }

    [Serializable]
    public sealed class SharedRunCodePayload
    {
        public int CodecVersion = 1;
        public uint RawSeed;
        public string AlgorithmId;
        public int AlgorithmVersion;
        public string ContentRevision; // lower-case SHA-256 hex canonical wire format.
        public string ProfileId;
        public int ProfileVersion;
        public string RulesetRevision;
        public SelectedWeeklyRuleSet SelectedWeeklyRules;
    }
}
