/*
 * Weapon event kinds; InspectorName changes the display text of three of them, while
 * OnAccurateCharge keeps its own name.
 */
using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public enum SimpleWeaponEventType
    {
        [InspectorName("Block, 都有")]
        OnBlock,
        [InspectorName("Parry, 玩家独有")]
        OnParry, 
        OnAccurateCharge, 
        [InspectorName("Charge,往后传一个int到condition")]
        Charge
    }
}
