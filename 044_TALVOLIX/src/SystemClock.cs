using System;

namespace TALVOLIX
{
    /// <summary>
    /// The system's UTC clock.
    /// </summary>
    public sealed class SystemClock : IClock
    {
        public static readonly SystemClock Instance = new SystemClock();

        private SystemClock() { }

        public DateTime UtcNow => DateTime.UtcNow;
    }
}
