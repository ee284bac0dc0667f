/*
 * Compares the boss's previous and current health and segment states and classifies the change for
 * the bar's visual effects, with a layer delta, a damage fraction and a debris range for each
 * result. Checks run in a fixed order: initial sync, death, segment-count change, same-layer
 * damage, healing, then unchanged, so the first matching case wins. CalculateDamageFraction clamps
 * every fraction it returns into 0..1.
 */
namespace DALROVO
{
    internal readonly struct BossHealthVisualTransition
    {
        internal BossHealthVisualTransition(
            BossHealthVisualChange change,
            int layerDelta,
            float damageFraction,
            UIBarDebrisRange debrisRange)
        {
            Change = change;
            LayerDelta = layerDelta;
            DamageFraction = damageFraction;
            DebrisRange = debrisRange;
        }

        internal BossHealthVisualChange Change { get; }
        internal int LayerDelta { get; }
        internal float DamageFraction { get; }
        internal UIBarDebrisRange DebrisRange { get; }
    }

    internal static class BossHealthVisualLogic
    {
        internal static BossHealthVisualTransition Classify(
            bool hasPrevious,
            bool forceImmediate,
            float previousHealth,
            BossHealthSegmentState previousState,
            float currentHealth,
            BossHealthSegmentState currentState)
        {
            // With no earlier sample, or when a snap is forced, no animation data is produced.
            if (!hasPrevious || forceImmediate)
            {
                return new BossHealthVisualTransition(
                    BossHealthVisualChange.InitialSync,
                    0,
                    0f,
                    default);
            }

            float previousFill = previousState.Fill01;
            // Death is checked before the layer comparison, so the drop to zero is reported as
            // Death instead of LayerLost.
            if (previousHealth > 0f && currentHealth <= 0f)
            {
                // Every remaining segment counts as lost. Debris spans the whole bar when more
                // than one segment was left, otherwise it runs from the last segment's fill down
                // to empty.
                return new BossHealthVisualTransition(
                    BossHealthVisualChange.Death,
                    -previousState.CurrentSegments,
                    1f,
                    UIBarDebrisRange.Between(
                        previousState.CurrentSegments > 1 ? 1f : previousFill,
                        0f));
            }

            if (previousState.IsSegmented && currentState.IsSegmented &&
                previousState.CurrentSegments != currentState.CurrentSegments)
            {
                int layerDelta = currentState.CurrentSegments - previousState.CurrentSegments;
                BossHealthVisualChange changeType = layerDelta < 0
                    ? BossHealthVisualChange.LayerLost
                    : BossHealthVisualChange.LayerGained;
                // Damage is measured against the previous top segment's capacity: health 150 to 80
                // with 100 per segment gives 0.7. A gain makes the difference negative, which
                // clamps to 0.
                float damageFraction = CalculateDamageFraction(
                    previousHealth,
                    currentHealth,
                    previousState.SegmentCapacity);
                UIBarDebrisRange debrisRange = layerDelta < 0
                    ? UIBarDebrisRange.Between(1f, 0f)
                    : default;
                return new BossHealthVisualTransition(
                    changeType,
                    layerDelta,
                    damageFraction,
                    debrisRange);
            }

            if (currentHealth < previousHealth)
            {
                // An unsegmented state has zero capacity and zero fill, so the previous health,
                // floored at 1, becomes the scale. For example, 200 to 150 gives 0.25, and the
                // debris range is 0 to 0.
                float capacity = currentState.IsSegmented
                    ? currentState.SegmentCapacity
                    : UnityEngine.Mathf.Max(previousHealth, 1f);
                float damageFraction = CalculateDamageFraction(previousHealth, currentHealth, capacity);
                return new BossHealthVisualTransition(
                    BossHealthVisualChange.SameLayerDamage,
                    0,
                    damageFraction,
                    UIBarDebrisRange.Between(previousFill, currentState.Fill01));
            }

            if (currentHealth > previousHealth)
            {
                return new BossHealthVisualTransition(BossHealthVisualChange.SameLayerHealing, 0, 0f, default);
            }

            return new BossHealthVisualTransition(BossHealthVisualChange.Unchanged, 0, 0f, default);
        }

        private static float CalculateDamageFraction(float previousHealth, float currentHealth, float capacity)
        {
            // A non-positive capacity returns 0 rather than dividing by it.
            return capacity > 0f ? UnityEngine.Mathf.Clamp01((previousHealth - currentHealth) / capacity) : 0f;
        }
    }
}
