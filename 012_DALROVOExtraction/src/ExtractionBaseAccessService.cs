/*
 * Prepares the extraction base entrance from the main route and rebuilds extraction state when a
 * save is resumed. A hook that runs before the first scene loads registers PrepareResumeRuntime
 * with the resume bridge. That method calls TryPrepareResume, which resets the route and runtime
 * context, initializes the player runtime and enters the base, then keeps the saved raid route or
 * falls back to a base route. For a fresh entry, CanPrepareEntrance checks visibility and the
 * route, TryPrepareEntrance saves the main state and initializes the runtime, and TryEnterBase
 * hands the route to a gateway. The static feature switch, runtime context and route runtime hold
 * the shared state.
 */
using System;
using TelnoLio.UI;
using DALROVO.CoreSystem;

namespace DALROVO.Extraction
{
    public static class ExtractionBaseAccessService
    {
        /// <summary>
        /// Room name used for the fallback route when a saved raid cannot be continued, so resume
        /// lands in the base instead.
        /// </summary>
        private const string FallbackBaseRoomName = "ExtractionBaseRoom";

        /// <summary>
        /// Returns default when preparation fails. The analytics context stays null for base routes
        /// or when any raid lookup fails, yet the result still reports success with the resolved
        /// route.
        /// </summary>
        private static ExtractionResumeRuntimeResult PrepareResumeRuntime(ExtractionRoomRoute savedRoute)
        {
            if (!TryPrepareResume(savedRoute, out ExtractionRoomRoute resolvedRoute))
                return default;

            POBRunEntryAnalyticsContext context = null;
            if (resolvedRoute.IsValidExtractionRaid
                && ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service)
                && service.TryGetActiveRaidId(out string raidId)
                && service.TryGetActiveRaidSeed(out int raidSeed)
                && service.TryGetDifficultySettings(out ExtractionDifficultySettings difficulty))
            {
                // Difficulty tiers are passed as their enum names, and the rare-loot flag is
                // passed as is.
                context = POBRunEntryAnalyticsContext.ForExtraction(
                    POBRunEntryIntent.Resume,
                    raidId,
                    raidSeed,
                    difficulty.CorpseLossTier.ToString(),
                    difficulty.EnemyDamageTier.ToString(),
                    difficulty.RareLootDisabled);
            }

            return new ExtractionResumeRuntimeResult(true, resolvedRoute, context);
        }

        /// <summary>
        /// Reconstructs extraction state immediately before the main save system restores
        /// the active scene. Resume only applies authority already saved by the player.
        /// </summary>
        internal static bool TryPrepareResume(
            ExtractionRoomRoute savedRoute,
            out ExtractionRoomRoute resolvedRoute,
            IExtractionProfileStore profileStore = null,
            ExtractionPlayableConfig playableConfig = null)
        {
            resolvedRoute = null;
            // A null route, or one that is neither a valid base nor a valid raid, is rejected. The
            // route and context are still reset so no stale extraction state reaches the main
            // restore.
            if (savedRoute == null || (!savedRoute.IsValidExtractionBase && !savedRoute.IsValidExtractionRaid))
            {
                ExtractionRouteRuntime.ReturnToMainBase();
                ExtractionRuntimeContext.ClearForSlotLifecycle();
                return false;
            }

            // Captured before the switch is forced on, so a rollback can turn it back off only
            // when it was off before.
            bool wasFeatureEnabled = ExtractionFeatureSwitch.Enabled;
            // A caller-supplied profile store skips registering the slot lifecycle bridge.
            if (profileStore == null)
                ExtractionSlotLifecycleBridge.Register();

            ExtractionFeatureSwitch.SetEnabled(true);
            // Reset before initialization so the runtime starts from a cleared context, whatever
            // ran earlier.
            ExtractionRouteRuntime.ReturnToMainBase();
            ExtractionRuntimeContext.ClearForSlotLifecycle();
            if (!ExtractionRuntimeContext.InitializeForPlayer(profileStore, playableConfig))
            {
                RollbackResumePreparation(wasFeatureEnabled);
                return false;
            }

            // The base is entered even for a raid route, because raid entry further down is
            // attempted from within the base.
            ExtractionRouteRuntime.PrepareMainEntry();
            if (!ExtractionRouteRuntime.TryEnterExtractionBase())
            {
                RollbackResumePreparation(wasFeatureEnabled);
                return false;
            }

            if (savedRoute.IsValidExtractionBase)
            {
                resolvedRoute = savedRoute;
                return true;
            }

            // The raid continues only when the service exists, the resume decision allows it, the
            // decision's room name equals the saved room name under ordinal (case-sensitive)
            // comparison, and raid entry succeeds. A saved "RaidA" against a decision naming
            // "raida" falls back to the base route, and the method still returns true.
            bool canResumeRaid = ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service)
                && service.TryGetResumeDecision(out ExtractionResumeDecision decision)
                && decision.CanContinueActiveRaid
                && StringComparer.Ordinal.Equals(decision.RaidRoomName, savedRoute.RoomName)
                && ExtractionRouteRuntime.TryEnterExtractionRaid();
            if (!canResumeRaid)
                resolvedRoute = ExtractionRoomRoute.CreateBaseRoute(FallbackBaseRoomName);
            else
                resolvedRoute = savedRoute;
            return true;
        }

        /// <summary>
        /// Undoes the reset and initialization steps. The switch is turned off only if it was off
        /// before preparation began.
        /// </summary>
        private static void RollbackResumePreparation(bool wasFeatureEnabled)
        {
            ExtractionRouteRuntime.ReturnToMainBase();
            ExtractionRuntimeContext.ClearForSlotLifecycle();
            if (!wasFeatureEnabled)
                ExtractionFeatureSwitch.SetEnabled(false);
        }

        /// <summary>
        /// Checks run in order: the feature switch, the runtime service, then the gateway and
        /// route. Any failure returns false without calling the gateway, so callers run
        /// TryPrepareEntrance first to create the service.
        /// </summary>
        public static bool TryEnterBase(
            IExtractionRoomGateway gateway,
            ExtractionRoomRoute route)
        {
            if (!ExtractionFeatureSwitch.Enabled)
                return false;

            if (!ExtractionRuntimeContext.TryGetService(out _))
                return false;

            if (gateway == null || route == null || !route.IsValidExtractionBase)
                return false;

            return gateway.TryEnterExtractionBase(route);
        }

        /// <summary>
        /// Registers the resume bridge before the first scene loads.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RegisterResumeRuntimeBridge()
        {
            // The bridge later calls PrepareResumeRuntime with the saved route during a save
            // restore.
            ExtractionResumeRuntimeBridge.Register(PrepareResumeRuntime);
        }

        /// <summary>The entry is visible whenever the base package is enabled and no raid owns the main route.</summary>
        public static bool ShouldShowEntrance
            => ExtractionFeatureSwitch.Enabled && !ExtractionRouteRuntime.BlocksMainOwnership;

        /// <summary>Checks that the entrance may be shown and the target route is available.</summary>
        public static bool CanPrepareEntrance(
            Func<ExtractionRoomRoute, bool> canEnterRoute,
            ExtractionRoomRoute route)
        {
            if (!ShouldShowEntrance)
                return false;

            if (route == null || !route.IsValidExtractionBase)
                return false;

            // A null delegate counts as an unavailable route, so it logs the warning and returns
            // false.
            if (canEnterRoute != null && canEnterRoute(route))
                return true;

            UnityEngine.Debug.LogWarning($"[Extraction] Base route is not configured: {route.RoomName}");
            return false;
        }

        /// <summary>
        /// Prepares only the top-level player entry: save the main state, initialize the
        /// extraction runtime and hand ownership to extraction. The caller still owns the
        /// scene transition.
        /// </summary>
        public static bool TryPrepareEntrance(
            Func<ExtractionRoomRoute, bool> canEnterRoute,
            ExtractionRoomRoute route,
            IExtractionProfileStore profileStore = null,
            ExtractionPlayableConfig playableConfig = null,
            Func<bool> saveMainState = null)
        {
            if (!CanPrepareEntrance(canEnterRoute, route))
                return false;

            // The default saver saves and flushes. The save must succeed before the runtime is
            // initialized, so a failed save leaves the player on the main route with nothing
            // changed.
            saveMainState ??= () => SaveUtilities.TrySaveGameAndFlush(true);
            if (!saveMainState())
            {
                UnityEngine.Debug.LogError("[Extraction] Main save failed; extraction entrance remains in the main route.");
                return false;
            }

            if (profileStore == null)
                ExtractionSlotLifecycleBridge.Register();

            if (!ExtractionRuntimeContext.InitializeForPlayer(profileStore, playableConfig))
                return false;

            // Ownership now passes to extraction. If the caller's scene entry then fails, it must
            // call CancelMainEntryPreparation, as ExtractionBaseEntrance does.
            ExtractionRouteRuntime.PrepareMainEntry();
            return true;
        }
    }
}
