namespace TelnoLio.ModSystem
{
    /// <summary>
    /// What an item update uploads; blank fields are left as they are on the platform.
    /// </summary>
    public sealed class WorkshopPublishRequest
    {
        public ulong PublishedFileId { get; set; }
        public string ContentFolder { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string PreviewImage { get; set; }
        public string[] Tags { get; set; }
        public WorkshopVisibility Visibility { get; set; } = WorkshopVisibility.Private;
        public string ChangeNote { get; set; }
    }
}
