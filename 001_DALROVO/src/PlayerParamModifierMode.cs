/*
 * MovedFrom lets data saved under PlayerRuntimeModifierMode still load; the values are spaced out
 * as 0, 1, 101 and 201.
 */
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    [MovedFrom(true, null, null, "PlayerRuntimeModifierMode")]
    public enum PlayerParamModifierMode
    {
        LegacyMultiply = 0,
        Flat = 1,
        PercentAdd = 101,
        PercentMult = 201
    }
}
