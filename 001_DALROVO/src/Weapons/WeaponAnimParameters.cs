/*
 * Animator parameter names for weapons, grouped by parameter type: int, bool and trigger.
 */
namespace DALROVO.Weapons
{
    public enum WeaponIntAnimParameters
    {
        counter,
    }

    public enum WeaponBoolAnimParameters
    {
        active,
        hold,
        chargeAction,
        accurate
    }

    public enum WeaponTriggerAnimParameters
    {
        parry,
        weaponBreak,
        block
    }

}
