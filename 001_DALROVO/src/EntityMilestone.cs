/*
 * Serializable record pairing an entity name with an integer threshold and an achievement id,
 * where Set overwrites all three fields in one call.
 */
using System;

namespace DALROVO
{
    [Serializable]
    public struct EntityMilestone
    {
        [SearchableString("GetAllEntityNames")] 
        public string Entity;
        public int Threshold;
        public string AchievementId;
        
        public void Set(string entity, int threshold, string achievementId)
        {
            Entity = entity;
            Threshold = threshold;
            AchievementId = achievementId;
        }
    }
}
