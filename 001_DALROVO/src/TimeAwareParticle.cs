/*
 * Scales every ParticleSystem under this object, inactive ones included, by the product of the
 * POBTimeSystem speed for its domain and a token-based local scale, in the same way as
 * TimeAwareAnimator. Positive scales multiply each system's saved simulationSpeed. A scale at or
 * below 0 pauses the systems that were playing and remembers which ones, so leaving the freeze
 * resumes only those. Bases are cached in OnEnable and Configure, keeping the old base wherever a
 * system still shows the speed last written here. OnDisable unsubscribes and writes the saved
 * speeds back.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    public class TimeAwareParticle : MonoBehaviour, DALROVO.CoreSystem.ILocalTimeScalable
    {
        /// <summary>
        /// The domain whose speed changes this component follows; Configure sets it and rebinds at
        /// once.
        /// </summary>
        [SerializeField] private DALROVO.CoreSystem.TimeDomain domain = DALROVO.CoreSystem.TimeDomain.Environment;
        private float _domainSpeed = 1f;
        private ParticleSystem[] _particles;
        /// <summary>
        /// Unscaled simulationSpeed for each entry of _particles, by index; every positive applied
        /// speed is this value times the effective scale.
        /// </summary>
        private float[] _savedSimulationSpeeds;

        private readonly DALROVO.CoreSystem.TimeScaleModifierState _localTimeScaleState = new DALROVO.CoreSystem.TimeScaleModifierState();
        /// <summary>
        /// True while the last applied scale was at or below 0. It makes the pause run once per
        /// freeze and tells ApplySpeed to resume on the way out.
        /// </summary>
        private bool _frozen;
        /// <summary>
        /// Speeds ApplySpeed last wrote to each system, read by CacheBaseSimulationSpeeds so a
        /// scaled speed is not taken as a base.
        /// </summary>
        private float[] _lastAppliedSimulationSpeeds;
        private bool _hasAppliedSimulationSpeeds;
        /// <summary>
        /// For each system, whether it was playing when a freeze paused it.
        /// </summary>
        private bool[] _particlesPausedByTimeScale;

        public float LocalTimeScale => _localTimeScaleState.Scale;
        public float EffectiveTimeScale { get; private set; } = 1f;

        public event System.Action<float> EffectiveTimeScaleChanged;

        private void OnEnable()
        {
            // Targets are refreshed before caching, because the saved-speed array is sized from
            // _particles.
            RefreshParticleTargets();
            CacheBaseSimulationSpeeds();
            // Subscribing and applying happen only when the singleton exists; otherwise the
            // systems keep their current speeds.
            if (global::PersistentSingleton<POBTimeSystem>.Instance != null)
            {
                global::PersistentSingleton<POBTimeSystem>.Instance.OnDomainSpeedChanged += HandleDomainSpeedChanged;
                _domainSpeed = global::PersistentSingleton<POBTimeSystem>.Instance.GetDomainSpeed(domain);
                // Not forced, so an unchanged product of 1 writes nothing.
                ApplyEffectiveTimeScale();
            }
        }

        private void OnDisable()
        {
            if (global::PersistentSingleton<POBTimeSystem>.Instance != null)
            {
                global::PersistentSingleton<POBTimeSystem>.Instance.OnDomainSpeedChanged -= HandleDomainSpeedChanged;
            }
            // Saved speeds are written back after unsubscribing, so no later domain event can
            // rescale them.
            RestoreSimulationSpeeds();
            _localTimeScaleState.Reset();
            EffectiveTimeScale = 1f;
            _domainSpeed = 1f;
            _frozen = false;
            _hasAppliedSimulationSpeeds = false;
            _lastAppliedSimulationSpeeds = null;
            // Dropping the records makes the next enable take each system's current speed as its
            // base.
            _particlesPausedByTimeScale = null;
        }

        private void Update()
        {
            _localTimeScaleState.Tick(Time.unscaledDeltaTime);
        }

        public void Configure(DALROVO.CoreSystem.TimeDomain timeDomain)
        {
            domain = timeDomain;
            RefreshParticleTargets();
            CacheBaseSimulationSpeeds();
            if (global::PersistentSingleton<POBTimeSystem>.Instance != null)
            {
                _domainSpeed = global::PersistentSingleton<POBTimeSystem>.Instance.GetDomainSpeed(domain);
            }
            // Forced so speeds are written even when the product equals the current
            // EffectiveTimeScale. Unlike OnEnable, Configure does not subscribe to domain changes.
            ApplyEffectiveTimeScale(true);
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
            // Example: domain speed 2 and local scale 0.25 give 0.5; a system with saved speed 3
            // then simulates at 1.5.
            float nextSpeed = _domainSpeed * LocalTimeScale;
            bool changed = !Mathf.Approximately(EffectiveTimeScale, nextSpeed);
            if (!changed && !forceApply)
            {
                return;
            }

            EffectiveTimeScale = nextSpeed;
            ApplySpeed(nextSpeed);

            if (changed)
            {
                // Fires only on a real change, not on a forced reapply.
                EffectiveTimeScaleChanged?.Invoke(nextSpeed);
            }
        }

        private void ApplySpeed(float speed)
        {
            if (_particles == null)
            {
                return;
            }

            // A scale at or below 0 pauses the systems instead of writing simulationSpeed 0;
            // further zero scales while frozen do nothing.
            if (speed <= 0f)
            {
                if (!_frozen)
                {
                    _frozen = true;
                    PreparePausedByTimeScaleCache();
                    for (int i = 0; i < _particles.Length; i++)
                    {
                        var ps = _particles[i];
                        if (ps)
                        {
                            // Recorded before Pause, so only systems that were playing are resumed
                            // later.
                            _particlesPausedByTimeScale[i] = ps.isPlaying;
                            ps.Pause();
                        }
                    }
                }
                return;
            }

            bool wasFrozen = _frozen;
            _frozen = false;
            for (int i = 0; i < _particles.Length; i++)
            {
                var ps = _particles[i];
                if (ps)
                {
                    var main = ps.main;
                    // Falls back to 1 when no saved speed exists for this index.
                    float saved = (_savedSimulationSpeeds != null && i < _savedSimulationSpeeds.Length) ? _savedSimulationSpeeds[i] : 1f;
                    float appliedSpeed = saved * speed;
                    main.simulationSpeed = appliedSpeed;
                    RememberAppliedSimulationSpeed(i, appliedSpeed);

                    // Play is called only on the first positive scale after a freeze, and only for
                    // systems this component paused.
                    if (wasFrozen && WasPausedByTimeScale(i))
                    {
                        ps.Play();
                    }
                }
            }

            if (wasFrozen)
            {
                ClearPausedByTimeScaleCache();
            }
        }

        private void RestoreSimulationSpeeds()
        {
            if (_particles == null || _savedSimulationSpeeds == null)
            {
                return;
            }

            for (int i = 0; i < _particles.Length && i < _savedSimulationSpeeds.Length; i++)
            {
                var ps = _particles[i];
                if (ps)
                {
                    var main = ps.main;
                    main.simulationSpeed = _savedSimulationSpeeds[i];
                }
            }
        }

        private void CacheBaseSimulationSpeeds()
        {
            if (_particles == null)
            {
                return;
            }

            var savedSimulationSpeeds = new float[_particles.Length];
            for (int i = 0; i < _particles.Length; i++)
            {
                var ps = _particles[i];
                // A destroyed entry gets a base of 1.
                if (!ps)
                {
                    savedSimulationSpeeds[i] = 1f;
                    continue;
                }

                float currentSpeed = ps.main.simulationSpeed;
                // A system still showing the speed last written here keeps its previous base;
                // otherwise its current speed becomes the base. Example: base 2 applied at scale
                // 0.5 reads 1, which matches, so the base stays 2. Systems are matched by their
                // position in _particles.
                savedSimulationSpeeds[i] =
                    IsCurrentSimulationSpeedLastApplied(i, currentSpeed)
                        ? _savedSimulationSpeeds[i]
                        : currentSpeed;
            }

            // Assigned after the loop, so the check above reads the previous bases.
            _savedSimulationSpeeds = savedSimulationSpeeds;
        }

        private void RefreshParticleTargets()
        {
            _particles = GetComponentsInChildren<ParticleSystem>(true);
        }

        private void PreparePausedByTimeScaleCache()
        {
            // Allocated when missing or sized for a different particle count, otherwise cleared,
            // so each freeze starts with no stale flags.
            if (_particlesPausedByTimeScale == null || _particlesPausedByTimeScale.Length != _particles.Length)
            {
                _particlesPausedByTimeScale = new bool[_particles.Length];
                return;
            }

            Array.Clear(_particlesPausedByTimeScale, 0, _particlesPausedByTimeScale.Length);
        }

        private bool WasPausedByTimeScale(int index)
        {
            return _particlesPausedByTimeScale != null &&
                   index < _particlesPausedByTimeScale.Length &&
                   _particlesPausedByTimeScale[index];
        }

        private void ClearPausedByTimeScaleCache()
        {
            if (_particlesPausedByTimeScale != null)
            {
                Array.Clear(_particlesPausedByTimeScale, 0, _particlesPausedByTimeScale.Length);
            }
        }

        private void RememberAppliedSimulationSpeed(int index, float speed)
        {
            // Reallocated when the particle count changes, which drops earlier records.
            if (_lastAppliedSimulationSpeeds == null ||
                _lastAppliedSimulationSpeeds.Length != _particles.Length)
            {
                _lastAppliedSimulationSpeeds = new float[_particles.Length];
            }

            _lastAppliedSimulationSpeeds[index] = speed;
            _hasAppliedSimulationSpeeds = true;
        }

        /// <summary>
        /// Requires a write since the last disable and entries at this index in both arrays;
        /// Approximately tolerates float rounding.
        /// </summary>
        private bool IsCurrentSimulationSpeedLastApplied(int index, float currentSpeed)
        {
            return _hasAppliedSimulationSpeeds &&
                   _savedSimulationSpeeds != null &&
                   index < _savedSimulationSpeeds.Length &&
                   _lastAppliedSimulationSpeeds != null &&
                   index < _lastAppliedSimulationSpeeds.Length &&
                   Mathf.Approximately(currentSpeed, _lastAppliedSimulationSpeeds[index]);
        }
    }
}
