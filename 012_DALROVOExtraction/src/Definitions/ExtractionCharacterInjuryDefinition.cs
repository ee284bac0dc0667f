/*
 * Declares one injury kind. The constructor's maximumStackCount argument is stored in MaxSeverity,
 * so severity and stack count are the same number.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionCharacterInjuryDefinition
    {
        public string InjuryId;
        public int MaxSeverity;

        public ExtractionCharacterInjuryDefinition(string injuryId, int maximumStackCount)
        {
            InjuryId = injuryId;
            MaxSeverity = maximumStackCount;
        }
    }
}
