namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// How a search prices links: each link's base cost (walking distance, flight time) plus a
    /// fixed penalty per kind of traversal and for landing on a one-way surface. Key identifies
    /// the pricing, so results computed under one context can be cached and reused for it; a
    /// context is valid only for a known policy revision.
    /// </summary>
    public readonly struct PlatformPathSearchCostContext
    {
        public const int CurrentPolicyRevision = 1;

        public static PlatformPathSearchCostContext Default =>
            new PlatformPathSearchCostContext(CurrentPolicyRevision, 0.5f, 0.25f, 0.5f, 1f, 0.1f);

        public int PolicyRevision { get; }
        public float JumpPenalty { get; }
        public float FallPenalty { get; }
        public float DropThroughPenalty { get; }
        public float WallJumpPenalty { get; }
        public float OneWayLandingPenalty { get; }

        public PlatformPathSearchCostContext(int policyRevision, float jumpPenalty, float fallPenalty,
            float dropThroughPenalty, float wallJumpPenalty, float oneWayLandingPenalty)
        {
            PolicyRevision = policyRevision;
            JumpPenalty = jumpPenalty < 0f ? 0f : jumpPenalty;
            FallPenalty = fallPenalty < 0f ? 0f : fallPenalty;
            DropThroughPenalty = dropThroughPenalty < 0f ? 0f : dropThroughPenalty;
            WallJumpPenalty = wallJumpPenalty < 0f ? 0f : wallJumpPenalty;
            OneWayLandingPenalty = oneWayLandingPenalty < 0f ? 0f : oneWayLandingPenalty;
        }

        public bool IsValid => PolicyRevision > 0;

        public long Key
        {
            get
            {
                unchecked
                {
                    long key = PolicyRevision;
                    key = key * 397 ^ JumpPenalty.GetHashCode();
                    key = key * 397 ^ FallPenalty.GetHashCode();
                    key = key * 397 ^ DropThroughPenalty.GetHashCode();
                    key = key * 397 ^ WallJumpPenalty.GetHashCode();
                    key = key * 397 ^ OneWayLandingPenalty.GetHashCode();
                    return key;
                }
            }
        }

        /// <summary>
        /// Never below the link's base cost, so half the straight distance stays an admissible
        /// estimate for A*.
        /// </summary>
        public float GetTraversalCost(PlatformSearchLink link, PlatformSearchNode destination)
        {
            float penalty = link.LinkType switch
            {
                PlatformLinkType.Jump => JumpPenalty,
                PlatformLinkType.Fall => FallPenalty,
                PlatformLinkType.DropThrough => DropThroughPenalty,
                PlatformLinkType.WallJump => WallJumpPenalty,
                _ => 0f,
            };
            if (link.LinkType != PlatformLinkType.Walk && destination.IsOneWay)
                penalty += OneWayLandingPenalty;
            return link.BaseCost + penalty;
        }
    }
}
