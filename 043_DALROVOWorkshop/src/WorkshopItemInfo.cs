namespace TelnoLio.ModSystem
{
    /// <summary>
    /// One subscribed item as the platform reports it: its id, where it is installed (null when it
    /// is not) and whether a newer version waits to be downloaded.
    /// </summary>
    public sealed class WorkshopItemInfo
    {
        public ulong PublishedFileId { get; }
        public string InstallPath { get; }
        public bool NeedsUpdate { get; }

        public WorkshopItemInfo(ulong publishedFileId, string installPath, bool needsUpdate)
        {
            PublishedFileId = publishedFileId;
            InstallPath = installPath;
            NeedsUpdate = needsUpdate;
        }
    }
}
