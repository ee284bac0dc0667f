/*
 * Three rarities: Common 0, Uncommon 1 and Rare 2.
 */
namespace DALROVO
{
    public enum QuestRarity
    {
        Common,
        Uncommon,
        Rare,
    }
}
