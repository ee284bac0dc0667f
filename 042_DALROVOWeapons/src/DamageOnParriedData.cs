/*
 * Parry-damage configuration whose runtime dependency is the DamageOnParried component, with
 * WeaponDamageData for each attack.
 */
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Weapons
{
    [MovedFrom(true,null,"DALROVO.Runtime")]
    public class DamageOnParriedData : WeaponComponentData<WeaponDamageData>
    {
        public override System.Type GetDependencyType()
        {
            return typeof(DamageOnParried);
        }
    }
}
