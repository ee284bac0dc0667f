/*
 * Two enums: eight analytics lifecycle states, from Idle as 0 through Ended as 7, and three run
 * entry intents.
 */
using System.Collections.Concurrent;
using Cysharp.Threading.Tasks;
using UnityEngine;
using TALVOLIX.Analytics;

namespace DALROVO
{
    public enum POBRunAnalyticsLifecycleState
    {
        Idle,
        Starting,
        Active,
        Suspending,
        Suspended,
        Resuming,
        Ending,
        Ended
    }

    public enum POBRunEntryIntent
    {
        Continue,
        Fresh,
        Resume,
    }
}
