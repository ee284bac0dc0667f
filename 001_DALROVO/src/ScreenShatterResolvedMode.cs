/*
 * Three resolved modes, with Disabled as 0; this enum has no Auto value.
 */
namespace DALROVO
{
    public enum ScreenShatterResolvedMode
    {
        Disabled,
        Legacy,
        Slash
    }
}
