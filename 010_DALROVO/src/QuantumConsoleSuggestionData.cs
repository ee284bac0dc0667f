using System;
using System.Collections.Generic;
using System.Linq;
using TelnoLio.Achievement;
using TelnoLio.Quest;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// The lists that the console's suggestors offer for tagged arguments. Each list is read from
    /// the game's loaded data when the suggestor asks, sorted and without repeats; the suggestors
    /// cache it. The pickup registry's lists are in QuantumConsoleSuggestionData.Pickups.cs.
    /// </summary>
    public static partial class QuantumConsoleSuggestionData
    {
        /// <summary>Ids of the loaded quest configs.</summary>
        public static IEnumerable<string> GetQuestIds() =>
            Distinct(Resources.FindObjectsOfTypeAll<QuestConfigSO>().Select(config => config.questId));

        /// <summary>The event names that the conditions of the loaded quest configs listen for.</summary>
        public static IEnumerable<string> GetQuestEventNames() =>
            Distinct(Resources.FindObjectsOfTypeAll<QuestConfigSO>()
                .SelectMany(config => config.Conditions)
                .Where(condition => condition != null)
                .Select(condition => condition.EventName));

        /// <summary>Ids of the achievements that the achievement manager holds.</summary>
        public static IEnumerable<string> GetAchievementIds()
        {
            var manager = AchievementManager.Instance;
            if (manager == null || manager.GetAllAchievements() == null) return Array.Empty<string>();
            return Distinct(manager.GetAllAchievements().Where(achievement => achievement).Select(achievement => achievement.AchievementId));
        }

        /// <summary>Entity prefab names, as the editor's entity pickers list them.</summary>
        public static IEnumerable<string> GetEntityIds() => Distinct(SearchableProvider.GetAllEntityNames());

        /// <summary>Ids of the loaded drone blueprint data.</summary>
        public static IEnumerable<string> GetDroneBlueprintIds() =>
            Distinct(Resources.FindObjectsOfTypeAll<DroneBlueprintDataSO>().Select(blueprint => blueprint.Id));

        // The game holds no list of the following (the commands that used them are not part of
        // it), so these offer no suggestions.
        public static IEnumerable<string> GetConsoleAbilityModes() => Array.Empty<string>();

        public static IEnumerable<string> GetConsoleAbilityInputs() => Array.Empty<string>();

        public static IEnumerable<string> GetConsoleAbilityRemoveTargets() => Array.Empty<string>();

        public static IEnumerable<string> GetDynamicScaleExampleAliases() => Array.Empty<string>();

        public static IEnumerable<string> GetAcceptanceSmokeIds() => Array.Empty<string>();

        private static List<string> Distinct(IEnumerable<string> values) =>
            values.Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToList();
    }
}
