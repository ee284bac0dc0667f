namespace TelnoLio.ModSystem
{
    public enum WorkshopOperationStatus
    {
        Succeeded,
        Failed,
        /// <summary>The platform service is not running.</summary>
        Unavailable,
        /// <summary>The publish policy or the request itself refused the operation.</summary>
        Refused,
        TimedOut,
        Cancelled
    }
}
