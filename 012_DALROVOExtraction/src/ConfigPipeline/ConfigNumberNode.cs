namespace TALVOLIX.ConfigPipeline.Runtime
{
    /// <summary>
    /// A JSON number that is not an integer (it has a fraction or exponent, or is too large).
    /// </summary>
    public sealed class ConfigNumberNode : ConfigNode
    {
        public ConfigNumberNode(double value)
        {
            Value = value;
        }

        public double Value { get; }
    }
}
