namespace DALROVO
{
    /// <summary>
    /// Raised when an archive entry was unlocked or read, or a dialogue line it waits on was seen.
    /// </summary>
    public class ArchiveStatusChanged : BaseEvent<ArchiveStatusChanged>
    {
    }
}
