/*
 * Three override values, with None as the zero default.
 */
namespace DALROVO
{
    public enum DroneSystemUnlockDebugOverride
    {
        None,
        ForceUnlocked,
        ForceLocked,
    }
}
