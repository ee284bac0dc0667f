/*
 * Container type offered for a weighted pick at one difficulty level. Weight and level are stored
 * as given, with no range check here.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionWeightedContainerCandidate
    {
        public string ContainerTypeId;
        public int Weight;
        public int DifficultyLevel;

        public ExtractionWeightedContainerCandidate(string containerTypeId, int weight, int difficultyLevel)
        {
            ContainerTypeId = containerTypeId;
            Weight = weight;
            DifficultyLevel = difficultyLevel;
        }
    }
}
