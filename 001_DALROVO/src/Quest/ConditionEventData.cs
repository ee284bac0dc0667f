namespace TelnoLio.Quest
{
    /// <summary>
    /// Payload of one condition event: the target it concerns and how much progress it adds.
    /// </summary>
    public readonly struct ConditionEventData
    {
        public readonly string TargetId;
        public readonly int Amount;

        public ConditionEventData(string targetId, int amount)
        {
            TargetId = targetId;
            Amount = amount;
        }
    }
}
