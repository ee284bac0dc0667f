using System;
using System.Collections.Generic;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Random picks for ability effects: distinct entries drawn from a pool without putting them
    /// back.
    /// </summary>
    public static class AbilityRandomSelectionUtility
    {
        /// <summary>
        /// Draws up to count entries that pass the filter, in random order. With fewer valid
        /// entries than count, all of them are returned, shuffled; a null pool or a count of zero
        /// or less gives an empty list.
        /// </summary>
        public static List<T> SelectRandom<T>(IEnumerable<T> source, int count, Func<T, bool> isValid = null)
        {
            var pool = new List<T>();
            if (source == null || count <= 0)
            {
                return pool;
            }

            foreach (T item in source)
            {
                if (isValid == null || isValid(item))
                {
                    pool.Add(item);
                }
            }

            int picks = Math.Min(count, pool.Count);
            // Partial Fisher-Yates: each step moves one random entry of the rest to the front.
            for (int i = 0; i < picks; i++)
            {
                int j = UnityEngine.Random.Range(i, pool.Count);
                (pool[i], pool[j]) = (pool[j], pool[i]);
            }

            pool.RemoveRange(picks, pool.Count - picks);
            return pool;
        }
    }
}
