/*
 * Eleven tower levels valued 0 to 10, so Level1 is 0 and Level11 is 10.
 */
namespace DALROVO
{
    public enum TowerLevelType
    {
        Level1,
        Level2,
        Level3,
        Level4,
        Level5,
        Level6,
        Level7,
        Level8,
        Level9,
        Level10,
        Level11   // 最终 boss 层
    }
}
