/*
 * Looks up the stat registered for a buff and stat type and returns its MaxValue, or 0 when that
 * buff or that stat type has nothing registered.
 */
using DALROVO.BuffSystem;
using DALROVO.CoreSystem.StatsSystem;

namespace DALROVO.ModifierSystem
{
    public class BuffModifierManager : StatModifierManagerBase<BuffData, BuffStatType>
    {
        public static float GetModifiedValue(BuffData buffData, BuffStatType statType)
        {
            if (RegisteredStats.TryGetValue(buffData, out var itemData) &&
                itemData.TryGetValue(statType, out var stat))
            {
                return stat.MaxValue;
            }
            return 0;
        }

        public BuffModifierManager() { }
    }
}
