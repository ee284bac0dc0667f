/*
 * Wraps the text that names a time domain so it can key dictionaries with ordinal, case-sensitive
 * comparison.
 */
using System;

namespace TelnoLio.Timing
{
    /// <summary>
    /// Names one time domain, e.g. "pob/enemy"; ids compare by their text, ordinally.
    /// </summary>
    public readonly struct TimeDomainId : IEquatable<TimeDomainId>
    {
        public TimeDomainId(string value)
        {
            Value = value ?? string.Empty;
        }

        public string Value { get; }

        /// <summary>
        /// A default instance has a null Value, so each member treats null as empty: default, new
        /// TimeDomainId(null) and new TimeDomainId("") are all equal and hash alike.
        /// </summary>
        public bool Equals(TimeDomainId other) => string.Equals(Value ?? string.Empty, other.Value ?? string.Empty, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is TimeDomainId other && Equals(other);
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value ?? string.Empty);
        public override string ToString() => Value ?? string.Empty;
        public static bool operator ==(TimeDomainId left, TimeDomainId right) => left.Equals(right);
        public static bool operator !=(TimeDomainId left, TimeDomainId right) => !left.Equals(right);
    }
}
