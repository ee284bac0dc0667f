/*
 * Three teleport destinations; ToTarget = 0 is the default.
 */
namespace DALROVO.FSMSystem
{
    public enum TeleportType
    {
        ToTarget,
        RandomTeleportPos,
        RelevantPos,
    }
}
