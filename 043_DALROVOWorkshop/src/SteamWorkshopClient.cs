/*
 * Wraps SteamworksWorkshopApi behind IWorkshopPlatformUi and adds guard checks before each call.
 * Every operation runs its checks in a fixed order: request validity, then cancellation or publish
 * policy, then Steam availability. A failed check comes back as a result object carrying a status
 * and a reason code, and the api is not called. The api is reached only after IsAvailable is true.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace TelnoLio.ModSystem.Steam
{
    /// <summary>
    /// Lists, creates, updates and downloads Steam Workshop items. Each operation first asks the
    /// publish policy (for publishing) and whether Steam is running, and refuses with a reason code
    /// otherwise; nothing throws to the caller.
    /// </summary>
    public sealed class SteamWorkshopClient : IWorkshopPlatformUi
    {
        /// <summary>
        /// Goes with Unavailable status when Steam is not running. InvalidRequestReason goes with
        /// Refused for a null request or a zero item id.
        /// </summary>
        public const string SteamUnavailableReason = "steam_unavailable";
        public const string InvalidRequestReason = "invalid_request";

        /// <summary>
        /// May be null; IsAvailable is then false, so no call reaches it.
        /// </summary>
        private readonly SteamworksWorkshopApi api;
        /// <summary>
        /// A null policy skips the policy check, leaving availability as the only gate for
        /// publishing.
        /// </summary>
        private readonly IModPublishPolicy policy;

        public SteamWorkshopClient(SteamworksWorkshopApi api, IModPublishPolicy policy)
        {
            this.api = api;
            this.policy = policy;
        }

        public bool IsAvailable => api != null && api.IsAvailable;

        public Task<WorkshopQueryResult> QuerySubscribedItemsAsync(TimeSpan timeout, CancellationToken ct)
        {
            // Cancellation is checked first, so a cancelled token yields Cancelled even while
            // Steam is down.
            if (ct.IsCancellationRequested)
                return Task.FromResult(new WorkshopQueryResult(WorkshopOperationStatus.Cancelled, null, "cancelled"));
            if (!IsAvailable)
                return Task.FromResult(new WorkshopQueryResult(WorkshopOperationStatus.Unavailable, null, SteamUnavailableReason));
            // The subscribed list is read from the local Steam client, so it needs no timeout.
            return Task.FromResult(new WorkshopQueryResult(WorkshopOperationStatus.Succeeded, api.GetSubscribedItems(), string.Empty));
        }

        /// <summary>
        /// Passes id 0 because the item does not exist yet.
        /// </summary>
        public async Task<WorkshopPublishResult> CreateItemAsync(WorkshopVisibility visibility, TimeSpan timeout, CancellationToken ct)
        {
            // A policy refusal wins over unavailability.
            if (TryRefusePublish(visibility, 0, out WorkshopPublishResult refused))
                return refused;
            return await api.CreateItemAsync(timeout, ct);
        }

        public async Task<WorkshopPublishResult> UpdateItemAsync(WorkshopPublishRequest request, TimeSpan timeout, CancellationToken ct)
        {
            // Rejected before any policy or availability check; a null request reports id 0.
            if (request == null || request.PublishedFileId == 0)
                return new WorkshopPublishResult(WorkshopOperationStatus.Refused, request?.PublishedFileId ?? 0, InvalidRequestReason);
            if (TryRefusePublish(request.Visibility, request.PublishedFileId, out WorkshopPublishResult refused))
                return refused;
            // A blank folder passes this check; a named folder that does not exist is refused.
            if (!string.IsNullOrWhiteSpace(request.ContentFolder) && !System.IO.Directory.Exists(request.ContentFolder))
                return new WorkshopPublishResult(WorkshopOperationStatus.Refused, request.PublishedFileId, "content_folder_missing");
            return await api.SubmitUpdateAsync(request, timeout, ct);
        }

        public WorkshopActionResult DownloadItem(ulong publishedFileId, bool highPriority)
        {
            // A zero id is refused before Steam availability is checked.
            if (publishedFileId == 0)
                return new WorkshopActionResult(WorkshopOperationStatus.Refused, InvalidRequestReason);
            if (!IsAvailable)
                return new WorkshopActionResult(WorkshopOperationStatus.Unavailable, SteamUnavailableReason);
            // A false return from the api maps to Failed with "download_refused".
            return api.DownloadItem(publishedFileId, highPriority)
                ? new WorkshopActionResult(WorkshopOperationStatus.Succeeded, string.Empty)
                : new WorkshopActionResult(WorkshopOperationStatus.Failed, "download_refused");
        }

        public void OpenCatalog() => OpenSteamUrl("steam://url/SteamWorkshopPage/");

        public void OpenLegalAgreementPage() => OpenSteamUrl("steam://url/CommunityFilePage/legal");

        public void OpenItemPage(ulong publishedFileId) => OpenSteamUrl("steam://url/CommunityFilePage/" + publishedFileId);

        /// <summary>Pages open in the Steam client, so nothing opens while it is not running.</summary>
        private void OpenSteamUrl(string url)
        {
            // Logs a warning instead of opening anything.
            if (!IsAvailable)
            {
                Debug.LogWarning("[Workshop] Steam is not running; cannot open " + url);
                return;
            }
            Application.OpenURL(url);
        }

        /// <summary>
        /// Returns true with refused set, or false with refused null.
        /// </summary>
        private bool TryRefusePublish(WorkshopVisibility visibility, ulong publishedFileId, out WorkshopPublishResult refused)
        {
            refused = null;
            // The policy's own reason string becomes the result's reason code.
            if (policy != null && !policy.CanPublish(visibility, out string reason))
                refused = new WorkshopPublishResult(WorkshopOperationStatus.Refused, publishedFileId, reason);
            else if (!IsAvailable)
                refused = new WorkshopPublishResult(WorkshopOperationStatus.Unavailable, publishedFileId, SteamUnavailableReason);
            return refused != null;
        }
    }
}
