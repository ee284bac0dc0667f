/*
 * Buff = 0, DeBuff = 1 and Neutral = 2 for classifying buffs.
 */
namespace DALROVO.BuffSystem
{
    public enum BuffCategoryType
    {
        Buff,
        DeBuff,
        Neutral
    }
}
