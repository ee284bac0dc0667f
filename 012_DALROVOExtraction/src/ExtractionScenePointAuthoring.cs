/*
 * Gathers scene-authored enemy, container, extraction point, door and gate definitions into a
 * serializable snapshot, then validates that snapshot and writes it into the playable
 * configuration. AppendTo adds one authoring component's lists to a snapshot. TryApplyTo checks
 * ids and map links, deep-copies the snapshot through JsonUtility, and clears fields that a
 * point's or gate's mode does not use. It then replaces the config lists, map spawn links and
 * loot-region container ids. A static bridge ties extraction runtime state to save slots: it
 * listens for slot switch and delete events while the feature is enabled, and on switch, delete or
 * disable it returns the player to the main base when needed and clears the runtime context.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.Extraction
{
    [DisallowMultipleComponent]
    [AddComponentMenu("DALROVO/Extraction/Scene Point Authoring")]
    public sealed class ExtractionScenePointAuthoring : MonoBehaviour
    {
        [SerializeField] private string mapId;
        [SerializeField] private bool unplaced;
        [SerializeField, HideInInspector] private int entrySpawnPolicy;
        [SerializeField, HideInInspector] private int lootSpawnPolicy;
        [SerializeField] private List<ExtractionHostileExplorerDefinition> enemies = new();
        [SerializeField] private List<ExtractionContainerSpawnDefinition> containers = new();
        [SerializeField] private List<ExtractionPointDefinition> extractionPoints = new();
        [SerializeField] private List<ExtractionLockDefinition> doors = new();
        [SerializeField] private List<ExtractionLeverDefinition> gates = new();
        [SerializeField, HideInInspector] private List<string> orderingKeys = new();
        [SerializeField, HideInInspector] private List<int> orderingValues = new();

        public string MapId => mapId;

        public bool IsUnplaced => unplaced;

        /// <summary>
        /// Appends this component's rows to the snapshot by reference. Any number of components can
        /// feed one snapshot, and duplicate ids are only caught later by TryApplyTo. A null
        /// snapshot throws.
        /// </summary>
        public void AppendTo(ExtractionScenePointSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            snapshot.Enemies.AddRange(enemies);
            snapshot.Containers.AddRange(containers);
            snapshot.ExtractionPoints.AddRange(extractionPoints);
            snapshot.Doors.AddRange(doors);
            snapshot.Gates.AddRange(gates);
        }
    }

    [Serializable]
    public sealed class ExtractionScenePointSnapshot
    {
        /// <summary>
        /// TryApplyTo accepts only version 1.
        /// </summary>
        public int FormatVersion = 1;
        public List<ExtractionHostileExplorerDefinition> Enemies = new();
        public List<ExtractionContainerSpawnDefinition> Containers = new();
        public List<ExtractionPointDefinition> ExtractionPoints = new();
        public List<ExtractionLockDefinition> Doors = new();
        public List<ExtractionLeverDefinition> Gates = new();
        /// <summary>
        /// May be null, in which case map binding validation and application are skipped.
        /// </summary>
        public List<ExtractionSceneEnemyMapBinding> EnemyMapBindings = new();

        /// <summary>
        /// Every failure return comes before config is touched, so false leaves config unchanged,
        /// while true replaces its lists wholesale.
        /// </summary>
        public bool TryApplyTo(ExtractionPlayableConfig config, out string issue)
        {
            issue = null;
            if (config == null) return Fail("Global configuration is missing.", out issue);
            if (FormatVersion != 1)
                return Fail("Unsupported scene point snapshot version.", out issue);
            // Each list must be present and free of null rows, blank ids and duplicate ids; the
            // first problem found stops checking and sets issue.
            if (!ValidateIds(Enemies, enemy => enemy.EncounterId, "enemy", out issue) ||
                !ValidateIds(Containers, container => container.SpawnId, "container", out issue) ||
                !ValidateIds(ExtractionPoints, point => point.PointId, "extraction point", out issue) ||
                !ValidateIds(Doors, door => door.LockId, "door", out issue) ||
                !ValidateIds(Gates, gate => gate.LeverId, "gate", out issue))
                return false;
            if (EnemyMapBindings != null)
            {
                if (!ValidateIds(EnemyMapBindings, binding => binding.MapId, "enemy map", out issue))
                    return false;
                foreach (var binding in EnemyMapBindings)
                {
                    // Each binding must name a map the config knows and carry spawn ids; the loot
                    // lists are required only when HasLootBindings is set.
                    if (!config.TryGetMap(binding.MapId, out _) ||
                        binding.SpawnPointIds == null ||
                        (binding.HasLootBindings &&
                         (binding.LootPointIds == null || binding.RareLootPointIds == null)))
                        return Fail("Unknown map or missing enemy point links: "
                            + binding.MapId, out issue);
                }
            }

            // The JSON round trip gives config its own row objects, so later edits to the
            // authoring lists or to this snapshot do not reach the config.
            var snapshot = JsonUtility.FromJson<ExtractionScenePointSnapshot>(
                JsonUtility.ToJson(this));
            foreach (var gate in snapshot.Gates)
            {
                // Rows with a mode value outside the enum keep all their fields unchanged.
                if (!Enum.IsDefined(typeof(ExtractionGateMode), gate.Mode))
                    continue;
                // Mode-specific fields are reset for other modes: only CaptureHold keeps its
                // encounter and spawn interval, and only RequiredItems keeps an item quantity.
                if (gate.Mode != ExtractionGateMode.CaptureHold)
                {
                    gate.CaptureEncounterId = string.Empty;
                    gate.EnemySpawnIntervalSeconds = 0;
                }
                if (gate.Mode != ExtractionGateMode.RequiredItems)
                    gate.RequiredItemQuantity = 0;
            }
            foreach (var point in snapshot.ExtractionPoints)
            {
                if (!Enum.IsDefined(typeof(ExtractionPointMode), point.Mode))
                    continue;
                // Example: a Click point authored with a gate count of 3, an item quantity and
                // open and window durations ends with all of them zeroed and item consumption
                // turned off.
                if (point.Mode != ExtractionPointMode.GateCount)
                    point.RequiredGateCount = 0;
                if (point.Mode != ExtractionPointMode.RequiredItem)
                {
                    point.RequiredItemQuantity = 0;
                    point.ConsumeRequiredItemOnExtraction = false;
                }
                switch (point.Mode)
                {
                    case ExtractionPointMode.Click:
                    case ExtractionPointMode.Auto:
                    case ExtractionPointMode.GateCount:
                        point.OpenDurationSeconds = 0;
                        point.TimedWindowSeconds = 0;
                        break;
                }
            }
            config.HostileExplorerEncounters = snapshot.Enemies;
            config.ContainerSpawns = snapshot.Containers;
            config.ExtractionPoints = snapshot.ExtractionPoints;
            config.LockDefinitions = snapshot.Doors;
            config.LeverDefinitions = snapshot.Gates;
            // Spawn point ids are always replaced. The loot and rare loot lists are replaced only
            // when the binding declares loot bindings; otherwise the map's existing loot links
            // stay.
            foreach (var binding in snapshot.EnemyMapBindings ??
                                    new List<ExtractionSceneEnemyMapBinding>())
            {
                // The map was confirmed to exist during validation above.
                config.TryGetMap(binding.MapId, out var mapDefinition);
                mapDefinition.SpawnPointIds = binding.SpawnPointIds;
                if (binding.HasLootBindings)
                {
                    mapDefinition.LootSpawnPointIds = binding.LootPointIds;
                    mapDefinition.RareLootSpawnPointIds = binding.RareLootPointIds;
                }
            }
            // Brings each loot region's container ids in line with the snapshot: ids no longer
            // tied to the region are dropped, kept ids keep their order, and new ids are appended.
            // Example: [a, b] with snapshot containers b and c for that region becomes [b, c].
            foreach (var region in config.LootRegions)
            {
                var ids = new List<string>();
                foreach (var container in snapshot.Containers)
                    if (container.RegionId == region.RegionId) ids.Add(container.SpawnId);
                region.ContainerSpawnIds.RemoveAll(id => !ids.Contains(id));
                foreach (var id in ids)
                    if (!region.ContainerSpawnIds.Contains(id)) region.ContainerSpawnIds.Add(id);
            }
            return true;
        }

        /// <summary>
        /// Rejects a null list, a null row, a blank id or a repeat. Comparison is ordinal, so ids
        /// that differ only in case count as distinct. Duplicate messages name both the kind and
        /// the id.
        /// </summary>
        private static bool ValidateIds<T>(
            List<T> rows,
            Func<T, string> identity,
            string kind,
            out string issue) where T : class
        {
            issue = null;
            if (rows == null) return Fail("Missing scene point list: " + kind, out issue);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                if (row == null) return Fail("Null scene point definition: " + kind, out issue);
                var id = identity(row);
                if (string.IsNullOrWhiteSpace(id))
                    return Fail("Missing scene point ID: " + kind, out issue);
                if (!seen.Add(id))
                    return Fail("Duplicate scene point ID: " + kind + "/" + id, out issue);
            }
            return true;
        }

        /// <summary>
        /// Sets the issue and returns false, so callers can fail in a single return statement.
        /// </summary>
        private static bool Fail(string message, out string issue)
        {
            issue = message;
            return false;
        }
    }

    [Serializable]
    public sealed class ExtractionSceneEnemyMapBinding
    {
        public string MapId;
        public bool HasLootBindings;
        public List<string> SpawnPointIds = new();
        public List<string> LootPointIds = new();
        public List<string> RareLootPointIds = new();
    }

    /// <summary>
    /// Static glue between save slots and the extraction runtime. slotHooksSubscribed tracks
    /// whether the slot event handlers are registered. pendingMainOwnershipRestore remembers, after
    /// a current-slot deletion, that the next reconcile must return ownership to the main base.
    /// </summary>
    internal static class ExtractionSlotLifecycleBridge
    {
        private static bool slotHooksSubscribed;
        private static bool pendingMainOwnershipRestore;

        internal static bool IsSlotHookSubscribedForTests => slotHooksSubscribed;

        /// <summary>
        /// Runs at SubsystemRegistration so that static flags, subscriptions and the data directory
        /// provider from a previous play session do not persist when Unity skips the domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            SetSlotHooksSubscribed(false);
            ExtractionFeatureSwitch.EnabledChanged -= HandleFeatureEnabledChanged;
            pendingMainOwnershipRestore = false;
            FileExtractionProfileBlobStore.SetDefaultDataDirectoryProvider(null);
            ExtractionRuntimeContext.ClearForSlotLifecycle();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RegisterRuntimeHooks()
        {
            Register();
        }

        /// <summary>
        /// Points profile file storage at the current slot's data directory and listens for the
        /// feature switch. Removing the handler before adding it keeps repeated calls from
        /// subscribing twice. Slot hooks follow the current enabled state.
        /// </summary>
        internal static void Register()
        {
            FileExtractionProfileBlobStore.SetDefaultDataDirectoryProvider(GetCurrentSlotDataDirectory);
            ExtractionFeatureSwitch.EnabledChanged -= HandleFeatureEnabledChanged;
            ExtractionFeatureSwitch.EnabledChanged += HandleFeatureEnabledChanged;
            SetSlotHooksSubscribed(ExtractionFeatureSwitch.Enabled);
        }

        internal static void ClearForTests()
        {
            SetSlotHooksSubscribed(false);
            ExtractionFeatureSwitch.EnabledChanged -= HandleFeatureEnabledChanged;
            pendingMainOwnershipRestore = false;
            FileExtractionProfileBlobStore.ResetDefaultDataDirectoryProviderForTests();
        }

        private static string GetCurrentSlotDataDirectory()
        {
            return SaveUtilities.CurrentSlotDataDirectoryPath;
        }

        /// <summary>
        /// Disabling the feature unsubscribes the slot hooks and reconciles at once, ignoring the
        /// dry-run flag.
        /// </summary>
        private static void HandleFeatureEnabledChanged(bool enabled)
        {
            SetSlotHooksSubscribed(enabled);
            if (!enabled)
            {
                ReconcileAfterSlotSwitch(RestoreMainOwnership, false);
            }
        }

        /// <summary>
        /// Does nothing when already in the requested state, so the handlers are neither registered
        /// twice nor unregistered when absent.
        /// </summary>
        private static void SetSlotHooksSubscribed(bool subscribed)
        {
            if (subscribed == slotHooksSubscribed)
            {
                return;
            }

            if (subscribed)
            {
                BaseEvent<SlotSwitchedEvent, int>.Register(HandleSlotSwitched);
                BaseEvent<SlotDeletedEvent, int>.Register(HandleSlotDeleted);
            }
            else
            {
                BaseEvent<SlotSwitchedEvent, int>.Unregister(HandleSlotSwitched);
                BaseEvent<SlotDeletedEvent, int>.Unregister(HandleSlotDeleted);
            }

            slotHooksSubscribed = subscribed;
        }

        private static void HandleSlotSwitched(int slotIndex)
        {
            ReconcileAfterSlotSwitch(RestoreMainOwnership, true);
        }

        /// <summary>
        /// Acts only on a real deletion of the current slot. The |= keeps any earlier pending
        /// request, and the restore itself waits for the next reconcile.
        /// </summary>
        private static void HandleSlotDeleted(int slotIndex)
        {
            if (SaveUtilities.SlotSwitchDryRun || slotIndex != SaveUtilities.CurrentSlotIndex)
            {
                return;
            }

            pendingMainOwnershipRestore |= ExtractionRouteRuntime.BlocksMainOwnership;
            ExtractionRuntimeContext.ClearForSlotLifecycle();
        }

        internal static void HandleSlotSwitchedForTests(int slotIndex, Action restoreMainOwnership)
        {
            ReconcileAfterSlotSwitch(restoreMainOwnership, true);
        }

        internal static void HandleSlotDeletedForTests(int slotIndex)
        {
            HandleSlotDeleted(slotIndex);
        }

        /// <summary>
        /// honorDryRun lets slot-switch callers skip dry runs, while a feature disable always
        /// reconciles.
        /// </summary>
        private static void ReconcileAfterSlotSwitch(
            Action restoreMainOwnership,
            bool honorDryRun)
        {
            if (honorDryRun && SaveUtilities.SlotSwitchDryRun)
            {
                return;
            }

            // The pending flag is consumed whether or not a restore happens, so one deletion
            // triggers at most one restore.
            var shouldRestoreMainOwnership = pendingMainOwnershipRestore ||
                                             ExtractionRouteRuntime.BlocksMainOwnership;
            pendingMainOwnershipRestore = false;
            // Order matters: cancel any in-flight route transition, switch the route back to the
            // main base, clear the run mode, then restore player ownership. Exceptions from the
            // restore callback are logged so that the context clear below still runs.
            if (shouldRestoreMainOwnership)
            {
                TryCancelExtractionTransition();
                ExtractionRouteRuntime.ReturnToMainBase();
                POBSceneManager.CurrentRunMode = GameRunMode.None;
                try
                {
                    restoreMainOwnership?.Invoke();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }

            // Never leave an old slot's extraction runtime bound to the newly selected file.
            ExtractionRuntimeContext.ClearForSlotLifecycle();
        }

        /// <summary>
        /// Does nothing outside play mode. Exceptions from the scene manager are logged, not
        /// rethrown, so reconciliation continues.
        /// </summary>
        private static void TryCancelExtractionTransition()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            try
            {
                POBSceneManager.Instance?.CancelExtractionRouteTransitionForSlotLifecycle();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Outside play mode there is no player to restore, and a missing player instance is
        /// skipped.
        /// </summary>
        private static void RestoreMainOwnership()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            Player.Instance?.LeaveExtractionRouteIsolation();
        }
    }
}
