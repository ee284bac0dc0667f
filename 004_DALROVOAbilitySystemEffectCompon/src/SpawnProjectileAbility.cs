/*
 * Spawns one projectile per ProjectileSpawnInfo entry, at the target's damage position or at a
 * position from the current trigger context, with z set to 0 and a facing chosen per entry. An
 * InstantWeaponAttackAttachment payload on the execution token gives its modifiers and weapon data
 * to the first projectile that spawns. Each spawned projectile then gets every pending dynamic
 * scale request.
 */
using DALROVO.CoreSystem;
using DALROVO.Projectiles;
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 此组件用于复制或者发射外部的POB.Projectiles.Projectile
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class SpawnProjectileAbility : EffectComponent<SpawnProjectileAbilityData>
    {
        public override void ExecuteEffect(Core target)
        {
            var dataInfos = data.ProjectileSpawnInfos;
            // A null or empty list ends the call before the payload is looked up.
            if (dataInfos == null || dataInfos.Count <= 0) return;

            var triggerContext = AbilityHandler.CurrentContext;
            var executionToken = AbilityHandler.CurrentExecutionToken;
            InstantWeaponAttackAttachment projectileAttachment = null;
            // The attachment stays null when there is no token or no payload of that type, and
            // projectiles then spawn with null modifiers and weapon data.
            executionToken?.TryGetPayload(out projectileAttachment);

            foreach (var dataInfo in data.ProjectileSpawnInfos)
            {
                var pos = Vector3.one;
                var facing = 0;
                if (dataInfo.OntargetPosition)
                {
                    // Target-positioned entries are skipped when there is no target, while the
                    // other entries still spawn.
                    if (!target) continue;

                    pos = target.DamagePosition;
                    pos.z = 0;
                    // Faces from the owner toward the target: an owner at x 5 and a target at x 2
                    // give -1, and equal x gives 1.
                    facing = core.transform.position.x > target.transform.position.x ? -1 : 1;
                }
                else
                {
                    pos = triggerContext.GetPosition(core.DamagePosition, dataInfo.UseSourcePosition);
                    pos.z = 0;
                    if (!core.TryGetCoreComponent(out Movement m))
                    {
                        facing = 1;
                    }
                    else
                    {
                        facing = m.FacingDirection;
                    }
                }

                var p = POBAssetsUtilities.SpawnProjectile(
                    spawnSource, core, dataInfo, pos, dataInfo.direction, facing, 0, target,
                    projectileAttachment?.CreateProjectileModifiers(),
                    projectileAttachment?.WeaponData);
                // Only the first projectile that actually spawns uses the payload, because
                // clearing the local copy makes later entries spawn with null modifiers and weapon
                // data.
                if (p && projectileAttachment != null)
                {
                    executionToken?.TryConsumePayload(projectileAttachment);
                    projectileAttachment = null;
                }
                ApplyDynamicScale(p);
            }

        }

        public override void DrawEffectGizmos(Core target)
        {
            var dataInfos = data.ProjectileSpawnInfos;
            if (dataInfos == null || dataInfos.Count <= 0) return;

            Gizmos.color = Color.green;
            var facingDir = core.TryGetCoreComponent(out Movement m) ? m.FacingDirection : 1;
            foreach (var dataInfo in data.ProjectileSpawnInfos)
            {
                // Every entry is drawn around the owner's transform and facing, whatever its
                // OntargetPosition flag: a 0.3 sphere and a wire box sized by RandomPosition.
                Gizmos.DrawWireSphere(core.transform.position.PosFromOffSet(dataInfo.offset, facingDir), 0.3f);
                Gizmos.DrawWireCube(core.transform.position.PosFromOffSet(dataInfo.offset, facingDir), dataInfo.RandomPosition);
            }
        }

        private static void ApplyDynamicScale(DALROVO.Projectiles.Projectile projectile)
        {
            if (!projectile)
            {
                return;
            }

            // With no pending scale requests the projectile is left as is; otherwise the requests
            // apply in list order.
            if (!AbilityDynamicScaleContext.TryGetProjectileScaleRequests(out var requests))
            {
                return;
            }

            for (var i = 0; i < requests.Count; i++)
            {
                projectile.ApplyDynamicScale(requests[i]);
            }
        }
    }
}
