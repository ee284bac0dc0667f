/*
 * Identifies one contribution to a dynamic scale channel by four values, for use as a dictionary
 * or set key; two tokens match only when all four are equal.
 */
using System;

namespace DALROVO.AbilitySystem
{
    /// <summary>The exact identity tuple whose raw-source value contributes to the channel.</summary>
    public readonly struct DynamicScaleToken : System.IEquatable<DynamicScaleToken>
    {
        public readonly object SourceOwner;
        public readonly object SourceComponent;
        public readonly object ReceiverScope;
        public readonly DynamicScaleChannel Channel;

        public DynamicScaleToken(object sourceOwner, object sourceComponent, object receiverScope, DynamicScaleChannel channel)
        {
            SourceOwner = sourceOwner;
            SourceComponent = sourceComponent;
            ReceiverScope = receiverScope;
            Channel = channel;
        }

        /// <summary>
        /// The static object.Equals treats two null references as equal and otherwise defers to the
        /// first reference's own Equals.
        /// </summary>
        public bool Equals(DynamicScaleToken other) =>
            Equals(SourceOwner, other.SourceOwner) &&
            Equals(SourceComponent, other.SourceComponent) &&
            Equals(ReceiverScope, other.ReceiverScope) &&
            Channel == other.Channel;

        public override bool Equals(object obj) => obj is DynamicScaleToken t && Equals(t);

        public override int GetHashCode()
        {
            // Null parts hash as 0, and each step multiplies by 397 before XORing in the next
            // part, so owner hash 1, two nulls and channel 2 give 62570775.
            var hash = SourceOwner != null ? SourceOwner.GetHashCode() : 0;
            hash = (hash * 397) ^ (SourceComponent != null ? SourceComponent.GetHashCode() : 0);
            hash = (hash * 397) ^ (ReceiverScope != null ? ReceiverScope.GetHashCode() : 0);
            hash = (hash * 397) ^ (int)Channel;
            return hash;
        }
    }
}
