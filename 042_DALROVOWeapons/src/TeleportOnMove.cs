/*
 * Teleports the owner next to a target across a pair of animation events. OnTeleport(true) picks a
 * target, either the core's current target or the closest unvisited damageable collider in a range
 * box with a clear line, and fades the body and weapon out. OnTeleport(false) moves the root to a
 * safe spot by that target, optionally faces it, fades back in and advances to the next
 * TeleportInfo. Targets picked in range are remembered for the rest of the attack, so later
 * teleports go elsewhere.
 */
namespace DALROVO.Weapons
{
    using System;
    using System.Collections.Generic;
    using DALROVO.CoreSystem;
    using DALROVO.Utilities;
    using DG.Tweening;
    using UnityEngine;

    public class TeleportOnMove : WeaponComponent<TeleportOnMoveData, TeleportData>
    {
        /// <summary>
        /// Colliders already picked during this attack; cleared on enter.
        /// </summary>
        private readonly HashSet<Collider2D> history = new HashSet<Collider2D>();
        private Tweener baseFadeTween;
        private Tweener weaponFadeTween;
        private Core currentTarget;
        /// <summary>
        /// Counts finished teleports in this attack, which selects the TeleportInfo that applies.
        /// </summary>
        private int infoIndex = 0;

        /// <summary>
        /// Clamps to the last entry: with 2 Infos, the third and later teleports reuse Infos[1].
        /// With no Infos the index is -1, so info must not be read before checking Length.
        /// </summary>
        private int index => this.infoIndex < this.currentAttackData.Infos.Length ? this.infoIndex : this.currentAttackData.Infos.Length - 1;
        private TeleportInfo info => this.currentAttackData.Infos[this.index];

        protected override void HandleEnable()
        {
            this.animationEventHandler.OnTeleport += this.Teleport;
        }

        protected override void HandleDisable()
        {
            this.animationEventHandler.OnTeleport -= this.Teleport;
        }

        protected override void HandleEnter()
        {
            this.currentTarget = null;
            this.ResetMat();
            this.history.Clear();
            this.infoIndex = 0;
        }

        protected override void HandleExit()
        {
            base.HandleExit();
            this.ResetMat();
        }

        /// <summary>
        /// Kills any running fade and sets Fade straight back to 1 on both renderers, so a new
        /// teleport or an exit never leaves the owner invisible.
        /// </summary>
        private void ResetMat()
        {
            if (this.baseFadeTween != null && this.baseFadeTween.IsActive())
            {
                this.baseFadeTween.Kill();
            }

            if (this.weaponFadeTween != null && this.weaponFadeTween.IsActive())
            {
                this.weaponFadeTween.Kill();
            }

            this.baseFadeTween = null;
            this.weaponFadeTween = null;
            MaterialUtilities.UpdateFloatProperty(this.baseRenderer, this.core.RootPropBlock, ShaderID.Fade, 1f);
            MaterialUtilities.UpdateFloatProperty(this.weaponRender, this.core.RootPropBlock, ShaderID.Fade, 1f);
        }

        private void Teleport(bool value)
        {
            if (value)
            {
                this.TryTeleport();
            }
            else
            {
                // Each finish event advances infoIndex whether or not the owner actually moved.
                this.TeleportFinish();
                this.currentTarget = null;
                this.infoIndex++;
            }
        }

        private void TryTeleport()
        {
            // The Length check must come first, because info indexes Infos[-1] when the array is
            // empty.
            if (this.currentAttackData.Infos.Length == 0 || this.info.Enable == false)
            {
                return;
            }

            var target = this.core.CurrentTargetCore;
            var info = this.info;

            // UseCoreTarget prefers the core's current target when it is set and active, skipping
            // the range search and the history.
            if (info.UseCoreTarget && target && target.gameObject.activeInHierarchy)
            {
                this.TeleportToTarget(target);
                return;
            }

            // Range.position is applied relative to this transform using the facing direction, and
            // the box is rotated by this transform's z angle.
            var center = this.transform.position.PosFromOffSet(info.Range.position, this.movement.FacingDirection);
            var detected = center.OverlapBox(info.Range.size, this.transform.eulerAngles.z, this.collisionSenses.WhatCanDamage, out int count);

            Collider2D closestDetected = null;
            float closestSqrMag = Mathf.Infinity;
            // Keeps the nearest collider by squared distance to the box center, ignoring any
            // already in history.
            for (int i = 0; i < count; i++)
            {
                var col = detected[i];
                if (this.history.Contains(col))
                {
                    continue;
                }

                float sqrMag = (col.transform.position - center).sqrMagnitude;
                if (sqrMag >= closestSqrMag)
                {
                    continue;
                }

                closestDetected = col;
                closestSqrMag = sqrMag;
            }

            if (closestDetected == null)
            {
                return;
            }

            // The teleport happens only when nothing on the air platform layer lies between the
            // box center and the candidate.
            if (PhysicUtilities.Linecast(center, closestDetected.transform.position, CollisionSenses.AirPlatformLayer) == false)
            {
                this.TeleportToTarget(closestDetected.transform.GetCore());
            }

            // The candidate is remembered even when the line was blocked, so it is not tried again
            // during this attack.
            this.history.Add(closestDetected);
        }

        private void TeleportToTarget(Core target)
        {
            this.currentTarget = target;
            this.ResetMat();
            // Fade goes from 1 to 0 over EffectsDuration. TeleportFinish plays these tweens
            // backwards so the owner reappears.
            MaterialUtilities.StartFloatTween(ref this.baseFadeTween, this.baseRenderer, this.core.RootPropBlock, ShaderID.Fade, 1f, 0f, this.info.EffectsDuration, false, false);
            MaterialUtilities.StartFloatTween(ref this.weaponFadeTween, this.weaponRender, this.core.RootPropBlock, ShaderID.Fade, 1f, 0f, this.info.EffectsDuration, false, false);
        }

        private void TeleportFinish()
        {
            if (this.currentTarget)
            {
                var targetMovement = this.currentTarget.GetCoreComponent<Movement>();
                // Uses the target's facing when it has a Movement component, otherwise the
                // owner's, when placing the offset.
                int facingDirection = targetMovement ? targetMovement.FacingDirection : this.movement.FacingDirection;
                Vector2 targetPos = this.currentTarget.Position;
                Vector2 safeSpotOffset = this.info.Offset;
                var (colliderSize, colliderOffset) = this.collisionSenses.GetColliderConfig();
                var cameraManager = PersistentSingleton<CameraManager>.Instance;
                // The search tests the owner's collider size, offset and scale against solid
                // platforms and the NPC and Damageable layers. It passes the camera's active
                // gameplay boundary when a camera manager exists.
                var safeSpotConfig = new TeleportSafePositionOptions(
                    GetTeleportBlockingMask(),
                    colliderSize,
                    colliderOffset,
                    this.collisionSenses.Coll.transform.lossyScale,
                    true,
                    cameraManager ? cameraManager.ActiveGameplayBoundary : null,
                    CollisionSenses.SolidPlatformLayer);

                if (TeleportUtility.TryGetSafePosition2D(targetPos, safeSpotOffset, facingDirection, safeSpotConfig, out var spot))
                {
                    var root = this.core.Root.transform;
                    var rootPos = root.position;
                    // Only x and y are replaced, keeping the root's z.
                    rootPos.x = spot.x;
                    rootPos.y = spot.y;
                    root.position = rootPos;

                    if (this.info.FlipToTarget)
                    {
                        // Faces toward the target: a spot at x 5 with the target at x 3 gives -1,
                        // facing toward lower x.
                        int newFacing = spot.x > targetPos.x ? -1 : 1;
                        this.movement.CheckIfShouldFlip(newFacing);
                    }
                }
                else
                {
                    // On failure the owner stays where it is, yet the fade still reverses below.
                    Debug.LogWarning($"[TeleportOnMove] Safe spot search failed; teleport canceled. target={this.currentTarget.name} targetPos={targetPos} offset={safeSpotOffset}");
                }
            }

            // Reversing returns Fade toward 1 only if the tween is still active. Otherwise
            // ResetMat on the next enter or exit restores it.
            if (this.baseFadeTween != null && this.baseFadeTween.IsActive())
            {
                this.baseFadeTween.PlayBackwards();
            }

            if (this.weaponFadeTween != null && this.weaponFadeTween.IsActive())
            {
                this.weaponFadeTween.PlayBackwards();
            }
        }

        /// <summary>
        /// Solid platforms plus the NPC and Damageable layers count as blocking for a candidate
        /// spot.
        /// </summary>
        private static LayerMask GetTeleportBlockingMask()
        {
            return CollisionSenses.SolidPlatformLayer | LayerMask.GetMask("NPC", "Damageable");
        }
    }
}
