using System.Collections.Generic;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.ModifierSystem;

namespace DALROVO.FSMSystem
{
    /// <summary>
    /// An entity's run-time state cooldowns: for each StateType a stat whose base is the
    /// state's configured StateTransitionDataSO.Cooldown and on which effects hang modifiers. A
    /// state can be entered again once its cooldown has passed since it was last left.
    /// </summary>
    public class EntityStateCooldowns
    {
        private readonly Dictionary<StateType, Stat> cooldowns = new();
        private readonly Dictionary<StateType, float> lastUsed = new();

        public void SetBaseCooldown(StateType stateType, float seconds)
        {
            GetStat(stateType).Init(seconds, false, false, false);
        }

        /// <summary>The state's cooldown in seconds with its modifiers applied, never below 0.</summary>
        public float GetCooldown(StateType stateType)
        {
            return cooldowns.TryGetValue(stateType, out var stat) ? System.Math.Max(0f, stat.MaxValue) : 0f;
        }

        public bool IsReady(StateType stateType, float now)
        {
            return !lastUsed.TryGetValue(stateType, out float used) || now - used >= GetCooldown(stateType);
        }

        public void MarkUsed(StateType stateType, float now) => lastUsed[stateType] = now;

        public void ResetUsage() => lastUsed.Clear();

        public void AddCooldownModifier(StateType stateType, StatModifier modifier, object source)
        {
            if (modifier == null) return;
            GetStat(stateType).AddModifier(modifier, source);
        }

        public void RemoveAllCooldownModifiersFromSource(object source)
        {
            foreach (var stat in cooldowns.Values)
            {
                stat.RemoveAllModifiersFromSource(source);
            }
        }

        private Stat GetStat(StateType stateType)
        {
            if (!cooldowns.TryGetValue(stateType, out var stat))
            {
                stat = new Stat();
                stat.Init(0f, false, false, false);
                cooldowns[stateType] = stat;
            }

            return stat;
        }
    }
}
