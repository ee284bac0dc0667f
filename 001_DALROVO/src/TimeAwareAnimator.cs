/*
 * Scales an object's Animator and the Spine components beneath it by an effective time scale. That
 * scale is the product of a per-domain speed read from the POBTimeSystem singleton and a
 * token-based local scale kept in a TimeScaleModifierState ticked with unscaled time.
 * RefreshTimeBinding runs on Reset, OnEnable and Configure: it finds targets, caches their base
 * speeds, subscribes to domain speed changes and applies the product. Spine components are driven
 * by reflection on a public float timeScale member. Bases are stored next to the speeds last
 * written, so a refresh never mistakes an already-scaled value for a base; OnDisable writes the
 * bases back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DALROVO
{
    public class TimeAwareAnimator : MonoBehaviour, DALROVO.CoreSystem.ILocalTimeScalable
    {
        /// <summary>
        /// The POBTimeSystem domain this object follows; HandleDomainSpeedChanged ignores events
        /// for any other domain. Configure changes it and rebinds at once.
        /// </summary>
        [SerializeField] private DALROVO.CoreSystem.TimeDomain domain = DALROVO.CoreSystem.TimeDomain.Environment;

        private Animator _animator;
        private Component[] _spineTimeScaleTargets;

        /// <summary>
        /// Unscaled speeds the targets had before this component scaled them; every value written
        /// is base times the effective scale.
        /// </summary>
        private float _baseSpeed = 1f;
        private float[] _baseSpineTimeScales;

        /// <summary>
        /// Last values written to the targets. CacheBaseSpeeds compares against them to tell this
        /// component's own writes apart from speeds set elsewhere.
        /// </summary>
        private float _lastAppliedAnimatorSpeed = 1f;
        private float[] _lastAppliedSpineTimeScales;
        /// <summary>
        /// Parallel to _lastAppliedSpineTimeScales, recording which component each value went to,
        /// so a match still works after the target list is rebuilt in a different order.
        /// </summary>
        private Component[] _lastAppliedSpineTargets;

        private float _domainSpeed = 1f;
        private readonly DALROVO.CoreSystem.TimeScaleModifierState _localTimeScaleState = new DALROVO.CoreSystem.TimeScaleModifierState();
        private bool _frozen;
        private bool _hasAppliedAnimatorSpeed;
        private bool _hasAppliedSpineTimeScales;
        /// <summary>
        /// Prevents HandleDomainSpeedChanged from being added twice when RefreshTimeBinding runs
        /// more than once while enabled.
        /// </summary>
        private bool _subscribedToDomainSpeed;

        public float LocalTimeScale => _localTimeScaleState.Scale;
        /// <summary>
        /// Starts at 1, so an unforced apply whose product is still 1 writes nothing.
        /// </summary>
        public float EffectiveTimeScale { get; private set; } = 1f;

        /// <summary>
        /// Raised only when the effective scale really changes, not on a forced reapply of the same
        /// value.
        /// </summary>
        public event System.Action<float> EffectiveTimeScaleChanged;

        private void Reset()
        {
            // Unity calls Reset in the editor when the component is added or reset; forcing makes
            // sure speeds are written even when the product equals the current EffectiveTimeScale.
            RefreshTimeBinding(true);
        }

        private void OnEnable()
        {
            // Not forced: if the product is still 1, the targets keep their current speeds.
            RefreshTimeBinding();
        }

        private void OnDisable()
        {
            // Unsubscribing first means no domain event can rescale the targets after their bases
            // are restored below.
            UnsubscribeDomainSpeed();
            if (_animator)
            {
                _animator.speed = _baseSpeed;
            }

            RestoreSpineSpeeds();
            _localTimeScaleState.Reset();
            EffectiveTimeScale = 1f;
            _domainSpeed = 1f;
            _frozen = false;
            // Clearing the applied records makes the next enable take the targets' current speeds
            // as fresh bases instead of matching them against stale writes.
            _hasAppliedAnimatorSpeed = false;
            _hasAppliedSpineTimeScales = false;
            _lastAppliedSpineTimeScales = null;
            _lastAppliedSpineTargets = null;
        }

        private void Update()
        {
            // Uses unscaled delta time, so the modifier state keeps advancing when Time.timeScale
            // is 0.
            _localTimeScaleState.Tick(Time.unscaledDeltaTime);
        }

        public void Configure(DALROVO.CoreSystem.TimeDomain timeDomain)
        {
            domain = timeDomain;
            // Forced so the new domain's speed is written even if the product has not changed.
            RefreshTimeBinding(true);
        }

        private void RefreshTimeBinding(bool forceApply = false)
        {
            // Targets must be found first, because CacheBaseSpeeds sizes its arrays from
            // _spineTimeScaleTargets.
            RefreshAnimationTargets();
            CacheBaseSpeeds();
            // With neither an Animator nor a Spine target, nothing is subscribed or applied until
            // a later refresh finds one.
            if (!HasAnimationTargets())
            {
                return;
            }

            // If the singleton is missing, _domainSpeed keeps its previous value (1 after a
            // disable), so only local modifiers affect the result.
            if (global::PersistentSingleton<POBTimeSystem>.Instance != null)
            {
                SubscribeDomainSpeed();
                _domainSpeed = global::PersistentSingleton<POBTimeSystem>.Instance.GetDomainSpeed(domain);
            }

            ApplyEffectiveTimeScale(forceApply);
        }

        private bool HasAnimationTargets()
        {
            return _animator || (_spineTimeScaleTargets != null && _spineTimeScaleTargets.Length > 0);
        }

        private void SubscribeDomainSpeed()
        {
            if (_subscribedToDomainSpeed || global::PersistentSingleton<POBTimeSystem>.Instance == null)
            {
                return;
            }

            global::PersistentSingleton<POBTimeSystem>.Instance.OnDomainSpeedChanged += HandleDomainSpeedChanged;
            _subscribedToDomainSpeed = true;
        }

        private void UnsubscribeDomainSpeed()
        {
            if (!_subscribedToDomainSpeed)
            {
                return;
            }

            if (global::PersistentSingleton<POBTimeSystem>.Instance != null)
            {
                global::PersistentSingleton<POBTimeSystem>.Instance.OnDomainSpeedChanged -= HandleDomainSpeedChanged;
            }

            // The flag is cleared even when the singleton is already gone, so a later subscribe
            // can proceed.
            _subscribedToDomainSpeed = false;
        }

        private void HandleDomainSpeedChanged(DALROVO.CoreSystem.TimeDomain d, float speed)
        {
            if (d != domain)
            {
                return;
            }

            _domainSpeed = speed;
            ApplyEffectiveTimeScale();
        }

        public void SetLocalTimeScaleModifier(object token, float speed)
        {
            // Delegates to the shared modifier state, passing HandleLocalTimeScaleChanged as the
            // callback that reapplies the effective scale.
            _localTimeScaleState.Set(token, speed, HandleLocalTimeScaleChanged);
        }

        public void ClearLocalTimeScaleModifier(object token, float recoveryDuration = 0f)
        {
            _localTimeScaleState.Clear(token, recoveryDuration, HandleLocalTimeScaleChanged);
        }

        private void HandleLocalTimeScaleChanged(float _)
        {
            ApplyEffectiveTimeScale();
        }

        private void ApplyEffectiveTimeScale(bool forceApply = false)
        {
            // Example: domain speed 0.5 and local scale 0.4 give 0.2; with a base Animator speed
            // of 1.5, the Animator then runs at 0.3.
            float nextSpeed = _domainSpeed * LocalTimeScale;
            // Approximately keeps float noise from rewriting speeds and firing the event.
            bool changed = !Mathf.Approximately(EffectiveTimeScale, nextSpeed);
            if (!changed && !forceApply)
            {
                return;
            }

            EffectiveTimeScale = nextSpeed;
            ApplySpeed(nextSpeed);

            if (changed)
            {
                EffectiveTimeScaleChanged?.Invoke(nextSpeed);
            }
        }

        private void ApplySpeed(float speed)
        {
            if (!_animator && (_spineTimeScaleTargets == null || _spineTimeScaleTargets.Length == 0))
            {
                return;
            }

            if (_animator)
            {
                // Animator.speed = 0 会节点直接停在当前帧（冻结行为）
                // 0 < speed < 1 会使动画以慢动作播放
                float animatorSpeed = speed <= 0f ? 0f : _baseSpeed * speed;
                // A scale at or below 0 writes exactly 0, never a negative speed. The written
                // value is recorded so CacheBaseSpeeds can recognise it later.
                _animator.speed = animatorSpeed;
                _lastAppliedAnimatorSpeed = animatorSpeed;
                _hasAppliedAnimatorSpeed = true;
            }

            ApplySpineSpeed(speed);

            _frozen = speed <= 0f;
        }

        private void CacheBaseSpeeds()
        {
            if (_animator)
            {
                float currentAnimatorSpeed = _animator.speed;
                // If the Animator still shows the speed last written here, the old base is kept;
                // otherwise the current value becomes the base. Example: with base 1 and applied
                // 0.5, a refresh reads 0.5, which matches, so the base stays 1 instead of
                // shrinking to 0.5.
                if (!_hasAppliedAnimatorSpeed || !Mathf.Approximately(currentAnimatorSpeed, _lastAppliedAnimatorSpeed))
                {
                    _baseSpeed = currentAnimatorSpeed;
                }
            }

            // The new array is assigned only after the loop, so TryGetCachedBaseSpineTimeScale
            // still reads the previous bases while matching.
            int targetCount = _spineTimeScaleTargets?.Length ?? 0;
            var baseSpineTimeScales = new float[targetCount];
            for (int i = 0; i < targetCount; i++)
            {
                Component target = _spineTimeScaleTargets[i];
                float currentTimeScale = 1f;
                // If timeScale cannot be read, currentTimeScale stays 1.
                TryGetTimeScale(target, out currentTimeScale);
                baseSpineTimeScales[i] = TryGetCachedBaseSpineTimeScale(target, currentTimeScale, out float baseTimeScale) ? baseTimeScale : currentTimeScale;
            }

            _baseSpineTimeScales = baseSpineTimeScales;
        }

        private void RefreshAnimationTargets()
        {
            // GetComponentInChildren without arguments returns only the first Animator found
            // depth-first on an active object, so at most one Animator is scaled.
            _animator = GetComponentInChildren<Animator>();
            _spineTimeScaleTargets = FindSpineTimeScaleTargets();
        }

        private Component[] FindSpineTimeScaleTargets()
        {
            // Inactive children are included, unlike in the Animator lookup.
            Component[] components = GetComponentsInChildren<Component>(true);
            var results = new List<Component>();
            foreach (Component component in components)
            {
                if (IsSpineTimeScaleTarget(component))
                {
                    results.Add(component);
                }
            }

            return results.ToArray();
        }

        private void ApplySpineSpeed(float speed)
        {
            if (_spineTimeScaleTargets == null || _baseSpineTimeScales == null)
            {
                return;
            }

            for (int i = 0; i < _spineTimeScaleTargets.Length && i < _baseSpineTimeScales.Length; i++)
            {
                // Uses the same clamp as the Animator. Only successful writes are recorded, so a
                // target whose timeScale cannot be set never matches in
                // TryGetCachedBaseSpineTimeScale.
                float spineTimeScale = speed <= 0f ? 0f : _baseSpineTimeScales[i] * speed;
                if (SetTimeScale(_spineTimeScaleTargets[i], spineTimeScale))
                {
                    RememberAppliedSpineTimeScale(i, spineTimeScale);
                }
            }
        }

        private void RememberAppliedSpineTimeScale(int index, float timeScale)
        {
            // The record arrays are reallocated whenever the target count differs, which discards
            // older records; within one ApplySpineSpeed pass this happens at most once, before the
            // entries are filled.
            if (_lastAppliedSpineTimeScales == null || _lastAppliedSpineTimeScales.Length != _spineTimeScaleTargets.Length)
            {
                _lastAppliedSpineTimeScales = new float[_spineTimeScaleTargets.Length];
            }

            if (_lastAppliedSpineTargets == null || _lastAppliedSpineTargets.Length != _spineTimeScaleTargets.Length)
            {
                _lastAppliedSpineTargets = new Component[_spineTimeScaleTargets.Length];
            }

            _lastAppliedSpineTimeScales[index] = timeScale;
            _lastAppliedSpineTargets[index] = _spineTimeScaleTargets[index];
            _hasAppliedSpineTimeScales = true;
        }

        private bool TryGetCachedBaseSpineTimeScale(Component target, float currentTimeScale, out float baseTimeScale)
        {
            baseTimeScale = 1f;
            // Before any Spine write since the last disable there is nothing to match, so the
            // caller treats the current value as the base.
            if (!_hasAppliedSpineTimeScales ||
                !target ||
                _baseSpineTimeScales == null ||
                _lastAppliedSpineTimeScales == null ||
                _lastAppliedSpineTargets == null)
            {
                return false;
            }

            // Bounded by the shortest of the three arrays, since they may have been sized for
            // different target lists.
            int appliedCount = Math.Min(_baseSpineTimeScales.Length, Math.Min(_lastAppliedSpineTimeScales.Length, _lastAppliedSpineTargets.Length));
            for (int i = 0; i < appliedCount; i++)
            {
                // Matching uses both component identity and value: a target that moved in the list
                // still finds its base, while one whose timeScale was changed elsewhere is
                // re-based on its current value.
                if (_lastAppliedSpineTargets[i] != target)
                {
                    continue;
                }

                if (!Mathf.Approximately(currentTimeScale, _lastAppliedSpineTimeScales[i]))
                {
                    continue;
                }

                baseTimeScale = _baseSpineTimeScales[i];
                return true;
            }

            return false;
        }

        private void RestoreSpineSpeeds()
        {
            if (_spineTimeScaleTargets == null || _baseSpineTimeScales == null)
            {
                return;
            }

            for (int i = 0; i < _spineTimeScaleTargets.Length && i < _baseSpineTimeScales.Length; i++)
            {
                SetTimeScale(_spineTimeScaleTargets[i], _baseSpineTimeScales[i]);
            }
        }

        /// <summary>
        /// Checks for a public instance float named timeScale, as a field first and then as a
        /// property. A property counts even without a getter or setter; the read and write helpers
        /// then fail and return false.
        /// </summary>
        internal static bool HasTimeScaleMember(Component component)
        {
            if (!component)
            {
                return false;
            }

            Type type = component.GetType();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
            FieldInfo field = type.GetField("timeScale", flags);
            if (field != null && field.FieldType == typeof(float))
            {
                return true;
            }

            PropertyInfo property = type.GetProperty("timeScale", flags);
            return property != null && property.PropertyType == typeof(float);
        }

        /// <summary>
        /// Shared with the environment binder, so both select the same components.
        /// </summary>
        internal static bool IsSpineTimeScaleTarget(Component component)
        {
            if (!component)
            {
                return false;
            }

            if (!IsSpineTypeName(component.GetType().FullName))
            {
                return false;
            }

            return HasTimeScaleMember(component);
        }

        /// <summary>
        /// Example: a type named Spine.Unity.X passes the first test, and A.Spine.Unity.X passes
        /// the second. Ordinal comparison keeps both tests case-sensitive.
        /// </summary>
        internal static bool IsSpineTypeName(string typeName)
        {
            return typeName != null &&
                   (typeName.StartsWith("Spine.Unity", StringComparison.Ordinal) ||
                    typeName.Contains(".Spine.Unity.", StringComparison.Ordinal));
        }

        private static bool TryGetTimeScale(Component component, out float value)
        {
            // Preset to 1, so callers get 1 whenever the read fails; reflection exceptions are
            // swallowed and reported as false.
            value = 1f;
            if (!component)
            {
                return false;
            }

            Type type = component.GetType();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
            FieldInfo field = type.GetField("timeScale", flags);
            if (field != null && field.FieldType == typeof(float))
            {
                try
                {
                    value = (float)field.GetValue(component);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            PropertyInfo property = type.GetProperty("timeScale", flags);
            if (property != null && property.PropertyType == typeof(float))
            {
                try
                {
                    value = (float)property.GetValue(component);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the write succeeds, which lets ApplySpineSpeed record just the
        /// targets it really changed.
        /// </summary>
        private static bool SetTimeScale(Component component, float value)
        {
            if (!component)
            {
                return false;
            }

            Type type = component.GetType();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
            FieldInfo field = type.GetField("timeScale", flags);
            if (field != null && field.FieldType == typeof(float))
            {
                try
                {
                    field.SetValue(component, value);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            PropertyInfo property = type.GetProperty("timeScale", flags);
            if (property != null && property.PropertyType == typeof(float))
            {
                try
                {
                    property.SetValue(component, value);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return false;
        }
    }
}
