/*
 * Fixed is pinned to 3, so the value 2 has no name.
 */
namespace DALROVO
{
    public enum CardSelectType
    {
        Cards,
        StatForge,
        Fixed = 3,
    }
}
