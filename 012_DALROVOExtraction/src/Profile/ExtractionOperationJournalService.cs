/*
 * Each operation id runs through the journal in a fixed order: TryPrepare first, then
 * TryMarkCommitted once the domain change is saved, then TryMarkCompleted once its presentation is
 * done. TryPrepare reads the entry's saved state to tell a retry what to do, and the two mark
 * methods advance that state.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// Decides how an operation id is replayed and moves its journal entry through
    /// Prepared → Committed → Completed. A known id with another type or payload is refused.
    /// </summary>
    public static class ExtractionOperationJournalService
    {
        public static bool TryPrepare(
            ExtractionOperationJournal journal,
            string operationId,
            string operationType,
            string payloadHash,
            out ExtractionOperationJournalEntry entry,
            out ExtractionOperationReplayAction replayAction)
        {
            entry = null;
            replayAction = ExtractionOperationReplayAction.Execute;
            if (journal?.Entries == null || string.IsNullOrEmpty(operationId) || string.IsNullOrEmpty(operationType))
            {
                return false;
            }

            // The first entry with the id is reused, so a retry sees the state the earlier attempt
            // left.
            entry = journal.Entries.Find(e => e != null && e.OperationId == operationId);
            if (entry == null)
            {
                // A new id gets a Prepared entry holding its type and payload. The caller runs it,
                // and replayAction stays Execute.
                entry = new ExtractionOperationJournalEntry
                {
                    OperationId = operationId,
                    OperationType = operationType,
                    PayloadHash = payloadHash
                };
                entry.SetState(ExtractionOperationState.Prepared);
                journal.Entries.Add(entry);
                return true;
            }

            // A false return here still hands back the existing entry through entry. An unreadable
            // saved state is refused the same way as a type or payload mismatch.
            if (entry.OperationType != operationType || entry.PayloadHash != payloadHash || !entry.TryGetState(out ExtractionOperationState state))
            {
                return false;
            }

            // A retry of a Prepared entry runs it again, and a Committed one only resumes
            // presentation. Completed and RolledBack both fall to the default arm and return the
            // final state.
            replayAction = state switch
            {
                ExtractionOperationState.Prepared => ExtractionOperationReplayAction.Execute,
                ExtractionOperationState.Committed => ExtractionOperationReplayAction.ResumePresentation,
                _ => ExtractionOperationReplayAction.ReturnTerminal
            };
            return true;
        }

        public static bool TryMarkCommitted(ExtractionOperationJournalEntry entry)
        {
            return TryAdvance(entry, ExtractionOperationState.Prepared, ExtractionOperationState.Committed);
        }

        public static bool TryMarkCompleted(ExtractionOperationJournalEntry entry)
        {
            return TryAdvance(entry, ExtractionOperationState.Committed, ExtractionOperationState.Completed);
        }

        private static bool TryAdvance(ExtractionOperationJournalEntry entry, ExtractionOperationState from, ExtractionOperationState to)
        {
            // The state must match from exactly, so marking twice, or skipping Committed, returns
            // false and leaves the entry unchanged.
            if (entry == null || !entry.TryGetState(out ExtractionOperationState state) || state != from)
            {
                return false;
            }

            entry.SetState(to);
            return true;
        }
    }
}
