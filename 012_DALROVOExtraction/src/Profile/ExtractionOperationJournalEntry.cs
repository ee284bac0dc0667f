using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// One operation in the profile's journal. The state is saved by name, so a save from a newer
    /// client with an unknown state reads as no state.
    /// </summary>
    [Serializable]
    public sealed class ExtractionOperationJournalEntry
    {
        public string OperationId;
        public string OperationType;
        public string PayloadHash;
        public string State;

        public bool TryGetState(out ExtractionOperationState state)
        {
            return Enum.TryParse(State, false, out state) && Enum.IsDefined(typeof(ExtractionOperationState), state);
        }

        internal void SetState(ExtractionOperationState state)
        {
            State = state.ToString();
        }
    }
}
