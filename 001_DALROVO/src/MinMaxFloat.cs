using System;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// A float range [Min, Max] and a pick inside it.
    /// </summary>
    [Serializable]
    public struct MinMaxFloat
    {
        public float Min;
        public float Max;

        public MinMaxFloat(float min, float max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// A uniform value in [Min, Max]; uses <paramref name="rng"/> when given, Unity's global
        /// random otherwise.
        /// </summary>
        public float GetRandom(System.Random rng = null)
        {
            if (rng == null)
            {
                return UnityEngine.Random.Range(Min, Max);
            }

            return Min + (float)rng.NextDouble() * (Max - Min);
        }
    }
}
