using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.Summon
{
    /// <summary>
    /// Per-source-entity eligibility record for Bloodkin Ultimate.
    /// </summary>
    [Serializable]
    public sealed class BloodkinEligibilityRosterEntry
    {
        /// <summary>
        /// Rows are listed for auditing only. Blank names and repeated names are allowed here, and
        /// nothing in this file checks them.
        /// </summary>
        [field: SerializeField]
        public string SourceEntityName { get; private set; }

        [field: SerializeField]
        public bool ApprovedEligible { get; private set; }

        [field: SerializeField]
        [field: TextArea]
        public string ApprovalReason { get; private set; }
    }

    /// <summary>
    /// Audit roster for Bloodkin Ultimate eligibility.
    /// This roster does NOT gate Ultimate eligibility — that is gated by
    /// BloodkinVariantCatalogSO.EligibleForUltimate.
    /// </summary>
    [CreateAssetMenu(
        fileName = "BloodkinEligibilityRoster",
        menuName = "DALROVO/Summon/Bloodkin Eligibility Roster"
    )]
    public sealed class BloodkinEligibilityRosterSO : ScriptableObject
    {
        /// <summary>
        /// This list is what gets serialized. Callers read it only through Entries, as a read-only
        /// view.
        /// </summary>
        [SerializeField]
        private List<BloodkinEligibilityRosterEntry> entries = new List<BloodkinEligibilityRosterEntry>();

        /// <summary>
        /// This returns the serialized list itself, not a copy, so later asset edits show through
        /// it.
        /// </summary>
        public IReadOnlyList<BloodkinEligibilityRosterEntry> Entries => entries;
    }
}
