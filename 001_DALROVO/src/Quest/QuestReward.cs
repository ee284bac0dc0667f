using System;

namespace TelnoLio.Quest
{
    /// <summary>
    /// A reward paid out when a quest is submitted. The registered IQuestRewardService grants it;
    /// without one, the reward grants itself.
    /// </summary>
    [Serializable]
    public abstract class QuestReward
    {
        public abstract string RewardType { get; }

        /// <summary>Returns whether the reward was paid out.</summary>
        public abstract bool Grant();

        public virtual string GetPreviewText() => string.Empty;
    }
}
