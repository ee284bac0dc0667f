using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Raised on a core and weapon slot type once the added weapon is set up in that slot.
    /// </summary>
    public sealed class AfterAddWeaponEvent : SubjectEvent<AfterAddWeaponEvent, (Core core, WeaponType type), WeaponStatus>
    {
    }
}
