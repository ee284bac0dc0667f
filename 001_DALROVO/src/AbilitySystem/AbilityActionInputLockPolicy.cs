/*
 * Two input lock policies with explicit values: None = 0 and BlockCombatActions = 1.
 */
namespace DALROVO.AbilitySystem
{
    public enum AbilityActionInputLockPolicy
    {
        None = 0,
        BlockCombatActions = 1
    }
}
