namespace DALROVO.Extraction
{
    /// <summary>
    /// How an equip or unequip ended: committed, nothing to move, a replayed operation, refused before or by the rules, or not saved.
    /// </summary>
    public enum ExtractionEquipmentTransactionResult
    {
        Committed,
        InPlace,
        Replay,
        PreconditionFail,
        Rejected,
        CommitFailed,
    }
}
