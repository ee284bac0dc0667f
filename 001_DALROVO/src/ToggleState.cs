/*
 * Off = 0 and On = 1, so an unset value is Off.
 */
namespace DALROVO
{
    public enum ToggleState
    {
        Off,
        On
    }
}
