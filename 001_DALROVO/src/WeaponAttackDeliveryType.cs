/*
 * Attack delivery filter; MovedFrom lets Unity resolve references to this type that name the
 * POB.Runtime assembly.
 */
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    [MovedFrom(true, null, "POB.Runtime", null)]
    public enum WeaponAttackDeliveryType
    {
        Any,
        DirectWeapon,
        ProjectileWeapon
    }
}
