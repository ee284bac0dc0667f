/*
 * Holds fifteen string constants in one static class, each value being "POB.Quest." followed by
 * its own member name. Because they are const, the compiler copies the values into calling
 * assemblies, so changing a string requires recompiling those callers. Keep any new key unique and
 * follow the same prefix-plus-name pattern, so that names and values stay in step.
 */
namespace DALROVO
{
    public static class POBQuestEvents
    {
        public const string SkillEntityKilled = "POB.Quest.SkillEntityKilled";
        public const string ResourceGained = "POB.Quest.ResourceGained";
        public const string ResourceSpent = "POB.Quest.ResourceSpent";
        public const string DamageDealt = "POB.Quest.DamageDealt";
        public const string DamageTaken = "POB.Quest.DamageTaken";
        public const string DodgePerformed = "POB.Quest.DodgePerformed";
        public const string RoomCleared = "POB.Quest.RoomCleared";
        public const string RunCleared = "POB.Quest.RunCleared";
        public const string EndlessLayerReached = "POB.Quest.EndlessLayerReached";
        public const string ChallengeCleared = "POB.Quest.ChallengeCleared";
        public const string RaidExtracted = "POB.Quest.RaidExtracted";
        public const string RaidFailed = "POB.Quest.RaidFailed";
        public const string ExtractionItemSold = "POB.Quest.ExtractionItemSold";
        public const string ExtractionFacilityUpgraded = "POB.Quest.ExtractionFacilityUpgraded";
        public const string ExtractionCorpseRecovered = "POB.Quest.ExtractionCorpseRecovered";
    }
}
