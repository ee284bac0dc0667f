using System;

namespace TALVOLIX.ConfigPipeline.Runtime
{
    /// <summary>
    /// A named member of a ConfigObjectNode. The name is never null.
    /// </summary>
    public sealed class ConfigProperty
    {
        public ConfigProperty(string name, ConfigNode value)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Value = value ?? ConfigNullNode.Instance;
        }

        public string Name { get; }
        public ConfigNode Value { get; }
    }
}
