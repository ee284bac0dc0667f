using System;
using UnityEngine;

namespace TelnoLio.Trigger
{
    /// <summary>
    /// What a trigger does when it fires: owner is the object carrying the trigger, activator the
    /// one that set it off.
    /// </summary>
    [Serializable]
    public abstract class TriggerAction
    {
        public abstract void Execute(GameObject owner, GameObject activator);
    }
}
