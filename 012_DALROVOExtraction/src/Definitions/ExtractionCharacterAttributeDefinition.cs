using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionCharacterAttributeDefinition
    {
        public string AttributeId;
        public int DefaultValue;
        public int MinValue;
        public int MaxValue;

        public ExtractionCharacterAttributeDefinition(string attributeId, int defaultValue, int minValue, int maxValue)
        {
            AttributeId = attributeId;
            DefaultValue = defaultValue;
            MinValue = minValue;
            MaxValue = maxValue;
        }
    }
}
