/*
 * Resolves clashes between projectiles. When this one hits a projectile from a different core with
 * a different damage mask, it compares levels and disables the lower one, or both on a tie. Its
 * own level is a registered stat seeded from the data asset, read once per enable. A bonus is
 * added from the first EnableStates entry that matches the weapon state modifier. Every clash also
 * plays the configured audio, particles and clash feedback, whatever the outcome.
 */
using DALROVO.ModifierSystem;
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;
using Object = UnityEngine.Object;
using DALROVO.CoreSystem;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{ 
    [MovedFrom(true, null, "DALROVO.Runtime")]
    
    public class DestroyOtherProjectile : ComponentModifier<DestroyOtherProjectileData>
    {
        /// <summary>
        /// This is captured in HandleBeforeEnable, so stat changes after enable take effect only on
        /// the next enable.
        /// </summary>
        private int currentLevel;
        private DALROVO.CoreSystem.StatsSystem.Stat modLevel = new DALROVO.CoreSystem.StatsSystem.Stat();

        protected override void HandleBeforeEnable()
        {
            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.RegisterStat(projectileDataSo, ProjectileStatType.ProjectileLevel, modLevel,projectileDataSo.Level);
            currentLevel = modLevel.MaxValueInt;
            SubjectEvent<ProjectileOnHitEvent, Projectile, ProjectileHitContext>.Register(projectile, HandleDetected);
        }

        protected override void HandleDisable()
        {
            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.UnregisterStat(projectileDataSo, ProjectileStatType.ProjectileLevel, modLevel);
            SubjectEvent<ProjectileOnHitEvent, Projectile, ProjectileHitContext>.Unregister(projectile, HandleDetected);
        }

        private void HandleDetected(ProjectileHitContext hitContext)
        {
            if (!projectile.CanDamage)
            {
                return;
            }

            for (int i = 0; i < hitContext.Count; ++i)
            {
                var raycastHit = hitContext.Hits[i];
                Transform col = raycastHit.transform;
                if (col)
                {
                    var otherProjectile = col.GetComponentInParent<Projectile>();
                    
                    // Projectiles from the same core never clash.
                    if (otherProjectile && otherProjectile.Core != core)
                    {
                        // Projectiles that damage the same layers pass through each other. Only
                        // opposing masks clash.
                        if (otherProjectile.WhatCanDamage != projectile.WhatCanDamage)
                        {
                            if (data.DestroyAudio)
                            {
                                AudioManager.Instance.PlayRandomSFXAudio(data.DestroyAudio, 1f);
                            }
                            if (data.DestroyParticle)
                            {
                                var vfx = DALROVO.AssetsSystem.AssetsManager.Spawn(data.DestroyParticle, transform.position, PoolType.ProjectileParticles, true);
                                DALROVO.POBAssetsUtilities.ApplyVFXIntensity(vfx, SettingPanel.VFXIntensity, core);
                                DALROVO.POBAssetsUtilities.BindSpawnedEffectToTimeDomain(vfx, TimeDomain.Projectile);
                            } 

                            // Example: base level 2 plus a matching state bonus of 1 gives 3.
                            // Against level 3 both are disabled; against level 4 only this
                            // projectile is.
                            int clashLevel = currentLevel;
                            if (projectile.TryGetModifier(out WeaponStateModifier))
                            {
                                foreach (var state in data.EnableStates)
                                {
                                    if (state.AttackState == WeaponStateModifier.ModifierValue)
                                    {
                                        clashLevel += state.ProjectileLevel;
                                        break;
                                    }
                                }
                            }

                            // The other side is compared by its data asset's raw Level, without
                            // any stat modifiers it may have.
                            if (clashLevel > otherProjectile.ProjectileData.Level)
                            {
                                otherProjectile.Disable();
                            }
                            else if (clashLevel == otherProjectile.ProjectileData.Level)
                            {
                                otherProjectile.Disable();
                                
                                projectile.Disable();
                            }
                            else if (clashLevel < otherProjectile.ProjectileData.Level)
                            {
                                projectile.Disable();
                            }
                            EffectManager.ProjectileDestroyOtherFB(transform.position);
                            
                            // The loop keeps going while this projectile survives, so a higher
                            // level can destroy several projectiles in one hit event.
                            if (!projectile.CanDamage)
                            {
                                return;
                            }
                        }
                    }
                }
            }
        }
    }
}
