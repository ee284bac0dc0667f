/*
 * Declares one character attribute with a default value and a min and max bound. The constructor
 * copies the values unchecked, so nothing here enforces MinValue <= DefaultValue <= MaxValue.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionCharacterAttributeDefinition
    {
        public string AttributeId;
        public float DefaultValue;
        public float MinValue;
        public float MaxValue;

        public ExtractionCharacterAttributeDefinition(string attributeId, float defaultValue, float minValue, float maxValue)
        {
            AttributeId = attributeId;
            DefaultValue = defaultValue;
            MinValue = minValue;
            MaxValue = maxValue;
        }
    }
}
