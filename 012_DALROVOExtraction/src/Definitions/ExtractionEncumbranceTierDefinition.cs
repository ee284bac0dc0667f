using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Applies from MinLoadPercent of the carry capacity upward.
    /// </summary>
    [Serializable]
    public sealed class ExtractionEncumbranceTierDefinition
    {
        public int MinLoadPercent;
        public float MovementPercentModifier;
        public bool DisablesDoubleJump;

        public ExtractionEncumbranceTierDefinition(int minLoadPercent, float movementPercentModifier, bool disablesDoubleJump)
        {
            MinLoadPercent = minLoadPercent;
            MovementPercentModifier = movementPercentModifier;
            DisablesDoubleJump = disablesDoubleJump;
        }
    }
}
