using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// A path request from a feet position to a target. AllowDirectPath lets a target on the
    /// start's own surface be reached by one walk without a search; AllowPartialPath accepts the
    /// route to the reachable node nearest to an unreachable goal; the target must lie within
    /// TargetSnapRadius of a node. Without a cost context the default pricing is used.
    /// </summary>
    public readonly struct PlatformPathRequest
    {
        public Vector3 Start { get; }
        public Vector3 Target { get; }
        public bool AllowDirectPath { get; }
        public bool AllowPartialPath { get; }
        public float TargetSnapRadius { get; }
        public PlatformPathSearchCostContext CostContext { get; }

        public PlatformPathRequest(Vector3 start, Vector3 target, bool allowDirectPath, bool allowPartialPath,
            float targetSnapRadius, PlatformPathSearchCostContext? costContext = null)
        {
            Start = start;
            Target = target;
            AllowDirectPath = allowDirectPath;
            AllowPartialPath = allowPartialPath;
            TargetSnapRadius = Mathf.Max(0.1f, targetSnapRadius);
            CostContext = costContext ?? PlatformPathSearchCostContext.Default;
        }
    }
}
