namespace DALROVO.Extraction
{
    /// <summary>
    /// How many reward grants were applied.
    /// </summary>
    public sealed class ExtractionRewardApplyReport
    {
        public ExtractionRewardApplyReport(int appliedCount)
        {
            AppliedCount = appliedCount;
        }

        public int AppliedCount { get; }
    }
}
