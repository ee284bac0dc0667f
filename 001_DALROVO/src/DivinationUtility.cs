/*
 * Pure probability helpers for divination: a gold-driven chance curve, a luck-driven upright
 * chance kept within 0.1–0.9, and a roll against a chance.
 */
using System;

namespace DALROVO
{
    public static class DivinationUtility
    {
        public static float ComputeBalanceChance(int goldSpent, float scaleFactor, float maxBonus = 0.35f)
        {
            if (goldSpent <= 0) return 0.5f;
            // Example: 100 gold at scale 100 gives 1-e^-1 ≈ 0.632, so the result is 0.5+0.35*0.632
            // ≈ 0.72; it approaches 0.5+maxBonus. Scales below 1 act as 1.
            float curve = 1f - (float)Math.Exp(-goldSpent / Math.Max(1f, scaleFactor));
            return 0.5f + maxBonus * curve;
        }

        public static bool RollUpright(Random rng, float uprightChance = 0.5f)
        {
            return rng.NextDouble() < uprightChance;
        }

        public static float ComputeUprightChance(float luck, float luckScale = 300f, float luckStrength = 1.5f)
        {
            float safeScale = Math.Max(1e-6f, luckScale);
            // Luck 0 gives exactly 0.5. Luck 300 at the defaults gives tanh(ln2*0.75)*0.4 ≈ 0.19,
            // so a chance of about 0.69.
            float logShift = (float)Math.Tanh(Math.Sign(luck) * (float)Math.Log(1f + Math.Abs(luck) / safeScale) * luckStrength * 0.5f) * 0.4f;
            float chance = 0.5f + logShift;
            if (chance < 0.1f) return 0.1f;
            if (chance > 0.9f) return 0.9f;
            return chance;
        }
    }
}
