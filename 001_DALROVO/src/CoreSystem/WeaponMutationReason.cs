/*
 * Four reasons for a weapon change, from Runtime = 0 through TemporaryRestore = 3.
 */
namespace DALROVO.CoreSystem
{
    public enum WeaponMutationReason
    {
        Runtime,
        Restore,
        TemporaryEquip,
        TemporaryRestore
    }
}
