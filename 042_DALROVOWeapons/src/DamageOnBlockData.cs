/*
 * Block-damage configuration whose runtime dependency is the DamageOnBlock component, with
 * WeaponDamageData for each attack.
 */
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Weapons
{
    [MovedFrom(true,null,"DALROVO.Runtime")]
    public class DamageOnBlockData : WeaponComponentData<WeaponDamageData>
    {
        public override System.Type GetDependencyType()
        {
            return typeof(DamageOnBlock);
        }
    }
}
