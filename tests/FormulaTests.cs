/*
 * Evaluates FormulaAsset expressions against a fixed value context through PobFormulaEvaluation's
 * try, int-rounding and default-returning entry points. Formula builds an asset by overwriting its
 * serialized expression field from JSON. The context answers only Burn stacks, 4, and
 * AttackDamage, 10; every other buff and stat reads 0. The tests cover operator precedence,
 * rounding modes, fallbacks with failed reports, and seeded random draws.
 */
using DALROVO;
using TelnoLio.Formula;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FormulaTests
    {
        private sealed class Values : IPobFormulaValueContext
        {
            public int TotalRoomCount { get; set; }
            public int LevelRoomCount { get; set; }
            public float ExtraDifficultyAmount { get; set; }
            public float Coin { get; set; }
            public float WeaponRarityFactor => 1f;
            public float EnhancementLevel => 0f;
            public int CardCount => 0;
            public int GetBuffStacks(int buffType) => buffType == (int)BuffType.Burn ? 4 : 0;
            public float GetStat(int statType) => statType == (int)StatType.AttackDamage ? 10f : 0f;
        }

        private static FormulaAsset Formula(string expression)
        {
            var asset = ScriptableObject.CreateInstance<FormulaAsset>();
            // The expression is placed in the JSON without escaping, so it must hold no quote or
            // backslash.
            JsonUtility.FromJsonOverwrite("{\"expression\":\"" + expression + "\"}", asset);
            return asset;
        }

        [Fact]
        public void EvaluatesTheContextsValuesWithPrecedence()
        {
            var values = new Values { TotalRoomCount = 3, Coin = 20 };
            var ok = PobFormulaEvaluation.TryEvaluate(Formula("TotalRoomCount * 2 + Coin / 4 - Stat.AttackDamage ^ 2 / 50 + max(Buff.Burn, 1)"), values, out var value, out var report);
            Assert.True(ok);
            Assert.True(report.Succeeded);
            // Traced: 3 × 2 = 6, 20 / 4 = 5, 10 ^ 2 / 50 = 2 with the power taken before the
            // division, max(4, 1) = 4, so 6 + 5 - 2 + 4 = 13.
            Assert.Equal(3 * 2 + 20 / 4f - 100 / 50f + 4, value, 4);
        }

        [Fact]
        public void RoundsAsAskedToInts()
        {
            var values = new Values { ExtraDifficultyAmount = 3 };
            // 3 × 1.25 = 3.75, which Round makes 4 and Floor makes 3.
            Assert.Equal(4, PobFormulaEvaluation.EvaluateToInt(Formula("ExtraDifficultyAmount * 1.25"), values, FormulaRoundingMode.Round, 0, out _));
            Assert.Equal(3, PobFormulaEvaluation.EvaluateToInt(Formula("ExtraDifficultyAmount * 1.25"), values, FormulaRoundingMode.Floor, 0, out _));
            // Floor goes toward negative infinity, so -1.2 gives -2, not -1.
            Assert.Equal(-2, PobFormulaEvaluation.EvaluateToInt(Formula("-1.2"), values, FormulaRoundingMode.Floor, 0, out _));
        }

        [Fact]
        public void ABadFormulaGivesTheFallbackAndAFailedReport()
        {
            var values = new Values();
            // A trailing operator does not parse, so the fallback 7 comes back with a failed
            // report.
            Assert.Equal(7, PobFormulaEvaluation.EvaluateToInt(Formula("Coin +"), values, FormulaRoundingMode.Round, 7, out var syntax));
            Assert.False(syntax.Succeeded);
            // An unknown stat name gives the fallback, and the report's message names the stat.
            Assert.Equal(1.5f, PobFormulaEvaluation.EvaluateOrDefault(Formula("Stat.NoSuchStat * 2"), values, 1.5f, out var unknown));
            Assert.Contains("NoSuchStat", unknown.Message);
            Assert.Equal(2f, PobFormulaEvaluation.EvaluateOrDefault(null, values, 2f, out var missing));
            Assert.False(missing.Succeeded);
        }

        [Fact]
        public void RandomDrawsFromTheGivenGenerator()
        {
            var formula = Formula("random(10, 20)");
            // Two generators with the same seed must give the same draw, which shows the draw
            // comes from the given generator.
            var first = PobFormulaEvaluation.EvaluateToInt(formula, new Values(), new System.Random(5));
            Assert.InRange(first, 10, 20);
            Assert.Equal(first, PobFormulaEvaluation.EvaluateToInt(formula, new Values(), new System.Random(5)));
        }
    }
}
