/*
 * Immutable pair of a run's result and end reason. The factories fix the result to "win", "loss"
 * or "abandon".
 */
namespace DALROVO
{
    public readonly struct POBRunTerminationFact
    {
        public string Result { get; }
        public string EndReason { get; }

        public POBRunTerminationFact(string result, string endReason)
        {
            // Null or empty inputs become "unknown", e.g. Win(null) gives ("win", "unknown"). A
            // default-constructed struct skips this step and has both properties null.
            Result = string.IsNullOrEmpty(result) ? "unknown" : result;
            EndReason = string.IsNullOrEmpty(endReason) ? "unknown" : endReason;
        }

        public static POBRunTerminationFact Win(string reason)
        {
            return new POBRunTerminationFact("win", reason);
        }

        public static POBRunTerminationFact Loss(string reason)
        {
            return new POBRunTerminationFact("loss", reason);
        }

        public static POBRunTerminationFact Abandon(string reason)
        {
            return new POBRunTerminationFact("abandon", reason);
        }
    }
}
