/*
 * Tracks a live amount that stays between 0 and the maximum computed by the base Stat. Every write
 * goes through one setter, which replaces NaN or infinity with 0, clamps, optionally rounds, and
 * then raises the change event. The zero or maximum event follows only when the value crosses into
 * that bound. Each modifier change records the fill fraction first and restores that fraction
 * against the new maximum, so raising the maximum raises the current amount with it. Event calls
 * are wrapped in timing diagnostics when those are enabled.
 */
using System;
using DALROVO;
using UnityEngine;
using DALROVO.ModifierSystem;
using DALROVO.POBUtilities;

namespace DALROVO.CoreSystem.StatsSystem
{
    [Serializable]
    public class CurrentStat : Stat
    {
        private float currentValue;
        [NonSerialized]
        private string diagnosticName;
        /// <summary>
        /// When set, every stored amount is rounded before clamping.
        /// </summary>
        private bool roundCurrentValue;

        /// <summary>
        /// Receives the new current value and the maximum after every write, even when the value
        /// did not change.
        /// </summary>
        public event Action<float, float> OnValueChange;
        public event Action OnCurrentValueZero;
        public event Action OnCurrentValueMax;

        public float CurrentValue
        {
            get => currentValue;
            // Example: with maximum 100 and current 80, writing 130 stores 100 and fires the
            // maximum event, while writing 100 again fires only the change event. The order is
            // fixed: change event first, then the zero event, then the maximum event.
            private set
            {
                var previousValue = currentValue;
                if (float.IsNaN(value) || float.IsInfinity(value))
                {
                    Debug.LogWarning("CurrentValue attempted to be set to NaN or Infinity. Resetting to 0.");
                    value = 0f;
                }

                currentValue = roundCurrentValue
                    ? Mathf.Clamp(Mathf.Round(value), 0f, MaxValue)
                    : Mathf.Clamp(value, 0f, MaxValue);

                InvokeValueChangeForDiagnostics();
                if (Mathf.Approximately(currentValue, 0f) && !Mathf.Approximately(previousValue, 0f))
                {
                    InvokeThresholdEventForDiagnostics(EndlessCardCountDiagnosticRoute.CurrentStatOnCurrentValueZero, OnCurrentValueZero);
                }
                if (Mathf.Approximately(currentValue, MaxValue) && !Mathf.Approximately(previousValue, MaxValue))
                {
                    InvokeThresholdEventForDiagnostics(EndlessCardCountDiagnosticRoute.CurrentStatOnCurrentValueMax, OnCurrentValueMax);
                }
            }
        }
        /// <summary>
        /// Caps at int.MaxValue before rounding, since larger floats do not fit in an int.
        /// </summary>
        public int CurrentValueInt => CurrentValue > int.MaxValue ? int.MaxValue : Mathf.RoundToInt(CurrentValue);

        /// <summary>
        /// A zero, negative or NaN maximum gives 0, so a stat whose maximum was 0 stays at 0 after
        /// modifiers raise the maximum.
        /// </summary>
        private float currentPercentage
        {
            get
            {
                if (!(MaxValue > 0f)) return 0f;
                return CurrentValue / MaxValue;
            }
        }

        public void SetDiagnosticName(StatType statType)
        {
            diagnosticName = statType.ToString();
        }

        /// <summary>
        /// roundCurrentValue is set before the first write, so the initial value is rounded too.
        /// The stat starts full unless initZero is set.
        /// </summary>
        public void Init(float value, bool round, bool initZero = false, bool negative = true, bool roundCurrent = false)
        {
            base.Init(value, round, initZero, negative);
            roundCurrentValue = roundCurrent;
            float init = initZero ? 0 : MaxValue;
            CurrentValue = init;
        }

        /// <summary>
        /// Example: 50 of 100 is 0.5, so a flat +100 makes the maximum 200 and the current value
        /// becomes 100.
        /// </summary>
        public override void AddModifier(StatModifier mod, object source)
        {
            var oldPercentage = currentPercentage;
            base.AddModifier(mod, source);
            UpdateCurrentValueByPercentage(oldPercentage);
        }

        public override void AddModifiersBatch(System.Collections.Generic.IReadOnlyList<StatModifier> modifiers, object source)
        {
            var oldPercentage = currentPercentage;
            base.AddModifiersBatch(modifiers, source);
            UpdateCurrentValueByPercentage(oldPercentage);
        }

        /// <summary>
        /// Nothing is rescaled when no modifier matched.
        /// </summary>
        public override bool RemoveModifier(StatModifier mod, object source)
        {
            var oldPercentage = currentPercentage;
            bool result = base.RemoveModifier(mod, source);
            if (result)
            {
                UpdateCurrentValueByPercentage(oldPercentage);
            }
            return result;
        }

        public override int RemoveModifiersBatch(System.Collections.Generic.IReadOnlyList<StatModifier> modifiers, object source)
        {
            var oldPercentage = currentPercentage;
            int removedCount = base.RemoveModifiersBatch(modifiers, source);
            if (removedCount > 0)
            {
                UpdateCurrentValueByPercentage(oldPercentage);
            }
            return removedCount;
        }

        public override bool RemoveAllModifiersFromSource(object source)
        {
            var oldPercentage = currentPercentage;
            bool result = base.RemoveAllModifiersFromSource(source);
            if (result)
            {
                UpdateCurrentValueByPercentage(oldPercentage);
            }
            return result;
        }

        public override bool RemoveAllModifiersFromSources(System.Collections.Generic.HashSet<object> sources)
        {
            var oldPercentage = currentPercentage;
            bool result = base.RemoveAllModifiersFromSources(sources);
            if (result)
            {
                UpdateCurrentValueByPercentage(oldPercentage);
            }
            return result;
        }

        private void UpdateCurrentValueByPercentage(float previousPercentage)
        {
            // Rounds up, so a living stat does not drop to 0. Example: 50% of 100 is 50; the
            // maximum rises to 151, giving 0.5 × 151 = 75.5, which becomes 76. A product within
            // float error of a whole number is that number, so 30% of 100 stays 30.
            var target = MaxValue * previousPercentage;
            var nearest = Mathf.Round(target);
            CurrentValue = Mathf.Approximately(target, nearest) ? nearest : Mathf.Ceil(target);
        }

        private void InvokeValueChangeForDiagnostics()
        {
            if (OnValueChange == null) return;

            if (!EndlessCardCountDiagnostics.Enabled)
            {
                OnValueChange(currentValue, MaxValue);
                return;
            }

            // The lambda reads currentValue when it runs, and it skips the call if every handler
            // was removed in the meantime.
            EndlessCardCountDiagnostics.Measure(
                EndlessCardCountDiagnosticRoute.CurrentStatOnValueChange,
                GetDiagnosticName(),
                EndlessCardCountDiagnostics.CaptureRuntimeContext(),
                () => OnValueChange?.Invoke(currentValue, MaxValue));
        }

        private void InvokeThresholdEventForDiagnostics(EndlessCardCountDiagnosticRoute route, Action thresholdEvent)
        {
            if (thresholdEvent == null) return;

            if (!EndlessCardCountDiagnostics.Enabled)
            {
                thresholdEvent();
                return;
            }

            EndlessCardCountDiagnostics.Measure(
                route,
                GetDiagnosticName(),
                EndlessCardCountDiagnostics.CaptureRuntimeContext(),
                thresholdEvent);
        }

        private string GetDiagnosticName()
        {
            // Falls back to the class name when SetDiagnosticName was never called.
            return string.IsNullOrEmpty(diagnosticName) ? nameof(CurrentStat) : diagnosticName;
        }

        public void SetCurrent(float amount)
        {
            CurrentValue = amount;
        }

        /// <summary>
        /// A negative amount decreases the value, and the setter still clamps it at 0.
        /// </summary>
        public void IncreaseCurrent(float value)
        {
            CurrentValue += value;
        }

        /// <summary>
        /// The current amount is never negative, so adding the full maximum always reaches the cap
        /// and fills the stat.
        /// </summary>
        public void IncreaseCurrentToMax()
        {
            CurrentValue += MaxValue;
        }
    }
}
