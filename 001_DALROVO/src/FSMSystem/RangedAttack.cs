/*
 * Fires rounds of projectiles on animation events. Each AttackStart spawns the current round,
 * either at once or after Delay via a coroutine that snapshots spawn positions. Anticipation
 * events show telegraphs: pooled particles at offsets or at the target, and, when
 * AnticipationLaser is on, pooled line or cone warnings. Those warnings are built from the round's
 * spawn infos and re-aimed through a geometry callback. Warning entries carry the pool lease
 * captured at spawn, and anticipationVersion lets a delayed spawn clear only the warnings it owns.
 * Spawned projectiles receive a modifier carrying the current target.
 */
using System.Collections;
using System.Collections.Generic;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Projectiles;
using DALROVO.Summon;
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.FSMSystem
{
    public class RangedAttack : StateComponent<RangedAttackData>
    {
        private Transform currentTarget => core.CurrentTarget;
        /// <summary>
        /// Rounds advance with each AttackStart, and once the last round is reached it repeats.
        /// </summary>
        private int index => Mathf.Min(actionCount, data.InfoArray.Length - 1);
        private int actionCount;
        private bool anticipate;
        private AccessibleTargetModifier targetModifier = new AccessibleTargetModifier();
        private List<GameObject> anticipationParticles = new List<GameObject>();
        private ProjectileSpawnInfo[] anticipatedInfos;
        private Vector3[] anticipatedSpawnBases;
        /// <summary>
        /// Each entry holds the telegraph, the pool lease captured at spawn, the spawn-info index,
        /// the position corner variant, the boundary (0 = min angle, 1 = max angle), and whether it
        /// is drawn as a cone.
        /// </summary>
        private readonly List<(AttackTelegraph instance, int lease, int info, int corner, int boundary, bool cone)> warnings
            = new List<(AttackTelegraph, int, int, int, int, bool)>();
        private IGameplayClock warningClock;
        /// <summary>
        /// Created once in SetReference and handed to every telegraph, which calls it to refresh
        /// geometry.
        /// </summary>
        private System.Action updateWarningGeometry;
        private AttackTelegraphConfig visualConfig;
        /// <summary>
        /// Bumped on every EnableWarning call, so a delayed spawn can tell whether its warnings
        /// were replaced meanwhile.
        /// </summary>
        private int anticipationVersion;

        // Summon 支持
        private ISummonRuntimeHandle summonComponent;
        private bool isFloatingSummon;

        protected override void SetReference()
        {
            SummonRuntime.TryGetHandle(core, out summonComponent);
            isFloatingSummon = summonComponent != null && summonComponent.IsFloating;
            warningClock = GameplayClock.For(core);
            updateWarningGeometry = UpdateWarnings;
        }




        private bool TryGetCurrentTargetPosition(out Vector3 position)
        {
            return core.TryGetCurrentTargetDamagePosition(out position);
        }
        /// <summary>
        /// Clearing warnings first removes any left from an earlier run. The Changed subscription
        /// rebuilds the telegraphs when the overrides change.
        /// </summary>
        public override void OnEnter()
        {
            EnableWarning(false);
            actionCount = 0;

            core.SetAnimSpeed(stats.AttackSpeed);
            SubjectEvent<ProjectileSpawnEvent, Core, Projectile>.Register(core, SendModifiersToProjectiles);
            AttackTelegraphOverrides.Changed += RefreshAnticipationPresentation;
        }

        /// <summary>
        /// Mirrors OnEnter's registrations. The root rotation is reset only for non-floating
        /// bodies.
        /// </summary>
        public override void OnExit()
        {
            SubjectEvent<ProjectileSpawnEvent, Core, Projectile>.Unregister(core, SendModifiersToProjectiles);
            AttackTelegraphOverrides.Changed -= RefreshAnticipationPresentation;
            EnableWarning(false);
            if (!isFloatingSummon) { core.Root.transform.rotation = Quaternion.identity; }
        }

        public override void OnPhysicsUpdate()
        {
            // 飘浮 Summon 瞄准：通过 ISummonRuntimeHandle 独立处理
            if (isFloatingSummon)
            {
                summonComponent.UpdateFloatingRotation(Vector3.zero);
            }
        }



        public override void OnAnimationEvent(AnimationEventType animationEventType)
        {
            if (animationEventType == AnimationEventType.AttackStart)
            {
                // Only Delay 0 spawns at once and only a positive Delay schedules a spawn, so a
                // negative Delay spawns nothing while the round counter still advances.
                if (data.Delay == 0)
                {
                    SpawnProjectiles();
                }
                if (data.Delay > 0)
                {
                    // StartCoroutine runs the coroutine up to its first yield right away, so it
                    // reads the round index and snapshots positions before actionCount is
                    // incremented.
                    entity.StartCoroutine(DelayedProjectileSpawn());
                }
                // The increment comes after the spawn call, so the immediate round uses the
                // current index and the anticipation below shows the delayed round.
                actionCount++;
                if (data.Delay > 0 && anticipate && data.InfoArray.Length > 0)
                {
                    // actionCount − 1 is the round the coroutine just captured. Its snapshot bases
                    // are already set, so the rebuilt warnings point at the locked positions.
                    anticipatedInfos = data.InfoArray[Mathf.Min(actionCount - 1, data.InfoArray.Length - 1)];
                    RefreshAnticipationPresentation();
                }
            }
            else if (animationEventType == AnimationEventType.Anticipation)
            {
                // Particles from an earlier anticipation are pooled before new ones spawn.
                ReturnParticles();
                if (data.PosAnticipation)
                {
                    var infoArray = data.InfoArray[index];
                    foreach (var info in infoArray)
                    {
                        // Spawns one particle per projectile of the current round at its offset
                        // from the body, mirrored by the facing.
                        anticipationParticles.Add(AssetsManager.Spawn(StateComponent<RangedAttackData>.config.TargetAnticipateParticle, VectorUtilities.PosFromOffSet(core.transform.position, info.offset, movement.FacingDirection)));
                    }
                }
                else if (currentTarget)
                {
                    // Warnings and the target particle appear only when a target exists. Without
                    // AnticipationLaser, EnableWarning leaves the warnings off.
                    EnableWarning(true);
                    if (data.TargetAnticipation && TryGetCurrentTargetPosition(out Vector3 damagePosition))
                    {
                        GameObject particle = AssetsManager.Spawn(
                            StateComponent<RangedAttackData>.config.TargetAnticipateParticle,
                            damagePosition);
                        anticipationParticles.Add(particle);
                    }
                }
            }
        }

        private void SpawnProjectiles()
        {
            // Removes the telegraph before this round fires.
            EnableWarning(false);
            var infoArray = data.InfoArray[index];
            foreach (var info in infoArray)
            {
                Vector3 bias, spawnPos;
                // Falls back to the collision-senses position when the info is not target-placed
                // or no target damage position is available.
                if (info.OntargetPosition && TryGetCurrentTargetPosition(out bias))
                {
                    spawnPos = bias;
                }
                else
                {
                    spawnPos = collisionSenses.Position;
                }
                SpawnWithAim(info, spawnPos);
            }
            ReturnParticles();
        }

        private IEnumerator DelayedProjectileSpawn()
        {
            // Captured before the wait so that the check after it can tell whether a later
            // EnableWarning took over the warnings.
            int warningVersion = anticipationVersion;
            ProjectileSpawnInfo[] infos = data.InfoArray[index];
            Vector3[] positions = new Vector3[infos.Length];
            for (int i = 0; i < infos.Length; i++)
            {
                var info = infos[i];
                Vector3 bias;
                positions[i] = info.OntargetPosition && TryGetCurrentTargetPosition(out bias)
                    ? bias : collisionSenses.Position;
            }
            // Exposes the snapshot so the telegraph geometry uses the same locked positions the
            // projectiles will use.
            anticipatedSpawnBases = positions;
            yield return GameplayClockBinding.WaitForSeconds(GameplayClock.For(core), data.Delay);
            // Example: if a new Anticipation event raises the version during the wait, the newer
            // warnings stay visible and this spawn leaves them alone.
            if (warningVersion == anticipationVersion) EnableWarning(false);
            for (int i = 0; i < infos.Length; i++)
            {
                SpawnWithAim(infos[i], positions[i]);
            }
            ReturnParticles();
        }

        private void SpawnWithAim(ProjectileSpawnInfo info, Vector3 pos)
        {
            // data.AimAtTarget 开启时仅覆盖瞄准。
            if (data.AimAtTarget)
            {
                // The flag can only switch aiming on; when it is off, each info's own setting
                // stands.
                info.AimAtTarget = true;
            }
            POBAssetsUtilities.SpawnProjectile(
                entity,
                core,
                info,
                pos,
                info.direction,
                movement.FacingDirection);
        }

        private void ReturnParticles()
        {
            if (anticipationParticles.Count > 0)
                AssetsManager.ReturnObjectToPool(anticipationParticles);
            anticipationParticles.Clear();
        }

        /// <summary>
        /// One modifier instance is reused: its target list is cleared and refilled with the
        /// current target for each spawned projectile.
        /// </summary>
        private void SendModifiersToProjectiles(Projectile projectile)
        {
            targetModifier.ModifierValue.Clear();
            targetModifier.ModifierValue.Add(currentTarget);
            projectile.AddModifier(targetModifier);
        }

        private void UpdateWarnings()
        {
            // Called from the telegraphs' geometry callback and at the end of a rebuild.
            if (!anticipate) return;
            for (int i = 0; i < warnings.Count; i++)
            {
                var (warning, lease, infoIndex, corner, boundary, cone) = warnings[i];
                // Skips telegraphs that are destroyed or whose lease no longer matches the one
                // recorded when they were spawned.
                if (!warning || !warning.IsLeaseCurrent(lease)) continue;
                if (!TryResolveWarning(
                        infoIndex,
                        corner,
                        boundary,
                        cone,
                        out Vector3 origin,
                        out Vector3 end,
                        out AttackTelegraphEndKind ending,
                        out float angle))
                {
                    // A warning whose geometry cannot be resolved this frame is hidden, not
                    // removed.
                    warning.SetLine(Vector3.zero, Vector3.zero, false);
                    continue;
                }

                if (cone)
                {
                    warning.SetCone(origin, end - origin, visualConfig.DisplayLength, angle, true);
                }
                else
                {
                    warning.SetLine(origin, end, ending);
                }
            }
        }

        private void EnableWarning(bool value)
        {
            anticipationVersion++;
            // Warnings turn on only when requested and AnticipationLaser is set. Clearing the
            // snapshot makes the geometry follow live positions until a delayed spawn sets one.
            anticipate = value && data.AnticipationLaser;
            anticipatedSpawnBases = null;
            anticipatedInfos = anticipate && data.InfoArray.Length > 0 ? data.InfoArray[index] : null;
            RefreshAnticipationPresentation();
        }

        private void RefreshAnticipationPresentation()
        {
            // Existing warnings are always torn down first, so every rebuild starts from an empty
            // list.
            StopAnticipationPresentation();
            if (!anticipate || anticipatedInfos == null || anticipatedInfos.Length == 0)
            {
                return;
            }

            visualConfig = ConfigLoadSingleton<AttackTelegraphConfig>.Current;
            // A missing or unready config leaves no warnings after the teardown above.
            if (!visualConfig || !visualConfig.IsReady)
            {
                return;
            }

            for (int i = 0; i < anticipatedInfos.Length; i++)
            {
                ProjectileSpawnInfo info = anticipatedInfos[i];
                bool corners = info.RandomPosition.x != 0f;
                bool yCorners = info.RandomPosition.y != 0f;
                // Example: RandomPosition (2, 0) gives 2 variants, (2, 3) gives 4, and (0, 0)
                // gives 1.
                int variantCount = (corners ? 2 : 1) * (yCorners ? 2 : 1);
                bool randomized = info.randomDirection && info.minAngle != info.maxAngle;
                // A cone needs the Cone shape, a single position variant, a real angle spread, and
                // a span of at most 360°. Any other case falls back to lines.
                bool cone = data.TelegraphShape == AttackTelegraphShape.Cone
                            && variantCount == 1 && randomized
                            && Mathf.Abs(info.maxAngle - info.minAngle) <= 360f;
                // Randomized lines draw both spread boundaries. For example, a randomized info
                // with RandomPosition (1, 1) gets 4 × 2 = 8 warnings.
                int boundaryCount = randomized && !cone ? 2 : 1;
                for (int v = 0; v < variantCount; v++)
                {
                    for (int boundary = 0; boundary < boundaryCount; boundary++)
                    {
                        // Checking the geometry first avoids spawning a telegraph that could not
                        // be placed.
                        if (!TryResolveWarning(i, v, boundary, cone, out _, out _, out _, out _))
                        {
                            continue;
                        }

                        AttackTelegraph warning = AssetsManager.Spawn(visualConfig.Prefab, core.transform);
                        if (!warning)
                        {
                            continue;
                        }
                        warning.Begin(warningClock, visualConfig, AttackTelegraphOverrides.ResolveStyle(visualConfig));
                        warning.SetGeometryUpdater(updateWarningGeometry);
                        // The lease version is stored so later updates and teardown can ignore a
                        // pooled instance that has since been reused.
                        warnings.Add((warning, warning.LeaseVersion, i, v, boundary, cone));
                    }
                }
            }

            UpdateWarnings();
        }

        private bool TryResolveWarning(
            int infoIndex,
            int corner,
            int boundary,
            bool cone,
            out Vector3 origin,
            out Vector3 end,
            out AttackTelegraphEndKind ending,
            out float angle)
        {
            origin = end = Vector3.zero;
            ending = AttackTelegraphEndKind.Open;
            angle = 0f;
            ProjectileSpawnInfo info = anticipatedInfos[infoIndex];
            Vector3 spawnBase;
            // Snapshot bases come from a pending delayed spawn. An index beyond the snapshot means
            // it belongs to another round.
            if (anticipatedSpawnBases != null)
            {
                if (infoIndex >= anticipatedSpawnBases.Length)
                {
                    return false;
                }
                spawnBase = anticipatedSpawnBases[infoIndex];
            }
            else
            {
                spawnBase = info.OntargetPosition && TryGetCurrentTargetPosition(out Vector3 damagePosition)
                    ? damagePosition
                    : collisionSenses.Position;
            }

            // Bit 0 of the corner picks the x sign. The y sign uses bit 1 when x has spread and
            // bit 0 otherwise. Example with (2, 3): corner 0 gives (−2, −3), 1 gives (2, −3), 2
            // gives (−2, 3), and 3 gives (2, 3).
            bool corners = info.RandomPosition.x != 0f;
            Vector2 randomPosition = new Vector2(
                info.RandomPosition.x * ((corner & 1) == 0 ? -1f : 1f),
                info.RandomPosition.y * ((corner & (corners ? 2 : 1)) == 0 ? -1f : 1f));
            // A cone is centred on the midpoint of the spread, a line boundary takes minAngle or
            // maxAngle, and non-random directions use 0.
            float randomAngle = info.randomDirection
                ? cone
                    ? (info.minAngle + info.maxAngle) * 0.5f
                    : boundary == 0 ? info.minAngle : info.maxAngle
                : 0f;
            Core targetCore = core.CurrentTargetCore;
            // Delay 保留创建判定快照；飞行中的延迟发射重新读取 FacingDirection。
            if (!AttackTelegraph.TryResolveBoundaryLine(
                    info,
                    spawnBase,
                    core.transform.position,
                    movement.FacingDirection,
                    data.AimAtTarget,
                    targetCore ? targetCore.DamagePosition : null,
                    visualConfig.DisplayLength,
                    randomPosition,
                    randomAngle,
                    out origin,
                    out end))
            {
                return false;
            }
            // For cones the angle is the full spread, and it is valid only in (0, 360].
            angle = Mathf.Abs(info.maxAngle - info.minAngle);
            if (cone)
            {
                return angle > 0f && angle <= 360f;
            }
            // Obstacles include whatever this body can damage plus both platform layers. The
            // second mask holds only the platforms.
            LayerMask obstacles = (LayerMask)((int)collisionSenses.WhatCanDamage
                | (int)CollisionSenses.PlatformLayer
                | (int)CollisionSenses.AirPlatformLayer);
            LayerMask senses = (LayerMask)((int)CollisionSenses.PlatformLayer
                | (int)CollisionSenses.AirPlatformLayer);
            AttackTelegraphHitMode mode = AttackTelegraphOverrides.ResolveHitMode(visualConfig);
            // 攻击真实命中；warning 只展示可见终点和结束形态，二者不互相充当范围。
            end = AttackTelegraph.ResolveVisibleEnd(
                origin, end, mode, obstacles, senses, targetCore, out ending);
            return true;
        }

        private void StopAnticipationPresentation()
        {
            // Only instances still holding the recorded lease are cleared and pooled, so an object
            // already reused elsewhere is not touched.
            foreach (var entry in warnings)
            {
                AttackTelegraph instance = entry.instance;
                if (!instance || !instance.IsLeaseCurrent(entry.lease)) continue;
                instance.Clear();
                AssetsManager.ReturnObjectToPool(instance.gameObject, false, true);
            }
            warnings.Clear();
        }
    }
}
