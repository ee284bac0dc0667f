using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Raised on a core with the weapon that was just added to its inventory.
    /// </summary>
    public sealed class AddWeaponEvent : SubjectEvent<AddWeaponEvent, Core, WeaponStatus>
    {
    }
}
