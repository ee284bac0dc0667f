/*
 * Ten level types; Level_1 to Level_6 take the values 3 to 8.
 */
namespace DALROVO
{
    public enum LevelType
    {
        StartScene,
        Tutorial,
        BaseShip,
        Level_1,
        Level_2,
        Level_3,
        Level_4,
        Level_5,
        Level_6,
        Endless
    }
}
