using System;
using System.Collections.Generic;

namespace TelnoLio.Achievement
{
    /// <summary>Everything AchievementManager exports: each achievement's state and progress by id.</summary>
    [Serializable]
    public class AchievementSaveData
    {
        public Dictionary<string, AchievementState> States = new Dictionary<string, AchievementState>();
        public Dictionary<string, AchievementProgress> ProgressData = new Dictionary<string, AchievementProgress>();
    }
}
