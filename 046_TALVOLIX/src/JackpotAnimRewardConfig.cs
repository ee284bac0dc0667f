using System;
using System.Collections.Generic;

namespace TALVOLIX
{
    /// <summary>
    /// One jackpot outcome: the animator value that picks its animation, and the rewards its
    /// animation event pays out.
    /// </summary>
    [Serializable]
    public class JackpotAnimRewardConfig
    {
        public int AnimatorValue;
        public List<JackpotRewardEntry> Rewards = new List<JackpotRewardEntry>();
    }
}
