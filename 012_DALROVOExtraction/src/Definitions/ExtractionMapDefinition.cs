/*
 * Holds one raid map's configuration as public fields. The constructor sets the core fields and
 * copies the three id sequences; content tier, loot and rule profiles, starter weapon, loot spawn
 * lists, hazard values and unlock costs are assigned afterwards. ExtractionPlayableConfig keeps
 * these maps in its Maps list, finds one by MapId, and reads LootTableIds, SpawnPointIds and
 * CorpseRegionIds from it.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// A raid map: the room it loads, its length and threat, its loot, spawn and corpse ids, its
    /// unlock costs and its rising hazard.
    /// </summary>
    [Serializable]
    public sealed class ExtractionMapDefinition
    {
        public string MapId;
        public string RaidRoomName;
        public int DurationSeconds;
        public int ThreatLevel;
        public bool AllowEmergencyExtraction;
        public string DisplayName;
        public string Description;
        public int DangerLevel;
        public int RecommendedGearLevel;
        /// <summary>
        /// These three lists are non-null after the constructor, because a null argument becomes an
        /// empty list. The fields are public and can be reassigned, so ExtractionPlayableConfig
        /// still checks them for null.
        /// </summary>
        public List<string> LootTableIds;
        public List<string> SpawnPointIds;
        public List<string> CorpseRegionIds;
        public bool UnlockedByDefault;
        public string StarterWeaponDefinitionId;
        public string ContentTierId;
        public string LootProfileId;
        public string RaidRuleProfileId;
        /// <summary>
        /// Both spawn lists start empty rather than null; the constructor leaves them alone.
        /// </summary>
        public List<string> LootSpawnPointIds = new List<string>();
        public List<string> RareLootSpawnPointIds = new List<string>();
        /// <summary>
        /// HazardEnabled stays false and the three hazard floats stay 0 unless they are set after
        /// construction.
        /// </summary>
        public bool HazardEnabled;
        public float HazardStartY;
        public float HazardRiseRate;
        public float HazardDamagePerSecond;
        /// <summary>
        /// Each entry is an ExtractionItemCost, which is valid only with a non-blank id and a
        /// quantity above 0. The list starts empty.
        /// </summary>
        public List<ExtractionItemCost> UnlockCosts = new List<ExtractionItemCost>();

        public ExtractionMapDefinition(
            string mapId,
            string raidRoomName,
            int durationSeconds,
            int threatLevel,
            bool allowEmergencyExtraction,
            string displayName,
            string description,
            int dangerLevel,
            int recommendedGearLevel,
            IEnumerable<string> lootTableIds,
            IEnumerable<string> spawnPointIds,
            IEnumerable<string> corpseRegionIds,
            bool unlockedByDefault)
        {
            MapId = mapId;
            RaidRoomName = raidRoomName;
            DurationSeconds = durationSeconds;
            ThreatLevel = threatLevel;
            AllowEmergencyExtraction = allowEmergencyExtraction;
            DisplayName = displayName;
            Description = description;
            DangerLevel = dangerLevel;
            RecommendedGearLevel = recommendedGearLevel;
            // Copying into a new list keeps later changes to the caller's sequence away from the
            // map. For example, passing an array of two ids gives a two-entry list that is
            // independent of that array.
            LootTableIds = lootTableIds == null ? new List<string>() : new List<string>(lootTableIds);
            SpawnPointIds = spawnPointIds == null ? new List<string>() : new List<string>(spawnPointIds);
            CorpseRegionIds = corpseRegionIds == null ? new List<string>() : new List<string>(corpseRegionIds);
            UnlockedByDefault = unlockedByDefault;
        }

        /// <summary>
        /// A map can be played when it names itself and a room and lasts a positive time.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(MapId) &&
            !string.IsNullOrWhiteSpace(RaidRoomName) &&
            DurationSeconds > 0 &&
            ThreatLevel >= 0;
    }
}
