using System.Collections.Generic;
using System.Linq;

namespace TALVOLIX.ConfigPipeline.Runtime
{
    /// <summary>
    /// A JSON array. The items are copied once, so later changes to the source don't show here.
    /// </summary>
    public sealed class ConfigArrayNode : ConfigNode
    {
        public ConfigArrayNode(IEnumerable<ConfigNode> items)
        {
            Items = (items ?? Enumerable.Empty<ConfigNode>())
                .Select(item => item ?? ConfigNullNode.Instance)
                .ToList()
                .AsReadOnly();
        }

        public IReadOnlyList<ConfigNode> Items { get; }
    }
}
