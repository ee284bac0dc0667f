/*
 * Lists the condition ids the clinic has treated and answers whether a given id is among them.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The conditions the clinic has treated.
    /// </summary>
    [Serializable]
    public sealed class ExtractionMedicalTreatmentHistory
    {
        public List<string> TreatedConditionIds = new List<string>();

        public bool HasTreatedCondition(string conditionId)
        {
            // A null or empty id is never treated. Otherwise the list is searched for the exact
            // string.
            return !string.IsNullOrEmpty(conditionId) && TreatedConditionIds.Contains(conditionId);
        }
    }
}
