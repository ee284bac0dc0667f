using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The generated config bundle of Extraction mode: it holds the authoring JSON and turns it into
    /// a playable config through ExtractionAuthoringConfigAdapter. Current is the bundle the game
    /// loaded; when none is loaded (or it was destroyed), the shipped authoring file is read, and a
    /// missing file is looked for only once.
    /// </summary>
    public sealed class DALROVOExtractionConfigBundle : ScriptableObject
    {
        public const string ShippedRelativePath = "Config/Extraction/ExtractionAuthoringConfig.json";
        private const string PartFolder = "012_DALROVOExtraction";

        [SerializeField] private string authoringJson;

        private static DALROVOExtractionConfigBundle current;
        private static bool shippedFileTried;

        public static DALROVOExtractionConfigBundle Current
        {
            get
            {
                if (current == null && !shippedFileTried)
                {
                    current = LoadShipped();
                    shippedFileTried = current == null;
                }

                return current;
            }
            set => current = value;
        }

        /// <summary>
        /// Checks that the bundle holds an authoring snapshot: a JSON object. error is only
        /// written on failure.
        /// </summary>
        public bool TryLoadSnapshot(ref string error)
        {
            if (string.IsNullOrWhiteSpace(authoringJson))
            {
                error = "Config bundle holds no authoring snapshot.";
                return false;
            }

            try
            {
                if (JToken.Parse(authoringJson) is JObject)
                {
                    return true;
                }

                error = "Config bundle snapshot is not a JSON object.";
            }
            catch (Newtonsoft.Json.JsonException exception)
            {
                error = "Config bundle snapshot is not valid JSON: " + exception.Message;
            }

            return false;
        }

        public bool TryCreateConfig(out ExtractionPlayableConfig config)
        {
            if (ExtractionAuthoringConfigAdapter.TryCreateConfig(authoringJson, out config, out string issue))
            {
                return true;
            }

            Debug.LogWarning("[Extraction] Config bundle cannot build a config: " + issue);
            return false;
        }

        private static DALROVOExtractionConfigBundle Create(string json)
        {
            var bundle = CreateInstance<DALROVOExtractionConfigBundle>();
            bundle.authoringJson = json;
            return bundle;
        }

        /// <summary>
        /// Looks beside the player's data first, then in the part's folder of the source tree
        /// above it, so a run from a checkout finds the file without copying it.
        /// </summary>
        private static DALROVOExtractionConfigBundle LoadShipped()
        {
            string path = Path.Combine(Application.dataPath, ShippedRelativePath);
            for (var directory = new DirectoryInfo(Application.dataPath); !File.Exists(path) && directory != null; directory = directory.Parent)
            {
                path = Path.Combine(directory.FullName, PartFolder, ShippedRelativePath);
            }

            return File.Exists(path) ? Create(File.ReadAllText(path)) : null;
        }
    }
}
