/*
 * Collects validation messages in the order they are added, kept apart as errors and warnings. The
 * report is valid only while no error has been recorded. FirstError returns the earliest error, or
 * null when there is none.
 */
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// What the loot content check found: errors make the config unusable, warnings don't.
    /// </summary>
    public sealed class ExtractionLootContentValidationReport
    {
        private readonly List<string> errors = new List<string>();
        private readonly List<string> warnings = new List<string>();

        public IReadOnlyList<string> Errors => errors;
        public IReadOnlyList<string> Warnings => warnings;
        public bool IsValid => errors.Count == 0;
        public string FirstError => errors.Count == 0 ? null : errors[0];

        internal void AddError(string message)
        {
            errors.Add(message);
        }

        internal void AddWarning(string message)
        {
            warnings.Add(message);
        }
    }
}
