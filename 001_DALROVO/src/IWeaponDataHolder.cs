/*
 * Internal, so it is visible only within its assembly; holds one weapon data check.
 */
namespace DALROVO
{
    internal interface IWeaponDataHolder
    {
        bool HoldsWeaponData(DALROVO.Weapons.WeaponDataSO candidate);
    }
}
