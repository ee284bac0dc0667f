using System;
using UnityEngine;

namespace TelnoLio.Trigger
{
    /// <summary>
    /// A test a trigger makes before it fires: owner is the object carrying the trigger, activator
    /// the one that set it off.
    /// </summary>
    [Serializable]
    public abstract class TriggerCondition
    {
        public abstract bool Evaluate(GameObject owner, GameObject activator);
    }
}
