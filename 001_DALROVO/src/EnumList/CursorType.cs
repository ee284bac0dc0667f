/*
 * Three cursor kinds: Arrow = 0 is the default, then Grab and Aim.
 */
namespace DALROVO.EnumList
{
    public enum CursorType
    {
        Arrow,
        Grab,
        Aim
    }
}
