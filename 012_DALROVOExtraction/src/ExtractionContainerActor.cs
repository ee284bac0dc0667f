/*
 * Drives the in-scene side of one raid container: interaction opens the container through the
 * extraction runtime service, starts a timed search, and opens the raid inventory panel configured
 * with this actor. While a search runs, Update batches gameplay-clock time and hands it to the
 * service at a set interval, raising SearchProgressChanged after each accepted step. Visibility
 * and interactability follow the service's spawn state and are rechecked on profile changes.
 * Hiding, disabling, or damage to the player cancels the search and asks the service to reset it.
 * The service owns the search state; this actor only tracks whether it is ticking.
 */
using System;
using Cysharp.Threading.Tasks;
using DALROVO.CoreSystem;
using DALROVO.Item;
using DALROVO.Utilities.Interfaces;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Scene interaction entry for one spawned container instance. The actor coordinates
    /// Runtime open/search semantics and presents the matching raid inventory panel.
    /// </summary>
    public sealed class ExtractionContainerActor : POBPickup
    {
        /// <summary>
        /// Identifies the container in every service call; an empty id makes TryOpenAndSearch
        /// refuse.
        /// </summary>
        [SerializeField] private string containerId;
        /// <summary>
        /// Minimum batch of gameplay time per service step; at zero or below, every searching frame
        /// commits.
        /// </summary>
        [SerializeField] private float commitIntervalSeconds = 0.1f;

        private IGameplayClock clock;
        /// <summary>
        /// Gameplay seconds gathered since the last commit; cleared on commit, cancel, configure
        /// and search start.
        /// </summary>
        private float pendingGameplaySeconds;
        private bool searching;
        private string warmupReason;

        /// <summary>
        /// Resolved once, on first use, from the environment time domain and then cached.
        /// </summary>
        private IGameplayClock Clock => clock ?? (clock = GameplayClock.For(TimeDomain.Environment));

        protected override InteractionPurchaseTiming PurchaseTiming => InteractionPurchaseTiming.OnRelease;

        internal bool IsPresented { get; private set; }

        public event Action SearchProgressChanged;

        /// <summary>
        /// Resets local search state only; it does not ask the service to reset a search already
        /// running for the previous id.
        /// </summary>
        public void Configure(string stableContainerId)
        {
            containerId = stableContainerId;
            searching = false;
            pendingGameplaySeconds = 0f;
            UpdateProgress(0f);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateProgress(0f);
            SetPickupSprite(ExtractionItemIconResolver.ResolveFallbackSprite());
            graphics.color = new Color(0.38f, 0.72f, 1f);
            DamageReceiver.OnDamage += HandleDamage;
            ExtractionEvents.OnProfileChanged += HandleProfileChanged;
            RefreshPresentation();
            // Warms the inventory panel ahead of use under this instance's reason, so OnDisable
            // can cancel just this request.
            if (IsPresented && CanOpenRaidInventory())
            {
                PanelWarmupScheduler.Enqueue(POBPanelKey.ExtractionRaidInventoryPanel, WarmupReason, false);
            }
        }

        public override void HandleInteract(Core core)
        {
            TryOpenAndSearch();
        }

        public override void DisableInteraction()
        {
            base.DisableInteraction();
            CancelSearch();
        }

        protected override void OnDisable()
        {
            DamageReceiver.OnDamage -= HandleDamage;
            ExtractionEvents.OnProfileChanged -= HandleProfileChanged;
            PanelWarmupScheduler.CancelReason(WarmupReason);
            CancelSearch();
            base.OnDisable();
        }

        private void Update()
        {
            if (!searching)
            {
                return;
            }

            // The commit cadence is gameplay-time based, not frame-count based.
            pendingGameplaySeconds += Mathf.Max(0f, Clock.DeltaTime);
            // Example at 60 fps: each frame adds about 0.0167 s, so with the default 0.1 s the
            // service is called about every sixth frame with roughly 0.1 s.
            if (pendingGameplaySeconds < commitIntervalSeconds)
            {
                return;
            }

            // If the service is gone or no longer reports the container as searching, ticking
            // stops locally without resetting the service or the progress display.
            if (!ExtractionRuntimeContext.TryGetService(out var service)
                || !service.TryGetRaidContainerSearchView(containerId, out var searchView)
                || !searchView.Searching)
            {
                searching = false;
                pendingGameplaySeconds = 0f;
                return;
            }

            float deltaGameplaySeconds = pendingGameplaySeconds;
            pendingGameplaySeconds = 0f;
            if (!service.TryAdvanceRaidContainerSearch(
                    containerId,
                    deltaGameplaySeconds,
                    out _,
                    out var result))
            {
                // A refused advance also clears the displayed progress.
                searching = false;
                UpdateProgress(0f);
                return;
            }

            if (result == ExtractionContainerSearchResult.Completed)
            {
                searching = false;
            }

            // Raised on every accepted step, including the one that completes the search.
            SearchProgressChanged?.Invoke();
        }

        public bool TryOpenAndSearch()
        {
            if (!IsPresented
                || !ExtractionFeatureSwitch.Enabled
                || string.IsNullOrEmpty(containerId))
            {
                return false;
            }

            if (!ExtractionRuntimeContext.TryGetService(out var service))
            {
                return false;
            }

            // Only a first or repeat open counts; any other open result leaves the container
            // unsearched.
            if (!service.TryOpenRaidContainer(containerId, out var openResult)
                || (openResult != ExtractionContainerOpenResult.FirstOpened
                    && openResult != ExtractionContainerOpenResult.AlreadyOpened))
            {
                return false;
            }

            if (!service.TryStartRaidContainerSearch(containerId, out var searchResult))
            {
                return false;
            }

            // When the service reports the search as already completed, Update does not tick it.
            searching = searchResult != ExtractionContainerSearchResult.Completed;
            pendingGameplaySeconds = 0f;
            UpdateProgress(0f);
            if (TryOpenRaidInventory())
            {
                return true;
            }

            // A panel failure undoes the search start; CancelSearch does nothing when the search
            // was already complete.
            CancelSearch();
            return false;
        }

        public void CancelSearch()
        {
            // This guard makes repeated calls from disable, damage and presentation refresh
            // harmless and keeps the service to one reset request.
            if (!searching)
            {
                return;
            }

            searching = false;
            pendingGameplaySeconds = 0f;
            if (ExtractionRuntimeContext.TryGetService(out var service))
            {
                service.TryResetRaidContainerSearch(containerId, out _);
            }

            UpdateProgress(0f);
            SearchProgressChanged?.Invoke();
        }

        private bool TryOpenRaidInventory()
        {
            if (!CanOpenRaidInventory()
                || !PanelManager.Instance.OpenRegisteredPanel<ExtractionRaidInventoryPanel>(
                    POBPanelKey.ExtractionRaidInventoryPanel,
                    panel => panel.ConfigureContainer(containerId, this)))
            {
                POBAlert.ShowUITable("Extraction_PanelUnavailable");
                return false;
            }

            POBAlert.ClearGroup("interaction");
            return true;
        }

        private bool CanOpenRaidInventory()
        {
            return ExtractionFeatureSwitch.Enabled
                && ExtractionRuntimeContext.TryGetService(out _)
                && PanelManager.Instance != null;
        }

        /// <summary>
        /// Built lazily from the instance id, so each actor's warmup can be cancelled without
        /// touching those of other actors.
        /// </summary>
        private string WarmupReason =>
            warmupReason ?? (warmupReason = $"{nameof(ExtractionContainerActor)}.{GetInstanceID()}");

        private void HandleProfileChanged()
        {
            RefreshPresentation();
        }

        internal bool ResolvePresentationForTests()
        {
            return ResolveShouldPresent();
        }

        private void RefreshPresentation()
        {
            bool shouldPresent = ResolveShouldPresent();
            IsPresented = shouldPresent;
            SetInteractTrigger(shouldPresent);
            graphics.enabled = shouldPresent;
            if (!shouldPresent)
            {
                CancelSearch();
            }
        }

        /// <summary>
        /// True only when the feature is on, the service exists, the spawn-state query succeeds,
        /// and the query reports the container available; a failed query hides it just like an
        /// unavailable one.
        /// </summary>
        private bool ResolveShouldPresent()
        {
            return ExtractionFeatureSwitch.Enabled
                && ExtractionRuntimeContext.TryGetService(out var service)
                && service.TryGetActiveRaidContainerSpawnState(
                    containerId,
                    out var stateAvailable)
                && stateAvailable;
        }

        private void HandleDamage(Core damagedCore, DamageData _)
        {
            // Only damage to the player's own core interrupts a search.
            if (searching && damagedCore == Player.Instance?.Core)
            {
                CancelSearch();
            }
        }
    }
}
