// Stand-in for Unity's engine (UnityEngine): Time, the clock that the player loop advances by a fixed
// frame length; scaled time follows timeScale, real time is the loop's unscaled time.
using System;

namespace UnityEngine
{
    public static class Time
    {
        private static double s_Time, s_Unscaled, s_FixedTime;
        private static float s_Delta, s_UnscaledDelta, s_TimeScale = 1f, s_Fixed = 1f / 60f;

        public static float time => (float)(inFixedTimeStep ? s_FixedTime : s_Time);
        public static double timeAsDouble => inFixedTimeStep ? s_FixedTime : s_Time;
        public static float deltaTime => inFixedTimeStep ? s_Fixed : s_Delta;
        public static float unscaledTime => (float)s_Unscaled;
        public static double unscaledTimeAsDouble => s_Unscaled;
        public static float unscaledDeltaTime => s_UnscaledDelta;
        public static float fixedTime => (float)s_FixedTime;
        public static float fixedDeltaTime { get => s_Fixed; set => s_Fixed = Math.Max(0.0001f, value); }
        public static float fixedUnscaledDeltaTime => s_TimeScale > 0f ? s_Fixed / s_TimeScale : s_Fixed;
        private const float maximumDeltaTime = 1f / 3f;
        public static float timeScale
        {
            get => s_TimeScale;
            set { if (value < 0f) { Debug.LogError("Time.timeScale is out of range. Needs to be between 0 and 100."); return; } s_TimeScale = Math.Min(value, 100f); }
        }
        public static int frameCount { get; private set; }
        /// <summary>
        /// realtimeSinceStartup here is the loop's summed frame lengths, unlike Unity, which reads
        /// a real clock that also runs while no frame advances.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_Unscaled;
        public static double realtimeSinceStartupAsDouble => s_Unscaled;
        internal static bool inFixedTimeStep { get; private set; }

        internal static void BeginFrame(float frame)
        {
            frameCount++;
            s_UnscaledDelta = frame;
            s_Unscaled += frame;
            s_Delta = Math.Min(frame, maximumDeltaTime) * s_TimeScale;
            s_Time += s_Delta;
        }
        internal static void BeginFixed() { s_FixedTime += s_Fixed; inFixedTimeStep = true; }
        internal static void EndFixed() { inFixedTimeStep = false; }
        internal static void ResetClock()
        {
            s_Time = s_Unscaled = s_FixedTime = 0;
            s_Delta = s_UnscaledDelta = 0f; s_TimeScale = 1f; s_Fixed = 1f / 60f; frameCount = 0; inFixedTimeStep = false;
        }
    }
}
