namespace DALROVO
{
    /// <summary>
    /// A view of the archive that POBArchiveRuntime refreshes whenever unlock or read state changes.
    /// </summary>
    public interface IPOBArchiveView
    {
        void Refresh();
    }
}
