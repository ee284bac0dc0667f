/*
 * Three reasons, Runtime as 0, then Restore and EffectReward.
 */
namespace DALROVO
{
    public enum CardMutationReason
    {
        Runtime,
        Restore,
        EffectReward,
    }
}
