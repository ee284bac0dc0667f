using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Raised on a core after all of its weapons were removed.
    /// </summary>
    public sealed class RemoveAllWeaponEvent : SubjectEvent<RemoveAllWeaponEvent, Core>
    {
    }
}
