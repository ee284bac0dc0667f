namespace TelnoLio.ModSystem
{
    /// <summary>
    /// Decides whether this build may publish with a visibility; on refusal reasonCode says why,
    /// and it is empty when publishing may go ahead.
    /// </summary>
    public interface IModPublishPolicy
    {
        bool CanPublish(WorkshopVisibility visibility, out string reasonCode);
    }
}
