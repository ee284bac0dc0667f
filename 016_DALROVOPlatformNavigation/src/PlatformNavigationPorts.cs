/*
 * Declares the navigation-side types. Two sealed subclasses add no members to the pathfinding
 * library's jump-link calculator and platform graph generator, so they only name those library
 * types in this namespace, each with an API-updater attribute. Four internal enums name timing
 * metrics, event counters, failure sources and path request kinds.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using TelnoLio.Pathfinding2D;

namespace DALROVO.PlatformNavigation
{
    /// <summary>
    /// With autoUpdateAPI true, no source namespace and source assembly DALROVO.Runtime, Unity's
    /// API updater and serializer can resolve references to this class under that assembly. The
    /// generator below uses the same attribute.
    /// </summary>
    [MovedFromAttribute(true, null, "DALROVO.Runtime")]
    public sealed class DALROVOJumpLinkCalculator : JumpLinkCalculator
    {
    }

    [MovedFromAttribute(true, null, "DALROVO.Runtime")]
    public sealed class DALROVOPlatformGraphGenerator : PlatformGraphGenerator
    {
    }

    /// <summary>
    /// Count stays last. Implicit values start at zero, so Count equals the number of kinds before
    /// it, 11 here, and any new kind must be inserted above it.
    /// </summary>
    internal enum PlatformNavigationMetricKind
    {
        TotalGraphBuild,
        SharedGraphBuild,
        PlayerGraphBuild,
        AgentUpdate,
        AgentPathRequest,
        AutoPilotRouteEvaluation,
        AutoPilotPathRequest,
        ProbeDirectObstruction,
        ProbePlatformAbove,
        ProbeSolidObstruction,
        ProbeEdgeScan,
        Count,
    }

    /// <summary>
    /// Count is 45 here. Kinds are grouped by source (agent, auto-pilot path, route, summon, shared
    /// graph, player graph), so insert new ones inside their group and above Count.
    /// </summary>
    internal enum PlatformNavigationCounterKind
    {
        AgentRequestSubmitted,
        AgentRequestStarted,
        AgentRequestSucceeded,
        AgentRequestPartial,
        AgentRequestFailed,
        AutoPilotPathRequestSubmitted,
        AutoPilotPathRequestStarted,
        AutoPilotPathRequestSucceeded,
        AutoPilotPathRequestPartial,
        AutoPilotPathRequestFailed,
        AutoPilotRouteCacheHit,
        AutoPilotRouteCacheMiss,
        AutoPilotRouteThrottled,
        AutoPilotRouteAttempted,
        AutoPilotRouteAttemptSucceeded,
        AutoPilotRouteAttemptPartial,
        AutoPilotRouteAttemptFailed,
        AutoPilotBackendRouteEvaluationStarted,
        AutoPilotBackendRouteEvaluationSucceeded,
        AutoPilotBackendRouteEvaluationPartial,
        AutoPilotBackendRouteEvaluationFailed,
        SummonPathEligible,
        SummonSkipThrottled,
        SummonSkipAirborne,
        SummonSkipMissingTarget,
        SummonSkipNearTarget,
        SummonDetourCommands,
        SharedGraphBuildAttempts,
        SharedGraphBuildRetries,
        SharedGraphBuildSucceeded,
        SharedGraphBuildFailed,
        SharedGraphBuildEmpty,
        SharedGraphBuildFaulted,
        SharedGraphBuildMissingJumpCalculator,
        SharedGraphLatestNodes,
        SharedGraphLatestLinks,
        PlayerGraphBuildAttempts,
        PlayerGraphBuildRetries,
        PlayerGraphBuildSucceeded,
        PlayerGraphBuildFailed,
        PlayerGraphBuildEmpty,
        PlayerGraphBuildFaulted,
        PlayerGraphBuildMissingJumpCalculator,
        PlayerGraphLatestNodes,
        PlayerGraphLatestLinks,
        Count,
    }

    /// <summary>
    /// Count is 4, one past Agent, AutoPilotPath, AutoPilotRouteAttempt and AutoPilotRouteBackend.
    /// </summary>
    internal enum PlatformNavigationFailureSource
    {
        Agent,
        AutoPilotPath,
        AutoPilotRouteAttempt,
        AutoPilotRouteBackend,
        Count,
    }

    /// <summary>
    /// Unlike the enums above, this one has no Count member, so its only named values are 0 and 1.
    /// </summary>
    internal enum PlatformNavigationPathRequestKind
    {
        Agent,
        AutoPilot,
    }
}
