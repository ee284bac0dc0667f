using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The operations applied to the profile, one entry per operation id, so a retried operation
    /// is not applied twice.
    /// </summary>
    [Serializable]
    public sealed class ExtractionOperationJournal
    {
        public List<ExtractionOperationJournalEntry> Entries = new List<ExtractionOperationJournalEntry>();
    }
}
