using Newtonsoft.Json;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Writes the profile as JSON and reads it back. Unknown members of a newer save are ignored;
    /// a document that is JSON null reads as null.
    /// </summary>
    public static class ExtractionProfileSerialization
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = Formatting.Indented
        };

        public static string ToJson(ExtractionProfileSaveData profile)
        {
            return JsonConvert.SerializeObject(profile, Settings);
        }

        public static ExtractionProfileSaveData FromJson(string json)
        {
            return JsonConvert.DeserializeObject<ExtractionProfileSaveData>(json, Settings);
        }

        /// <summary>
        /// A deep copy made by writing and reading the profile.
        /// </summary>
        public static ExtractionProfileSaveData Clone(ExtractionProfileSaveData profile)
        {
            return profile == null ? null : FromJson(ToJson(profile));
        }
    }
}
