using System;
using System.Collections.Generic;

namespace TelnoLio.Quest
{
    /// <summary>Everything QuestManager saves: the accepted quests and the submission history.</summary>
    [Serializable]
    public class QuestSystemSaveData
    {
        public List<QuestRuntimeData> quests = new List<QuestRuntimeData>();
        public List<QuestHistoryData> history = new List<QuestHistoryData>();
    }
}
