/*
 * Four sizes; Tiny is 3, placed after Large rather than before Small.
 */
namespace DALROVO
{
    public enum SizeType
    {
        Small,
        Medium,
        Large,
        Tiny
    }
}
