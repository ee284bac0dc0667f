/*
 * Eleven divination reward kinds, from Buff as 0 through Experience as 10.
 */
namespace DALROVO
{
    public enum DivinationRewardType
    {
        Buff,
        DeBuff,
        Card,
        Gold,
        Health,
        MaxHealth,
        Weapon,
        StatModifier,
        RemoveBuffs,
        RemoveDeBuffs,
        Experience
    }
}
