/*
 * Holds a JSON string value; a null input is stored as an empty string.
 */
namespace TALVOLIX.ConfigPipeline.Runtime
{
    public sealed class ConfigStringNode : ConfigNode
    {
        public ConfigStringNode(string value)
        {
            Value = value ?? string.Empty;
        }

        public string Value { get; }
    }
}
