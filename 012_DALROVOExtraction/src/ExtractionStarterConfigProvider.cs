/*
 * Builds an ExtractionPlayableConfig from whichever DALROVOExtractionConfigBundle is current,
 * returning false or null when there is no bundle or the bundle cannot build one; both static
 * helpers make a fresh provider and forward to the instance method.
 */
using Newtonsoft.Json;
using UnityEngine;
using TALVOLIX.ConfigPipeline.Runtime;

namespace DALROVO.Extraction
{
    public sealed class ExtractionStarterConfigProvider : IExtractionPlayableConfigProvider
    {
        private const string BundleAssetPath = "Assets/Assets/_Data/Generated/Config/Extraction/DALROVOExtractionConfigBundle.asset";

        public bool TryCreateConfig(out ExtractionPlayableConfig config)
        {
            config = null;
            var bundle = DALROVOExtractionConfigBundle.Current;
            // A null bundle short-circuits here, so config keeps its null value and false is
            // returned.
            return bundle != null && bundle.TryCreateConfig(out config);
        }

        public static ExtractionPlayableConfig CreateConfig()
        {
            return new ExtractionStarterConfigProvider().TryCreateConfig(out var config) ? config : null;
        }

        internal static bool TryCreateConfigFromJson(out ExtractionPlayableConfig config)
        {
            return new ExtractionStarterConfigProvider().TryCreateConfig(out config);
        }
    }
}
