namespace DALROVO.Utilities
{
    /// <summary>
    /// HP-free object capability: accept any number of individual hits but disable against one hit sequence.
    /// </summary>
    public interface IHitCountDurability
    {
        /// <summary>
        /// The sequence id is a long, so it is a 64-bit value.
        /// </summary>
        bool TryAcceptHitSequence(long sequenceId);
    }
}
