/*
 * Records how a run was entered: the intent, and for extraction runs the run id, seed and
 * extraction settings. Two factories build it; every string field ends up non-null.
 */
using System;

namespace DALROVO
{
    [Serializable]
    public sealed class POBRunEntryAnalyticsContext
    {
        public POBRunEntryIntent Intent;
        public string RunId = string.Empty;
        public string Seed = string.Empty;
        public string ResumeSource = string.Empty;
        public string ExtractionCorpseLossTier = string.Empty;
        public string ExtractionEnemyDamageTier = string.Empty;
        public bool ExtractionRareLootDisabled;

        public static POBRunEntryAnalyticsContext ForIntent(POBRunEntryIntent intent)
        {
            // Only Intent is set; every string stays empty and ExtractionRareLootDisabled stays
            // false.
            return new POBRunEntryAnalyticsContext { Intent = intent };
        }

        public static POBRunEntryAnalyticsContext ForExtraction(
            POBRunEntryIntent intent,
            string runId,
            int seed,
            string corpseLossTier,
            string enemyDamageTier,
            bool rareLootDisabled)
        {
            // Null strings become empty, and the seed is formatted with the invariant culture so
            // its text does not depend on the device's locale. ResumeSource is "active_raid" only
            // for the Resume intent and empty for any other.
            return new POBRunEntryAnalyticsContext
            {
                Intent = intent,
                RunId = runId ?? string.Empty,
                Seed = seed.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ResumeSource = intent == POBRunEntryIntent.Resume ? "active_raid" : string.Empty,
                ExtractionCorpseLossTier = corpseLossTier ?? string.Empty,
                ExtractionEnemyDamageTier = enemyDamageTier ?? string.Empty,
                ExtractionRareLootDisabled = rareLootDisabled
            };
        }
    }
}
