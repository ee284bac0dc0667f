namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Whether an ability action request was accepted, and why not when it was rejected.
    /// </summary>
    public readonly struct AbilityActionRequestResult
    {
        public AbilityActionRequestResult(bool isAccepted, string reason)
        {
            IsAccepted = isAccepted;
            Reason = reason ?? string.Empty;
        }

        public bool IsAccepted { get; }
        public string Reason { get; }

        public static AbilityActionRequestResult Accepted => new(true, string.Empty);

        public static AbilityActionRequestResult Rejected(string reason)
        {
            return new AbilityActionRequestResult(false, reason);
        }
    }
}
