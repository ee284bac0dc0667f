using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Marks on one item instance that keep it from being sold or traded as ordinary loot.
    /// </summary>
    [Flags]
    public enum ExtractionItemInstanceFlags
    {
        None = 0,
        Experimental = 1,
        Corrupted = 2,
    }
}
