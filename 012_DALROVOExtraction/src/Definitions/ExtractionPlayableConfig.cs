/*
 * Stores every definition list as a public field and answers queries with linear scans. Find
 * returns the first non-null entry a predicate accepts. Collect gathers all such entries into a
 * caller's list. CopyMapIds copies a map's id list without null or empty ids. The seeded pickers
 * build on these queries, and the facility upgrade query combines the profile's current level with
 * FacilityDefinitions and the shared requirement check. Each query returns false when it finds
 * nothing.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// All content of Extraction mode that the providers build and the validator checks: grid
    /// sizes, difficulty values, the character rules and one list per kind of definition. The
    /// lookups match ids exactly (ordinal) and take the first match, so a later duplicate is never
    /// seen.
    /// </summary>
    [Serializable]
    public sealed class ExtractionPlayableConfig : IExtractionItemCatalog
    {
        /// <summary>
        /// The four grid sizes come only from the constructor and are not checked here.
        /// </summary>
        public int RaidBackpackWidth;
        public int RaidBackpackHeight;
        public int SecureContainerWidth;
        public int SecureContainerHeight;
        /// <summary>
        /// Config values that are not loaded keep these defaults: capacity 100, corpse-loss
        /// fraction 0.5, and damage multipliers 0.5 and 1.5.
        /// </summary>
        public int EncumbranceCapacity = 100;
        public float DifficultyCorpseLossLenientFraction = 0.5f;
        public float DifficultyEnemyDamageHalfMultiplier = 0.5f;
        public float DifficultyEnemyDamageHardMultiplier = 1.5f;
        /// <summary>
        /// Both nested settings objects are created up front, so they are non-null unless they are
        /// reassigned.
        /// </summary>
        public ExtractionCharacterConfig Character = new ExtractionCharacterConfig();
        public ExtractionMerchantRotationSettings MerchantRotation = new ExtractionMerchantRotationSettings();
        /// <summary>
        /// Every list starts empty. A list reassigned to null makes Find return null and Collect
        /// return false instead of throwing.
        /// </summary>
        public List<ExtractionMapDefinition> Maps = new List<ExtractionMapDefinition>();
        public List<ExtractionRaidRuleProfileDefinition> RaidRuleProfiles = new List<ExtractionRaidRuleProfileDefinition>();
        public List<ExtractionRaidPhaseRuleDefinition> RaidPhaseRules = new List<ExtractionRaidPhaseRuleDefinition>();
        public List<ExtractionRaidEffectDefinition> RaidEffects = new List<ExtractionRaidEffectDefinition>();
        public List<ExtractionPointDefinition> ExtractionPoints = new List<ExtractionPointDefinition>();
        public List<ExtractionItemDefinition> ItemDefinitions = new List<ExtractionItemDefinition>();
        public List<ExtractionWeaponGrowthDefinition> WeaponGrowthDefinitions = new List<ExtractionWeaponGrowthDefinition>();
        public List<ExtractionLootTableDefinition> LootTables = new List<ExtractionLootTableDefinition>();
        public List<ExtractionContentTierDefinition> ContentTiers = new List<ExtractionContentTierDefinition>();
        public List<ExtractionLootProfileDefinition> LootProfiles = new List<ExtractionLootProfileDefinition>();
        public List<ExtractionLootRegionDefinition> LootRegions = new List<ExtractionLootRegionDefinition>();
        public List<ExtractionContainerDefinition> ContainerDefinitions = new List<ExtractionContainerDefinition>();
        public List<ExtractionContainerSpawnDefinition> ContainerSpawns = new List<ExtractionContainerSpawnDefinition>();
        public List<ExtractionLockDefinition> LockDefinitions = new List<ExtractionLockDefinition>();
        public List<ExtractionLeverDefinition> LeverDefinitions = new List<ExtractionLeverDefinition>();
        public List<ExtractionSafeDefinition> SafeDefinitions = new List<ExtractionSafeDefinition>();
        public List<ExtractionHostileExplorerDefinition> HostileExplorerEncounters = new List<ExtractionHostileExplorerDefinition>();
        public List<ExtractionBuybackQuoteDefinition> BuybackQuoteDefinitions = new List<ExtractionBuybackQuoteDefinition>();
        public List<ExtractionFacilityDefinition> FacilityDefinitions = new List<ExtractionFacilityDefinition>();
        public List<ExtractionIntelHintDefinition> IntelHintDefinitions = new List<ExtractionIntelHintDefinition>();
        public List<ExtractionMerchantOfferDefinition> MerchantOfferDefinitions = new List<ExtractionMerchantOfferDefinition>();
        public List<ExtractionMerchantOfferPoolDefinition> MerchantOfferPools = new List<ExtractionMerchantOfferPoolDefinition>();
        public List<ExtractionMerchantSlotDefinition> MerchantSlots = new List<ExtractionMerchantSlotDefinition>();
        public List<ExtractionCraftingRecipeDefinition> CraftingRecipeDefinitions = new List<ExtractionCraftingRecipeDefinition>();
        public List<ExtractionTrainingPassiveDefinition> TrainingPassiveDefinitions = new List<ExtractionTrainingPassiveDefinition>();
        public List<ExtractionMedicalTreatmentDefinition> MedicalTreatmentDefinitions = new List<ExtractionMedicalTreatmentDefinition>();
        public List<ExtractionBlueprintDefinition> BlueprintDefinitions = new List<ExtractionBlueprintDefinition>();
        public List<ExtractionMetaExchangeDefinition> MetaExchangeDefinitions = new List<ExtractionMetaExchangeDefinition>();
        public List<ExtractionEncumbranceTierDefinition> EncumbranceTiers = new List<ExtractionEncumbranceTierDefinition>();

        public ExtractionPlayableConfig(int raidBackpackWidth, int raidBackpackHeight, int secureContainerWidth, int secureContainerHeight)
        {
            RaidBackpackWidth = raidBackpackWidth;
            RaidBackpackHeight = raidBackpackHeight;
            SecureContainerWidth = secureContainerWidth;
            SecureContainerHeight = secureContainerHeight;
        }

        /// <summary>
        /// Uses string ==, which is ordinal and case-sensitive. A null mapId matches the first map
        /// whose MapId is also null.
        /// </summary>
        public bool TryGetMap(string mapId, out ExtractionMapDefinition map)
        {
            map = Find(Maps, m => m.MapId == mapId);
            return map != null;
        }

        public bool TryGetItemDefinition(string definitionId, out ExtractionItemDefinition definition)
        {
            definition = Find(ItemDefinitions, d => d.DefinitionId == definitionId);
            return definition != null;
        }

        public bool TryGetLootTable(string tableId, out ExtractionLootTableDefinition table)
        {
            table = Find(LootTables, t => t.TableId == tableId);
            return table != null;
        }

        public bool TryGetBlueprintDefinition(string blueprintId, out ExtractionBlueprintDefinition blueprint)
        {
            blueprint = Find(BlueprintDefinitions, b => b.BlueprintId == blueprintId);
            return blueprint != null;
        }

        /// <summary>
        /// Both ids must match, so the same point id on two maps names two different points.
        /// </summary>
        public bool TryGetExtractionPoint(string pointId, string mapId, out ExtractionPointDefinition point)
        {
            point = Find(ExtractionPoints, p => p.PointId == pointId && p.MapId == mapId);
            return point != null;
        }

        /// <summary>
        /// Gates are read from LeverDefinitions and matched by LeverId and MapId together.
        /// </summary>
        public bool TryGetGateDefinition(string gateId, string mapId, out ExtractionLeverDefinition gate)
        {
            gate = Find(LeverDefinitions, l => l.LeverId == gateId && l.MapId == mapId);
            return gate != null;
        }

        public bool TryGetRaidEffect(string effectId, out ExtractionRaidEffectDefinition effect)
        {
            effect = Find(RaidEffects, e => e.EffectId == effectId);
            return effect != null;
        }

        /// <summary>
        /// The plan to raise a facility one level: the definition of the next level, when its
        /// shared requirements are met.
        /// </summary>
        public bool TryGetNextFacilityUpgradePlan(
            ExtractionProfileSaveData profile,
            ExtractionFacilityType facilityType,
            IExtractionMetaProgressProvider metaProgress,
            out ExtractionFacilityUpgradePlan plan)
        {
            // The out value is set to null before any early return, so callers see null on every
            // false result.
            plan = null;
            if (profile == null)
            {
                return false;
            }

            // Runs before Facilities is read, so a freshly loaded profile is initialized first.
            profile.EnsureInitialized();
            // The next level is the current level plus one. For example, a facility at level 2
            // looks for the definition with Level 3.
            int nextLevel = profile.Facilities.GetLevel(facilityType) + 1;
            ExtractionFacilityDefinition next = Find(FacilityDefinitions, f => f.FacilityType == facilityType && f.Level == nextLevel);
            // False when no definition exists for that level or the shared unlock and talent
            // requirements are not met through metaProgress.
            if (next == null || !ExtractionSharedRequirements.AreMet(metaProgress, next.RequiredSharedUnlockId, next.RequiredSharedUnlockLevel, next.RequiredSharedTalentId))
            {
                return false;
            }

            plan = new ExtractionFacilityUpgradePlan(next);
            return true;
        }

        /// <summary>
        /// The lists below are filled with the map's entries and report whether any were found.
        /// </summary>
        public bool TryGetMapExtractionPoints(string mapId, List<ExtractionPointDefinition> results)
        {
            // Collect clears results before filling it. After false the list is empty, unless
            // results was null.
            return Collect(ExtractionPoints, p => p.MapId == mapId, results);
        }

        public bool TryGetSafeDefinitions(string mapId, List<ExtractionSafeDefinition> results)
        {
            return Collect(SafeDefinitions, s => s.MapId == mapId, results);
        }

        public bool TryGetHostileExplorerCandidates(string mapId, int threatLevel, List<ExtractionHostileExplorerDefinition> results)
        {
            // Keeps encounters on this map whose MinThreatLevel is at most threatLevel and whose
            // Weight is above 0. At threat 2, MinThreatLevel 0 to 2 qualify and 3 does not.
            return Collect(HostileExplorerEncounters, e => e.MapId == mapId && e.MinThreatLevel <= threatLevel && e.Weight > 0, results);
        }

        public bool TryGetMapLootTables(string mapId, List<ExtractionLootTableDefinition> results)
        {
            // Returns false without clearing results when the list is null, the map is unknown, or
            // its LootTableIds is null; in those cases results keeps its old contents.
            if (results == null || !TryGetMap(mapId, out ExtractionMapDefinition map) || map.LootTableIds == null)
            {
                return false;
            }

            results.Clear();
            foreach (string tableId in map.LootTableIds)
            {
                // Unknown table ids are skipped. An id listed twice adds the same table twice.
                if (TryGetLootTable(tableId, out ExtractionLootTableDefinition table))
                {
                    results.Add(table);
                }
            }

            return results.Count > 0;
        }

        public bool TryGetMapSpawnPointIds(string mapId, List<string> results)
        {
            // Both id queries share CopyMapIds and differ only in which map list they read.
            return CopyMapIds(mapId, map => map.SpawnPointIds, results);
        }

        public bool TryGetMapCorpseRegionIds(string mapId, List<string> results)
        {
            return CopyMapIds(mapId, map => map.CorpseRegionIds, results);
        }

        /// <summary>
        /// Picks one of the map's corpse regions; the same seed always picks the same region.
        /// </summary>
        public bool TrySelectMapCorpseRegionId(string mapId, int seed, out string regionId)
        {
            regionId = null;
            // A fresh list is used so the caller has nothing to pass in.
            var regions = new List<string>();
            if (!TryGetMapCorpseRegionIds(mapId, regions))
            {
                return false;
            }

            // Next(count) gives an index from 0 to count-1. With three regions the index is 0, 1
            // or 2, so reordering CorpseRegionIds changes which region a given seed yields.
            regionId = regions[new Random(seed).Next(regions.Count)];
            return true;
        }

        /// <summary>
        /// Picks an encounter among the candidates by weight; the same seed always picks the same
        /// one. Leaves encounter as it was when the map has no candidate.
        /// </summary>
        public bool TrySelectHostileExplorerEncounter(string mapId, int threatLevel, int seed, ref ExtractionHostileExplorerDefinition encounter)
        {
            var candidates = new List<ExtractionHostileExplorerDefinition>();
            // The weighted pick is done by ExtractionHostileExplorerSelectionService. A failure
            // there returns false just as having no candidate does.
            if (!TryGetHostileExplorerCandidates(mapId, threatLevel, candidates) ||
                !ExtractionHostileExplorerSelectionService.TrySelectCandidateBySeed(candidates, seed, out ExtractionHostileExplorerDefinition picked))
            {
                return false;
            }

            // Because encounter is a ref parameter, it is written only here, after both steps
            // succeed.
            encounter = picked;
            return true;
        }

        /// <summary>
        /// Null and empty ids are dropped, but whitespace-only ids are kept. select is called
        /// twice, once for the null check and once to iterate.
        /// </summary>
        private bool CopyMapIds(string mapId, Func<ExtractionMapDefinition, List<string>> select, List<string> results)
        {
            if (results == null || !TryGetMap(mapId, out ExtractionMapDefinition map) || select(map) == null)
            {
                return false;
            }

            results.Clear();
            foreach (string id in select(map))
            {
                if (!string.IsNullOrEmpty(id))
                {
                    results.Add(id);
                }
            }

            return results.Count > 0;
        }

        /// <summary>
        /// A null list gives null. Null entries are skipped before the predicate runs, so
        /// predicates may read members freely.
        /// </summary>
        private static T Find<T>(List<T> items, Predicate<T> match) where T : class
        {
            if (items == null)
            {
                return null;
            }

            foreach (T item in items)
            {
                if (item != null && match(item))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// A null results list returns false untouched. A null items list clears results and
        /// returns false.
        /// </summary>
        private static bool Collect<T>(List<T> items, Predicate<T> match, List<T> results) where T : class
        {
            if (results == null)
            {
                return false;
            }

            results.Clear();
            if (items != null)
            {
                foreach (T item in items)
                {
                    if (item != null && match(item))
                    {
                        results.Add(item);
                    }
                }
            }

            return results.Count > 0;
        }
    }
}
