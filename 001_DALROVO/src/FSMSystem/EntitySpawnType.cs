/*
 * Spawn categories valued 0 to 5, with None first and ANCHOR last.
 */
namespace DALROVO.FSMSystem
{
    public enum EntitySpawnType
    {
        None,   // 代表可以继续挑了，但是本次不生成物体.
        Melee,
        Range,
        Elite,
        Boss,
        ANCHOR,
    }
}
