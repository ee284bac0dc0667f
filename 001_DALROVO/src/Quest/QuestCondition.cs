/*
 * Serialized objective that QuestManager tests against each condition event with Matches, capping
 * this condition's progress slot at GetTargetProgress.
 */
using System;
using UnityEngine;

namespace TelnoLio.Quest
{
    /// <summary>
    /// One objective of a quest: it counts the amounts of every condition event named EventName
    /// whose target equals TargetId (ordinal, trimmed), until RequiredAmount is reached.
    /// </summary>
    [Serializable]
    public class QuestCondition
    {
        [Tooltip("Condition event name, e.g. Quest.EntityKilled or Quest.Interacted.")]
        public string EventName;
        [Tooltip("Target id the event must carry, e.g. an entity id, a location id or Any.")]
        public string TargetId;
        [Min(1)] public int RequiredAmount = 1;
        [Tooltip("Objective text, or a loc: reference into the objective table.")]
        public string Description;
        [Tooltip("Hidden objectives count but are not listed.")]
        public bool IsHidden;
        [Tooltip("Key of the objective text; empty uses EventName.TargetId.")]
        [SerializeField] private string progressKey;

        public string GetProgressKey()
        {
            // A blank or empty progressKey falls back to "EventName.TargetId" built from the
            // untrimmed fields; a key that is set is trimmed.
            return string.IsNullOrWhiteSpace(progressKey) ? $"{EventName}.{TargetId}" : progressKey.Trim();
        }

        /// <summary>
        /// A RequiredAmount of 0 or below still yields a target of 1.
        /// </summary>
        public int GetTargetProgress() => Mathf.Max(1, RequiredAmount);

        public virtual bool Matches(string eventName, ConditionEventData data)
        {
            // Only the stored names are trimmed: EventName " Quest.Interacted " matches
            // "Quest.Interacted", but an incoming target " Door" does not match TargetId "Door". A
            // null TargetId matches only a null or empty event target.
            return !string.IsNullOrWhiteSpace(EventName) &&
                   string.Equals(EventName.Trim(), eventName, StringComparison.Ordinal) &&
                   string.Equals(TargetId?.Trim() ?? string.Empty, data.TargetId ?? string.Empty, StringComparison.Ordinal);
        }
    }
}
