/*
 * Gives projectile data assets their own stat registries, keyed by ProjectileStatType.
 */
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.Projectiles;

namespace DALROVO.ModifierSystem
{
    public class ProjectileStatModifierManager : StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>
    {
    }
}
