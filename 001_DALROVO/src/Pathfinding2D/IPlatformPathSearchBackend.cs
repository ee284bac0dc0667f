using System;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// A search engine the pathfinder hands its requests to. Results carry the backend's id and
    /// revision; a backend that answers later calls the completion callback.
    /// </summary>
    public interface IPlatformPathSearchBackend
    {
        string BackendId { get; }
        int BackendRevision { get; }
        PlatformPathSearchBackendCapabilities Capabilities { get; }
        PlatformSearchGraphPreparation PrepareGraph(PlatformSearchGraphSnapshot graph, Action<PlatformSearchGraphPreparation> completed = null);
        bool IsGraphReady(long graphIdentity, long graphRevision);
        PlatformSearchSubmission Submit(PlatformSearchRequest request, Action<PlatformSearchResult> completed = null);
    }
}
