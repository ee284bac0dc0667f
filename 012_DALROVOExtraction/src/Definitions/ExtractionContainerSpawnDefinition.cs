/*
 * Describes one container spawn in a region, with its point kind and optional bonus group. The
 * constructor stores Always, ChancePerRaid and Chance exactly as given, without checking that they
 * agree.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionContainerSpawnDefinition
    {
        public string SpawnId;
        public string RegionId;
        public bool Always;
        public bool ChancePerRaid;
        public float Chance;
        public ExtractionLootPointKind PointKind;
        public string BonusGroupId;
        /// <summary>
        /// Filled after construction and starts empty; BonusGroupId is likewise left for the caller
        /// to set.
        /// </summary>
        public List<ExtractionWeightedContainerCandidate> Candidates = new List<ExtractionWeightedContainerCandidate>();

        public ExtractionContainerSpawnDefinition(string spawnId, string regionId, bool always, bool chancePerRaid, float chance, ExtractionLootPointKind pointKind)
        {
            SpawnId = spawnId;
            RegionId = regionId;
            Always = always;
            ChancePerRaid = chancePerRaid;
            Chance = chance;
            PointKind = pointKind;
        }
    }
}
