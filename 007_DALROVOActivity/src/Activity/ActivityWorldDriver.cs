/*
 * Per-world hub feeding ActivityAgent. Observers and agents register while enabled, Update
 * measures each live agent against the observers and calls its Evaluate, and LateUpdate drains
 * Work under this component's creation limits.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelnoLio.Activity.Unity
{
    /// <summary>
    /// Holds the observers and agents of one world and, each frame, hands every agent its
    /// distance to the nearest observer (with no observer the agents are left as they are), and
    /// after the frame's updates runs its work queue within the creation limits.
    /// </summary>
    public sealed class ActivityWorldDriver : MonoBehaviour
    {
        private readonly List<ActivityObserver> observers = new List<ActivityObserver>();
        private readonly List<ActivityAgent> agents = new List<ActivityAgent>();

        [field: SerializeField, Min(1)] public int MaxCreationsPerFrame { get; set; } = 4;
        [field: SerializeField, Min(0.01f)] public float CreationBudgetMilliseconds { get; set; } = 2f;
        public PostUpdateWorkQueue Work { get; } = new PostUpdateWorkQueue();

        public bool TryGetDistance(Vector3 position, out double distance)
        {
            // Starting at infinity lets the first active observer's distance win the minimum. With
            // none found, the out value is 0 and the result is false.
            distance = double.PositiveInfinity;
            var found = false;
            foreach (var observer in observers)
            {
                if (!observer || !observer.isActiveAndEnabled)
                    continue;
                distance = System.Math.Min(distance, observer.DistanceTo(position));
                found = true;
            }
            if (!found)
                distance = 0d;
            return found;
        }

        internal void Register(ActivityObserver observer)
        {
            // Contains keeps each observer listed once, so a repeated OnEnable or Configure does
            // not duplicate it.
            if (observer && !observers.Contains(observer))
                observers.Add(observer);
        }

        internal void Unregister(ActivityObserver observer) => observers.Remove(observer);

        internal void Register(ActivityAgent agent)
        {
            if (agent && !agents.Contains(agent))
                agents.Add(agent);
        }

        internal void Unregister(ActivityAgent agent) => agents.Remove(agent);

        private void Update()
        {
            // Destroyed Unity objects compare as false and are purged here.
            observers.RemoveAll(observer => !observer);
            agents.RemoveAll(agent => !agent);
            // A copy is iterated so that agents registering or unregistering during an evaluation
            // do not break the loop.
            foreach (var agent in agents.ToArray())
            {
                if (!agent || !agent.isActiveAndEnabled)
                    continue;
                // With no active observer the agent is not evaluated and keeps its level.
                if (TryGetDistance(agent.transform.position, out var distance))
                    agent.Evaluate(distance);
            }
        }

        private void LateUpdate()
        {
            // Max keeps the item limit at 1 or more when it is set from code, since the Min
            // attribute clamps only in the inspector.
            Work.Run(Mathf.Max(1, MaxCreationsPerFrame), CreationBudgetMilliseconds);
        }
    }
}
