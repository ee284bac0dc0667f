/*
 * Names seven haptic kinds: three strengths, continuous, success, warning and error.
 */
namespace DALROVO.Mobile
{
    public enum HapticType
    {
        Light = 0,
        Medium = 1,
        Heavy = 2,
        Continuous = 3,
        Success = 4,
        Warning = 5,
        Error = 6,
    }
}
