namespace DALROVO.Rhythm
{
    /// <summary>
    /// A session read at one moment: how far it is towards the target time (0..1).
    /// </summary>
    public readonly struct RhythmSessionSnapshot
    {
        public readonly float Progress01;

        public RhythmSessionSnapshot(float progress01)
        {
            Progress01 = progress01;
        }
    }
}
