namespace TelnoLio.ModSystem
{
    /// <summary>
    /// The outcome of creating or updating an item: the item's id (0 when none was created) and
    /// why it failed, if it did.
    /// </summary>
    public sealed class WorkshopPublishResult
    {
        public WorkshopOperationStatus Status { get; }
        public ulong PublishedFileId { get; }
        public string ReasonCode { get; }
        public bool Succeeded => Status == WorkshopOperationStatus.Succeeded;

        public WorkshopPublishResult(WorkshopOperationStatus status, ulong publishedFileId, string reasonCode)
        {
            Status = status;
            PublishedFileId = publishedFileId;
            ReasonCode = reasonCode ?? string.Empty;
        }
    }
}
