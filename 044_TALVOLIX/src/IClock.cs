using System;

namespace TALVOLIX
{
    /// <summary>
    /// The time source of idle rewards, injectable so rewards can be computed against any clock.
    /// </summary>
    public interface IClock
    {
        DateTime UtcNow { get; }
    }
}
