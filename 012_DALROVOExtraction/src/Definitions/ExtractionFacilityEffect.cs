/*
 * One effect of a facility level: an effect id and an integer, stored unchecked by the
 * constructor.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionFacilityEffect
    {
        public string EffectId;
        public int IntValue;

        public ExtractionFacilityEffect(string effectId, int intValue)
        {
            EffectId = effectId;
            IntValue = intValue;
        }
    }
}
