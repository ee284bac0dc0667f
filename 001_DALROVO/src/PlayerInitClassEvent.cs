using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Raised for a player's core with the class save data that the player starts or loads with.
    /// </summary>
    public sealed class PlayerInitClassEvent : SubjectEvent<PlayerInitClassEvent, Core, ClassSaveData>
    {
    }
}
