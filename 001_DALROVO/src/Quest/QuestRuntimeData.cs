using System;
using System.Collections.Generic;

namespace TelnoLio.Quest
{
    /// <summary>
    /// Saved state of one accepted quest: its state and the progress of each condition, by the
    /// condition's index in the config.
    /// </summary>
    [Serializable]
    public class QuestRuntimeData
    {
        public string questId;
        public QuestState state;
        public List<int> conditionProgress = new List<int>();
    }
}
