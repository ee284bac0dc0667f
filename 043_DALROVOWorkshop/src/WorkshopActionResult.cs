namespace TelnoLio.ModSystem
{
    /// <summary>
    /// The outcome of an immediate workshop action; ReasonCode is empty on success.
    /// </summary>
    public readonly struct WorkshopActionResult
    {
        public readonly WorkshopOperationStatus Status;
        public readonly string ReasonCode;

        public WorkshopActionResult(WorkshopOperationStatus status, string reasonCode)
        {
            Status = status;
            ReasonCode = reasonCode ?? string.Empty;
        }

        public bool Succeeded => Status == WorkshopOperationStatus.Succeeded;
    }
}
