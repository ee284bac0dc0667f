/*
 * Names four aura scaling modes, with fixed integer values starting at zero.
 */
using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public enum AuraScaleMode
    {
        Expand = 0,
        Shrink = 1,
        Pulse = 2,
        Custom = 3
    }
}
