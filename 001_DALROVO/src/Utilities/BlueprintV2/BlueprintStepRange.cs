namespace DALROVO.Utilities.BlueprintV2
{
    /// <summary>
    /// A window of global room steps, both ends included, in which a variant may be chosen.
    /// </summary>
    public readonly struct BlueprintStepRange
    {
        public readonly int Min;
        public readonly int Max;

        public BlueprintStepRange(int min, int max)
        {
            Min = min;
            Max = max;
        }
    }
}
