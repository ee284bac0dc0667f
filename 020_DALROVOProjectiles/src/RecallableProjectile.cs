/*
 * Runs a throw-and-recall cycle in three phases. Outbound lasts while other movement carries the
 * projectile; it becomes Retained after travelling OutboundDistance, hitting a platform layer or
 * being attached to a target. After TryRecall it is Returning, steering itself back to its core,
 * and ProjectileMovement yields through OwnsMovement. Each retain and recall stops and freezes the
 * body and raises ProjectileCanDamageEvent with false. While returning it box-casts each step,
 * damaging each core once per recall. A lifetime timer, leaving the room, losing the owner core or
 * reaching ArrivalRadius disables it.
 */
using System.Collections.Generic;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    public sealed class RecallableProjectile : ProjectileComponent<RecallableProjectileData>, IRecallableProjectile
    {
        private Core attachedCore;
        private Vector3 localAttachment;
        private Vector3 lastPosition;
        /// <summary>
        /// This set holds the cores already damaged during the current return, so each one is hit
        /// at most once; it is cleared on enable, on recall and on disable.
        /// </summary>
        private readonly HashSet<Core> returnHits = new();
        private float distance;
        private float elapsed;
        private ProjectileDamage damage;

        public ProjectileRecallPhase Phase { get; private set; }
        public string RecallGroup => data.Group;
        /// <summary>
        /// This is true while Retained or Returning, which makes ProjectileMovement skip its
        /// FixedUpdate.
        /// </summary>
        public bool OwnsMovement => isActiveAndEnabled && Phase != ProjectileRecallPhase.Outbound;

        protected override void HandleEnable()
        {
            Phase = ProjectileRecallPhase.Outbound;
            elapsed = distance = 0f;
            lastPosition = transform.position;
            returnHits.Clear();
            damage = GetComponent<ProjectileDamage>();
            SubjectEvent<ProjectileOnAfterHitEvent, Projectile, ProjectileHitContext>.Register(projectile, AfterHit);
            POBSceneManager.OnExitRoom += ExitRoom;
            // A non-null validation message is logged with the data asset's name, and the
            // projectile is disabled right away.
            string validationError = data.Validate(projectileDataSo);
            if (validationError != null)
            {
                Debug.LogError($"[RecallableProjectile] {projectileDataSo.name}: {validationError}");
                projectile.Disable();
            }
        }
        protected override void HandleDisable()
        {
            Detach();
            SubjectEvent<ProjectileOnAfterHitEvent, Projectile, ProjectileHitContext>.Unregister(projectile, AfterHit);
            POBSceneManager.OnExitRoom -= ExitRoom;
            returnHits.Clear();
        }
        private void ExitRoom() => projectile.Disable();

        /// <summary>
        /// This returns false without changing anything unless the projectile is enabled, Outbound,
        /// set to AttachToTarget and given an active target. The local attachment point is taken
        /// after Retain has moved the projectile onto the given position.
        /// </summary>
        public bool RetainOnTarget(Core target, Vector3 position)
        {
            if (!isActiveAndEnabled || Phase != ProjectileRecallPhase.Outbound ||
                data.Retention != ProjectileRetentionMode.AttachToTarget ||
                !target || !target.isActiveAndEnabled)
                return false;
            Retain(position);
            attachedCore = target;
            localAttachment = target.transform.InverseTransformPoint(transform.position);
            // If the target core is disabled, this drops the link and the projectile stays
            // Retained where it was last placed.
            attachedCore.Disable += AttachmentLost;
            return true;
        }
        private void AttachmentLost() => Detach();
        private void Detach()
        {
            // The handler is removed only while the core reference is still alive; the field is
            // cleared either way.
            if (attachedCore) attachedCore.Disable -= AttachmentLost;
            attachedCore = null;
        }
        private void Retain(Vector3 position)
        {
            Phase = ProjectileRecallPhase.Retained;
            HitboxUpdater.RemovePendingHits(projectile);
            rb.velocity = Vector2.zero;
            rb.angularVelocity = 0f;
            rb.gravityScale = 0f;
            rb.bodyType = RigidbodyType2D.Kinematic;
            // Only x and y come from the given point; the current z is kept.
            position.z = transform.position.z;
            transform.position = position;
            SubjectEvent<ProjectileCanDamageEvent, Projectile, bool>.Trigger(projectile, false);
        }
        /// <summary>
        /// Only the first hit on a platform layer retains the projectile, at that hit point; hits
        /// on other layers leave it Outbound.
        /// </summary>
        private void AfterHit(ProjectileHitContext context)
        {
            if (Phase != ProjectileRecallPhase.Outbound || projectile.isDisable)
                return;
            for (int index = 0; index < context.Count; index++)
            {
                RaycastHit2D hit = context.Hits[index];
                if (LayerMaskUtilities.IsLayerInLayerMask(hit, CollisionSenses.PlatformLayer))
                {
                    Retain(hit.point);
                    return;
                }
            }
        }

        /// <summary>
        /// Recall works from Outbound or Retained, while a repeat during Returning returns false.
        /// The attached core is read before Detach clears it, so extraction damage can still target
        /// it, aimed from the projectile toward the owner.
        /// </summary>
        public bool TryRecall()
        {
            if (!isActiveAndEnabled || projectile.isDisable || Phase == ProjectileRecallPhase.Returning || !core || !core.isActiveAndEnabled)
                return false;
            Core owner = attachedCore;
            Detach();
            Phase = ProjectileRecallPhase.Returning;
            HitboxUpdater.RemovePendingHits(projectile);
            rb.velocity = Vector2.zero;
            rb.angularVelocity = 0f;
            rb.gravityScale = 0f;
            rb.bodyType = RigidbodyType2D.Kinematic;
            projectile.DamageList.Clear();
            returnHits.Clear();
            SubjectEvent<ProjectileCanDamageEvent, Projectile, bool>.Trigger(projectile, false);
            if (owner && owner.isActiveAndEnabled && (data.RecallDamage & ProjectileRecallDamage.Extraction) != 0)
                damage?.DealRecallDamage(owner, transform.position, ((Vector2)(core.transform.position - transform.position)).normalized);
            return true;
        }

        private void FixedUpdate()
        {
            // A zero delta time, as during a time stop, pauses the lifetime, distance and return
            // motion together.
            if (projectile.isDisable || ProjectileFixedDeltaTime <= 0f) return;
            elapsed += ProjectileFixedDeltaTime;
            // The lifetime covers all phases, so a projectile left Retained too long disappears
            // without being recalled.
            if (elapsed >= data.Lifetime) { projectile.Disable(); return; }
            if (Phase == ProjectileRecallPhase.Outbound)
            {
                // Distance is summed step by step, so a bent path counts its full length; three
                // steps of 2 units reach an OutboundDistance of 6.
                distance += Vector2.Distance(lastPosition, transform.position);
                lastPosition = transform.position;
                if (distance >= data.OutboundDistance) Retain(transform.position);
                return;
            }
            if (Phase != ProjectileRecallPhase.Returning) return;
            if (!core || !core.isActiveAndEnabled) { projectile.Disable(); return; }
            Vector3 target = core.TryGetCoreComponent<DamageReceiver>(out DamageReceiver receiver)
                ? receiver.Position : core.transform.position;
            target.z = transform.position.z;
            Vector3 current = transform.position;
            // MoveTowards never overshoots: ReturnSpeed 20 with a delta time of 0.02 moves at most
            // 0.4 units per step.
            Vector3 next = Vector3.MoveTowards(current, target, data.ReturnSpeed * ProjectileFixedDeltaTime);
            Vector2 delta = next - current;
            if (delta.sqrMagnitude > 0f)
            {
                // The generation is captured before the sweep; if the damage it deals disables the
                // projectile or it is spawned again, this step ends without moving it.
                int generation = projectile.SpawnGeneration;
                transform.right = delta.normalized;
                SweepReturn(current, delta);
                if (projectile.isDisable || projectile.SpawnGeneration != generation)
                    return;
                transform.position = next;
            }
            // The arrival check runs even when no step was taken, so a projectile already within
            // the radius disables at once.
            if (Vector2.Distance(next, target) <= data.ArrivalRadius) projectile.Disable();
        }

        /// <summary>
        /// Following in LateUpdate places the projectile after the target's own movement this
        /// frame, including its rotation through the stored local point.
        /// </summary>
        private void LateUpdate()
        {
            if (Phase != ProjectileRecallPhase.Retained || !attachedCore) return;
            if (!attachedCore.isActiveAndEnabled) { AttachmentLost(); return; }
            Vector3 attached = attachedCore.transform.TransformPoint(localAttachment);
            attached.z = transform.position.z;
            transform.position = attached;
        }

        private void SweepReturn(Vector3 from, Vector2 delta)
        {
            // The sweep runs only when the ReturnPath flag is set and a ProjectileDamage component
            // exists.
            if ((data.RecallDamage & ProjectileRecallDamage.ReturnPath) == 0 || !damage) return;
            HitboxData hitbox = projectileDataSo.GetComponentData<HitboxData>();
            // This uses the hitbox in world space, replaced by the dynamically scaled box when a
            // Hitbox scale applies.
            hitbox.GetWorldBox(transform, out Vector2 center, out Vector2 size);
            if (projectile.TryGetDynamicScale(
                    ProjectileDynamicScaleTargets.Hitbox,
                    out float scaleMultiplier,
                    out bool scalePosition))
            {
                hitbox.GetWorldBox(
                    transform,
                    scaleMultiplier,
                    scalePosition,
                    out center,
                    out size);
            }

            // The box is rotated by the projectile's z angle and cast along this step's movement,
            // limited to the layers the projectile can damage.
            RaycastHit2D[] results = Physics2D.BoxCastAll(
                center, size, transform.eulerAngles.z, delta.normalized, delta.magnitude, (int)projectile.WhatCanDamage);
            int generation = projectile.SpawnGeneration;
            foreach (RaycastHit2D result in results)
            {
                Core hit = PhysicUtilities.GetCore(result);
                // When Add returns false for a core already hit during this return, that core is
                // skipped.
                if (!hit || !hit.isActiveAndEnabled || !returnHits.Add(hit)) continue;
                damage.DealRecallDamage(hit, from, delta.normalized);
                if (projectile.isDisable || projectile.SpawnGeneration != generation)
                    return;
            }
        }
    }
}
