/*
 * Picks install or uninstall. MovedFrom maps names serialized under DALROVO.Runtime to this type.
 */
using DALROVO.CoreSystem;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum HeldAbilityOperation
    {
        Install,
        Uninstall
    }
}
