/*
 * Four input kinds, Jump, Dash, Skill and Ultimate, numbered 0 to 3.
 */
namespace DALROVO
{
    public enum PlayerInputType
    {
        Jump,
        Dash,
        Skill,
        Ultimate
    }
}
