/*
 * Raid rule profile row holding an id and a raid length in seconds, stored as given.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionRaidRuleProfileDefinition
    {
        public string ProfileId;
        public int DurationSeconds;

        public ExtractionRaidRuleProfileDefinition(string profileId, int durationSeconds)
        {
            ProfileId = profileId;
            DurationSeconds = durationSeconds;
        }
    }
}
