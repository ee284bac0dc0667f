/*
 * Four text input modes, with SingleLine as the zero default.
 */
namespace DALROVO
{
    public enum PlatformTextInputMode
    {
        SingleLine,
        MultipleLines,
        Email,
        Numeric,
    }
}
