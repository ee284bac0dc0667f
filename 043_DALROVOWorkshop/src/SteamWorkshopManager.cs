/*
 * Keeps one persistent Unity component that owns a Steam Workshop client and mod source, registers
 * them with shared registries, and wraps the client's async query, create and update calls so that
 * every outcome, thrown exceptions included, reaches callers as a result with a reason code. A
 * bootstrap runs before the first scene loads and, when the release policy allows external
 * content, creates the component if none exists and registers its mod source. The client is built
 * with a publish policy that refuses public visibility while public publishing is switched off.
 * Query results are cached in SubscribedItems, which the install-path and needs-update lookups
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using TelnoLio.ModSystem;
using TelnoLio.ModSystem.Steam;

namespace DALROVO.Workshop
{
    public sealed class SteamWorkshopManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first instance; later duplicates destroy their own GameObject, and
        /// OnDestroy clears this only when the surviving instance goes away.
        /// </summary>
        public static SteamWorkshopManager Instance { get; private set; }

        private SteamWorkshopClient client;

        /// <summary>
        /// Shared by the query, create and update calls; the mod source built in
        /// ConfigureSharedClient is given an infinite timeout instead.
        /// </summary>
        private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(30);
        public const string LegalAgreementRequiredError = "LEGAL_AGREEMENT_REQUIRED";
        public const string PublicPublishingDisabledError = "public_publishing_disabled";

        /// <summary>
        /// False before Awake configures the client and after OnDestroy nulls it.
        /// </summary>
        public bool IsSteamAvailable => client?.IsAvailable ?? false;
        /// <summary>
        /// Starts empty rather than null so the lookups below can run before any query has
        /// finished.
        /// </summary>
        public IReadOnlyList<WorkshopItemInfo> SubscribedItems { get; private set; } = Array.Empty<WorkshopItemInfo>();
        public SteamWorkshopModSource ModSource { get; private set; }

        public event Action<IReadOnlyList<WorkshopItemInfo>> OnQueryCompleted;
        /// <summary>
        /// Raised before OnQueryCompleted after every query, carrying the success flag and reason
        /// code as well as the items.
        /// </summary>
        public event Action<IReadOnlyList<WorkshopItemInfo>, bool, string> OnQueryFinished;
        public event Action<ulong, bool, string> OnPublishCompleted;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);
            ConfigureSharedClient();
        }

        private void ConfigureSharedClient()
        {
            // Availability is read through the lambda, so each check sees the current SteamManager
            // state rather than the state at construction.
            var api = new SteamworksWorkshopApi(
                () => SteamManager.Initialized,
                null);
            client = new SteamWorkshopClient(api, new DalrovoWorkshopPublishPolicy());
            ModSource = new SteamWorkshopModSource(client, "steam-workshop", "mod.json", Timeout.InfiniteTimeSpan);
            WorkshopActiveModSourceRegistry.Register(ModSource);
            WorkshopPlatformUiRegistry.Register(client, ModSource);
        }

        private void OnDestroy()
        {
            // Duplicates destroyed in Awake also reach OnDestroy; this guard stops them from
            // unregistering the live instance's client and source.
            if (Instance != this)
                return;
            WorkshopPlatformUiRegistry.Unregister(client);
            WorkshopActiveModSourceRegistry.Unregister(ModSource);
            Instance = null;
            client = null;
            ModSource = null;
        }

        /// <summary>
        /// Callers cannot await this; results arrive only through the two query events, and the
        /// catch keeps exceptions from escaping.
        /// </summary>
        public async void QuerySubscribedItems()
        {
            WorkshopQueryResult result;
            try
            {
                result = await client.QuerySubscribedItemsAsync(
                    OperationTimeout,
                    CancellationToken.None);
            }
            catch
            {
                // On an exception the cache is replaced by an empty list, so listeners see no
                // items along with the "query_failed" reason.
                result = new WorkshopQueryResult(
                    WorkshopOperationStatus.Failed,
                    Array.Empty<WorkshopItemInfo>(),
                    "query_failed");
            }

            // ToArray builds a new array, so the cache does not share the result's collection.
            SubscribedItems = result.Items.ToArray();
            OnQueryFinished?.Invoke(SubscribedItems, result.Succeeded, result.ReasonCode);
            OnQueryCompleted?.Invoke(SubscribedItems);
        }

        /// <summary>
        /// Unlike UpdateItem, reports through the given callback rather than OnPublishCompleted.
        /// </summary>
        public async void CreateItem(WorkshopVisibility visibility, Action<ulong, bool, string> callback)
        {
            WorkshopPublishResult result;
            try
            {
                result = await client.CreateItemAsync(
                    visibility,
                    OperationTimeout,
                    CancellationToken.None);
            }
            catch
            {
                // No item was created, so the published file id reported is 0.
                result = new WorkshopPublishResult(
                    WorkshopOperationStatus.Failed,
                    0,
                    "publish_failed");
            }

            // The legal agreement page opens before the callback runs, so the caller gets the
            // reason code after the page has been requested.
            if (result.ReasonCode == LegalAgreementRequiredError)
                client.OpenLegalAgreementPage();
            callback?.Invoke(result.PublishedFileId, result.Succeeded, result.ReasonCode);
        }

        public async void UpdateItem(ulong publishedFileId, string contentFolder,
            string title, string description, string previewImage, string[] tags,
            WorkshopVisibility visibility)
        {
            WorkshopPublishResult result;
            try
            {
                result = await client.UpdateItemAsync(
                    new WorkshopPublishRequest
                    {
                        PublishedFileId = publishedFileId,
                        ContentFolder = contentFolder,
                        Title = title,
                        Description = description,
                        PreviewImage = previewImage,
                        Tags = tags,
                        Visibility = visibility,
                        ChangeNote = "Update from DALROVO Mod Creator"
                    },
                    OperationTimeout,
                    CancellationToken.None);
            }
            catch
            {
                // Keeps the requested id so listeners can tell which item failed.
                result = new WorkshopPublishResult(
                    WorkshopOperationStatus.Failed,
                    publishedFileId,
                    "publish_failed");
            }

            OnPublishCompleted?.Invoke(
                result.PublishedFileId,
                result.Succeeded,
                result.ReasonCode);
        }

        public WorkshopActionResult DownloadItem(ulong publishedFileId,
            bool highPriority = true)
        {
            return client.DownloadItem(publishedFileId, highPriority);
        }

        public string GetItemInstallPath(ulong publishedFileId)
        {
            // Linear search of the cache; yields null when no query has run or the id is not
            // subscribed.
            var item = SubscribedItems.FirstOrDefault(i => i.PublishedFileId == publishedFileId);
            return item?.InstallPath;
        }

        public bool ItemNeedsUpdate(ulong publishedFileId)
        {
            var item = SubscribedItems.FirstOrDefault(i => i.PublishedFileId == publishedFileId);
            // Unknown ids report false rather than throwing.
            return item?.NeedsUpdate ?? false;
        }

        public void OpenWorkshopPage()
        {
            client.OpenCatalog();
        }

        public void OpenWorkshopLegalAgreementPage()
        {
            client.OpenLegalAgreementPage();
        }

        public void OpenItemPage(ulong publishedFileId)
        {
            client.OpenItemPage(publishedFileId);
        }
    }

    internal sealed class DalrovoWorkshopPublishPolicy : IModPublishPolicy
    {
        public bool CanPublish(WorkshopVisibility visibility, out string reasonCode)
        {
            // Only Public visibility is checked; every other visibility is allowed.
            if (visibility == WorkshopVisibility.Public
                && !WorkshopReleasePolicy.ShouldAllowPublicPublishing)
            {
                reasonCode = SteamWorkshopManager.PublicPublishingDisabledError;
                return false;
            }
            // Success returns an empty reason code, never null.
            reasonCode = string.Empty;
            return true;
        }
    }

    internal static class DalrovoSteamWorkshopBootstrap
    {
        /// <summary>
        /// Runs once before the first scene loads, so the manager and its source exist before scene
        /// objects start.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RegisterSource()
        {
            if (!WorkshopReleasePolicy.ShouldConsumeExternalContent)
                return;
            var manager = EnsureManager();
            // Registered here with ModSourceRegistry, in addition to the active-source
            // registration done in ConfigureSharedClient.
            if (manager?.ModSource != null)
                ModSourceRegistry.Register(manager.ModSource);
        }

        private static SteamWorkshopManager EnsureManager()
        {
            if (SteamWorkshopManager.Instance != null)
                return SteamWorkshopManager.Instance;
            var go = new GameObject("SteamWorkshopManager");
            // AddComponent on a new, active GameObject runs Awake immediately, so ModSource is
            // already set when this returns.
            return go.AddComponent<SteamWorkshopManager>();
        }
    }
}
