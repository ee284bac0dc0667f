/*
 * Serializable unlock rule whose mode selects always unlocked, never unlocked while in production,
 * unlocked when a quest reaches a state, or unlocked when a talent is owned. Quest checks read
 * POBQuestRuntime directly. Talent checks need a caller-supplied resolver that returns a stack
 * count for a talent id. Ids are trimmed before use, and a missing id or resolver leaves the
 * requirement unsatisfied, with optional warnings.
 */
using System;
using TelnoLio.Quest;
using DALROVO.Item;
using UnityEngine;

namespace DALROVO
{
    [Serializable]
    public struct QuestUnlockRequirement
    {
        [SerializeField] private QuestUnlockMode mode;
        [SerializeField][POBQuestIdDropdown] private string questId;
        [SerializeField] private QuestState requiredState;
        [SerializeField] private TalentDataSO talent;
        /// <summary>
        /// Fallback id used only when the talent asset is unset or its ID is blank.
        /// </summary>
        [SerializeField] private string talentId;

        public static QuestUnlockRequirement AlwaysUnlocked =>
            new(QuestUnlockMode.AlwaysUnlocked, string.Empty, QuestState.TheEnd);

        public static QuestUnlockRequirement InProduction =>
            new(QuestUnlockMode.InProduction, string.Empty, QuestState.TheEnd);

        public static QuestUnlockRequirement TalentOwned(TalentDataSO talent)
        {
            // A null talent stores an empty id.
            return new QuestUnlockRequirement(QuestUnlockMode.TalentOwned, string.Empty, QuestState.TheEnd, talent, talent ? talent.ID : string.Empty);
        }

        public static QuestUnlockRequirement TalentOwned(string talentId)
        {
            return new QuestUnlockRequirement(QuestUnlockMode.TalentOwned, string.Empty, QuestState.TheEnd, null, talentId);
        }

        public QuestUnlockRequirement(
            QuestUnlockMode mode,
            string questId,
            QuestState requiredState,
            TalentDataSO talent = null,
            string talentId = null)
        {
            this.mode = mode;
            // Null ids become empty strings, so later checks deal only with blank or whitespace
            // values.
            this.questId = questId ?? string.Empty;
            this.requiredState = requiredState;
            this.talent = talent;
            this.talentId = talentId ?? string.Empty;
        }

        public QuestUnlockMode Mode => mode;

        public string QuestId => questId;

        public TalentDataSO Talent => talent;

        /// <summary>
        /// In quest mode a stored Inactive is read as TheEnd, so a quest rule never requires
        /// Inactive; other modes return the stored value unchanged.
        /// </summary>
        public QuestState RequiredStateOrDefault => mode == QuestUnlockMode.QuestState && requiredState == QuestState.Inactive
            ? QuestState.TheEnd
            : requiredState;

        /// <summary>
        /// A non-blank asset ID wins; otherwise the trimmed fallback is used, e.g. no asset and
        /// talentId " fire " gives "fire".
        /// </summary>
        public string RequiredTalentIdOrDefault => string.IsNullOrWhiteSpace(talent ? talent.ID : string.Empty)
            ? talentId?.Trim() ?? string.Empty
            : talent.ID.Trim();

        public bool IsSatisfied(bool logWarnings = false)
        {
            // Without a resolver, talent-owned rules always return false here.
            return IsSatisfied(null, logWarnings);
        }

        /// <summary>
        /// Unrecognized modes fall to default and are treated as locked.
        /// </summary>
        public bool IsSatisfied(Func<string, int> talentStackResolver, bool logWarnings = false)
        {
            switch (mode)
            {
                case QuestUnlockMode.AlwaysUnlocked:
                    return true;
                case QuestUnlockMode.QuestState:
                    return IsQuestSatisfied(logWarnings);
                case QuestUnlockMode.TalentOwned:
                    return IsTalentOwnedSatisfied(talentStackResolver, logWarnings);
                case QuestUnlockMode.InProduction:
                    // 制作中条目仅用于展示和解锁页，功能上不应被任何系统当作已解锁/可用。
                    return false;
                default:
                    return false;
            }
        }

        public string GetDebugLabel()
        {
            switch (mode)
            {
                case QuestUnlockMode.AlwaysUnlocked:
                    return "Always Unlocked";
                case QuestUnlockMode.QuestState:
                    return string.IsNullOrWhiteSpace(questId)
                        ? "Missing Quest"
                        : $"{questId.Trim()} == {RequiredStateOrDefault}";
                case QuestUnlockMode.TalentOwned:
                    var resolvedTalentId = RequiredTalentIdOrDefault;
                    return string.IsNullOrWhiteSpace(resolvedTalentId)
                        ? "Missing Talent"
                        : resolvedTalentId + " owned";
                case QuestUnlockMode.InProduction:
                    return "In Production";
                default:
                    // Unknown modes are labelled with their enum name.
                    return mode.ToString();
            }
        }

        public bool IsUnlockedByTalent(TalentDataSO sourceTalent)
        {
            return sourceTalent != null && IsUnlockedByTalent(sourceTalent.ID);
        }

        public bool IsUnlockedByTalent(string sourceTalentId)
        {
            // Only talent-owned rules can match; the comparison is ordinal and case-sensitive
            // after trimming both ids.
            if (mode != QuestUnlockMode.TalentOwned || string.IsNullOrWhiteSpace(sourceTalentId))
                return false;

            return string.Equals(RequiredTalentIdOrDefault, sourceTalentId.Trim(), StringComparison.Ordinal);
        }

        private bool IsQuestSatisfied(bool logWarnings)
        {
            if (string.IsNullOrWhiteSpace(questId))
            {
                if (logWarnings)
                    Debug.LogWarning("[QuestUnlock] Quest id is empty.");
                return false;
            }

            // The quest's current state must equal the required state exactly.
            return POBQuestRuntime.GetState(questId.Trim()) == RequiredStateOrDefault;
        }

        private bool IsTalentOwnedSatisfied(Func<string, int> talentStackResolver, bool logWarnings)
        {
            var resolvedTalentId = RequiredTalentIdOrDefault;
            if (string.IsNullOrWhiteSpace(resolvedTalentId))
            {
                if (logWarnings)
                    Debug.LogWarning("[QuestUnlock] Talent id is empty.");
                return false;
            }

            if (talentStackResolver == null)
            {
                if (logWarnings)
                    Debug.LogWarning($"[QuestUnlock] Talent stack resolver is missing for {resolvedTalentId}.");
                return false;
            }

            // Owned means the resolver reports a stack count above zero for the resolved id.
            return talentStackResolver(resolvedTalentId) > 0;
        }
    }
}
