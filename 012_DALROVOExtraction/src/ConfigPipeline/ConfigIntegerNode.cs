namespace TALVOLIX.ConfigPipeline.Runtime
{
    /// <summary>
    /// A JSON number written without a fraction or exponent that fits in 64 bits.
    /// </summary>
    public sealed class ConfigIntegerNode : ConfigNode
    {
        public ConfigIntegerNode(long value)
        {
            Value = value;
        }

        public long Value { get; }
    }
}
