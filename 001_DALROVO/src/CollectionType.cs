/*
 * Nine collection kinds numbered 0 to 8 in declaration order.
 */
namespace DALROVO
{
    public enum CollectionType
    {
        Weapon,
        Card,
        Keepsake,
        Endless,
        FinishGame,
        Difficulty,
        Tower,
        TotalKills,
        Relic,
    }
}
