/*
 * Names why a battle finished: normal clear or forced.
 */
namespace DALROVO
{
    public enum BattleFinishReason
    {
        NormalClear,
        Forced,
    }
}
