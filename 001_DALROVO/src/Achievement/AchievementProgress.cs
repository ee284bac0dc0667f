using System;
using System.Collections.Generic;

namespace TelnoLio.Achievement
{
    /// <summary>Counted progress of one achievement, by the condition's index.</summary>
    [Serializable]
    public class AchievementProgress
    {
        public Dictionary<int, int> ConditionProgress = new Dictionary<int, int>();
    }
}
