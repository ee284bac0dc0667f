/*
 * Tells runtime installs from restores; Runtime is 0, so it is the default.
 */
namespace DALROVO.AbilitySystem
{
    public enum AbilityInstallReason
    {
        Runtime,
        Restore
    }
}
