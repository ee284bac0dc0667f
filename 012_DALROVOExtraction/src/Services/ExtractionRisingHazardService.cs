using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The rising hazard's surface: it starts at startY and rises by riseRate per second until the
    /// raid duration (no limit when the duration is 0 or less).
    /// </summary>
    public static class ExtractionRisingHazardService
    {
        public static float GetCurrentHeight(int elapsedSeconds, int durationSeconds, float startY, float riseRate)
        {
            int seconds = Math.Max(0, elapsedSeconds);
            if (durationSeconds > 0) seconds = Math.Min(seconds, durationSeconds);
            return startY + riseRate * seconds;
        }

        public static bool IsSubmerged(float y, float surfaceHeight) => y < surfaceHeight;
    }
}
