/*
 * Declares one character talent by its id alone; the id is stored unchecked.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionCharacterTalentDefinition
    {
        public string TalentId;

        public ExtractionCharacterTalentDefinition(string talentId)
        {
            TalentId = talentId;
        }
    }
}
