/*
 * Holds a JSON true or false; the parser makes one per literal.
 */
namespace TALVOLIX.ConfigPipeline.Runtime
{
    public sealed class ConfigBooleanNode : ConfigNode
    {
        public ConfigBooleanNode(bool value)
        {
            Value = value;
        }

        public bool Value { get; }
    }
}
