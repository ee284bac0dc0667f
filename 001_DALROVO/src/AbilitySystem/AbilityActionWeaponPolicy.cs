/*
 * Weapon policies for an ability action: KeepCurrent = 0 or BlockAttacks = 1.
 */
namespace DALROVO.AbilitySystem
{
    public enum AbilityActionWeaponPolicy
    {
        KeepCurrent = 0,
        BlockAttacks = 1
    }
}
