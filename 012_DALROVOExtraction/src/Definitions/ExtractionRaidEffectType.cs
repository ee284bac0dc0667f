/*
 * Plain list of raid effect kinds; with no explicit values, each member's stored int is its
 * position, counting from Time as 0.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// What a raid effect changes.
    /// </summary>
    public enum ExtractionRaidEffectType
    {
        Time,
        Access,
        Alert,
        Difficulty,
        Environment,
        Loot,
        Reward,
        Reinforcement,
        EnemyEncounter,
        ContainerSpawn,
        SpawnContainer,
        SpawnEncounter,
        SpawnClueReward,
        MaterializeHostile,
        StatMultiplier,
    }
}
