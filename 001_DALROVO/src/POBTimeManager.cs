/*
 * Extends the MoreMountains time manager with freeze-frame hit stops and a reference-counted time
 * stop, and keeps itself in MMTimeManager's singleton slot. Instance finds or creates the project
 * manager and replaces a plain MMTimeManager in that slot. Freeze frames and combat hit stops drop
 * the time scale to 0.1 briefly, and a shared last-freeze timestamp throttles them. BeginTimeStop
 * and EndTimeStop must be paired: the first Begin saves the scale and freezes, and the last End
 * lerps back, then after a real-time delay notifies registered ITimeStopImmune objects. Read-only
 * value types for room-transition and extraction-route data follow.
 */
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using UnityEngine;

namespace DALROVO
{
    public class POBTimeManager : MMTimeManager
    {
        [SerializeField] private MMTweenType tweenType;

        /// <summary>
        /// Incremented for every freeze frame or combat hit stop that passes its checks, so callers
        /// can compare values to see whether a new freeze was issued.
        /// </summary>
        public static int FreezeFrameRequestVersion { get; private set; }

        /// <summary>
        /// The -10 start lets the very first freeze pass the 0.1 s throttle.
        /// </summary>
        private float _lastFreezeTime = -10f;
        /// <summary>
        /// Earliest time a non-standard combat hit stop may start; negative infinity lets the first
        /// one through.
        /// </summary>
        private float _nextCombatFreezeTime = float.NegativeInfinity;

        public bool IsTimeStopped { get; private set; }
        public float FrozenTimeScale { get; private set; } = 0f;

        /// <summary>
        /// Count of BeginTimeStop calls not yet matched by EndTimeStop.
        /// </summary>
        private int _timeStopRefCount = 0;
        /// <summary>
        /// Saved by the first BeginTimeStop and used as EndTimeStop's lerp target.
        /// </summary>
        private float _preStopTimeScale;
        /// <summary>
        /// Non-null from EndTimeStop until its recovery wait ends, and HasActiveTimeStop counts
        /// this phase as active.
        /// </summary>
        private Coroutine _recoveryCoroutine;

        /// <summary>
        /// Static so objects can register before any manager exists; every manager shares it.
        /// </summary>
        private static readonly HashSet<ITimeStopImmune> _immuneEntities = new();

        /// <summary>
        /// Runs on entering play mode before scenes load, clearing static state left from an
        /// earlier session when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _immuneEntities.Clear();
            FreezeFrameRequestVersion = 0;
        }

        /// <summary>
        /// Stable project-time facade over MMTimeManager's legacy MMSingleton slot.
        /// </summary>
        public static POBTimeManager Instance => EnsureProjectTimeManager();

        /// <summary>
        /// The set ignores duplicates, so one object gets one callback per begin and end however
        /// often it registers.
        /// </summary>
        public static void RegisterImmune(ITimeStopImmune entity) => _immuneEntities.Add(entity);
        public static void UnregisterImmune(ITimeStopImmune entity) => _immuneEntities.Remove(entity);

        public bool HasActiveTimeStop => _timeStopRefCount > 0 || IsTimeStopped || _recoveryCoroutine != null;

        /// <summary>
        /// When nothing was assigned in the inspector, creates a linear tween and stores it for
        /// later calls.
        /// </summary>
        private MMTweenType RecoveryTweenType => tweenType ??= new MMTweenType(MMTween.MMTweenCurve.LinearTween);

        /// <summary>
        /// Unlike Instance, this never creates or replaces anything: it checks the singleton slot,
        /// then searches the scene, inactive objects included.
        /// </summary>
        public static bool TryGetExisting(out POBTimeManager manager)
        {
            if (MMSingleton<MMTimeManager>._instance is POBTimeManager existing)
            {
                manager = existing;
                return true;
            }

            manager = FindObjectOfType<POBTimeManager>(true);
            return manager != null;
        }

        /// <summary>
        /// Resolution order: the slot already holds this type; any POBTimeManager in the scene,
        /// even inactive; a legacy MMTimeManager from the slot or scene, whose GameObject gets a
        /// POBTimeManager added; finally a new GameObject. Each branch ends with the returned
        /// object in the slot.
        /// </summary>
        private static POBTimeManager EnsureProjectTimeManager()
        {
            if (MMSingleton<MMTimeManager>._instance is POBTimeManager projectManager)
            {
                return projectManager;
            }

            var projectInstance = FindObjectOfType<POBTimeManager>(true);
            if (projectInstance)
            {
                ReplaceLegacyInstance(projectInstance);
                return projectInstance;
            }

            var legacyInstance = MMSingleton<MMTimeManager>._instance;
            if (!legacyInstance)
            {
                legacyInstance = FindObjectOfType<MMTimeManager>(true);
            }

            if (legacyInstance)
            {
                var host = legacyInstance.gameObject;
                projectInstance = host.GetComponent<POBTimeManager>();
                if (!projectInstance)
                {
                    projectInstance = host.AddComponent<POBTimeManager>();
                }

                ReplaceLegacyInstance(projectInstance, legacyInstance);
                return projectInstance;
            }

            var go = new GameObject("POBTimeManager_AutoCreated");
            projectInstance = go.AddComponent<POBTimeManager>();
            MMSingleton<MMTimeManager>._instance = projectInstance;
            return projectInstance;
        }

        /// <summary>
        /// Points the slot at the project manager first, then removes the old component but not its
        /// GameObject, and only when it is exactly MMTimeManager; a subclass or the same object is
        /// kept.
        /// </summary>
        private static void ReplaceLegacyInstance(
            POBTimeManager projectInstance,
            MMTimeManager legacyInstance = null)
        {
            legacyInstance ??= MMSingleton<MMTimeManager>._instance;
            MMSingleton<MMTimeManager>._instance = projectInstance;
            if (!legacyInstance || legacyInstance == projectInstance ||
                legacyInstance.GetType() != typeof(MMTimeManager))
            {
                return;
            }

            // Destroy is deferred and meant for play mode, so edit mode uses DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(legacyInstance);
            }
            else
            {
                DestroyImmediate(legacyInstance);
            }
        }

        protected override void Update()
        {
            base.Update();
            // Publishes unscaled time to global shader values each frame, so shaders using them
            // keep moving while the time scale is low or zero.
            Shader.SetGlobalFloat(ShaderID.UnscaledTimeID, Time.unscaledTime);
            Shader.SetGlobalFloat(ShaderID.UnscaledDtID, Time.unscaledDeltaTime);
        }

        public override void OnMMFreezeFrameEvent(float duration)
        {
            // Scaled by the hit-stop setting: for example 0.2 s at intensity 0.5 gives 0.1 s, and
            // intensity 0 skips the freeze.
            float adjustedDuration = duration * SettingPanel.HitStopIntensity;
            if (adjustedDuration <= 0f) return;

            float time = Time.unscaledTime;
            // Drops a request that comes within 0.1 s of real time after the previous accepted
            // freeze.
            if (time - _lastFreezeTime < 0.1f) return;
            _lastFreezeTime = time;

            FreezeFrameRequestVersion++;
            // Holds time scale at 0.1 for the adjusted duration, easing on the recovery curve over
            // 0.1 s.
            var prop = new TimeScaleProperties
            {
                Duration = adjustedDuration,
                TimeScale = 0.1f,
                TimeScaleLerp = true,
                LerpSpeed = 0.1f,
                TimeScaleLerpMode = MMTimeScaleLerpModes.Duration,
                TimeScaleLerpCurve = RecoveryTweenType,
                TimeScaleLerpDuration = 0.1f,
            };
            SetTimeScale(prop);
        }

        /// <summary>
        /// Standard impact profiles reuse the plain freeze-frame path; other profiles compute the
        /// duration themselves, with keyHit passed in, and add a rest gap between hit stops.
        /// </summary>
        public void PlayCombatHitStop(float duration, bool keyHit)
        {
            if (CombatImpactProfile.IsStandard)
            {
                OnMMFreezeFrameEvent(duration);
                return;
            }

            float time = DALROVO.CoreSystem.GameplayClock.Realtime.Now;
            // Blocked inside the previous hit stop's window, or within 0.1 s of any earlier freeze
            // from either path.
            if (time < _nextCombatFreezeTime || time - _lastFreezeTime < 0.1f)
            {
                return;
            }

            CombatImpactProfile profile = CombatImpactProfile.Current;
            float adjustedDuration = profile.ResolveHitStop(
                duration,
                SettingPanel.HitStopIntensity,
                keyHit);
            if (adjustedDuration <= 0f) return;

            _lastFreezeTime = time;
            // The window reopens after the freeze, its 0.1 s ease and the profile's rest: at time
            // 10 with 0.08 s and rest 0.2, the next combat hit stop is allowed from 10.38.
            _nextCombatFreezeTime = time + adjustedDuration + 0.1f + profile.HitStopRest;

            FreezeFrameRequestVersion++;
            var prop = new TimeScaleProperties
            {
                Duration = adjustedDuration,
                TimeScale = 0.1f,
                TimeScaleLerp = true,
                LerpSpeed = 0.1f,
                TimeScaleLerpMode = MMTimeScaleLerpModes.Duration,
                TimeScaleLerpCurve = RecoveryTweenType,
                TimeScaleLerpDuration = 0.1f,
            };
            SetTimeScale(prop);
        }

        /// <summary>
        /// Only the first of nested calls changes state, so Begin, Begin, End leaves time stopped
        /// until a second End.
        /// </summary>
        public void BeginTimeStop(float frozenTimeScale)
        {
            _timeStopRefCount++;
            if (_timeStopRefCount > 1) return;

            // 恢复中被新时停打断：保留停止开始时的原始速度
            bool wasRecovering = _recoveryCoroutine != null;
            // Stopping the recovery coroutine also keeps it from later clearing IsTimeStopped and
            // sending end notifications.
            CancelRecoveryCoroutine();

            if (!wasRecovering)
            {
                _preStopTimeScale = Time.timeScale;
            }

            FrozenTimeScale = frozenTimeScale;
            IsTimeStopped = true;
            SetTimeScaleTo(frozenTimeScale);
            // Immune objects hear only of a fresh stop; a stop that interrupts recovery had no
            // OnTimeStopEnd sent, so no second begin is sent.
            if (!wasRecovering)
            {
                // Iterates a copy so callbacks can register or unregister without breaking the
                // loop.
                var snapshot = new List<ITimeStopImmune>(_immuneEntities);
                foreach (var entity in snapshot)
                {
                    var mb = entity as MonoBehaviour;
                    if (mb == null || mb)
                    {
                        entity.OnTimeStopBegin();
                    }
                }
            }
        }

        public void EndTimeStop(float recoveryDuration)
        {
            // Calls beyond the matching count clamp it back to 0 and still start a recovery.
            _timeStopRefCount--;
            if (_timeStopRefCount > 0) return;
            _timeStopRefCount = 0;

            var prop = new TimeScaleProperties
            {
                TimeScale = _preStopTimeScale,
                TimeScaleLerp = true,
                TimeScaleLerpMode = MMTimeScaleLerpModes.Duration,
                TimeScaleLerpCurve = RecoveryTweenType,
                TimeScaleLerpDuration = recoveryDuration,
            };

            // Clears entries queued in the base manager before pushing the lerp back toward the
            // saved scale.
            _timeScaleProperties.Clear();
            SetTimeScale(prop);
            // IsTimeStopped stays true until this coroutine ends, and it waits in real time, so
            // the slowed scale does not stretch the wait.
            _recoveryCoroutine = StartCoroutine(CompleteRecoveryAfterRealtime(recoveryDuration));
        }

        /// <summary>
        /// Does nothing when no stop, recovery or stopped flag is active. Otherwise sets the scale
        /// straight to 1, not the saved pre-stop scale, and notifies immune objects.
        /// </summary>
        public void ForceEndAllTimeStop()
        {
            if (_timeStopRefCount <= 0 && _recoveryCoroutine == null && !IsTimeStopped)
            {
                return;
            }

            _timeStopRefCount = 0;
            CancelRecoveryCoroutine();
            IsTimeStopped = false;
            SetTimeScaleTo(1f);
            NotifyTimeStopEnd();
        }

        /// <summary>
        /// Waits the given unscaled seconds, or one frame when the duration is 0 or less, then
        /// marks time as running and sends OnTimeStopEnd.
        /// </summary>
        private IEnumerator CompleteRecoveryAfterRealtime(float recoveryDuration)
        {
            if (recoveryDuration > 0f)
            {
                yield return new WaitForSecondsRealtime(recoveryDuration);
            }
            else
            {
                yield return null;
            }

            _recoveryCoroutine = null;
            IsTimeStopped = false;
            NotifyTimeStopEnd();
        }

        private void CancelRecoveryCoroutine()
        {
            if (_recoveryCoroutine == null)
            {
                return;
            }

            StopCoroutine(_recoveryCoroutine);
            _recoveryCoroutine = null;
        }

        /// <summary>
        /// Static because the immune set is static, and like BeginTimeStop it walks a copy.
        /// </summary>
        private static void NotifyTimeStopEnd()
        {
            var snapshot = new List<ITimeStopImmune>(_immuneEntities);
            foreach (var entity in snapshot)
            {
                var mb = entity as MonoBehaviour;
                if (mb == null || mb)
                {
                    entity.OnTimeStopEnd();
                }
            }
        }
    }

    /// <summary>
    /// Immutable record of a room transition's version counters and visual stage.
    /// </summary>
    public readonly struct RoomTransitionVisualSnapshot
    {
        public RoomTransitionVisualSnapshot(
            int transitionVersion,
            int visualVersion,
            RoomTransitionVisualStage stage)
        {
            TransitionVersion = transitionVersion;
            VisualVersion = visualVersion;
            Stage = stage;
        }

        public int TransitionVersion { get; }
        public int VisualVersion { get; }
        public RoomTransitionVisualStage Stage { get; }
    }

    /// <summary>
    /// Immutable payload for a move between rooms: source and target names and instance ids, the
    /// acting Core, the source door's instance id and the total room count.
    /// </summary>
    public readonly struct RoomTransitionCommitSignal
    {
        public RoomTransitionCommitSignal(
            int sourceTransitionVersion,
            int transitionVersion,
            string sourceRoomName,
            int sourceRoomInstanceId,
            string targetRoomName,
            int targetRoomInstanceId,
            int totalRoomCount,
            DALROVO.CoreSystem.Core actor,
            int sourceDoorInstanceId)
        {
            SourceTransitionVersion = sourceTransitionVersion;
            TransitionVersion = transitionVersion;
            SourceRoomName = sourceRoomName;
            SourceRoomInstanceId = sourceRoomInstanceId;
            TargetRoomName = targetRoomName;
            TargetRoomInstanceId = targetRoomInstanceId;
            TotalRoomCount = totalRoomCount;
            Actor = actor;
            SourceDoorInstanceId = sourceDoorInstanceId;
        }

        public int SourceTransitionVersion { get; }
        public int TransitionVersion { get; }
        public string SourceRoomName { get; }
        public int SourceRoomInstanceId { get; }
        public string TargetRoomName { get; }
        public int TargetRoomInstanceId { get; }
        public int TotalRoomCount { get; }
        public DALROVO.CoreSystem.Core Actor { get; }
        public int SourceDoorInstanceId { get; }
    }

    /// <summary>
    /// Immutable record of extraction-route state, whether the main entry is prepared, and run
    /// mode; visible only inside this assembly.
    /// </summary>
    internal readonly struct ExtractionRouteTransitionSnapshot
    {
        internal ExtractionRouteTransitionSnapshot(
            DALROVO.Extraction.ExtractionRouteState routeState,
            bool mainEntryPrepared,
            GameRunMode runMode)
        {
            RouteState = routeState;
            MainEntryPrepared = mainEntryPrepared;
            RunMode = runMode;
        }

        internal DALROVO.Extraction.ExtractionRouteState RouteState { get; }
        internal bool MainEntryPrepared { get; }
        internal GameRunMode RunMode { get; }
    }
}
