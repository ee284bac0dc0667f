using System;

namespace DALROVO
{
    /// <summary>
    /// A spawn entry that is used only while the player owns Talent.
    /// </summary>
    [Serializable]
    public class TalentSpawnInfo
    {
        public TalentID Talent;
        public SpawnInfo SpawnInfo;
    }
}
