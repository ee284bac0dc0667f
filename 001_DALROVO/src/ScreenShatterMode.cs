/*
 * Three requested shatter modes, with Auto as 0 and the default.
 */
namespace DALROVO
{
    public enum ScreenShatterMode
    {
        Auto,
        Legacy,
        Slash
    }
}
