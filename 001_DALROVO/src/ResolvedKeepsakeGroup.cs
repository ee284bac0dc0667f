/*
 * Immutable value describing one keepsake group for an actor: identifying keys, unlock state and
 * up to three keepsake references, with two derived flags. The constructor turns null strings into
 * empty ones, so the flags treat null and empty keys alike.
 */
namespace DALROVO
{
    public readonly struct ResolvedKeepsakeGroup
    {
        /// <summary>
        /// Shorthand overload that passes currentKeepsake as the relationship keepsake as well, for
        /// groups where both are the same asset.
        /// </summary>
        public ResolvedKeepsakeGroup(
            string actor,
            string groupId,
            string groupKey,
            string displayNameKey,
            QuestUnlockRequirement unlockRequirement,
            bool groupUnlocked,
            KeepsakeDataSO currentKeepsake,
            KeepsakeDataSO nextRelationshipKeepsake)
            : this(actor, groupId, groupKey, displayNameKey, unlockRequirement, groupUnlocked, currentKeepsake, currentKeepsake, nextRelationshipKeepsake)
        {
        }

        public ResolvedKeepsakeGroup(
            string actor,
            string groupId,
            string groupKey,
            string displayNameKey,
            QuestUnlockRequirement unlockRequirement,
            bool groupUnlocked,
            KeepsakeDataSO relationshipKeepsake,
            KeepsakeDataSO currentKeepsake,
            KeepsakeDataSO nextRelationshipKeepsake)
        {
            Actor = actor ?? string.Empty;
            GroupId = groupId ?? string.Empty;
            GroupKey = groupKey ?? string.Empty;
            DisplayNameKey = displayNameKey ?? string.Empty;
            UnlockRequirement = unlockRequirement;
            GroupUnlocked = groupUnlocked;
            RelationshipKeepsake = relationshipKeepsake;
            CurrentKeepsake = currentKeepsake;
            NextRelationshipKeepsake = nextRelationshipKeepsake;
        }

        public string Actor { get; }
        public string GroupId { get; }
        public string GroupKey { get; }
        public string DisplayNameKey { get; }
        public QuestUnlockRequirement UnlockRequirement { get; }
        public bool GroupUnlocked { get; }
        public KeepsakeDataSO RelationshipKeepsake { get; }
        public KeepsakeDataSO CurrentKeepsake { get; }
        public KeepsakeDataSO NextRelationshipKeepsake { get; }
        /// <summary>
        /// Both flags need a non-empty GroupKey. A default(ResolvedKeepsakeGroup) skips the
        /// constructors and leaves the strings null and GroupUnlocked false, so both flags are
        /// false.
        /// </summary>
        public bool HasRelationshipKeepsake => RelationshipKeepsake != null && !string.IsNullOrEmpty(GroupKey);
        public bool CanEquip => GroupUnlocked && CurrentKeepsake != null && !string.IsNullOrEmpty(GroupKey);
    }
}
