namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// A link as the search sees it: LinkId is its index in the snapshot (and in the generator's
    /// link list at commit), the node indices are snapshot indices.
    /// </summary>
    public readonly struct PlatformSearchLink
    {
        public int LinkId { get; }
        public int FromNodeIndex { get; }
        public int ToNodeIndex { get; }
        public PlatformLinkType LinkType { get; }
        public float BaseCost { get; }

        public PlatformSearchLink(int linkId, int fromNodeIndex, int toNodeIndex, PlatformLinkType linkType, float baseCost)
        {
            LinkId = linkId;
            FromNodeIndex = fromNodeIndex;
            ToNodeIndex = toNodeIndex;
            LinkType = linkType;
            BaseCost = baseCost;
        }
    }
}
