using System;

namespace DALROVO
{
    /// <summary>
    /// One step of a run's timeline: when it happened (seconds since the run began), what kind of
    /// step it was and its data. Saved with the damage counter so a resumed run keeps its history.
    /// </summary>
    [Serializable]
    public class POBAnalyticsTimelineEntry
    {
        public float Time;
        public string Event;
        public object Data;

        public POBAnalyticsTimelineEntry() { }

        public POBAnalyticsTimelineEntry(float time, string eventName, object data)
        {
            Time = time;
            Event = eventName;
            Data = data;
        }
    }
}
