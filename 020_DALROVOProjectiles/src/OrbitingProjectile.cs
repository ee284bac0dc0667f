/*
 * Moves a projectile around its owner's damage position on an ellipse and damages targets its path
 * sweeps through, until it expires or a matching weapon action hands it to TwinBladeFlight. Enable
 * reads the slot angle from the projectile's rotation and uses a static registry to expire older
 * orbiters with the same owner, group and slot, then subscribes to weapon actions and the
 * penetration query. Each frame, Advance either carries out a requested release or steps the orbit
 * in small sub-steps. Each sub-step is circle-cast, and hits are queued through HitboxUpdater with
 * a per-target cooldown. Release and expiry both leave the registry and drop the weapon-action
 * subscription before motion changes hands.
 */
using System.Collections.Generic;
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// 绕武器拥有者运动，并通过既有 TwinBladeFlight 发射。
    /// 本类不读取输入状态；发射方向取自拥有者的朝向。
    /// </summary>
    public sealed class OrbitingProjectile : ProjectileComponent<OrbitingProjectileData>
    {
        /// <summary>
        /// Registry of live orbiters across all owners; cleared on subsystem registration so
        /// entries do not survive into a new play session.
        /// </summary>
        private static readonly List<OrbitingProjectile> active = new List<OrbitingProjectile>();
        private readonly List<RaycastHit2D> contacts = new List<RaycastHit2D>(16);
        /// <summary>
        /// Per-sweep set, so a target with several colliders is judged once per cast.
        /// </summary>
        private readonly HashSet<Core> evaluated = new HashSet<Core>();
        /// <summary>
        /// Orbit-elapsed time at which each target can be hit again.
        /// </summary>
        private readonly Dictionary<Core, float> nextHit = new Dictionary<Core, float>();
        /// <summary>
        /// One-element buffer reused for every queued hit.
        /// </summary>
        private readonly RaycastHit2D[] pending = new RaycastHit2D[1];
        private IGameplayClock clock;
        private TwinBladeFlight flight;
        private Core owner;
        /// <summary>
        /// Spawn generation captured at enable; if the projectile is respawned, Advance and
        /// RequestRelease stop acting for this activation.
        /// </summary>
        private int generation;
        private float elapsed;
        private float angle;
        private float slotAngle;
        private Vector2 lastCenter;
        private bool releaseRequested;
        private Vector2 releaseDirection;
        public bool IsOrbiting { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { active.Clear(); }

        protected override void HandleEnable()
        {
            owner = core;
            generation = projectile.SpawnGeneration;
            if (clock == null) clock = ProjectileClock;
            flight = GetComponent<TwinBladeFlight>();
            elapsed = 0f; nextHit.Clear();
            releaseRequested = false;
            // Slot angle taken from the projectile's facing and wrapped to 0..360; a right vector
            // of (0, 1) gives 90.
            slotAngle = Mathf.Repeat(Mathf.Atan2(transform.right.y, transform.right.x) * Mathf.Rad2Deg, 360f);
            angle = slotAngle;
            IsOrbiting = true;
            // The orbit drives the transform directly, so the body's velocity is zeroed.
            SetVelocity(Vector2.zero);

            // 同一拥有者、同组且占用同一槽位角度的旧剑先失效。
            for (int i = active.Count - 1; i >= 0; i--)
            {
                OrbitingProjectile previous = active[i];
                if (!previous) { active.RemoveAt(i); continue; }
                // Slots within 1 degree count as the same; 359.5 and 0.2 differ by 0.7 through
                // DeltaAngle, so the older one expires.
                if (previous != this && previous.IsOrbiting && previous.owner == owner &&
                    previous.data.Group == data.Group &&
                    Mathf.Abs(Mathf.DeltaAngle(previous.slotAngle, slotAngle)) < 1f)
                    previous.Expire();
            }

            // Remove then Add keeps exactly one entry for this instance, at the end.
            active.Remove(this); active.Add(this);
            // Seeding lastCenter stops the first Advance from seeing a jump.
            lastCenter = Center;
            transform.position = (Vector3)OrbitPoint(lastCenter, angle);
            // The penetration query is answered true while orbiting.
            CanProjectilePenetration.Register(projectile, ContinueOrbit);
            WeaponRuntimeActionEvent.Register(owner, OnWeaponAction);
        }

        protected override void HandleDisable()
        {
            IsOrbiting = false;
            releaseRequested = false;
            active.Remove(this);
            WeaponRuntimeActionEvent.Unregister(owner, OnWeaponAction);
            CanProjectilePenetration.Unregister(projectile, ContinueOrbit);
            HitboxUpdater.RemovePendingHits(projectile);
            contacts.Clear(); evaluated.Clear(); nextHit.Clear();
            pending[0] = default; owner = null;
        }

        private bool ContinueOrbit() { return true; }

        private Vector2 Center
        {
            get { return (Vector2)owner.DamagePosition + data.CenterOffset; }
        }

        private Vector2 OrbitPoint(Vector2 center, float degrees)
        {
            // Radius is the horizontal semi-axis and height the vertical one: radius 2, height 1
            // at 90 degrees gives center + (0, 1).
            float rad = degrees * Mathf.Deg2Rad;
            return center + new Vector2(Mathf.Cos(rad) * data.ResolvedRadius,
                                        Mathf.Sin(rad) * data.ResolvedHeight);
        }

        // 只响应拥有者武器在指定状态下的动作。
        private void OnWeaponAction(WeaponRuntimeContext context)
        {
            // Accepts only the owner's weapon in a listed state; an empty ReleaseWeaponId accepts
            // any weapon ID.
            if (!IsOrbiting || context.OwnerCore != owner || context.Weapon == null || !context.WeaponData ||
                data.ReleaseStates == null || !data.ReleaseStates.Contains(context.Weapon.CurrentState) ||
                (!string.IsNullOrEmpty(data.ReleaseWeaponId) && context.WeaponData.ID != data.ReleaseWeaponId))
                return;

            // Without a Movement component the release goes to the right.
            int facing = owner.TryGetCoreComponent(out Movement movement) ? movement.FacingDirection : 1;
            RequestRelease(Vector2.right * facing);
        }

        internal bool RequestRelease(Vector2 direction)
        {
            // Refuses duplicate requests and projectiles that are disabled or respawned.
            if (!IsOrbiting || releaseRequested || projectile.isDisable || projectile.SpawnGeneration != generation)
                return false;

            // 先记录方向，下一次推进时再切换到飞行。
            releaseDirection = direction;
            releaseRequested = true;
            return true;
        }

        /// <summary>
        /// Runs on the projectile clock's delta.
        /// </summary>
        private void Update() { Advance(clock.DeltaTime); }

        internal void Advance(float dt)
        {
            // NaN, infinite or non-positive steps are ignored, as are frames where the projectile
            // cannot damage.
            if (!IsOrbiting || dt <= 0f || float.IsNaN(dt) || float.IsInfinity(dt) ||
                !canDamage || projectile.isDisable || projectile.SpawnGeneration != generation) return;
            // A missing or inactive owner ends the orbit.
            if (!owner || !owner.gameObject.activeInHierarchy) { Expire(); return; }

            if (releaseRequested)
            {
                // Without an active TwinBladeFlight the projectile expires instead of launching.
                flight = flight ? flight : GetComponent<TwinBladeFlight>();
                if (!flight || !flight.isActiveAndEnabled) { Expire(); return; }

                // 先撤销轨道所有权，再进入飞行，保证同一组件不会竞争两套运动。
                IsOrbiting = false; active.Remove(this);
                WeaponRuntimeActionEvent.Unregister(owner, OnWeaponAction);
                CanProjectilePenetration.Unregister(projectile, ContinueOrbit);
                HitboxUpdater.RemovePendingHits(projectile); nextHit.Clear();
                flight.LaunchFromOrbit(releaseDirection);
                return;
            }

            // Lifetime is counted only while orbiting.
            elapsed += dt;
            if (elapsed >= data.ResolvedDuration) { Expire(); return; }

            Vector2 center = Center;
            // If the center moved more than one diameter since last frame, the sweep is skipped,
            // so the jump path deals no damage.
            bool teleport = Vector2.Distance(lastCenter, center) > data.ResolvedRadius * 2f;
            // One sub-step per 10 ms, clamped to 1..64: dt 0.033 gives 4 steps and dt 1 gives 64.
            int steps = Mathf.Clamp(Mathf.CeilToInt(dt / 0.01f), 1, 64);
            for (int s = 0; s < steps; s++)
            {
                Vector2 oldPosition = transform.position;
                // Each sub-step adds an equal share of the angle while the center is interpolated
                // from last frame's center.
                angle = Mathf.Repeat(angle + data.AngularSpeed * dt / steps, 360f);
                Vector2 stepCenter = Vector2.Lerp(lastCenter, center, (s + 1f) / steps);
                Vector2 position = OrbitPoint(stepCenter, angle);
                transform.position = (Vector3)position;
                if (!teleport) Sweep(oldPosition, position);
            }
            lastCenter = center;
            // The sprite spins 720 degrees per second, separate from the orbit.
            if (sr) sr.transform.Rotate(0f, 0f, -720f * dt);
        }

        private void Sweep(Vector2 from, Vector2 to)
        {
            // Uses the global trigger setting and the projectile's damage mask.
            ContactFilter2D filter = new ContactFilter2D { useTriggers = Physics2D.queriesHitTriggers };
            filter.SetLayerMask(projectile.WhatCanDamage);
            Vector2 motion = to - from;
            // A zero-length move falls back to a right direction so the cast still has a valid
            // direction.
            Vector2 dir = motion.sqrMagnitude > 0.00001f ? motion.normalized : Vector2.right;
            contacts.Clear(); evaluated.Clear();
            Physics2D.CircleCast(from, data.ResolvedHitRadius, dir, filter, contacts, motion.magnitude);
            foreach (RaycastHit2D hit in contacts)
            {
                Core target = PhysicUtilities.GetCore(hit);
                // Skips the owner, untargetable, inactive or already-judged targets.
                if (!target || target == owner || !target.IsCombatTargetable || !target.CanReceiveDamage ||
                    !target.gameObject.activeInHierarchy || !evaluated.Add(target)) continue;
                // Targets still inside their cooldown are skipped.
                if (nextHit.TryGetValue(target, out float ready) && elapsed < ready) continue;
                // 拥有者与目标之间若有实心平台，本次不结算。
                if (Physics2D.Linecast(Center, (Vector2)target.DamagePosition,
                    (int)CollisionSenses.SolidPlatformLayer).collider) continue;
                // Cooldown starts when the hit is queued, not when it lands.
                nextHit[target] = elapsed + data.ResolvedHitInterval;
                // Earlier DamageList entries for this target are removed so the queued hit is not
                // treated as a repeat.
                for (int i = projectile.DamageList.Count - 1; i >= 0; i--)
                    if (projectile.DamageList[i] && PhysicUtilities.GetCore(projectile.DamageList[i]) == target)
                        projectile.DamageList.RemoveAt(i);
                pending[0] = hit;
                HitboxUpdater.EnqueueHit(projectile, pending, 1, dir);
            }
        }

        private void Expire()
        {
            // Unlike a release, the penetration handler is left registered here; HandleDisable
            // unregisters it.
            IsOrbiting = false; active.Remove(this);
            WeaponRuntimeActionEvent.Unregister(owner, OnWeaponAction);
            HitboxUpdater.RemovePendingHits(projectile);
            projectile.Disable();
        }
    }

    [System.Serializable]
    public sealed class OrbitingProjectileData : ProjectileComponentData<OrbitingProjectile>
    {
        [field: SerializeField] public string Group { get; private set; }
        [field: SerializeField] public float Radius { get; private set; }
        [field: SerializeField] public float Height { get; private set; }
        [field: SerializeField] public Vector2 CenterOffset { get; private set; }
        [field: SerializeField] public float AngularSpeed { get; private set; }
        [field: SerializeField] public float Duration { get; private set; }
        [field: SerializeField] public float HitRadius { get; private set; }
        [field: SerializeField] public float HitInterval { get; private set; }
        [field: SerializeField] public string ReleaseWeaponId { get; private set; }
        [field: SerializeField] public System.Collections.Generic.List<WeaponStateType> ReleaseStates { get; private set; }
        public override int GetOrder() { return -1; }
        /// <summary>
        /// Clamped ranges mean zero data still produces a usable orbit: radius 0 becomes 0.2,
        /// height 0 becomes 0.1.
        /// </summary>
        internal float ResolvedRadius { get { return Mathf.Clamp(Radius, .2f, 10f); } }
        internal float ResolvedHeight { get { return Mathf.Clamp(Height, .1f, 10f); } }
        /// <summary>
        /// Duration is clamped to 0.1..60 seconds, hit radius to 0.01..1, and hit interval to
        /// 0.05..10.
        /// </summary>
        internal float ResolvedDuration { get { return Mathf.Clamp(Duration, .1f, 60f); } }
        internal float ResolvedHitRadius { get { return Mathf.Clamp(HitRadius, .01f, 1f); } }
        internal float ResolvedHitInterval { get { return Mathf.Clamp(HitInterval, .05f, 10f); } }
    }
}
