/*
 * Turns a LevelConfig's variant tables into concrete choices for one level. SelectVariant draws a
 * VariantEntry by weight among those eligible at a step. The other methods look up that variant's
 * battle rooms, static-room overrides and start room. Each lookup is keyed first by level and then
 * by the variant's ID, and a null result means no variant-specific data applies.
 */
using System.Linq;
using UnityEngine;

namespace DALROVO
{
    public static class LevelVariantResolver
    {
        /// <summary>
        /// Returns null when the level has no entries. Entries with a null or empty ID, or not
        /// eligible at selectionStep, are dropped before the draw.
        /// </summary>
        public static VariantEntry SelectVariant(LevelConfig cfg, LevelType level, System.Random rng, int selectionStep = 1)
        {
            if (cfg.LevelVariants == null || !cfg.LevelVariants.TryGetValue(level, out var entries) || entries == null || entries.Count == 0)
                return null;

            var candidates = entries
                .Where(v => v != null && !string.IsNullOrEmpty(v.VariantId))
                .Where(v => v.IsEligibleInStep(selectionStep))
                .ToList();
            // With nothing eligible, falls back to the Default entry from the full list, or null
            // if there is none.
            if (candidates.Count == 0)
                return entries.FirstOrDefault(v => v != null && v.VariantId == LevelConfig.DefaultVariantId);

            // Negative weights count as zero. If all weights are zero, the first candidate wins
            // without using rng.
            var totalWeight = 0f;
            foreach (var entry in candidates)
                totalWeight += Mathf.Max(0f, entry.Weight);
            if (totalWeight <= 0f)
                return candidates[0];

            // NextDouble is in [0,1), so roll is in [0,total). Example: weights 1 and 3 give a
            // total of 4. A roll of 0.5 stops at cumulative 1 and picks the first entry; a roll of
            // 2.7 passes 1, stops at 4 and picks the second. A zero-weight entry never ends the
            // walk.
            var roll = (float)(rng.NextDouble() * totalWeight);
            var cumulative = 0f;
            foreach (var entry in candidates)
            {
                cumulative += Mathf.Max(0f, entry.Weight);
                if (roll < cumulative)
                    return entry;
            }

            // Reached only if float rounding leaves roll at or above the final cumulative sum.
            return candidates[candidates.Count - 1];
        }

        public static System.Collections.Generic.Dictionary<string, float> ResolveBattleRooms(LevelConfig cfg, LevelType level, VariantEntry variant)
        {
            // Uses the variant's table only when it exists and has rooms. The returned dictionary
            // is the one stored in the config, not a copy.
            if (variant != null
                && cfg.VariantBattleRooms != null
                && cfg.VariantBattleRooms.TryGetValue(level, out var byVariant)
                && byVariant.TryGetValue(variant.VariantId, out var variantRooms)
                && variantRooms.Count > 0)
                return variantRooms;

            // Otherwise returns the level's base table, or a new empty dictionary when the level
            // has none.
            return cfg.BattleRooms.TryGetValue(level, out var baseRooms) ? baseRooms : new System.Collections.Generic.Dictionary<string, float>();
        }

        public static VariantEntry GetEffectiveBattleVariant(LevelConfig cfg, VariantEntry variant, LevelType level, int step)
        {
            // Returns the variant only if VariantBattleRooms has a key for its ID under this
            // level, even if that inner map is empty. ResolveBattleRooms, by contrast, also needs
            // rooms.
            if (variant == null || cfg.VariantBattleRooms == null) return null;
            if (!cfg.VariantBattleRooms.TryGetValue(level, out var byVariant)) return null;
            if (!byVariant.ContainsKey(variant.VariantId)) return null;
            return variant;
        }

        public static System.Collections.Generic.Dictionary<string, float> ResolveStaticRoomOverrides(LevelConfig cfg, VariantEntry variant, LevelType level, int step)
        {
            if (variant == null || cfg.VariantStaticRooms == null) return null;
            if (!cfg.VariantStaticRooms.TryGetValue(level, out var byVariant)) return null;
            if (!byVariant.TryGetValue(variant.VariantId, out var staticRooms)) return null;

            // Example: room R with infos {ShowUpTotalRoom 3, Weight 2} and {5, 1} at step 5 yields
            // {R: 1}. If several infos of one room match, the last one's weight stays.
            var result = new System.Collections.Generic.Dictionary<string, float>();
            foreach (var (roomName, infos) in staticRooms)
            {
                if (infos == null) continue;
                foreach (var info in infos)
                    if (info.ShowUpTotalRoom == step)
                        result[roomName] = info.Weight;
            }
            // Returns null rather than an empty map when no room matches the step.
            return result.Count > 0 ? result : null;
        }

        public static string ResolveStartRoom(LevelConfig cfg, VariantEntry variant, LevelType level)
        {
            // Null means no variant start room, and the base StartRooms map is not consulted here.
            if (variant != null
                && cfg.VariantStartRooms != null
                && cfg.VariantStartRooms.TryGetValue(level, out var byVariant)
                && byVariant.TryGetValue(variant.VariantId, out var startRoom))
                return startRoom;

            return null;
        }
    }
}
