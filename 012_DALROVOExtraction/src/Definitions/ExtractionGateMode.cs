namespace DALROVO.Extraction
{
    /// <summary>
    /// How a lever or gate is activated.
    /// </summary>
    public enum ExtractionGateMode
    {
        Instant,
        Channel,
        HoldChannel,
        CaptureHold,
        ItemConsumption,
        RequiredItems,
    }
}
