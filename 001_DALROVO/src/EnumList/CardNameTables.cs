/*
 * Nine name tables in the same order as CardDescriptionTables, so Vibrate is 8 in both.
 */
namespace DALROVO.EnumList
{
    public enum CardNameTables
    {
        CardName_Lightning,
        CardName_Bleed,
        CardName_Poison,
        CardName_Imprint,
        CardName_Normal,
        CardName_Weakness,
        CardName_Fire,
        CardName_Life,
        CardName_Vibrate
    }
}
