/*
 * Keeps one persistent object that wraps a TimeControlService and exposes per-domain speeds,
 * freezes and token-keyed speed modifiers. Each TimeDomain maps to a service id through
 * POBTimeDomainIds, and the service does the scale blending. This class keeps the handles the
 * service returns so it can release them later, and it adds up a running time per domain in
 * Update. Every public call first goes through EnsureInitialized, which makes this object the
 * singleton or destroys it as a duplicate, and scale changes from the service are passed on as
 * OnDomainSpeedChanged.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using UnityEngine;
using TelnoLio.Timing;

namespace DALROVO
{
    /// <summary>
    /// Compatibility facade over TelnoLio's common time-control service.
    /// </summary>
    public class POBTimeSystem : PersistentSingleton<POBTimeSystem>
    {
        /// <summary>
        /// Every enum value, used to set up, tick and reset each domain in turn.
        /// </summary>
        private static readonly TimeDomain[] AllDomains = (TimeDomain[])Enum.GetValues(typeof(TimeDomain));
        /// <summary>
        /// Static backing field behind the base class's Instance property, found by reflection so
        /// this class can assign itself. If it is null the assignment below is skipped.
        /// </summary>
        private static readonly System.Reflection.FieldInfo InstanceBackingField =
            typeof(PersistentSingleton<POBTimeSystem>)
                .GetField("<Instance>k__BackingField",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Static);

        private readonly TimeControlService _timeControl = new();
        /// <summary>
        /// Running scaled time per domain, set to 0 on setup and by ResetAll.
        /// </summary>
        private readonly Dictionary<TimeDomain, float> _domainTimes = new();
        /// <summary>
        /// One stack per domain so nested freezes unwind last-in first-out; a domain counts as
        /// frozen while its stack is non-empty.
        /// </summary>
        private readonly Dictionary<TimeDomain, Stack<ITimeScaleHandle>> _freezeHandles = new();
        /// <summary>
        /// One handle per domain and token pair, so setting the same pair again replaces the
        /// earlier modifier.
        /// </summary>
        private readonly Dictionary<(TimeDomain Domain, object Token), ITimeScaleHandle> _modifierHandles = new();
        private bool _initialized;

        public event Action<TimeDomain, float> OnDomainSpeedChanged;
        /// <summary>
        /// Raised when an instance finishes its first setup.
        /// </summary>
        internal static event Action<POBTimeSystem> InstanceAvailable;

        /// <summary>
        /// Removes every InstanceAvailable subscriber and nulls the base singleton, through its
        /// backing field if found, else through Instance's setter, public or not. With neither, the
        /// instance stays.
        /// </summary>
        internal static void ClearInstanceForTest()
        {
            InstanceAvailable = null;
            var type = typeof(PersistentSingleton<POBTimeSystem>);
            var backingField = type.GetField(
                "<Instance>k__BackingField",
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Static);
            if (backingField != null)
            {
                backingField.SetValue(null, null);
                return;
            }

            var property = type.GetProperty(
                "Instance",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            var setter = property?
                .GetSetMethod(true);
            if (setter == null)
            {
                return;
            }

            setter.Invoke(null, new object[] { null });
        }

        /// <summary>
        /// Runs when entering play mode, so a singleton and subscribers from an earlier session do
        /// not survive when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            ClearInstanceForTest();
        }

        /// <summary>
        /// After the first scene loads, creates a host object unless an instance is registered or
        /// one is already in the scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void EnsureInstanceExists()
        {
            if (Instance != null)
            {
                return;
            }

            if (FindObjectOfType<POBTimeSystem>() != null)
            {
                return;
            }

            var go = new GameObject("POBTimeSystem_AutoCreated");
            go.AddComponent<POBTimeSystem>();
        }

        protected override void Awake()
        {
            EnsureInitialized();
        }

        private void OnEnable()
        {
            EnsureInitialized();
        }

        /// <summary>
        /// The fast path keeps the registered, set-up instance a root object and active. Otherwise
        /// a different registered instance makes this one destroy itself and return false, and if
        /// there is none this one claims the singleton. The one-time setup then hooks the event,
        /// removing it first so it is never added twice, zeroes times, sets each base scale to 1 at
        /// once and raises InstanceAvailable.
        /// </summary>
        private bool EnsureInitialized()
        {
            if (
                _initialized &&
                Instance == this)
            {
                if (transform.parent)
                {
                    transform.SetParent(null);
                }

                if (!gameObject.activeSelf)
                {
                    gameObject.SetActive(true);
                }

                return true;
            }

            // DontDestroyOnLoad works only on root objects, so the parent is cleared first.
            transform.SetParent(null);

            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return false;
            }

            InstanceBackingField?.SetValue(null, this);

            if (Application.isPlaying)
            {
                DontDestroyOnLoad(gameObject);
            }

            gameObject.SetActive(true);

            if (_initialized)
            {
                return true;
            }

            _initialized = true;
            _timeControl.DomainScaleChanged -= OnZeDomainScaleChanged;
            _timeControl.DomainScaleChanged += OnZeDomainScaleChanged;
            foreach (var domain in AllDomains)
            {
                _domainTimes[domain] = 0f;
                _timeControl.SetBaseScale(POBTimeDomainIds.ToId(domain), 1f, 0f);
            }

            InstanceAvailable?.Invoke(this);
            return true;
        }

        private void Update()
        {
            // A duplicate stops here, and the public methods likewise fall back to speed 1, time
            // 0, not frozen, or doing nothing.
            if (!EnsureInitialized()) return;
            // The service advances on unscaled time, so its blends keep running when
            // Time.timeScale is low or zero.
            _timeControl.Tick(Time.unscaledDeltaTime);
            foreach (var domain in AllDomains)
            {
                // Adds scaled frame time times the domain speed: 0.016 s at speed 0.5 adds 0.008.
                _domainTimes[domain] = GetDomainTime(domain) + Time.deltaTime * GetDomainSpeed(domain);
            }
        }

        private void OnDestroy()
        {
            _timeControl.DomainScaleChanged -= OnZeDomainScaleChanged;
        }

        public float GetDomainSpeed(TimeDomain domain)
        {
            if (!EnsureInitialized()) return 1f;
            return _timeControl.GetScale(POBTimeDomainIds.ToId(domain));
        }

        public float GetDomainTime(TimeDomain domain)
        {
            if (!EnsureInitialized()) return 0f;
            return _domainTimes.TryGetValue(domain, out float time) ? time : 0f;
        }

        public bool IsDomainFrozen(TimeDomain domain)
        {
            if (!EnsureInitialized()) return false;
            return _freezeHandles.TryGetValue(domain, out var handles) && handles.Count > 0;
        }

        public void SetDomainSpeed(TimeDomain domain, float speed)
        {
            if (!EnsureInitialized()) return;
            // Zero transition, so the base scale changes at once.
            _timeControl.SetBaseScale(POBTimeDomainIds.ToId(domain), speed, 0f);
        }

        /// <summary>
        /// 注册一个可选的速度时间修改器，支持传入一个Token用于后续修改的释放。参考<see cref="SetDomainSpeed"/>这条指令的逻辑，但这更加适合控制禁用的类型。
        /// </summary>
        /// <param name="token">用于绑定生命周期的一个Key</param>
        /// <param name="domain">时间域</param>
        /// <param name="speed">作用速度比例</param>
        /// <param name="recoveryDuration">修改器的恢复过渡时长</param>
        public void SetDomainSpeedModifier(
            object token,
            TimeDomain domain,
            float speed,
            float recoveryDuration = 0f)
        {
            if (!EnsureInitialized()) return;
            // A null token cannot key a lifetime, so the call is ignored.
            if (token == null) return;
            var key = (domain, token);
            if (_modifierHandles.TryGetValue(key, out var oldHandle))
            {
                // The earlier modifier for the same pair is released at once before the new one is
                // stored.
                oldHandle.Release(0f);
            }

            _modifierHandles[key] = _timeControl.SetScaleModifier(
                token,
                POBTimeDomainIds.ToId(domain),
                speed,
                0f,
                recoveryDuration,
                "POB.DomainModifier");
        }

        public void ClearDomainSpeedModifier(
            object token,
            TimeDomain domain,
            float recoveryDuration = 0f)
        {
            if (!EnsureInitialized()) return;
            if (token == null) return;
            var key = (domain, token);
            // An unknown pair is ignored, so a second clear does nothing.
            if (!_modifierHandles.TryGetValue(key, out var handle)) return;
            _modifierHandles.Remove(key);
            handle.Release(recoveryDuration);
        }

        public void FreezeDomain(TimeDomain domain)
        {
            if (!EnsureInitialized()) return;
            if (!_freezeHandles.TryGetValue(domain, out var handles))
            {
                handles = new Stack<ITimeScaleHandle>();
                _freezeHandles[domain] = handles;
            }

            // A new object token per call makes each freeze a separate handle in the service.
            handles.Push(_timeControl.Freeze(
                new object(),
                POBTimeDomainIds.ToId(domain),
                0f,
                0f,
                "POB.DomainFreeze"));
        }

        public void UnfreezeDomain(TimeDomain domain)
        {
            if (!EnsureInitialized()) return;
            if (!_freezeHandles.TryGetValue(domain, out var handles) || handles.Count == 0) return;
            // Releases only the newest freeze, and the domain stays frozen while older handles
            // remain.
            handles.Pop().Release(0f);
        }

        /// <summary>
        /// 恢复冻结：先平滑倒计时到目标速度，再释放冻结
        /// </summary>
        public void UnfreezeWithLerp(TimeDomain domain, float targetSpeed, float duration)
        {
            if (!EnsureInitialized()) return;
            if (!_freezeHandles.TryGetValue(domain, out var handles) || handles.Count == 0) return;
            // Only the last handle is released with the lerp, and a handle popped while others
            // remain is released at once. Before that last release the base scale becomes the
            // scale the service reports if above 0, else targetSpeed: a reported 0 with target 1
            // sets base 1.
            var handle = handles.Pop();
            if (handles.Count == 0)
            {
                _timeControl.SetBaseScale(
                    POBTimeDomainIds.ToId(domain),
                    GetUnfrozenDomainSpeed(domain, targetSpeed),
                    0f);
            }

            handle.Release(handles.Count == 0 ? duration : 0f);
        }

        public void LerpDomainSpeed(TimeDomain domain, float targetSpeed, float duration)
        {
            if (!EnsureInitialized()) return;
            // While frozen the call is ignored, so no lerp starts under a freeze.
            if (IsDomainFrozen(domain)) return;

            _timeControl.SetBaseScale(POBTimeDomainIds.ToId(domain), targetSpeed, duration);
        }

        public void ResetAll()
        {
            if (!EnsureInitialized()) return;
            // Modifiers are released at once, while freeze stacks are dropped without releasing
            // each handle; the service's own ResetAll follows.
            foreach (var handle in _modifierHandles.Values)
            {
                handle.Release(0f);
            }

            _modifierHandles.Clear();
            _freezeHandles.Clear();
            _timeControl.ResetAll();
            foreach (var domain in AllDomains)
            {
                _domainTimes[domain] = 0f;
                // Reports speed 1 for every domain directly, apart from any change events the
                // service raises.
                OnDomainSpeedChanged?.Invoke(domain, 1f);
            }
        }

        /// <summary>
        /// Maps a service id back to the first enum value with that id; an id with no match raises
        /// nothing.
        /// </summary>
        private void OnZeDomainScaleChanged(TimeDomainId id, float scale)
        {
            foreach (var domain in AllDomains)
            {
                if (POBTimeDomainIds.ToId(domain) != id)
                {
                    continue;
                }

                OnDomainSpeedChanged?.Invoke(domain, scale);
                return;
            }
        }

        /// <summary>
        /// Uses the service's current scale for the domain, or fallbackSpeed when that scale is 0
        /// or less.
        /// </summary>
        private float GetUnfrozenDomainSpeed(TimeDomain domain, float fallbackSpeed = 1f)
        {
            return _timeControl.GetScale(POBTimeDomainIds.ToId(domain)) > 0f
                ? _timeControl.GetScale(POBTimeDomainIds.ToId(domain))
                : fallbackSpeed;
        }
    }
}
