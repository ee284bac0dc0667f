/*
 * Spawns projectiles for each attack action of a ranged weapon and can show telegraph lines for
 * spread angles that narrow over time. The action index picks an array of ProjectileSpawnInfo. For
 * each entry the component gathers one or more directions, checks the magazine and spawns a
 * projectile with the resolved facing, current angle offset and aim point, recording each spawn
 * for shadow attack replay. On attack entry, entries with randomDirection and a positive
 * AngleShrinkRate get two pooled telegraph lines each. FixedUpdate and the line geometry callback
 * both derive the narrowing from the time since entry. Lines go back to the pool when the action
 * fires or the attack ends.
 */
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.Projectiles;
using DALROVO.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO.Weapons
{
    public class AttackRanged : WeaponComponent<AttackRangedData, RangedData>, IShadowAttackReplayContributor
    {
        /// <summary>
        /// Clamps the action index to the last spawn group.
        /// </summary>
        int index => Mathf.Min(actionIndex, currentAttackData.InfosArray.Length - 1);
        ProjectileSpawnInfo[] runtimeInfos => currentAttackData.InfosArray[index];
        /// <summary>
        /// Weapon-clock time at attack entry; shrink progress is measured from here.
        /// </summary>
        float startTimeForAngleShrink;
        bool isShrinkingAngle;
        float angleOffset;
        /// <summary>
        /// Cached delegate, so every telegraph gets the same updater instance.
        /// </summary>
        Action updateLineGeometry;

        List<Vector2> directions = new();
        readonly WeaponStateModifier weaponStateModifier = new();
        /// <summary>
        /// Spawn records from the last action, handed to the replay builder.
        /// </summary>
        readonly List<ShadowProjectileReplayRequest> lastProjectileReplayRequests = new();

        /// <summary>
        /// Each telegraph is stored with the lease version it had when spawned, so a pooled object
        /// that has been reused elsewhere is recognised and left alone.
        /// </summary>
        readonly List<(AttackTelegraph renderer, int version)> lineRenderers = new();
        float lineLength;
        float lineWidth;

        /// <summary>
        /// Lets a subscriber replace the single base direction with a list. As with any multicast
        /// Func, only the last subscriber's result is kept.
        /// </summary>
        public event Func<Vector2, List<Vector2>> OnSetProjectileDirection;

        /// <summary>
        /// An aim point more than 0.1 units to either side decides facing directly. Otherwise the
        /// resolver or the current facing is used, and a 0 result falls back to the current facing.
        /// </summary>
        private int ResolveAttackFacing()
        {
            var aimPoint = MouseWeaponAim.GetAimPoint(core);
            if (weapon.FacingInputActive && aimPoint.HasValue &&
                Mathf.Abs(aimPoint.Value.x - core.transform.position.x) > 0.1f)
            {
                return aimPoint.Value.x > core.transform.position.x ? 1 : -1;
            }

            int resolved = weapon.FacingInputActive
                ? AttackFacingResolver.Resolve(xInput, movement.FacingDirection, core.transform.position)
                : movement.FacingDirection;

            return resolved != 0 ? resolved : movement.FacingDirection;
        }

        protected override void HandleEnable()
        {
            animationEventHandler.OnAttackAction += SpawnProjectiles;
        }

        protected override void HandleDisable()
        {
            animationEventHandler.OnAttackAction -= SpawnProjectiles;
            DisableLine();
        }
        protected override void HandleEnter()
        {
            DisableLine();
            InitLine();
        }

        protected override void HandleExit()
        {
            DisableLine();
        }

        void FixedUpdate()
        {
            if (!isShrinkingAngle) return;

            float elapsed = weaponNow - startTimeForAngleShrink;

            foreach (var info in runtimeInfos)
            {
                if (!info.randomDirection) continue;
                if (info.AngleShrinkRate <= 0) continue;

                // Shrink amount is elapsed × rate × attack speed, capped at maxAngle: 0.5 s at
                // rate 20 and speed 1 gives 10. The value is passed to each spawn as angleOffset.
                angleOffset = Mathf.Clamp(elapsed * info.AngleShrinkRate * stats.AttackSpeed, 0, info.maxAngle);
            }
        }

        private void SpawnProjectiles()
        {
            // Captures the weapon's current state in a modifier and adds it to the weapon before
            // firing.
            weaponStateModifier.SetValue(weapon.CurrentState);
            weapon.AddModifier(weaponStateModifier);
            // Firing ends the telegraph and stops the shrink; the offset reached so far is kept
            // for the spawns.
            DisableLine();
            lastProjectileReplayRequests.Clear();

            if (currentAttackData.InfosArray.Length == 0)
                return;

            var infos = runtimeInfos;
            if (infos == null || infos.Length == 0) return;


            // DontUseMagazine skips every check. Otherwise, EveryProjectileUseMagazine checks once
            // per spawned direction, and the default checks once per action before anything
            // spawns.
            bool everyProjectileUseMagazine = currentAttackData.EveryProjectileUseMagazine;
            bool dontUseMagazine = currentAttackData.DontUseMagazine;

            if (!dontUseMagazine && !everyProjectileUseMagazine && !WeaponRuntimeEventBridge.CheckMagazine(weapon, true))
                return;

            int resolvedFacing = ResolveAttackFacing();
            movement.CheckIfShouldFlip(resolvedFacing);

            foreach (var spawnInfo in infos)
            {
                directions.Clear();
                directions.Add(spawnInfo.direction);

                // With no subscriber, or a null result, only the base direction is used.
                directions = OnSetProjectileDirection?.Invoke(spawnInfo.direction) ?? directions;

                foreach (var direction in directions)
                {
                    // Running out mid-action returns at once: projectiles already spawned stay,
                    // and the target is not cleared.
                    if (!dontUseMagazine && everyProjectileUseMagazine && !WeaponRuntimeEventBridge.CheckMagazine(weapon, true))
                        return;

                    // Entries flagged OntargetPosition use the current target's root when one
                    // exists, and this transform otherwise.
                    Vector3 dynamicTargetPos = spawnInfo.OntargetPosition && core.CurrentTargetCore
                        ? core.CurrentTargetCore.Root.transform.position

                        : transform.position;

                    var spawnedProjectile = POBAssetsUtilities.SpawnProjectile(weaponData, core, spawnInfo, dynamicTargetPos, direction, resolvedFacing, angleOffset, null, null, null, MouseWeaponAim.GetAimPoint(core));
                    if (spawnedProjectile)
                        lastProjectileReplayRequests.Add(new ShadowProjectileReplayRequest(
                            spawnInfo,
                            spawnedProjectile.ProjectileData,
                            spawnedProjectile.transform.position,
                            spawnedProjectile.transform.rotation,
                            direction,
                            resolvedFacing,
                            angleOffset));
                }
            }

            // The target is cleared only after a completed volley.
            core.SetTargetCore(null);
        }

        public void ContributeShadowAttackReplay(ShadowAttackReplayBuilder builder)
        {
            builder.AddProjectileRequests(lastProjectileReplayRequests);
        }

        void InitLine()
        {
            // Reset before the UseLine check, so attacks without lines spawn with no offset.
            angleOffset = 0;

            if (!data.UseLine) return;
            if (currentAttackData.InfosArray.Length == 0) return;

            startTimeForAngleShrink = weaponNow;
            isShrinkingAngle = true;

            lineLength = data.LineLength;
            lineWidth = data.LineWidth;

            // Two lines, one per spread edge, for each shrinking entry. HandleEnter clears the
            // list first, so a single pass of the loop reaches the total.
            int total = runtimeInfos.Count(i => i.randomDirection && i.AngleShrinkRate > 0) * 2;

            while (lineRenderers.Count < total)
            {
                foreach (var info in runtimeInfos)
                {
                    if (!info.randomDirection || info.AngleShrinkRate <= 0) continue;

                    for (int i = 0; i < 2; i++)
                    {
                        // If any telegraph cannot be spawned, all of them are released and the
                        // shrink stops.
                        if (!AddLine())
                        {
                            DisableLine();
                            return;
                        }
                    }
                }
            }

            // Lines start collapsed until the geometry callback draws them.
            foreach (var renderer in lineRenderers)
                SetLine(renderer, Vector3.zero, Vector3.zero);
        }

        private bool AddLine()
        {
            var config = ConfigLoadSingleton<AttackTelegraphConfig>.Current;
            // Requires a loaded telegraph config that reports itself ready.
            if (config == null || !config.IsReady) return false;

            var telegraph = AssetsManager.Spawn<AttackTelegraph>(config.Prefab, transform);
            if (telegraph == null) return false;

            telegraph.Begin(weapon.OwnerClock, config, lineWidth, lineWidth, 0, config.DefaultStyle);
            telegraph.SetGeometryUpdater(updateLineGeometry ??= UpdateLineRenderers);
            lineRenderers.Add((telegraph, telegraph.LeaseVersion));
            return true;
        }

        void UpdateLineRenderers()
        {
            if (!isShrinkingAngle) return;

            float elapsed = weaponNow - startTimeForAngleShrink;
            int index = 0;

            foreach (var info in runtimeInfos)
            {
                if (!info.randomDirection) continue;
                if (info.AngleShrinkRate <= 0) continue;
                // Stops when no full pair of lines remains for this entry.
                if (index + 1 >= lineRenderers.Count) break;

                // Both edges move toward the middle by the same amount: min -30, max 30 and move
                // 10 give from -20 and to 20, and with move 30 both reach 0.
                float middle = (info.minAngle + info.maxAngle) / 2;
                float move = Mathf.Clamp(elapsed * info.AngleShrinkRate * stats.AttackSpeed, 0, info.maxAngle);

                float from = Mathf.MoveTowards(info.minAngle, middle, move);
                float to = Mathf.MoveTowards(info.maxAngle, middle, move);

                var startPos = VectorUtilities.PosFromOffSet(transform.position, info.offset, movement.FacingDirection);
                float angle = VectorUtilities.AngleFromVector2(info.direction, movement.FacingDirection);

                var aimPoint = MouseWeaponAim.GetAimPoint(core);
                // With an aim point, and an entry that is neither targeted nor inheriting parent
                // rotation, the aim angle replaces the facing angle and flip mirrors both edges.
                if (aimPoint.HasValue && !info.OntargetPosition &&
                    !info.InheritParentRotation &&
                    MouseWeaponAim.TryResolveAngle(
                        startPos,
                        aimPoint.Value,
                        info.direction,
                        out float mouseAngle,
                        out int flip))
                {
                    angle = mouseAngle;
                    to *= flip;
                    from *= flip;
                }

                var posA = Quaternion.Euler(0, 0, to + angle) * Vector2.right;
                var posB = Quaternion.Euler(0, 0, from + angle) * Vector2.right;

                SetLine(lineRenderers[index++], startPos, startPos + posA * lineLength);
                SetLine(lineRenderers[index++], startPos, startPos + posB * lineLength);
            }
        }

        void SetLine((AttackTelegraph renderer, int version) entry, Vector3 startPos, Vector3 endPos)
        {
            // Skips destroyed telegraphs and any whose lease has moved on.
            if (entry.renderer && entry.renderer.IsLeaseCurrent(entry.version))
                entry.renderer.SetLine(startPos, endPos, false);
        }

        void DisableLine()
        {
            isShrinkingAngle = false;

            // Only telegraphs still leased to this component go back to the pool, but the list is
            // cleared in every case.
            foreach (var renderer in lineRenderers)
            {
                if (!renderer.renderer || !renderer.renderer.IsLeaseCurrent(renderer.version))
                    continue;

                renderer.renderer.Clear();
                AssetsManager.ReturnObjectToPool(renderer.renderer.gameObject);
            }

            lineRenderers.Clear();
        }

        /// <summary>
        /// Editor gizmos: spawn points and, for random-direction entries, the full unshrunk spread
        /// drawn 3 units long.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (weaponData == null) return;

            var pos = transform.position;
            if (currentAttackData == null || currentAttackData.InfosArray.Length == 0) return;

            foreach (var info in runtimeInfos)
            {
                var startPos = VectorUtilities.PosFromOffSet(pos, info.offset, movement.FacingDirection);

                Gizmos.color = Color.white;
                Gizmos.DrawWireSphere(startPos, 0.2f);

                if (info.randomDirection)
                {
                    Gizmos.color = Color.red;
                    float angle = VectorUtilities.AngleFromVector2(info.direction, movement.FacingDirection);

                    var posA = (Vector2)(Quaternion.Euler(0, 0, info.maxAngle + angle) * Vector2.right);
                    var posB = (Vector2)(Quaternion.Euler(0, 0, info.minAngle + angle) * Vector2.right);

                    Gizmos.DrawLine(startPos, startPos + (Vector3)posA * 3f);
                    Gizmos.DrawLine(startPos, startPos + (Vector3)posB * 3f);
                }
            }
        }
    }
}
