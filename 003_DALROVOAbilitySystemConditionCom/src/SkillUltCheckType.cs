using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    /// <summary>
    /// Determines what condition needs to be met for the ultimate ability to be considered active.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public enum SkillUltCheckType
    {
        /// <summary>
        /// Each value picks which skill or ultimate state a check reads.
        /// </summary>
        SkillOnCoolDown,    // Check if the skill is on cooldown
        SkillStackCount,    // Check the number of skill stacks
        UltIsActive,        // Check if the ultimate ability is active
        /// <summary>
        /// Compares energy as a percentage rather than a raw amount.
        /// </summary>
        UltEnergyPercent    // Check the ultimate energy percentage
    }
}
