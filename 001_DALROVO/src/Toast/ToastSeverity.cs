/*
 * Four severities a toast can carry, from info to error.
 */
namespace TelnoLio.UI.Toast
{
    public enum ToastSeverity
    {
        Info,
        Success,
        Warning,
        Error
    }
}
