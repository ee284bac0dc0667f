using System;
using System.Collections.Generic;
using DALROVO;
using UnityEngine;

namespace TALVOLIX
{
    /// <summary>
    /// One reward of a jackpot: one prefab drawn by chance from Prefabs, spawned at SpawnPosition.
    /// </summary>
    [Serializable]
    public class JackpotRewardEntry
    {
        public Vector3 SpawnPosition;
        public List<ChanceObject> Prefabs = new List<ChanceObject>();
    }
}
