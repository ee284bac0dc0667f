// Stand-in for Steamworks.NET (Steamworks): SteamUGC, the Workshop (user generated content) API,
// and its handle, result and enum types. No Steam client runs here, so every call throws as
// Steamworks.NET does when it is not initialized.
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamUGC
    {
        public static uint GetNumSubscribedItems() { SteamClient.Require(); return 0; }
        public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries) { SteamClient.Require(); return 0; }
        public static uint GetItemState(PublishedFileId_t nPublishedFileID) { SteamClient.Require(); return 0; }
        public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
        { punSizeOnDisk = 0; pchFolder = null; punTimeStamp = 0; SteamClient.Require(); return false; }
        public static bool DownloadItem(PublishedFileId_t nPublishedFileID, bool bHighPriority) { SteamClient.Require(); return false; }
        public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType) { SteamClient.Require(); return default; }
        public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID) { SteamClient.Require(); return default; }
        public static bool SetItemTitle(UGCUpdateHandle_t handle, string pchTitle) { SteamClient.Require(); return false; }
        public static bool SetItemDescription(UGCUpdateHandle_t handle, string pchDescription) { SteamClient.Require(); return false; }
        public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder) { SteamClient.Require(); return false; }
        public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile) { SteamClient.Require(); return false; }
        public static bool SetItemTags(UGCUpdateHandle_t updateHandle, IList<string> pTags) { SteamClient.Require(); return false; }
        public static bool SetItemVisibility(UGCUpdateHandle_t handle, ERemoteStoragePublishedFileVisibility eVisibility) { SteamClient.Require(); return false; }
        public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote) { SteamClient.Require(); return default; }
    }

    public struct PublishedFileId_t
    {
        public ulong m_PublishedFileId;
        public PublishedFileId_t(ulong value) => m_PublishedFileId = value;
    }

    public struct UGCUpdateHandle_t
    {
        public ulong m_UGCUpdateHandle;
    }

    public struct CreateItemResult_t
    {
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
    }

    public struct SubmitItemUpdateResult_t
    {
        public EResult m_eResult;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
        public PublishedFileId_t m_nPublishedFileId;
    }

    /// <summary>
    /// Only the community type exists in this stub; Steamworks.NET's EWorkshopFileType has many
    /// more kinds of Workshop file.
    /// </summary>
    public enum EWorkshopFileType { k_EWorkshopFileTypeCommunity = 0 }

    public enum ERemoteStoragePublishedFileVisibility
    {
        k_ERemoteStoragePublishedFileVisibilityPublic = 0,
        k_ERemoteStoragePublishedFileVisibilityFriendsOnly = 1,
        k_ERemoteStoragePublishedFileVisibilityPrivate = 2,
        k_ERemoteStoragePublishedFileVisibilityUnlisted = 3
    }

    [System.Flags]
    public enum EItemState
    {
        k_EItemStateNone = 0,
        k_EItemStateSubscribed = 1,
        k_EItemStateLegacyItem = 2,
        k_EItemStateInstalled = 4,
        k_EItemStateNeedsUpdate = 8,
        k_EItemStateDownloading = 16,
        k_EItemStateDownloadPending = 32
    }
}
