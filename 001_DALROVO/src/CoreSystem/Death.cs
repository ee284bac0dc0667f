/*
 * Turns an entity's health reaching zero into a death sequence. Awake caches the sibling Stats,
 * DamageReceiver and KnockBackReceiver, and OnEnable hooks Die to the health zero event.
 * HandleDeath first runs the before-death effects and plays the sound and particle. When death
 * events are wanted and health is still zero, it raises the per-instance OnCoreDeath and the
 * static OnDeath with the last damage data. It ends by raising OnSpawnDeathBody, taking a root not
 * tagged Player out of the scene and launching a pooled dead body with the last recorded
 * knockback. IsDying stops one entity from running this twice until OnEnable or room entry clears
 * it.
 */
using DALROVO.AssetsSystem;
using DALROVO.POBUtilities;
using System;
using UnityEngine;
using DALROVO.AbilitySystem;
using DALROVO.Utilities.Interfaces;

namespace DALROVO.CoreSystem
{
    public class Death:CoreComponent
    {
        /// <summary>
        /// Set at the start of HandleDeath. Cleared by OnEnable, by ResetDyingStateForRoomEntry, or
        /// when a death is called off because health came back above zero.
        /// </summary>
        public bool IsDying { get; private set; }

        #region COMPONENTS

        private Stats stats;
        private DamageReceiver damageReceiver;
        private KnockBackReceiver knockBackReceiver;

        #endregion

        #region  FIELDS

        /// <summary>
        /// When true, a root not tagged Player is only deactivated instead of being handed back to
        /// the pool.
        /// </summary>
        [SerializeField] private bool notBackToPool;
        /// <summary>
        /// Chooses PlayRandomSFXAudio over PlaySFXAudio for the death clip.
        /// </summary>
        [SerializeField] private bool random = true;
        [SerializeField] private AudioClip deathAudioClip;
        [SerializeField] private GameObject deathParticle;

        [SerializeField] private GameObject deadBodyPrefab;
        /// <summary>
        /// Found among the prefab's children in Awake. It stays null when no prefab is set, which
        /// skips the body spawn step.
        /// </summary>
        private DeadBodyController deadBody;

        #endregion

        #region EVENTS

        /// <summary>
        /// Static, so one subscriber hears the deaths of every entity. It fires only on the event
        /// path, and only when health is still zero after the feedback step.
        /// </summary>
        public static event Action<DamageData> OnDeath;

        public event Action<Core> OnBeforeSourceDeath;
        public event Action OnCoreDeath;
        public event Action OnSpawnDeathBody;

        public static int DebugGetOnDeathSubscriberCount()
        {
            // Returns 0 when nobody is subscribed.
            return OnDeath?.GetInvocationList().Length ?? 0;
        }

        #endregion

        protected override void Awake()
        {
            base.Awake();

            stats = core.GetCoreComponent<Stats>();
            damageReceiver = core.GetCoreComponent<DamageReceiver>();
            knockBackReceiver = core.GetCoreComponent<KnockBackReceiver>();

            if (deadBodyPrefab)
            {
                deadBody = deadBodyPrefab.GetComponentInChildren<DeadBodyController>();
            }
        }

        private void OnEnable()
        {
            IsDying = false;
            // Added on every enable and removed in OnDisable, so a reused pooled entity holds a
            // single subscription and starts alive.
            stats.Health.OnCurrentValueZero += Die;
        }


        private void OnDisable()
        {
            stats.Health.OnCurrentValueZero -= Die;
        }

        private void Die()
        {
            HandleDeath(triggerDeathEvents: true);
        }

        public void DieWithOutDeathEvent()
        {
            HandleDeath(triggerDeathEvents: false);
        }

        /// <summary>
        /// Clears only the guard flag; health, the subscription and any spawned body are left as
        /// they are.
        /// </summary>
        internal void ResetDyingStateForRoomEntry()
        {
            IsDying = false;
        }

        private void HandleDeath(bool triggerDeathEvents)
        {
            // Guards against re-entry. On the silent path the flag is already set before health is
            // forced to zero, so if that raises OnCurrentValueZero the nested Die call stops here.
            if (IsDying)
            {
                return;
            }

            IsDying = true;
            bool endlessCopyPhaseDiagnostics = EndlessCardCountDiagnostics.Enabled;
            EndlessCardCountDiagnosticContext endlessCopyPhaseContext = endlessCopyPhaseDiagnostics
                ? CaptureDeathDiagnosticContext()
                : EndlessCardCountDiagnosticContext.Empty;

            // The silent path is not reached through the zero event, so it forces health to zero
            // itself. The later health check does not apply to this path.
            if (!triggerDeathEvents && stats.Health.CurrentValue > 0f)
            {
                stats.Health.SetCurrent(0f);
            }

            // With diagnostics off, each using receives the scope type's default value rather than
            // a measured scope.
            using (endlessCopyPhaseDiagnostics
                ? EndlessCardCountDiagnostics.MeasureScope(
                    EndlessCardCountDiagnosticRoute.DeathBeforeSourceDeath,
                    endlessCopyPhaseContext)
                : default)
            {
                // Before-death effects get the core and run before any sound or particle is
                // played.
                AbilityHandler.InvokeSynchronousEffects(OnBeforeSourceDeath, core);
            }

            using (endlessCopyPhaseDiagnostics
                ? EndlessCardCountDiagnostics.MeasureScope(
                    EndlessCardCountDiagnosticRoute.DeathFeedback,
                    endlessCopyPhaseContext)
                : default)
            {
                DeathFeedBacks();
            }

            if (triggerDeathEvents)
            {
                // If health is above zero again after the before-death effects, the death is
                // called off. The flag clears and neither the death events nor the body and pool
                // step run, though the sound and particle have already played.
                if (stats.Health.CurrentValue > 0f)
                {
                    IsDying = false;
                    return;
                }

                using (endlessCopyPhaseDiagnostics
                    ? EndlessCardCountDiagnostics.MeasureScope(
                        EndlessCardCountDiagnosticRoute.DeathOnCoreDeath,
                        endlessCopyPhaseContext)
                    : default)
                {
                    OnCoreDeath?.Invoke();
                }
                // Passes the damage data DamageReceiver last recorded, plus whether this core is
                // the player so analytics can be told.
                InvokeOnDeath(damageReceiver.CurrentDamageData, core.IsPlayer);
            }

            // Reached on both paths, so a silent death still removes the root and spawns a body.
            SpawnDeadBody(endlessCopyPhaseContext, endlessCopyPhaseDiagnostics);
        }

        private static void InvokeOnDeath(DamageData damageData, bool isPlayer)
        {
            // Player deaths are reported to analytics even when OnDeath has no subscribers.
            if (isPlayer)
            {
                POBRunAnalyticsTracker.HandleConfirmedPlayerDeath(damageData);
            }

            if (OnDeath == null)
            {
                return;
            }

            // Calls each subscriber from a snapshot of the invocation list. A throwing handler is
            // logged and the rest still run, rather than the first exception stopping the whole
            // multicast call.
            Delegate[] handlers = OnDeath.GetInvocationList();
            bool endlessCopyPhaseDiagnostics =
                POBUtilities.EndlessCardCountDiagnostics.Enabled;
            // With diagnostics on, the context records the handler count, and each handler below
            // is timed under the name FormatDeathHandlerDiagnosticName gives it.
            EndlessCardCountDiagnosticContext endlessCopyPhaseContext =
                endlessCopyPhaseDiagnostics
                    ? POBUtilities.EndlessCardCountDiagnostics
                        .CaptureRuntimeContext(handlers.Length)
                    : POBUtilities.EndlessCardCountDiagnosticContext.Empty;

            // The whole dispatch is measured by EndlessKillDiagnostics whether or not the
            // card-count diagnostics are enabled.
            using (EndlessKillDiagnostics.MeasureDeathDispatch(handlers.Length))
            {
                foreach (Action<DamageData> handler in handlers)
                {
                    try
                    {
                        InvokeDeathHandler(
                            handler,
                            damageData,
                            endlessCopyPhaseContext,
                            endlessCopyPhaseDiagnostics);
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                }
            }
        }

        private static void InvokeDeathHandler(
            Action<DamageData> handler,
            DamageData damageData,
            EndlessCardCountDiagnosticContext diagnosticContext,
            bool diagnosticsEnabled)
        {
            if (!diagnosticsEnabled)
            {
                handler(damageData);
                return;
            }

            EndlessCardCountDiagnostics.Measure(
                EndlessCardCountDiagnosticRoute.DeathDispatchHandler,
                FormatDeathHandlerDiagnosticName(handler),
                diagnosticContext,
                () => handler(damageData));
        }

        private static string FormatDeathHandlerDiagnosticName(Delegate handler)
        {
            System.Reflection.MethodInfo method = handler.Method;
            // Builds the declaring type's full name plus the method name, falling back to the
            // target's type and then to <unknown>. A method Bar declared in N.Foo yields
            // N.Foo.Bar.
            string declaringTypeName = method.DeclaringType?.FullName
                ?? handler.Target?.GetType().FullName
                ?? "<unknown>";
            return declaringTypeName + "." + method.Name;
        }

        private void DeathFeedBacks()
        {
            // The inspector clip and particle override the config defaults; an empty slot falls
            // back to config. The particle is placed at core.DamagePosition, not at this
            // transform.
            var clip = deathAudioClip ? deathAudioClip : config.DefaultDeathClip;

            if (random)
                AudioManager.Instance.PlayRandomSFXAudio(clip);
            else
                AudioManager.Instance.PlaySFXAudio(clip);

            AssetsManager.Spawn<GameObject>(
                deathParticle ? deathParticle : config.DefaultDeathParticle,
                core.DamagePosition, PoolType.EntityParticles);
        }

        private void SpawnDeadBody(
            EndlessCardCountDiagnosticContext endlessCopyPhaseContext,
            bool endlessCopyPhaseDiagnostics)
        {
            using (endlessCopyPhaseDiagnostics
                ? EndlessCardCountDiagnostics.MeasureScope(
                    EndlessCardCountDiagnosticRoute.DeathSpawnBodyEvent,
                    endlessCopyPhaseContext)
                : default)
            {
                // Raised before the root is pooled or deactivated below.
                OnSpawnDeathBody?.Invoke();
            }

            // The player (its root tagged Player, as Core.Init tells it) is never pooled or
            // deactivated here; every other root leaves the scene, allies of type Player included.
            if (!core.Root.CompareTag("Player"))
            {
                using (endlessCopyPhaseDiagnostics
                    ? EndlessCardCountDiagnostics.MeasureScope(
                        EndlessCardCountDiagnosticRoute.DeathReturnToPool,
                        endlessCopyPhaseContext)
                    : default)
                {
                    if (notBackToPool)
                    {
                        core.Root.SetActive(false);
                    }
                    else
                    {
                        AssetsManager.ReturnObjectToPool(core.Root);
                    }
                }
            }

            if (deadBody)
            {
                using (endlessCopyPhaseDiagnostics
                    ? EndlessCardCountDiagnostics.MeasureScope(
                        EndlessCardCountDiagnosticRoute.DeathDeadBodySpawn,
                        endlessCopyPhaseContext)
                    : default)
                {
                    // Uses the last data KnockBackReceiver recorded. RecordKnockBackData keeps it
                    // even for hits that caused no knockback. The body appears at this component's
                    // position.
                    var knockBackData = knockBackReceiver.CurrentKnockBackData;
                    AssetsManager.Spawn(
                        deadBody, transform.position, PoolType.DeadBody).
                        AddForce(
                        core, knockBackData, config,
                        ForceMode2D.Impulse);
                }
            }
        }

        private static EndlessCardCountDiagnosticContext CaptureDeathDiagnosticContext()
        {
            if (!EndlessCardCountDiagnostics.Enabled)
            {
                return EndlessCardCountDiagnosticContext.Empty;
            }

            // Avoid FindObjectsOfType scene scans around every lethal event. The
            // diagnostic object count plus persistent subscriber count remains
            // useful for run-level leak evidence; handler-level spans still
            // carry the precise event attribution.
            return EndlessCardCountDiagnostics.CaptureRuntimeContext(-1);
        }
    }
}
