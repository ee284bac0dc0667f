using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The saved character of Extraction mode: attribute values, unlocked talents, injuries and
    /// search speed.
    /// </summary>
    [Serializable]
    public sealed class ExtractionCharacterProfile
    {
        public float SearchSpeedMultiplier = 1f;
        public List<ExtractionCharacterValue> AttributeValues = new List<ExtractionCharacterValue>();
        public List<string> UnlockedTalentIds = new List<string>();
        public List<ExtractionCharacterInjuryState> Injuries = new List<ExtractionCharacterInjuryState>();
    }
}
