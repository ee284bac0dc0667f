/*
 * Enumerates four platform movement commands; Walk is the zero default value.
 */
namespace DALROVO
{
    public enum PlayerAutoPilotPlatformCommandType
    {
        Walk,
        Jump,
        Fall,
        DropDown
    }
}
