namespace TALVOLIX.ConfigPipeline.Runtime
{
    /// <summary>
    /// The JSON literal null. One shared instance stands for every null.
    /// </summary>
    public sealed class ConfigNullNode : ConfigNode
    {
        public static readonly ConfigNullNode Instance = new ConfigNullNode();

        private ConfigNullNode()
        {
        }
    }
}
