using System;

namespace DALROVO
{
    /// <summary>
    /// Raised when a block raises its air platform, so effects tied to the ground under the player
    /// (such as rewind shadows) can reset.
    /// </summary>
    public static class AirPlatformEvents
    {
        public static event Action Active;

        public static void RaiseActive()
        {
            Active?.Invoke();
        }
    }
}
