namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Ticket of a path query whose backend answers later. A cancelled handle drops its result.
    /// </summary>
    public sealed class PlatformPathSearchHandle
    {
        public long RequestRevision { get; }
        public bool IsCancelled { get; private set; }

        public PlatformPathSearchHandle(long requestRevision)
        {
            RequestRevision = requestRevision;
        }

        public void Cancel()
        {
            IsCancelled = true;
        }
    }
}
