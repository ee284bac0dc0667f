/*
 * Nine description tables whose member order matches CardNameTables, so the same integer, for
 * example 6 for Fire, names the same element in both.
 */
namespace DALROVO.EnumList
{
    public enum CardDescriptionTables
    {
        CardDescription_Lightning,
        CardDescription_Bleed,
        CardDescription_Poison,
        CardDescription_Imprint,
        CardDescription_Normal,
        CardDescription_Weakness,
        CardDescription_Fire,
        CardDescription_Life,
        CardDescription_Vibrate
    }
}
