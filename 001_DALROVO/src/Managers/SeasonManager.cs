using System.Collections.Generic;

namespace DALROVO.Managers
{
    /// <summary>
    /// Runtime proxy over DifficultySettingsConfig's season list. Central access
    /// point for season-related queries.
    /// </summary>
    public class SeasonManager : MonoSingleton<SeasonManager>
    {
        /// <summary>
        /// Every member reads the config on each access, so a replaced config takes effect at once.
        /// </summary>
        static DifficultySettingsConfig Config => ConfigInitSingleton<DifficultySettingsConfig>.Current;

        /// <summary>
        /// Both return null when no config is loaded.
        /// </summary>
        public SeasonConfig CurrentSeason => Config?.CurrentSeason;
        public IReadOnlyList<SeasonConfig> AllSeasons => Config?.AllSeasons;

        /// <summary>
        /// False when no config is loaded, so scores are never submitted without one.
        /// </summary>
        public bool CanSubmitScore(SeasonConfig season)
            => Config != null && Config.CanSubmitScore(season);
    }
}
