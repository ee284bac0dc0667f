/*
 * Runs one logic tick for a summon in fixed order. Lifetime expiry comes first; it removes the
 * summon and ends the tick. Then the leash check runs, then target refresh when the navigation
 * policy asks for it, then path update and stuck check; stationary summons skip leash, path and
 * stuck steps.
 */
using UnityEngine;

namespace DALROVO.Summon
{
    internal static class SummonRuntimeUpdatePolicy
    {
        internal static void LogicUpdate(SummonComponent owner)
        {
            if (LifetimeExpired(owner))
            {
                owner.Remove(SummonRemovalReason.LifetimeExpired);
                return;
            }

            if (!owner.IsStationary)
            {
                owner.RuntimeCheckLeashDistance();
            }

            if (SummonNavigationTargetPolicy.ShouldUpdateTarget(owner))
            {
                owner.RuntimeUpdateTarget();
            }

            if (!owner.IsStationary)
            {
                owner.RuntimeUpdateNavigationPath();
                owner.RuntimeCheckStuck();
            }
        }

        private static bool LifetimeExpired(SummonComponent owner)
        {
            // Only an enabled, positive lifetime expires. For example, spawned at 10 s with
            // LifeTime 5, it expires once SummonNow reaches 15.
            return owner.EnableLifeTime
                   && owner.LifeTime > 0f
                   && owner.SummonNow - owner.RuntimeSpawnTime >= owner.LifeTime;
        }
    }
}
