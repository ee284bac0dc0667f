/*
 * When the projectile is enabled, chooses the targeter box for the current weapon state, or for
 * the normal state when there is none, and overlaps it for damageable colliders. Every
 * combat-targetable hit is published as an AllTargetModifier. The subset with no platform between
 * projectile and target is published as an AccessibleTargetModifier, which DetermineTarget in
 * ComponentModifier consumes.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileTargeter : ComponentModifier<ProjectileTargeterData>
    {
        private readonly AllTargetModifier allTargetModifier = new();
        private readonly List<RaycastHit2D> allTargets = new();

        private readonly List<UnityEngine.Transform> accessible      = new();
        private readonly AccessibleTargetModifier    accessibleTargetMod = new();

        private TargeterData currentData;
        private WeaponStateType currentStateType;

        protected override void HandleBeforeEnable()
        {
            // Without a weapon state, the normal state's targeter entry is used.
            currentStateType = projectile.TryGetModifier(out WeaponStateModifier) ? WeaponStateModifier.ModifierValue : WeaponStateType.normal;
            // A state with no entry leaves a default struct whose zero Size makes
            // DetermineAllTargets return without adding either modifier.
            data.TargeterData.TryGetValue(currentStateType, out currentData);
            DetermineAllTargets();
        }

        private void DetermineAllTargets()
        {
            if (currentData.Size == Vector2.zero) return;

            // Gives -1 when the projectile faces left of world right, and that sign goes to
            // PosFromOffSet together with the offset.
            var dir = Vector3.Dot(transform.right, Vector3.right) >= 0 ? 1 : -1;
            var hits = PhysicUtilities.BoxCastHits(
                transform.position.PosFromOffSet(currentData.Offset, dir),
                currentData.Size,
                0f,
                Vector2.zero,
                0f,
                projectile.WhatCanDamage,
                out var hitCount
            );

            // all target
            allTargets.Clear();
            for (var i = 0; i < hitCount; i++)
            {
                var h    = hits[i];
                var core = PhysicUtilities.GetCore(h.transform);
                // Hits without a core are kept; only non-targetable cores are skipped.
                if (core && !core.IsCombatTargetable) continue;

                allTargets.Add(h);
            }

            allTargetModifier.SetValue(allTargets);
            projectile.AddModifier(allTargetModifier);

            // accessible target (platform 차단 안됨)
            accessible.Clear();
            for (var i = 0; i < allTargets.Count; i++)
            {
                var h = allTargets[i];
                // Unless IgnorePlatform is set, a platform-layer collider on the line between the
                // two positions removes that target.
                if (!currentData.IgnorePlatform)
                {
                    var isHit = PhysicUtilities.Linecast(transform.position, h.transform.position, CollisionSenses.PlatformLayer);
                    if (isHit) continue;
                }

                accessible.Add(h.transform);
            }

            accessibleTargetMod.SetValue(accessible);
            projectile.AddModifier(accessibleTargetMod);
        }

        private void OnDrawGizmosSelected()
        {
            // Draws the same box as the cast, but only when Debug is set and Size is non-zero.
            if (!currentData.Debug || currentData.Size == Vector2.zero)
                return;

            var dir = Vector3.Dot(transform.right, Vector3.right) >= 0 ? 1 : -1;
            Gizmos.DrawWireCube(transform.position.PosFromOffSet(currentData.Offset, dir), currentData.Size);
        }
    }
}
