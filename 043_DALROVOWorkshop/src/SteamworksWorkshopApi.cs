/*
 * Wraps the Steamworks UGC calls: listing subscribed items with their install folder and update
 * flag, starting downloads, creating an item and submitting an item update. The async calls get a
 * Steam API call handle, then AwaitCallResult races Steam's call-result callback against a timeout
 * and maps the outcome to a WorkshopOperationStatus. ToPublishResult turns Steam's EResult and the
 * legal-agreement flag into a WorkshopPublishResult. An item's id comes from CreateItemAsync and
 * is then passed to SubmitUpdateAsync in a WorkshopPublishRequest.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Steamworks;

namespace TelnoLio.ModSystem.Steam
{
    /// <summary>
    /// The calls into Steamworks' UGC API. Every call requires IsAvailable (the Steam API is
    /// initialized); call results complete through Steam's callbacks, or time out.
    /// </summary>
    public sealed class SteamworksWorkshopApi
    {
        private readonly Func<bool> isInitialized;
        private readonly Func<uint> appIdProvider;

        /// <param name="isInitialized">Whether the Steam API is up.</param>
        /// <param name="appIdProvider">The consumer app id; null asks Steam for the running app's id.</param>
        public SteamworksWorkshopApi(Func<bool> isInitialized, Func<uint> appIdProvider)
        {
            this.isInitialized = isInitialized;
            this.appIdProvider = appIdProvider;
        }

        /// <summary>
        /// A null delegate counts as unavailable: comparing the lifted bool? to true turns null
        /// into false.
        /// </summary>
        public bool IsAvailable => isInitialized?.Invoke() == true;

        /// <summary>
        /// Evaluated on every use, so the provider is asked again for each create or update.
        /// </summary>
        private AppId_t AppId => appIdProvider != null ? new AppId_t(appIdProvider()) : SteamUtils.GetAppID();

        public IReadOnlyList<WorkshopItemInfo> GetSubscribedItems()
        {
            // The array is sized to the current subscription count, and GetSubscribedItems returns
            // how many it filled. The loop stops at the smaller of the two, so if 3 slots are
            // allocated and 2 ids come back, only 2 are read.
            var ids = new PublishedFileId_t[SteamUGC.GetNumSubscribedItems()];
            uint count = SteamUGC.GetSubscribedItems(ids, (uint)ids.Length);
            var items = new List<WorkshopItemInfo>((int)count);
            for (int i = 0; i < count && i < ids.Length; i++)
            {
                // The item state is a bit mask, so Installed and NeedsUpdate are tested
                // independently.
                var state = (EItemState)SteamUGC.GetItemState(ids[i]);
                string folder = null;
                // folder stays null for items that are not installed, which SteamWorkshopModSource
                // then skips. 1024 is the path buffer size, and the size and timestamp outputs are
                // discarded.
                if ((state & EItemState.k_EItemStateInstalled) != 0)
                    SteamUGC.GetItemInstallInfo(ids[i], out _, out folder, 1024, out _);
                items.Add(new WorkshopItemInfo(ids[i].m_PublishedFileId, folder,
                    (state & EItemState.k_EItemStateNeedsUpdate) != 0));
            }
            return items;
        }

        public bool DownloadItem(ulong publishedFileId, bool highPriority)
        {
            return SteamUGC.DownloadItem(new PublishedFileId_t(publishedFileId), highPriority);
        }

        public async Task<WorkshopPublishResult> CreateItemAsync(TimeSpan timeout, CancellationToken ct)
        {
            SteamAPICall_t call = SteamUGC.CreateItem(AppId, EWorkshopFileType.k_EWorkshopFileTypeCommunity);
            var (result, status) = await AwaitCallResult<CreateItemResult_t>(call, timeout, ct);
            // When the call times out, is cancelled or has an IO failure, no item exists, so the
            // id is 0 and the reason code is the status name, such as "TimedOut".
            if (status != WorkshopOperationStatus.Succeeded)
                return new WorkshopPublishResult(status, 0, status.ToString());
            return ToPublishResult(result.m_eResult, result.m_nPublishedFileId.m_PublishedFileId,
                result.m_bUserNeedsToAcceptWorkshopLegalAgreement);
        }

        public async Task<WorkshopPublishResult> SubmitUpdateAsync(WorkshopPublishRequest request, TimeSpan timeout, CancellationToken ct)
        {
            // Blank text fields are never set on the handle, so Steam keeps their current values.
            // A null Tags array leaves the tags alone, while an empty array is still sent.
            UGCUpdateHandle_t handle = SteamUGC.StartItemUpdate(AppId, new PublishedFileId_t(request.PublishedFileId));
            if (!string.IsNullOrWhiteSpace(request.Title)) SteamUGC.SetItemTitle(handle, request.Title);
            if (!string.IsNullOrWhiteSpace(request.Description)) SteamUGC.SetItemDescription(handle, request.Description);
            if (!string.IsNullOrWhiteSpace(request.ContentFolder)) SteamUGC.SetItemContent(handle, request.ContentFolder);
            if (!string.IsNullOrWhiteSpace(request.PreviewImage)) SteamUGC.SetItemPreview(handle, request.PreviewImage);
            if (request.Tags != null) SteamUGC.SetItemTags(handle, request.Tags);
            // Converted by number, which relies on WorkshopVisibility using Steam's values, for
            // example Private = 2.
            SteamUGC.SetItemVisibility(handle, (ERemoteStoragePublishedFileVisibility)(int)request.Visibility);
            SteamAPICall_t call = SteamUGC.SubmitItemUpdate(handle, request.ChangeNote);
            var (result, status) = await AwaitCallResult<SubmitItemUpdateResult_t>(call, timeout, ct);
            if (status != WorkshopOperationStatus.Succeeded)
                return new WorkshopPublishResult(status, request.PublishedFileId, status.ToString());
            return ToPublishResult(result.m_eResult, request.PublishedFileId,
                result.m_bUserNeedsToAcceptWorkshopLegalAgreement);
        }

        private static WorkshopPublishResult ToPublishResult(EResult result, ulong id, bool needsLegalAgreement)
        {
            // The reason code carries the raw numeric EResult, so a result of 2 gives
            // "steam_result_2".
            if (result != EResult.k_EResultOK)
                return new WorkshopPublishResult(WorkshopOperationStatus.Failed, id, "steam_result_" + (int)result);
            // Steam accepts the upload but keeps the item hidden until the agreement is accepted.
            return needsLegalAgreement
                ? new WorkshopPublishResult(WorkshopOperationStatus.Failed, id, DALROVO.Workshop.SteamWorkshopManager.LegalAgreementRequiredError)
                : new WorkshopPublishResult(WorkshopOperationStatus.Succeeded, id, string.Empty);
        }

        private static async Task<(T, WorkshopOperationStatus)> AwaitCallResult<T>(SteamAPICall_t call, TimeSpan timeout, CancellationToken ct)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inside Steam's
            // callback dispatch. TrySetResult lets a callback that arrives after the timeout pass
            // without throwing.
            var completion = new TaskCompletionSource<(T, bool)>(TaskCreationOptions.RunContinuationsAsynchronously);
            CallResult<T> callResult = CallResult<T>.Create((param, ioFailure) => completion.TrySetResult((param, ioFailure)));
            callResult.Set(call);
            // A cancelled token ends the delay task, and WhenAny returns it without throwing.
            // ConfigureAwait(false) lets the rest of the method run off the calling thread.
            Task finished = await Task.WhenAny(completion.Task, Task.Delay(timeout, ct)).ConfigureAwait(false);
            // If the token is cancelled just after the timeout elapses, the result is reported as
            // Cancelled, not TimedOut.
            if (finished != completion.Task)
                return (default, ct.IsCancellationRequested ? WorkshopOperationStatus.Cancelled : WorkshopOperationStatus.TimedOut);
            // Result does not block here, because WhenAny showed this task already completed.
            var (param, ioFailure) = completion.Task.Result;
            return (param, ioFailure ? WorkshopOperationStatus.Failed : WorkshopOperationStatus.Succeeded);
        }
    }
}
