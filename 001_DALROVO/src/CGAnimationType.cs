/*
 * Three values numbered 0 to 2 by order; inserting one renumbers later members.
 */
namespace DALROVO
{
    public enum CGAnimationType
    {
        Start,
        Finish,
        Continue,
    }
}
