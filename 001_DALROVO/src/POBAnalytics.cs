using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// The game's analytics facade. The run timeline is kept here for real: each entry has the
    /// seconds since the timeline was cleared, the event name and its data ({"msg": text}), and is
    /// saved and restored with the run. Events and bug reports go to the analytics service, which
    /// is not running in this build, so nothing is sent and TryLogEvent reports failure.
    /// </summary>
    public static class POBAnalytics
    {
        private static readonly List<POBAnalyticsTimelineEntry> timeline = new List<POBAnalyticsTimelineEntry>();
        private static float timelineStart;
        private static Runner runner;

        public static IReadOnlyList<POBAnalyticsTimelineEntry> TimelineEvents => timeline;

        /// <summary>False: no analytics backend is part of this build.</summary>
        public static bool IsServiceRunning => false;

        public static void LogTimeline(string eventName, string message)
        {
            timeline.Add(new POBAnalyticsTimelineEntry(
                Time.realtimeSinceStartup - timelineStart,
                eventName,
                new Dictionary<string, object> { { "msg", message ?? string.Empty } }));
        }

        /// <summary>Keeps a copy of the data as the entry's data.</summary>
        public static void LogTimeline(string eventName, Dictionary<string, object> data)
        {
            timeline.Add(new POBAnalyticsTimelineEntry(
                Time.realtimeSinceStartup - timelineStart,
                eventName,
                data != null ? new Dictionary<string, object>(data) : new Dictionary<string, object>()));
        }

        public static void ClearTimeline()
        {
            timeline.Clear();
            timelineStart = Time.realtimeSinceStartup;
        }

        public static POBAnalyticsTimelineEntry[] GetTimelineSnapshot() => timeline.ToArray();

        /// <summary>Replaces the timeline with a saved one; later entries continue its clock.</summary>
        public static void RestoreTimelineSnapshot(POBAnalyticsTimelineEntry[] entries)
        {
            timeline.Clear();
            if (entries != null)
            {
                foreach (var entry in entries)
                {
                    if (entry != null)
                        timeline.Add(entry);
                }
            }
            var last = timeline.Count > 0 ? timeline[timeline.Count - 1].Time : 0f;
            timelineStart = Time.realtimeSinceStartup - last;
        }

        public static void LogEvent(string eventName, Dictionary<string, object> properties)
        {
            TryLogEvent(eventName, properties, default);
        }

        /// <summary>True only when the event was handed to the analytics service.</summary>
        public static bool TryLogEvent(string eventName, Dictionary<string, object> properties, POBAnalyticsEventOptions options)
        {
            return IsServiceRunning && !string.IsNullOrEmpty(eventName);
        }

        /// <summary>With no service the report is only written to the log.</summary>
        public static void ReportBug(string message, Dictionary<string, object> data)
        {
            Debug.LogWarning($"[POBAnalytics] Bug report not sent (analytics service not running): {message}");
        }

        /// <summary>Runs a coroutine on a host that survives scene loads, not on the caller.</summary>
        public static Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
                return null;
            if (!runner)
            {
                var host = new GameObject("POB Analytics");
                Object.DontDestroyOnLoad(host);
                runner = host.AddComponent<Runner>();
            }
            return runner.StartCoroutine(routine);
        }

        private sealed class Runner : MonoBehaviour { }
    }
}
