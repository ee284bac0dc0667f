using System;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// An integer range with both ends included, and a pick inside it.
    /// </summary>
    [Serializable]
    public struct MinMaxInt
    {
        public int Min;
        public int Max;

        public MinMaxInt(int min, int max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// A uniform value in [Min, Max], both included (1..2 gives 1 or 2); uses
        /// <paramref name="rng"/> when given, Unity's global random otherwise. Max below Min gives
        /// Min.
        /// </summary>
        public int GetRandom(System.Random rng = null)
        {
            if (Max <= Min)
            {
                return Min;
            }

            return rng == null ? UnityEngine.Random.Range(Min, Max + 1) : rng.Next(Min, Max + 1);
        }
    }
}
