using UnityEngine;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// One piece of threat: Source draws Amount of threat from Target, e.g. an attacker that hits
    /// the player gains threat on the player.
    /// </summary>
    public struct AggroEvent
    {
        public Transform Target;
        public Transform Source;
        public float Amount;
        public ThreatType Type;

        public AggroEvent(Transform target, Transform source, float amount, ThreatType type)
        {
            Target = target;
            Source = source;
            Amount = amount;
            Type = type;
        }
    }
}
