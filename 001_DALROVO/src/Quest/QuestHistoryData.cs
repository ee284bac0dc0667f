using System;

namespace TelnoLio.Quest
{
    /// <summary>How many times one quest has been submitted.</summary>
    [Serializable]
    public class QuestHistoryData
    {
        public string questId;
        public int completionCount;
    }
}
