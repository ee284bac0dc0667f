/*
 * Two severities, Error = 0 and Warning = 1, so the default value is Error.
 */
namespace DALROVO.BuffSystem
{
    public enum BuffDataValidationIssueSeverity
    {
        Error,
        Warning
    }
}
