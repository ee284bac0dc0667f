/*
 * Behavior tree conditional that compares a target's current health against a threshold on every
 * tick. OnStart finds the Stats component under the item transform and fixes the threshold once,
 * scaling it by max health when percent is set. OnUpdate then reads current health and applies the
 * chosen operation, returning Success when it holds and Failure otherwise.
 */
using BehaviorDesigner.Runtime.Tasks;
using DALROVO.CoreSystem;

using BehaviorDesigner.Runtime;
using UnityEngine;

namespace AI.Tasks
{
    public class HealthComparison : EnemyConditional
    {
        [SerializeField] Operation operation;
        [SerializeField] SharedTransform item;
        [SerializeField] SharedFloat healthTreshold;
        [SerializeField] SharedBool percent;
        Stats stats;
        float value;
        float currentHealth;

        public override void OnStart()
        {
            base.OnStart();
            stats = item.Value.gameObject.GetComponentInChildren<Stats>();
            if (percent.Value)
            {
                // Percent mode treats the threshold as a fraction, so 0.25 with a max health of
                // 200 gives 50. Max health is read only here, so later changes to it take effect
                // only when the task starts again.
                value = healthTreshold.Value * stats.Health.MaxValue;
                return;
            }

            value = healthTreshold.Value;
        }

        public override TaskStatus OnUpdate()
        {
            currentHealth = stats.Health.CurrentValue;
            switch (operation)
            {
                case Operation.LessThan:
                    if (currentHealth < value)
                        return TaskStatus.Success;
                    break;
                case Operation.LessThanOrEqualTo:
                    if (currentHealth <= value)
                        return TaskStatus.Success;
                    break;
                case Operation.EqualTo:
                    // Equality uses Mathf.Approximately rather than ==, so values that differ only
                    // by float rounding count as equal.
                    if (Mathf.Approximately(currentHealth, value))
                        return TaskStatus.Success;
                    break;
                case Operation.NotEqualTo:
                    if (!Mathf.Approximately(currentHealth, value))
                        return TaskStatus.Success;
                    break;
                case Operation.GreaterThanOrEqualTo:
                    if (currentHealth >= value)
                        return TaskStatus.Success;
                    break;
                case Operation.GreaterThan:
                    if (currentHealth > value)
                        return TaskStatus.Success;
                    break;
            }

            // Reached when the comparison does not hold, and for any enum value not listed above.
            return TaskStatus.Failure;
        }
        
        public enum Operation { LessThan, LessThanOrEqualTo, EqualTo, NotEqualTo, GreaterThanOrEqualTo, GreaterThan };
    }
}
