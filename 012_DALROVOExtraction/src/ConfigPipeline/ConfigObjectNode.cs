using System;
using System.Collections.Generic;
using System.Linq;

namespace TALVOLIX.ConfigPipeline.Runtime
{
    /// <summary>
    /// A JSON object whose properties keep the order they were written in. A repeated name is
    /// rejected, so lookups by name are unambiguous.
    /// </summary>
    public sealed class ConfigObjectNode : ConfigNode
    {
        private readonly Dictionary<string, ConfigNode> byName = new Dictionary<string, ConfigNode>(StringComparer.Ordinal);

        public ConfigObjectNode(IEnumerable<ConfigProperty> properties)
        {
            var list = new List<ConfigProperty>();
            foreach (ConfigProperty property in properties ?? Enumerable.Empty<ConfigProperty>())
            {
                if (!byName.TryAdd(property.Name, property.Value))
                {
                    throw new InvalidOperationException($"Duplicate property '{property.Name}'.");
                }

                list.Add(property);
            }

            Properties = list.AsReadOnly();
        }

        public IReadOnlyList<ConfigProperty> Properties { get; }

        public bool TryGetValue(string name, out ConfigNode value)
        {
            return byName.TryGetValue(name, out value);
        }
    }
}
