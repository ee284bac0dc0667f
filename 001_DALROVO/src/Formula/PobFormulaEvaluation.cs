/*
 * Computes formula assets against a game value context and turns failures into a fallback value
 * and a report. Each public entry point leads to the private TryEvaluate. That method rejects a
 * missing asset, then lets the asset parse with Resolve as its name lookup. Resolve first checks
 * the fixed property names, then splits dotted names into a group and an enum member.
 */
using System;
using TelnoLio.Formula;

namespace DALROVO
{
    /// <summary>
    /// Evaluates formula assets against a value context. A formula names the context's values
    /// (TotalRoomCount, LevelRoomCount, ExtraDifficultyAmount, Coin, WeaponRarityFactor,
    /// EnhancementLevel, CardCount) and, by enum name, Stat.X, Buff.X and, where the context is an
    /// IValueContext, Resource.X. A missing formula, a bad expression or an unknown name gives the
    /// fallback and a failed report instead of an exception.
    /// </summary>
    public static class PobFormulaEvaluation
    {
        public static bool TryEvaluate(FormulaAsset formula, IPobFormulaValueContext context, out float value, out FormulaEvaluationReport report)
        {
            // Passing no generator makes the asset create its own, so random() in such a formula
            // cannot be seeded from here.
            return TryEvaluate(formula, context, null, out value, out report);
        }

        public static float EvaluateOrDefault(FormulaAsset formula, IPobFormulaValueContext context, float fallback, out FormulaEvaluationReport report)
        {
            return TryEvaluate(formula, context, out var value, out report) ? value : fallback;
        }

        public static int EvaluateToInt(FormulaAsset formula, IPobFormulaValueContext context, FormulaRoundingMode rounding, int fallback, out FormulaEvaluationReport report)
        {
            // The result is cast to an int only after a successful evaluation; the fallback is
            // returned as it is, without rounding.
            return TryEvaluate(formula, context, null, out var value, out report) ? ToInt(value, rounding) : fallback;
        }

        /// <summary>
        /// Rounds to the nearest int, 0 on failure; random(lo, hi) in the formula draws from random.
        /// </summary>
        public static int EvaluateToInt(FormulaAsset formula, IPobFormulaValueContext context, Random random)
        {
            // The report is discarded, so a failure cannot be told apart from a formula that
            // computes to 0.
            return TryEvaluate(formula, context, random, out var value, out _) ? ToInt(value, FormulaRoundingMode.Round) : 0;
        }

        private static bool TryEvaluate(FormulaAsset formula, IPobFormulaValueContext context, Random random, out float value, out FormulaEvaluationReport report)
        {
            value = 0f;
            // Unity's bool conversion also treats a destroyed asset as missing.
            if (!formula)
            {
                report = FormulaEvaluationReport.Failure("No formula.");
                return false;
            }

            if (!formula.TryEvaluate(name => Resolve(context, name), random, out value, out var error))
            {
                report = FormulaEvaluationReport.Failure(error);
                return false;
            }

            report = FormulaEvaluationReport.Success;
            return true;
        }

        private static int ToInt(float value, FormulaRoundingMode rounding)
        {
            // Floor goes toward negative infinity (-1.5 gives -2); Round sends halves away from
            // zero (2.5 gives 3, -2.5 gives -3).
            return rounding == FormulaRoundingMode.Floor
                ? (int)Math.Floor(value)
                : (int)Math.Round(value, MidpointRounding.AwayFromZero);
        }

        private static float? Resolve(IPobFormulaValueContext context, string name)
        {
            // With no context, every name is unknown, so any formula that uses a name fails.
            if (context == null)
                return null;

            // These names must match exactly, including letter case.
            switch (name)
            {
                case nameof(IPobFormulaValueContext.TotalRoomCount): return context.TotalRoomCount;
                case nameof(IPobFormulaValueContext.LevelRoomCount): return context.LevelRoomCount;
                case nameof(IPobFormulaValueContext.ExtraDifficultyAmount): return context.ExtraDifficultyAmount;
                case nameof(IPobFormulaValueContext.Coin): return context.Coin;
                case nameof(IPobFormulaValueContext.WeaponRarityFactor): return context.WeaponRarityFactor;
                case nameof(IPobFormulaValueContext.EnhancementLevel): return context.EnhancementLevel;
                case nameof(IPobFormulaValueContext.CardCount): return context.CardCount;
            }

            var dot = name.IndexOf('.');
            // A name with no dot, or one that starts with a dot, resolves to nothing.
            if (dot <= 0)
                return null;

            var group = name.Substring(0, dot);
            var member = name.Substring(dot + 1);
            // The group must match exactly, but the member is read ignoring case, so "Stat.attack"
            // works. Numeric text such as "Stat.3" also parses, because Enum.TryParse accepts it.
            if (group == "Stat" && Enum.TryParse(member, true, out StatType stat))
                return context.GetStat((int)stat);
            if (group == "Buff" && Enum.TryParse(member, true, out BuffType buff))
                return context.GetBuffStacks((int)buff);
            // Resources can be read only when the context also implements IValueContext; for any
            // other context, Resource.X is an unknown name.
            if (group == "Resource" && context is IValueContext values && Enum.TryParse(member, true, out ResourceType resource))
                return values.GetResource(resource);
            return null;
        }
    }
}
