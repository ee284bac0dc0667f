/*
 * Drives one extraction point in a raid room. It decides whether the point is shown and
 * interactable, runs a timed channel against the shared extraction runtime service, and sends the
 * player to the base room once the service accepts the extraction. Enabling interaction or
 * pressing interact starts a channel. Each Update ticks the channel first and then re-evaluates
 * presentation, at most once per raid second unless something marked it dirty. Raid-end and
 * profile-change events only cancel the channel or set the dirty flag, and every timing and
 * completion rule is left to the service, keyed by pointId.
 */
using DALROVO;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>
    /// MovedFrom keeps serialized references that named this type under the DALROVO.Runtime
    /// namespace resolving to it.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime")]
    public class ExtractionPointActor : DALROVO.Item.POBPickup
    {
        /// <summary>
        /// Key for every service lookup about this point; actors sharing an id share one point
        /// definition.
        /// </summary>
        [SerializeField] private string pointId = "extract-a";
        [SerializeField] private bool hasEmergencyOverride;
        private bool isChanneling;
        /// <summary>
        /// Raid clock second at which the current channel began; channel progress is measured from
        /// here.
        /// </summary>
        private long channelStartedAtUnixSeconds;
        /// <summary>
        /// long.MinValue acts as "never refreshed"; see TickRuntime for how it interacts with a
        /// missing service.
        /// </summary>
        private long lastPresentationUnixSecond = long.MinValue;
        private bool presentationDirty = true;

        internal bool IsPresented { get; private set; } = true;

        internal bool IsChanneling => this.isChanneling;
        internal string PointId => this.pointId;

        /// <summary>
        /// Every mode other than Instant begins channelling as soon as interaction is enabled,
        /// without a button press.
        /// </summary>
        internal static bool StartsChannelOnProximity(ExtractionPointMode mode)
        {
            return mode != ExtractionPointMode.Instant;
        }

        /// <summary>
        /// Only Instant channels are held by input, so only they stop when interact is released.
        /// </summary>
        internal static bool CancelsChannelOnInputRelease(ExtractionPointMode mode)
        {
            return mode == ExtractionPointMode.Instant;
        }

        /// <summary>
        /// TimedWindow and any mode not listed here show no description when interaction is
        /// enabled.
        /// </summary>
        internal static bool ShowsOccupants(ExtractionPointMode mode)
        {
            return mode == ExtractionPointMode.VisibleCountdown
                || mode == ExtractionPointMode.ConditionalCountdown
                || mode == ExtractionPointMode.Instant
                || mode == ExtractionPointMode.RandomCountdown;
        }

        /// <summary>
        /// Offers the service every active RandomCountdown point under roomRoot, with its distance
        /// from the raid entry, so the service can pick one. It returns false only on null
        /// arguments or when the service rejects a non-empty set. A room with no such points
        /// succeeds with nothing selected.
        /// </summary>
        internal static bool TryConfigureRandomPointSelection(
            ExtractionRuntimeService service,
            Transform roomRoot,
            Vector3 raidEntryPosition)
        {
            if (service == null || roomRoot == null)
            {
                return false;
            }

            var candidates = new System.Collections.Generic.Dictionary<string, float>();
            foreach (var actor in roomRoot.GetComponentsInChildren<ExtractionPointActor>(false))
            {
                if (actor == null)
                {
                    continue;
                }

                if (!service.TryGetActiveRaidExtractionPointDefinition(actor.pointId, out var point))
                {
                    continue;
                }

                if (point == null || point.Mode != ExtractionPointMode.RandomCountdown)
                {
                    continue;
                }

                // A duplicate id keeps the last actor's distance. The Vector3 arguments convert to
                // Vector2, so depth is ignored: a point at (3, 4, 9) and an entry at (0, 0, 0) are
                // 5 apart.
                candidates[actor.pointId] = Vector2.Distance(
                    actor.transform.position,
                    raidEntryPosition);
            }

            return candidates.Count == 0
                || service.TrySelectActiveRaidRandomExtractionPoint(
                    candidates,
                    out _);
        }

        protected override InteractionPurchaseTiming PurchaseTiming => InteractionPurchaseTiming.OnUse;

        public override void HandleInteract(DALROVO.CoreSystem.Core core)
        {
            this.TryStartChannel();
        }

        /// <summary>
        /// Reacts only to release (value false), and only for modes whose channel is held by input;
        /// any failed lookup leaves the channel running.
        /// </summary>
        public override void HandleInteract(DALROVO.CoreSystem.Core core, bool value)
        {
            if (value || !ExtractionRuntimeContext.TryGetService(out var svc)
                || !svc.TryGetActiveRaidExtractionPointDefinition(this.pointId, out var point)
                || !CancelsChannelOnInputRelease(point.Mode))
            {
                return;
            }

            this.CancelChannel();
        }

        public override void EnableInteraction()
        {
            base.EnableInteraction();
            if (!ExtractionRuntimeContext.TryGetService(out var svc)
                || !svc.TryGetActiveRaidExtractionPointDefinition(this.pointId, out var point))
            {
                return;
            }

            // Shows the local player's name, or an empty string when no Player singleton exists.
            if (ShowsOccupants(point.Mode))
            {
                this.ShowPickupDescription(
                    global::PersistentSingleton<DALROVO.Player>.Instance != null
                        ? global::PersistentSingleton<DALROVO.Player>.Instance.name
                        : string.Empty);
            }

            if (StartsChannelOnProximity(point.Mode))
            {
                this.TryStartChannel();
            }
        }

        public override void DisableInteraction()
        {
            base.DisableInteraction();
            this.HidePickupDescription();
            this.CancelChannel();
        }

        /// <summary>
        /// Resetting the last refresh second and the dirty flag makes the next TickRuntime refresh
        /// even if the raid clock has not moved. The immediate RefreshPresentation sets trigger and
        /// graphics before the first frame.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            this.SetPickupSprite(ExtractionItemIconResolver.ResolveFallbackSprite());
            this.graphics.color = new Color(0.48f, 0.82f, 1f);
            this.lastPresentationUnixSecond = long.MinValue;
            this.presentationDirty = true;
            this.SubscribeRuntimeEvents();
            this.RefreshPresentation();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            this.UnsubscribeRuntimeEventsAndCancelChannel();
        }

        private void SubscribeRuntimeEvents()
        {
            ExtractionEvents.OnRaidEnded += HandleRaidEnded;
            ExtractionEvents.OnProfileChanged += HandleProfileChanged;
        }

        private void UnsubscribeRuntimeEventsAndCancelChannel()
        {
            ExtractionEvents.OnRaidEnded -= HandleRaidEnded;
            ExtractionEvents.OnProfileChanged -= HandleProfileChanged;
            this.CancelChannel();
        }

        /// <summary>
        /// A raid end cancels any channel at once but defers the visibility change to the next tick
        /// through the dirty flag.
        /// </summary>
        private void HandleRaidEnded(ExtractionRaidSettlementReport report)
        {
            this.CancelChannel();
            this.presentationDirty = true;
        }

        private void HandleProfileChanged()
        {
            this.presentationDirty = true;
        }

        internal bool ResolvePresentationForTests()
        {
            return this.ResolveShouldPresent();
        }

        internal void SimulateOnEnableForTests()
        {
            this.SubscribeRuntimeEvents();
        }

        internal void SimulateOnDisableForTests()
        {
            this.UnsubscribeRuntimeEventsAndCancelChannel();
        }

        internal bool TryStartProximityChannelForTests()
        {
            return this.TryStartProximityChannel();
        }

        private void Update()
        {
            this.TickRuntime(null);
        }

        /// <summary>
        /// A tick whose channel completes returns before the presentation step. Otherwise
        /// presentation refreshes only when dirty or when the raid second changes, so at 60 frames
        /// per second it runs about once per second.
        /// </summary>
        internal void TickRuntime(IExtractionRoomGateway gateway)
        {
            if (this.isChanneling && this.TickChannel(gateway))
            {
                return;
            }

            // Without a service the second is long.MinValue, the same sentinel OnEnable stores.
            // After one dirty refresh the actor therefore stays idle until an event marks it dirty
            // again.
            var currentUnixSecond = ExtractionRuntimeContext.TryGetService(out var svc)
                ? svc.CurrentRaidUnixSeconds
                : long.MinValue;
            var shouldProcess = this.presentationDirty
                || currentUnixSecond != this.lastPresentationUnixSecond;
            if (!shouldProcess)
            {
                return;
            }

            this.lastPresentationUnixSecond = currentUnixSecond;
            this.presentationDirty = false;
            this.RefreshPresentation();
        }

        private bool TryStartProximityChannel()
        {
            if (!ExtractionRuntimeContext.TryGetService(out var svc)
                || !svc.TryGetActiveRaidExtractionPointDefinition(this.pointId, out var point)
                || !StartsChannelOnProximity(point.Mode))
            {
                return false;
            }

            return this.TryStartChannel();
        }

        private void RefreshPresentation()
        {
            // An active channel keeps the point presented even after its window closes, so the
            // service, not visibility, decides whether the channel can finish.
            var shouldPresent = this.isChanneling || this.ResolveShouldPresent();
            this.IsPresented = shouldPresent;
            this.SetInteractTrigger(shouldPresent);
            this.graphics.enabled = shouldPresent;
            if (!shouldPresent)
            {
                this.HidePickupDescription();
                this.CancelChannel();
            }
        }

        /// <summary>
        /// Returns false when the feature is off, no service exists, or the active raid does not
        /// define this point. The windowed modes (TimedWindow, RandomCountdown,
        /// ConditionalCountdown) are shown only while the service would let an extraction start
        /// now; every other defined mode is always shown.
        /// </summary>
        private bool ResolveShouldPresent()
        {
            if (!ExtractionFeatureSwitch.Enabled
                || !ExtractionRuntimeContext.TryGetService(out var svc)
                || !svc.TryGetActiveRaidExtractionPointDefinition(this.pointId, out var point))
            {
                return false;
            }

            return point.Mode switch
            {
                ExtractionPointMode.TimedWindow
                    or ExtractionPointMode.RandomCountdown
                    or ExtractionPointMode.ConditionalCountdown =>
                    svc.TryCanStartExtractionAtPoint(
                        this.pointId,
                        svc.CurrentRaidUnixSeconds,
                        this.hasEmergencyOverride),
                _ => true,
            };
        }

        /// <summary>
        /// Refuses a second start while channelling. The service must first prepare the point and
        /// then pass its start check at the same raid second; only then are the start time recorded
        /// and progress reset to zero.
        /// </summary>
        private bool TryStartChannel()
        {
            if (this.isChanneling)
            {
                return false;
            }

            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (!ExtractionRuntimeContext.TryGetService(out var svc))
            {
                return false;
            }

            var now = svc.CurrentRaidUnixSeconds;
            if (!svc.TryPrepareExtractionPoint(this.pointId, now)
                || !svc.TryCanStartExtractionAtPoint(
                    this.pointId,
                    now,
                    this.hasEmergencyOverride))
            {
                return false;
            }

            this.isChanneling = true;
            this.channelStartedAtUnixSeconds = now;
            this.UpdateProgress(0f);
            return true;
        }

        /// <summary>
        /// Does nothing when no channel is running, so callers can invoke it unconditionally.
        /// </summary>
        private void CancelChannel()
        {
            if (!this.isChanneling)
            {
                return;
            }

            this.isChanneling = false;
            this.UpdateProgress(0f);
        }

        /// <summary>
        /// Returns true only when the service accepts completion this tick. A switched-off feature
        /// or a missing service cancels the channel; a rejected completion leaves it running for
        /// the next tick.
        /// </summary>
        internal bool TickChannel(IExtractionRoomGateway gateway)
        {
            if (!this.isChanneling)
            {
                return false;
            }

            if (!ExtractionFeatureSwitch.Enabled)
            {
                this.CancelChannel();
                return false;
            }

            if (!ExtractionRuntimeContext.TryGetService(out var svc))
            {
                this.CancelChannel();
                return false;
            }

            var now = svc.CurrentRaidUnixSeconds;
            var required = false;
            if (svc.TryGetActiveRaidExtractionPointChannelSeconds(
                    this.pointId,
                    out var channelSeconds)
                && channelSeconds > 0)
            {
                // Elapsed raid seconds over the configured length, clamped to [0, 1]: a start at
                // 100, now 103 and length 10 give 0.3. With no length or a non-positive one,
                // progress is not updated and no weapon reclaim happens.
                var progress = Mathf.Clamp01((now - this.channelStartedAtUnixSeconds) / (float)channelSeconds);
                this.UpdateProgress(progress);
                required = progress >= 1f;
            }

            if (required)
            {
                // Runs on every tick from the moment progress reaches 1 until the service accepts
                // completion.
                ExtractionWeaponLoadoutBridge.TryReclaimGrantedWeapon();
            }

            // The service judges completion from the start and current seconds itself; local
            // progress only drives the bar and the weapon reclaim.
            if (!svc.TryCompleteExtractionChannel(
                    this.pointId,
                    this.channelStartedAtUnixSeconds,
                    now,
                    this.hasEmergencyOverride))
            {
                return false;
            }

            this.isChanneling = false;
            this.UpdateProgress(0f);
            // A null gateway means the default room gateway; the method returns true even if the
            // base room cannot be entered.
            TryReturnToBase(gateway ?? new DALROVOExtractionRoomGateway());
            return true;
        }

        /// <summary>
        /// 场景 debug hook 用于完成当前突围撤离点。
        /// </summary>
        public bool TryExtract()
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (!ExtractionRuntimeContext.TryGetService(out var svc))
            {
                return false;
            }

            return this.TryExtract(svc.CurrentRaidUnixSeconds);
        }

        /// <summary>
        /// 场景 debug hook 用于完成当前突围撤离点。
        /// </summary>
        public bool TryExtract(long currentUnixSeconds)
        {
            return this.TryExtract(currentUnixSeconds, new DALROVOExtractionRoomGateway());
        }

        /// <summary>
        /// The weapon is reclaimed before the service is asked, so it is reclaimed even when the
        /// extraction is then refused. The public overloads always pass a new default gateway; this
        /// one lets a caller supply its own.
        /// </summary>
        internal bool TryExtract(
            long currentUnixSeconds,
            IExtractionRoomGateway gateway)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (!ExtractionRuntimeContext.TryGetService(out var svc))
            {
                return false;
            }

            ExtractionWeaponLoadoutBridge.TryReclaimGrantedWeapon();

            if (!svc.TryExtract(
                    this.pointId,
                    currentUnixSeconds,
                    this.hasEmergencyOverride))
            {
                return false;
            }

            TryReturnToBase(gateway);
            return true;
        }

        /// <summary>
        /// Builds a route to the room named ExtractionBaseRoom. A null gateway or a refused entry
        /// returns false, and only a refused entry logs a warning.
        /// </summary>
        private static bool TryReturnToBase(IExtractionRoomGateway gateway)
        {
            if (gateway == null)
            {
                return false;
            }

            var route = ExtractionRoomRoute.CreateBaseRoute("ExtractionBaseRoom");
            if (gateway.TryEnterExtractionBase(route))
            {
                return true;
            }

            UnityEngine.Debug.LogWarning("[Extraction] Failed to return to base room: " + route.RoomName);
            return false;
        }

    }
}
