/*
 * Four schema dispositions; Legacy, not Invalid, is the zero default.
 */
namespace DALROVO
{
    public enum SaveSchemaDisposition
    {
        Legacy,
        Supported,
        FutureReadOnly,
        Invalid
    }

}
