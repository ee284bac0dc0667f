/*
 * Bit flags for log categories that can be combined with |; All is 255, so it sets all eight bits.
 */
using NorreZo.Core;

namespace NorreZo.Core
{
    [System.Flags]
    public enum LogType : byte
    {
        None = 0,
        Assert = 1 << 1,
        Log = 1 << 2,
        Warning = 1 << 3,
        Error = 1 << 4,
        Exception = 1 << 5,
        All = 255
    }
}
