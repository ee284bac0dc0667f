/*
 * MovedFrom lets data serialized under PlayerRuntimeModifierType still load. The eighteen values
 * follow declaration order, from DashTime as 0 to GroundPoundDamageVector as 17, so inserting a
 * member anywhere but the end renumbers the members after it.
 */
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    [MovedFrom(true, null, null, "PlayerRuntimeModifierType")]
    public enum PlayerParamType
    {
        DashTime,
        BackDashTime,
        DashVelocity,
        BackDashVelocity,
        DashCost,
        AmountOfJumps,
        SprintStamina,
        SlideStartVelocity,
        SlideTime,
        SlideBrakeTime,
        KeepsakeSlotCount,
        MaxAttackSpeed,
        SkillCoolDown,
        RelicSlotCount,
        SlideBaseDamage,
        SlideDamageVector,
        GroundPoundBaseDamage,
        GroundPoundDamageVector
    }
}
