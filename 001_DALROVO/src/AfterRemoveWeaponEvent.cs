using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Raised on a core and weapon slot type once the removed weapon has left that slot.
    /// </summary>
    public sealed class AfterRemoveWeaponEvent : SubjectEvent<AfterRemoveWeaponEvent, (Core core, WeaponType type), WeaponStatus>
    {
    }
}
