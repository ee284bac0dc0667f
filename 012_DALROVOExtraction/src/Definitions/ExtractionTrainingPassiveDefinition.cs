/*
 * Passive unlocked at a training level that carries one int value. The constructor leaves the
 * shared unlock and talent requirements null or 0.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionTrainingPassiveDefinition
    {
        public string PassiveId;
        public int RequiredTrainingLevel;
        public int IntValue;
        public string RequiredSharedUnlockId;
        public int RequiredSharedUnlockLevel;
        public string RequiredSharedTalentId;

        public ExtractionTrainingPassiveDefinition(string passiveId, int requiredTrainingLevel, int intValue)
        {
            PassiveId = passiveId;
            RequiredTrainingLevel = requiredTrainingLevel;
            IntValue = intValue;
        }
    }
}
