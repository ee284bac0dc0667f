namespace TelnoLio.ModSystem
{
    /// <summary>
    /// The platform pages a workshop screen can open.
    /// </summary>
    public interface IWorkshopPlatformUi
    {
        bool IsAvailable { get; }
        void OpenCatalog();
        void OpenLegalAgreementPage();
        void OpenItemPage(ulong publishedFileId);
    }
}
