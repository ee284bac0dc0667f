/*
 * Checks a LevelConfig's variant data and collects findings as message strings, split into errors
 * and warnings, without changing the config. Definitions are checked for duplicate IDs and step
 * ranges. Then every variant ID used as a key in the three Variant* room maps must match a
 * definition, except DefaultVariantId.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO
{
    public static class LevelVariantValidator
    {
        public sealed class ValidationResult
        {
            public List<string> Errors { get; } = new List<string>();
            public List<string> Warnings { get; } = new List<string>();
        }
        
        public static ValidationResult Validate(LevelConfig cfg)
        {
            var result = new ValidationResult();
            // A null config yields one error and skips all other checks.
            if (cfg == null)
            {
                result.Errors.Add("LevelConfig is null.");
                return result;
            }

            // A null definitions list is treated as empty. Definitions that are null or have an
            // empty ID are skipped without a message.
            var definitions = cfg.VariantDefinitions ?? new List<LevelVariantDefinition>();
            var definedIds = new HashSet<string>();
            var referencedIds = new HashSet<string>();

            foreach (var def in definitions.Where(d => d != null && !string.IsNullOrEmpty(d.VariantId)))
            {
                // HashSet.Add returns false on a repeat, so three definitions with ID A produce
                // two duplicate errors.
                if (!definedIds.Add(def.VariantId))
                    result.Errors.Add($"Duplicate VariantId '{def.VariantId}'.");

                referencedIds.Add(def.VariantId);

                if (def.UseEligibleStepRanges)
                {
                    if (def.EligibleStepRanges == null || def.EligibleStepRanges.Count == 0)
                        result.Warnings.Add($"Variant '{def.VariantId}' enabled eligibility ranges but has no ranges.");
                }

                if (def.VariantId == LevelConfig.DefaultVariantId && def.UseEligibleStepRanges)
                    result.Warnings.Add("Default variant eligibility ranges are ignored.");

                // Ranges are checked even when UseEligibleStepRanges is off. One range can raise
                // both errors: [-2, -5] has a negative min and a min above max, while [3, 3]
                // passes.
                if (def.EligibleStepRanges != null)
                {
                    foreach (var range in def.EligibleStepRanges)
                    {
                        if (range.Min < 0)
                            result.Errors.Add($"Variant '{def.VariantId}' has negative min step {range.Min}.");
                        if (range.Min > range.Max)
                            result.Errors.Add($"Variant '{def.VariantId}' has invalid range [{range.Min}, {range.Max}].");
                    }
                }
            }

            // 校验派生索引中引用的 variant ID 都已定义
            foreach (var derivedId in EnumerateDerivedVariantIds(cfg))
            {
                // Each occurrence is checked, so an undefined ID used under several levels or maps
                // is reported once per occurrence.
                if (derivedId == LevelConfig.DefaultVariantId) continue;
                if (!referencedIds.Contains(derivedId))
                    result.Errors.Add($"Derived variant '{derivedId}' has no matching definition.");
            }

            return result;
        }

        /// <summary>
        /// Yields inner keys lazily in the order battle rooms, start rooms, static rooms, with
        /// repeats. LevelVariants is not included.
        /// </summary>
        private static IEnumerable<string> EnumerateDerivedVariantIds(LevelConfig cfg)
        {
            if (cfg.VariantBattleRooms != null)
                foreach (var byVariant in cfg.VariantBattleRooms.Values)
                    foreach (var id in byVariant.Keys)
                        yield return id;

            if (cfg.VariantStartRooms != null)
                foreach (var byVariant in cfg.VariantStartRooms.Values)
                    foreach (var id in byVariant.Keys)
                        yield return id;

            if (cfg.VariantStaticRooms != null)
                foreach (var byVariant in cfg.VariantStaticRooms.Values)
                    foreach (var id in byVariant.Keys)
                        yield return id;
        }
    }
}
