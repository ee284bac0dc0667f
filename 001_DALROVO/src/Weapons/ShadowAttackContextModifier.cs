/*
 * Attack modifier carrying a ShadowAttackContext, attached to replayed projectiles by
 * ExecuteProjectileReplay.
 */
namespace DALROVO.Weapons
{
    public class ShadowAttackContextModifier : AttackModifier<ShadowAttackContext>
    {
    }
}
