using System.Collections.Generic;
using DALROVO;
using DALROVO.Item;
using UnityEngine;
using Xunit;
using static Tests.DialogueTests;

namespace Tests
{
    // DifficultyPanel's rules: a slot's saved choices are brought to the current catalog when the slot loads,
    // and the chosen stacks add difficulty where selection applies.
    public class DifficultyTests
    {
        private static DifficultyConfig Selection(string name, params int[] amounts)
        {
            var config = ScriptableObject.CreateInstance<DifficultyConfig>();
            config.name = name;
            var data = new DifficultyDataSO[amounts.Length];
            for (int i = 0; i < amounts.Length; i++)
                data[i] = Set(ScriptableObject.CreateInstance<DifficultyDataSO>(), "DifficultyAmount", amounts[i]);
            return Set(config, "DifficultyData", data);
        }

        [Fact]
        public void AnOldSlotIsMigratedOnLoadAndItsSelectionAddsDifficultyWhereSelectionApplies()
        {
            InFreshDataFolder(() =>
            {
                var settings = ScriptableObject.CreateInstance<DifficultySettingsConfig>();
                settings.DifficultyData["Haste"] = Selection("Haste", 2, 3);
                settings.DifficultyData["Armor"] = Selection("Armor", 4);
                settings.LegacyKeyMigration["Speed"] = "Haste";
                foreach (var type in new[] { DifficultyType.Normal, DifficultyType.Hard, DifficultyType.PureBlood1, DifficultyType.PureBlood2 })
                    settings.DefaultDifficultyData[type] = ScriptableObject.CreateInstance<DifficultyDataSO>();
                settings.InitializeCurrent();
                var mode = POBSceneManager.CurrentRunMode;
                try
                {
                    Assert.True(SaveUtilities.SwitchSlot(2));
                    SaveUtilities.AddPermKey(SaveUtilities.HighestDifficultyUnlockedKey, DifficultyType.PureBlood2);
                    SaveUtilities.AddPermKey(SaveUtilities.DefaultDifficultyKey, DifficultyType.PureBlood6);
                    SaveUtilities.AddPermKeyAndFlush(SaveUtilities.DifficultyKey, new Dictionary<string, int> { ["Speed"] = 5, ["Armor"] = 1, ["Gone"] = 2 });
                    Assert.True(SaveUtilities.SwitchSlot(1));
                    Assert.True(SaveUtilities.SwitchSlot(2));
                    Assert.Equal(DifficultyType.Normal, DifficultyPanel.CurrentDifficultyType);
                    Assert.Equal(new[] { DifficultyType.Hard, DifficultyType.PureBlood1, DifficultyType.PureBlood2 }, new SortedSet<DifficultyType>(DifficultyPanel.ClearedDifficulties));
                    Assert.Equal(new Dictionary<string, int> { ["Haste"] = 2, ["Armor"] = 1 }, DifficultyPanel.CurrentDifficultyInfo);
                    Assert.True(DifficultyPanel.ActiveSelectionDif);
                    Assert.Equal(DifficultyType.Normal, SaveUtilities.LoadPermKey(SaveUtilities.DefaultDifficultyKey, DifficultyType.Endless));

                    // Stack N adds its N-th amount; unknown names and stacks past the end add nothing; tutorials add none.
                    POBSceneManager.CurrentRunMode = GameRunMode.Basic;
                    DifficultyPanel.RestoreDifficulty(DifficultyType.PureBlood1, new Dictionary<string, int> { ["Haste"] = 2, ["Armor"] = 2, ["Gone"] = 1 });
                    Assert.Equal(3, DifficultyPanel.CurrentDifficultyAmount);
                    POBSceneManager.CurrentRunMode = GameRunMode.Tutorial;
                    DifficultyPanel.RestoreDifficulty(DifficultyType.PureBlood1, new Dictionary<string, int> { ["Haste"] = 2 });
                    Assert.Equal(0, DifficultyPanel.CurrentDifficultyAmount);
                }
                finally
                {
                    POBSceneManager.CurrentRunMode = mode;
                    DifficultyPanel.RestoreDifficulty(DifficultyType.Normal, new Dictionary<string, int>());
                }
            });
        }
    }
}
