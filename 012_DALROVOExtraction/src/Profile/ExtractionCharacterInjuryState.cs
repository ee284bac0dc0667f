using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// One injury the character carries and how many times it stacked.
    /// </summary>
    [Serializable]
    public sealed class ExtractionCharacterInjuryState
    {
        public string InjuryId;
        public int Severity;
    }
}
