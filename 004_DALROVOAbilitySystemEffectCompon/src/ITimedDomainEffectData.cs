/*
 * Read-only contract for timed domain effects: duration, optional per-second drain of a stat,
 * affected time domains, recovery duration, and start and end feedback, readable from any
 * implementing data class.
 */
using Sirenix.OdinInspector;
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    public interface ITimedDomainEffectData
    {
        float Duration { get; }
        bool UseResourceDrain { get; }
        float DrainPerSecond { get; }
        StatType DrainStatType { get; }
        TimeDomain[] AffectedDomains { get; }
        float RecoveryDuration { get; }
        FeedBacksInfo StartFeedback { get; }
        FeedBacksInfo EndFeedback { get; }
    }
}
