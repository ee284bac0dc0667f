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

        /// <summary>
        /// The load threshold lies in 0..1000 percent and the movement change can't stop the
        /// player entirely.
        /// </summary>
        public bool IsValid => MinLoadPercent >= 0 && MinLoadPercent <= 1000 && MovementPercentModifier > -100f && MovementPercentModifier <= 100f;
    }
}
