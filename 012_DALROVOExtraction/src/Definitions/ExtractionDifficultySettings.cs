using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The difficulty choices kept in the profile.
    /// </summary>
    [Serializable]
    public sealed class ExtractionDifficultySettings
    {
        public ExtractionCorpseLossTier CorpseLossTier;
        public ExtractionEnemyDamageTier EnemyDamageTier;
        public bool RareLootDisabled;
    }
}
