/*
 * Runs the activity system on the GameManager object. It owns the ActivityWorldDriver, turns
 * queued Cores into observers or enemy adapters, and sizes the player observer's radius to the
 * camera view. Registrations arrive through EnqueueRegistration and are processed at most eight
 * per Update. Disable and damage events reach the matching adapter through the core-keyed
 * dictionary. Disabling the world cancels its lifetime token, wakes every adapter and forgets all
 * registrations.
 */
using DALROVO.CoreSystem;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using TelnoLio.Activity;
using TelnoLio.Activity.Unity;

namespace DALROVO.Activity
{
    [DefaultExecutionOrder(-950)]
    public sealed class POBActivityWorld : MonoBehaviour
    {
        /// <summary>
        /// The queue keeps arrival order while the set rejects duplicates; a core removed from the
        /// set is skipped when it is dequeued.
        /// </summary>
        private readonly Queue<Core> pending = new();
        private readonly HashSet<Core> pendingSet = new();
        private readonly Dictionary<Core, POBEntityActivityAdapter> adapters = new();
        private ActivityObserver playerObserver;
        private CancellationTokenSource lifetime;
        public ActivityWorldDriver Driver { get; private set; }
        public POBActivityProfile Profile { get; private set; }
        public bool OptimizationsEnabled { get; set; } = true;
        public int RegisteredEntityCount => adapters.Count;
        /// <summary>
        /// With no live source, a token that is already cancelled is returned, so work tied to the
        /// world stops while it is disabled.
        /// </summary>
        public CancellationToken LifetimeToken => lifetime?.Token ?? new(true);
        public bool IsOptimizationActive => isActiveAndEnabled && OptimizationsEnabled && Profile && Profile.Enabled && (POBSceneManager.CurrentRunMode == GameRunMode.Extraction ? Profile.ExtractionMode : Profile.NormalMode);
        public static bool TryGet(out POBActivityWorld world)
        {
            // Adds the world component to the GameManager if it is missing; this returns false
            // only when there is no GameManager.
            world = null; if (!GameManager.Instance) return false; world = GameManager.Instance.GetComponent<POBActivityWorld>();
            if (!world) world = GameManager.Instance.gameObject.AddComponent<POBActivityWorld>(); return world;
        }
        private void Awake()
        {
            Profile = POBActivityProfile.LoadDefault(); Driver = GetComponent<ActivityWorldDriver>();
            if (!Driver) Driver = gameObject.AddComponent<ActivityWorldDriver>();
            // Creation throttling comes from the profile; without a profile the driver keeps its
            // own settings.
            if (Profile) { Driver.MaxCreationsPerFrame = Profile.MaxCreationsPerFrame; Driver.CreationBudgetMilliseconds = Profile.CreationBudgetMilliseconds; }
        }
        private void OnEnable()
        {
            lifetime = new();
            if (Driver) Driver.enabled = true;
            Core.OnCoreDisable += HandleDisabled; DamageReceiver.OnDamage += HandleDamage;
        }
        private void OnDisable()
        {
            Core.OnCoreDisable -= HandleDisabled; DamageReceiver.OnDamage -= HandleDamage; lifetime?.Cancel(); lifetime?.Dispose(); lifetime = null;
            if (Driver) Driver.enabled = false; pending.Clear(); pendingSet.Clear();
            // Adapters are woken before the map is cleared, so no entity is left reduced or with a
            // culled animator.
            foreach (POBEntityActivityAdapter adapter in adapters.Values) if (adapter) adapter.Wake();
            adapters.Clear();
        }
        public void EnqueueRegistration(Core core) { if (core && pendingSet.Add(core)) pending.Enqueue(core); }
        private void Update()
        {
            Player player = PersistentSingleton<Player>.Instance;
            if (player)
            {
                // Re-resolves the observer whenever the player object changes.
                if (!playerObserver || playerObserver.gameObject != player.gameObject)
                {
                    playerObserver = player.GetComponent<ActivityObserver>(); if (!playerObserver) playerObserver = player.gameObject.AddComponent<ActivityObserver>(); playerObserver.Configure(Driver);
                }
                Camera camera = CameraManager.Instance ? CameraManager.Instance.MainCamera : null;
                if (camera && camera.orthographic)
                {
                    float halfHeight = camera.orthographicSize;
                    // The radius is half the view diagonal plus the 2D camera-to-player offset.
                    // For example, size 5 and aspect 16/9 give 5 × sqrt(1 + 3.16) ≈ 10.2 before
                    // the offset is added.
                    playerObserver.InfluenceRadius = halfHeight * Mathf.Sqrt(1f + camera.aspect * camera.aspect) + Vector2.Distance(camera.transform.position, player.transform.position);
                }
            }
            // Caps work at eight cores per frame, so a large spawn wave is spread over several
            // frames.
            int start = Mathf.Min(8, pending.Count);
            for (int i = 0; i < start; i++)
            {
                // Drops cores that HandleDisabled already removed, as well as destroyed or
                // inactive ones.
                Core core = pending.Dequeue(); if (!pendingSet.Remove(core) || !core || !core.Root || !core.gameObject.activeInHierarchy) continue;
                // Friendly, non-neutral cores become observers with a fixed 20-unit radius.
                if (core.IsFriendly && core.EntityType != EntityType.Neutral)
                {
                    ActivityObserver observer = core.Root.GetComponent<ActivityObserver>();
                    if (!observer) observer = core.Root.AddComponent<ActivityObserver>(); observer.InfluenceRadius = 20f; observer.Configure(Driver);
                }
                // Only enemies whose root has an Entity with Stats get an adapter.
                if (core.EntityType != EntityType.Enemy || !Profile) continue; global::Entity entity = core.Root.GetComponent<global::Entity>(); if (!entity || !entity.Stats) continue;
                POBEntityActivityAdapter adapter = entity.GetComponent<POBEntityActivityAdapter>(); if (!adapter) adapter = entity.gameObject.AddComponent<POBEntityActivityAdapter>();
                // Adapters that refuse configuration are not tracked, so events never reach them.
                if (adapter.Configure(entity, this)) adapters[core] = adapter;
            }
        }
        private void HandleDisabled(Core core)
        {
            // Removing the core from pendingSet makes a still-queued core be skipped when it is
            // dequeued.
            pendingSet.Remove(core); if (adapters.TryGetValue(core, out POBEntityActivityAdapter adapter) && adapter) adapter.Wake(); adapters.Remove(core);
        }
        private void HandleDamage(Core core, DALROVO.Utilities.Interfaces.DamageData damage)
        {
            if (adapters.TryGetValue(core, out POBEntityActivityAdapter adapter) && adapter) adapter.NotifyDamage();
        }
        public bool IsWithinSpawnRange(Vector3 position)
        {
            // Spawning is allowed when optimization is off or the driver reports no distance.
            // Otherwise the point must lie within FullDistance plus SpawnAheadDistance, which is
            // 20 + 32 = 52 units with the defaults.
            return !IsOptimizationActive || !Driver.TryGetDistance(position, out double distance) || distance <= Profile.FullDistance + Profile.SpawnAheadDistance;
        }
    }
}
