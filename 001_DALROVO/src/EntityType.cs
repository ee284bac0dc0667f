/*
 * Nine entity kinds numbered 0 to 8; Enemy is the default.
 */
namespace DALROVO
{
    public enum EntityType
    {
        Enemy,
        BossEnemy,
        Friendly,
        Summon,
        Player,
        Trap,
        Neutral,
        Dummy,
        Destructible
    }
}
