/*
 * Describes a container type: its capacity, a minimum and maximum content count, a search time
 * multiplier, and the loot tables it draws from.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionContainerDefinition
    {
        public string ContainerTypeId;
        public int Capacity;
        public int MinimumContentCount;
        public int MaximumContentCount;
        public float SearchTimeMultiplier;
        /// <summary>
        /// IsSpecial and LootTableIds are not constructor arguments and are set afterwards; the
        /// list starts empty, so it is never null on a new instance.
        /// </summary>
        public bool IsSpecial;
        public List<string> LootTableIds = new List<string>();

        public ExtractionContainerDefinition(string containerTypeId, int capacity, int minimumContentCount, int maximumContentCount, float searchTimeMultiplier)
        {
            ContainerTypeId = containerTypeId;
            Capacity = capacity;
            MinimumContentCount = minimumContentCount;
            MaximumContentCount = maximumContentCount;
            SearchTimeMultiplier = searchTimeMultiplier;
        }
    }
}
