/*
 * Picks the defender or the attacker side, each with a bilingual inspector label.
 */
using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public enum WeaponEventInvokeWho
    {
        [InspectorName("防守者(Defender)")]
        Defender,
        [InspectorName("进攻者(Attacker)")]
        Attacker
    }
}
