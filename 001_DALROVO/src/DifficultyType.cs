/*
 * Ten difficulty levels, 0 to 9; PureBlood1 to PureBlood6 are consecutive, from 3 to 8.
 */
namespace DALROVO
{
    public enum DifficultyType
    {
        Beginner,
        Normal,
        Hard,
        PureBlood1,
        PureBlood2,
        PureBlood3,
        PureBlood4,
        PureBlood5,
        PureBlood6,
        Endless,
    }
}
