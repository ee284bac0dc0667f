using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The current value of one character attribute.
    /// </summary>
    [Serializable]
    public sealed class ExtractionCharacterValue
    {
        public string AttributeId;
        public float Value;
    }
}
