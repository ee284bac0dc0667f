/*
 * Watches the owner's Health stat and fires the trigger each time health has moved one threshold
 * step away from a stored baseline ratio. A positive threshold counts rises, a negative one counts
 * drops, and a threshold of about zero fires on every change right away. Other changes are
 * buffered and processed once at end of frame by a coroutine on the core, so several changes in
 * one frame collapse into the last one. OnAdd sets the baselines and, unless DontTriggerOnAdd is
 * set, fires at once for health that is already below full.
 */
using System;
using System.Collections;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class OnHealthChangeTrigger : TriggerComponent<OnHealthChangeTriggerData>
    {
        private Stats stats;
        /// <summary>
        /// Health ratios (current / max) from which the next rise or drop is measured; each firing
        /// moves the baseline one step.
        /// </summary>
        private float lastIncreaseTriggerHealthValue;
        private float lastDecreaseTriggerHealthValue;
        /// <summary>
        /// Raw health, not a ratio, of the last processed change; used only to tell a rise from a
        /// drop.
        /// </summary>
        private float lastTriggerHealthValue;

        /// <summary>
        /// Latest reported health; -1 means nothing is waiting to be processed.
        /// </summary>
        private float pendingHealthChange;
        private float pendingMaxHealth;
        /// <summary>
        /// Together with waitStartFrame, ensures that at most one end-of-frame wait is started per
        /// frame.
        /// </summary>
        private bool isWaitingToEndOfFrame;
        private int waitStartFrame;
        /// <summary>
        /// Cached and reused for every wait.
        /// </summary>
        private WaitForEndOfFrame wait;
        public override void OnAdd()
        {
            wait = new WaitForEndOfFrame();
            // The core must have a Stats component; the subscription is made before the baselines
            // are set.
            stats = core.GetCoreComponent<Stats>();
            stats.Health.OnValueChange += HandleChange;

            isWaitingToEndOfFrame = false;
            // Starting at 1 means drops are measured from full health until the first change moves
            // the baseline, unless DontTriggerOnAdd starts both baselines at the current ratio.
            lastIncreaseTriggerHealthValue = 1f;
            lastDecreaseTriggerHealthValue = 1f;
            lastTriggerHealthValue = stats.Health.CurrentValue;
            pendingHealthChange = stats.Health.CurrentValue;
            pendingMaxHealth = stats.Health.MaxValue;

            if (!data.DontTriggerOnAdd)
            {
                // Example in percentage mode, threshold -0.25, health 40/100: ratio 0.4; 1 - 0.4 =
                // 0.6 fires and the baseline drops to 0.75; 0.35 fires, 0.5; 0.1 stops, so it
                // fires twice.
                CalculateImmediateHealthChange(stats.Health.CurrentValue, stats.Health.MaxValue);
            }
            else
            {
                lastIncreaseTriggerHealthValue = stats.Health.CurrentValue / stats.Health.MaxValue;
                lastDecreaseTriggerHealthValue = lastIncreaseTriggerHealthValue;
            }
        }

        public override void OnRemove()
        {
            stats.Health.OnValueChange -= HandleChange;
        }

        /// <summary>
        /// In percentage mode the step is |threshold|; otherwise health points are turned into a
        /// ratio, so -20 with max 200 gives 0.1.
        /// </summary>
        private void CalculateImmediateHealthChange(float current, float max)
        {
            var changeRatio = data.UsePercentage
                ? Math.Abs(data.HealthChangeThreshold)
                : Math.Abs(data.HealthChangeThreshold) / max;
            var currentRatio = current / max;

            // At full health nothing fires and the rise baseline stays at its start value.
            if (currentRatio >= 1f)
            {
                return; // Health is at max, no need to trigger
            }

            // Only drops are counted here; a positive threshold fires nothing but still moves the
            // rise baseline.
            while (lastDecreaseTriggerHealthValue - currentRatio >= changeRatio &&
                   data.HealthChangeThreshold < 0f)
            {
                Trigger(core);
                lastDecreaseTriggerHealthValue -= changeRatio;
            }

            lastIncreaseTriggerHealthValue = currentRatio;
        }

        /// <summary>
        /// A threshold of about zero fires synchronously on every change and skips both the
        /// buffering and the baselines.
        /// </summary>
        private void HandleChange(float current, float max)
        {
            if (Mathf.Approximately(data.HealthChangeThreshold, 0))
            {
                Trigger(core);
                return;
            }

            // Overwritten on each call, so only the last value seen in a frame is processed.
            pendingHealthChange = current;
            pendingMaxHealth = max;

            // Coroutines cannot start on an inactive object. A change made while inactive stays
            // pending until a later change starts a wait. A wait begun in an earlier frame was
            // stopped with its object, so it no longer blocks a new one.
            if ((!isWaitingToEndOfFrame || waitStartFrame != Time.frameCount) &&
                core.gameObject.activeInHierarchy)
            {
                // Runs on the core's MonoBehaviour, so the wait ends early if the core object is
                // deactivated.
                core.StartCoroutine(WaitAndProcessHealthChange());
            }
        }

        private IEnumerator WaitAndProcessHealthChange()
        {
            isWaitingToEndOfFrame = true;
            waitStartFrame = Time.frameCount;
            yield return wait;

            // A negative reported health is treated the same as the empty marker and is not
            // processed.
            if (pendingHealthChange >= 0f)
            {
                CalculateChange(pendingHealthChange, pendingMaxHealth);
                pendingHealthChange = -1f;
            }

            isWaitingToEndOfFrame = false;
        }

        /// <summary>
        /// The direction comes from comparing raw health with lastTriggerHealthValue. Example in
        /// percentage mode, threshold 0.2, rise baseline 0.3, health rising to 0.75: 0.45 fires and
        /// the baseline becomes 0.5; 0.25 fires, 0.7; 0.05 stops.
        /// </summary>
        private void CalculateChange(float current, float max)
        {
            var changeRatio = data.UsePercentage
                ? Math.Abs(data.HealthChangeThreshold)
                : Math.Abs(data.HealthChangeThreshold) / max;
            var currentRatio = current / max;

            if (data.HealthChangeThreshold == 0f)
            {
                Trigger(core);
            }
            else if (current > lastTriggerHealthValue)
            {
                while (currentRatio - lastIncreaseTriggerHealthValue >= changeRatio &&
                       data.HealthChangeThreshold > 0f)
                {
                    Trigger(core);
                    lastIncreaseTriggerHealthValue += changeRatio;
                }

                // After a rise, the drop baseline jumps to the new ratio, so later drops are
                // measured from this high point.
                lastDecreaseTriggerHealthValue = current / max;
            }
            else if (current < lastTriggerHealthValue)
            {
                while (lastDecreaseTriggerHealthValue - currentRatio >= changeRatio &&
                       data.HealthChangeThreshold < 0f)
                {
                    Trigger(core);
                    lastDecreaseTriggerHealthValue -= changeRatio;
                }

                // After a drop, rises are likewise measured from the new low.
                lastIncreaseTriggerHealthValue = current / max;
            }

            // Equal health takes neither branch, so the baselines are left as they were.
            lastTriggerHealthValue = current;
        }
    }
}
