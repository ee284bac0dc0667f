using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// The formula values of the running game: room counts and difficulty from the scene and the
    /// difficulty panel, resources, buff stacks and stats from the player. Weapon and card figures
    /// have no source here and read as neutral (rarity factor 1, the rest 0), as in the other
    /// contexts.
    /// </summary>
    public sealed class GameValueContext : IValueContext
    {
        public static readonly GameValueContext Instance = new GameValueContext();

        private GameValueContext()
        {
        }

        public int TotalRoomCount => POBSceneManager.TotalRoomCount;
        public int LevelRoomCount => POBSceneManager.LevelRoomCount;
        public float ExtraDifficultyAmount => DifficultyPanel.CurrentDifficultyAmount;
        public float Coin => GetResource(ResourceType.Coin);
        public float WeaponRarityFactor => 1f;
        public float EnhancementLevel => 0f;
        public int CardCount => 0;

        public float GetResource(ResourceType type)
        {
            var inventory = Player.Instance ? Player.Instance.Inventory : null;
            return inventory && inventory.ResourceInventory.CurrentResources.TryGetValue(type, out var value) ? value : 0f;
        }

        public int GetBuffStacks(BuffType type)
        {
            var core = Player.Instance ? Player.Instance.Core : null;
            return core && core.TryGetCoreComponent(out BuffReceiver receiver) ? receiver.GetTotalStacks(type) : 0;
        }

        public int GetBuffStacks(int buffType) => GetBuffStacks((BuffType)buffType);

        public float GetStat(StatType type)
        {
            var stats = Player.Instance ? Player.Instance.Stats : null;
            return stats ? stats.GetMax(type) : 0f;
        }

        public float GetStat(int statType) => GetStat((StatType)statType);
    }
}
