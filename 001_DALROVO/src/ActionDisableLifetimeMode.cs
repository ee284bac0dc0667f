/*
 * Lists two lifetimes: while installed, or for a set duration.
 */
namespace DALROVO
{
    public enum ActionDisableLifetimeMode
    {
        WhileInstalled,
        ForDuration,
    }
}
