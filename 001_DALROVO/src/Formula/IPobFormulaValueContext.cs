namespace DALROVO
{
    /// <summary>
    /// The values that a formula can name: room counts, difficulty, coin, weapon and card figures,
    /// and buff stacks and stats by their enum number.
    /// </summary>
    public interface IPobFormulaValueContext
    {
        int TotalRoomCount { get; }
        int LevelRoomCount { get; }
        float ExtraDifficultyAmount { get; }
        float Coin { get; }
        float WeaponRarityFactor { get; }
        float EnhancementLevel { get; }
        int CardCount { get; }
        int GetBuffStacks(int buffType);
        float GetStat(int statType);
    }
}
