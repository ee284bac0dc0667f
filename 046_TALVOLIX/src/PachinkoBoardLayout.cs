using System;
using System.Collections.Generic;
using UnityEngine.Scripting.APIUpdating;

namespace TALVOLIX
{
    /// <summary>
    /// One generated board: its pegs, the reward of each slot (the jackpot slot holds 0), the
    /// jackpot slot's index (-1 for none) and the horizontal range of the ball spawn point.
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class PachinkoBoardLayout
    {
        public List<PegInstance> pegs = new List<PegInstance>();
        public int[] slotRewards;
        public int jackpotIndex = -1;
        public float spawnMinX;
        public float spawnMaxX;
    }
}
