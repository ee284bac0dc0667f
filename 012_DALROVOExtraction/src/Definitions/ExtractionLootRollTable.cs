using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Weighted entries that a roll picks from.
    /// </summary>
    [Serializable]
    public class ExtractionLootRollTable
    {
        public List<ExtractionLootTableEntry> Entries = new List<ExtractionLootTableEntry>();
    }
}
