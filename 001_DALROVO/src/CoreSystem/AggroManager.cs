using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// Threat tables: for each target, the threat that each source has drawn from it. Threat adds
    /// up over the events until the target or the source is cleared.
    /// </summary>
    public class AggroManager : MonoSingleton<AggroManager>
    {
        private readonly Dictionary<Transform, Dictionary<Transform, float>> threatTables =
            new Dictionary<Transform, Dictionary<Transform, float>>();

        /// <summary>Events without a live target or source, or with no positive amount, add nothing.</summary>
        public void Emit(in AggroEvent aggroEvent)
        {
            if (!aggroEvent.Target || !aggroEvent.Source || aggroEvent.Amount <= 0f)
            {
                return;
            }

            if (!threatTables.TryGetValue(aggroEvent.Target, out Dictionary<Transform, float> table))
            {
                table = new Dictionary<Transform, float>();
                threatTables[aggroEvent.Target] = table;
            }

            table.TryGetValue(aggroEvent.Source, out float threat);
            table[aggroEvent.Source] = threat + aggroEvent.Amount;
        }

        /// <summary>
        /// The active source with the most threat on the target, or null. Sources destroyed since
        /// their threat was recorded are dropped from the table.
        /// </summary>
        public Transform GetTopThreat(Transform target)
        {
            if (!target || !threatTables.TryGetValue(target, out Dictionary<Transform, float> table))
            {
                return null;
            }

            Transform top = null;
            float topThreat = float.NegativeInfinity;
            List<Transform> destroyed = null;
            foreach (KeyValuePair<Transform, float> entry in table)
            {
                if (!entry.Key)
                {
                    (destroyed ??= new List<Transform>()).Add(entry.Key);
                    continue;
                }

                if (entry.Key.gameObject.activeInHierarchy && entry.Value > topThreat)
                {
                    top = entry.Key;
                    topThreat = entry.Value;
                }
            }

            if (destroyed != null)
            {
                foreach (Transform source in destroyed)
                {
                    table.Remove(source);
                }
            }

            return top;
        }

        /// <summary>
        /// Forgets the threat drawn from the transform; with asSource, also the threat that the
        /// transform has drawn from every other target.
        /// </summary>
        public void Clear(Transform transform, bool asSource)
        {
            if (!transform)
            {
                return;
            }

            threatTables.Remove(transform);
            if (!asSource)
            {
                return;
            }

            foreach (Dictionary<Transform, float> table in threatTables.Values)
            {
                table.Remove(transform);
            }
        }
    }
}
