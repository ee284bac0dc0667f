/*
 * Holds the tunable activity settings, loaded from a Resources asset, and turns them into an
 * ActivityPolicy for one entity.
 */
using UnityEngine;
using TelnoLio.Activity;

namespace DALROVO.Activity
{
    [CreateAssetMenu(menuName = "POB/Activity Profile")]
    public sealed class POBActivityProfile : ScriptableObject
    {
        public bool Enabled;
        public bool NormalMode = true;
        public bool ExtractionMode = true;
        [Min(0f)] public float FullDistance = 20f;
        [Min(0f)] public float DormantDistance = 48f;
        [Min(0f)] public float Hysteresis = 6f;
        [Min(0f)] public float DowngradeDelay = .5f;
        [Min(.01f)] public float ReducedInterval = .2f;
        [Min(0f)] public float SpawnAheadDistance = 32f;
        [Min(1)] public int MaxCreationsPerFrame = 4;
        [Min(.01f)] public float CreationBudgetMilliseconds = 2f;
        /// <summary>
        /// Returns null when no asset named POBActivityProfile exists under a Resources folder;
        /// callers check for that.
        /// </summary>
        internal static POBActivityProfile LoadDefault() => Resources.Load<POBActivityProfile>("POBActivityProfile");
        public ActivityPolicy CreatePolicy(float minimumFullDistance)
        {
            // The caller's minimum wins over FullDistance, and dormant stays at least one
            // hysteresis band beyond full. For example, minimum 45 with defaults gives full 45 and
            // dormant max(48, 51) = 51.
            float full = Mathf.Max(FullDistance, minimumFullDistance);
            return new ActivityPolicy(full, Mathf.Max(DormantDistance, full + Hysteresis), Hysteresis, DowngradeDelay, ReducedInterval);
        }
    }
}
