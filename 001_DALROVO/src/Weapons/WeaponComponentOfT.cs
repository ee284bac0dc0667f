/*
 * Typed base that reads its data block from the weapon's data, and its attack entry from the
 * current state and combo counter.
 */
namespace DALROVO.Weapons
{
    public class WeaponComponent<T1, T2> : WeaponComponent where T1 : WeaponComponentData<T2> where T2 : AttackData
    {
        protected T1 data => weapon?.WeaponData?.GetData<T1>();
        protected T2 currentAttackData => data != null ? data.GetCurrentData(currentState, currentAttackCounter) : null;
    }
}
