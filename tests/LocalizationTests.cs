using System.Collections.Generic;
using DALROVO;
using DALROVO.Item;
using DALROVO.ModifierSystem;
using DALROVO.POBUtilities;
using PixelCrushers;
using UnityEngine;
using Xunit;
using static Tests.DialogueTests;

namespace Tests
{
    // The game's text for stats and talents (LocalizationUtilities, StringUtilities) over its TextConfig tables.
    public class LocalizationTests
    {
        private static TextTable Table(params string[] pairs)
        {
            var table = ScriptableObject.CreateInstance<TextTable>();
            for (int i = 0; i < pairs.Length; i += 2) table.SetFieldTextForLanguage(pairs[i], "Default", pairs[i + 1]);
            return table;
        }

        private static void Texts()
        {
            var config = ScriptableObject.CreateInstance<TextConfig>();
            Set(config, "StatsTable", Table("AttackDamage", "Attack Damage ", "CriticalChancePercent", "Crit", "Health", "Health", "ShieldDissolve", "Dissolve"));
            Set(config, "TalentName", Table("T_MIGHT", "Might", "Cost", "Price", "Current", "Now", "Next", "Then"));
            Set(config, "TalentDes", Table("T_MIGHT", "Gain {0} and {1}", "T_BROKEN", "Gain {0}"));
            Set(Set(config, "PositiveValueColor", Color.green), "NegativeValueColor", Color.red).InitializeCurrent();
        }

        [Fact]
        public void ATalentTooltipShowsItsCostAndItsEffectNowAndAtTheNextStack()
        {
            Texts();
            var talent = Set(Set(ScriptableObject.CreateInstance<TalentDataSO>(), "ID", "T_MIGHT"), "MaxStacks", 3);
            Set(talent, "ResourcesCost", new Dictionary<ResourceType, int> { [ResourceType.BloodSample] = 40 });
            talent.StatModifiers[StatType.AttackDamage] = new List<StatModifier> { new StatModifier(2.5f) };
            talent.StatModifiers[StatType.CriticalChancePercent] = new List<StatModifier> { new StatModifier(0.05f) };
            string Tooltip(int stacks) => StringUtilities.StripColorTags(LocalizationUtilities.GetTalentDescription(talent, stacks)).Replace("\r", "");

            Assert.Equal("<size=110%>Might(1/3)</size>\nPrice<sprite name=BloodSample>40\nNow\nGain <nobr>+2.5 Attack Damage</nobr> and <nobr>+5% Crit</nobr>\n" +
                         "Then\nGain <nobr>+5 Attack Damage</nobr> and <nobr>+10% Crit</nobr>\n", Tooltip(1));
            Assert.EndsWith("40\nGain <nobr>+7.5 Attack Damage</nobr> and <nobr>+15% Crit</nobr>\n", Tooltip(3));
            // A description whose placeholders don't match the modifiers shows no effect line.
            Set(talent, "ID", "T_BROKEN");
            Assert.DoesNotContain("Gain", Tooltip(3));
        }

        [Fact]
        public void ModifierValuesCarryTheirSignPercentAndTheColourOfWhatIsGoodForThePlayer()
        {
            Texts();
            string green = "<nobr><color=#" + ColorUtility.ToHtmlStringRGBA(Color.green) + ">", red = "<nobr><color=#" + ColorUtility.ToHtmlStringRGBA(Color.red) + ">";
            Assert.Equal("<nobr>-6 Attack Damage</nobr>", StatType.AttackDamage.FormatModifierValue(StatModType.Flat, -3f, 2, withColor: false));
            Assert.Equal("<nobr>+20% Health</nobr>", StatType.Health.FormatModifierValue(StatModType.PercentAdd, 0.1f, 2, withColor: false));
            Assert.Equal("<nobr>+3 Health</nobr>", StatType.Health.FormatModifierValue(StatModType.Flat, 2.6f, withColor: false, wholeNumbers: true));
            Assert.StartsWith(red + "-1</color>", StatType.Health.FormatModifierValue(StatModType.Flat, -1f));
            Assert.StartsWith(green + "0</color>", StatType.Health.FormatModifierValue(StatModType.Flat, 0f));
            Assert.StartsWith(green + "-1</color>", StatType.ShieldDissolve.FormatModifierValue(StatModType.Flat, -1f));
            Assert.StartsWith(red + "0</color>", StatType.ShieldDissolve.FormatModifierValue(StatModType.Flat, 0f));

            // Lists sum the modifiers of one kind; in columns, attack stats come before defence.
            var modifiers = new Dictionary<StatType, List<StatModifier>>
            {
                [StatType.Health] = new List<StatModifier> { new StatModifier(5), new StatModifier(5), new StatModifier(0.1f, StatModType.PercentMult) },
                [StatType.AttackDamage] = new List<StatModifier> { new StatModifier(1) },
            };
            Assert.Equal("<nobr>+10 Health</nobr>，<nobr>+10% Health</nobr>\n<nobr>+1 Attack Damage</nobr>\n", modifiers.FormatModifierValue(withColor: false).Replace("\r", ""));
            Assert.Equal("<nobr>+1 Attack Damage</nobr>   <nobr>+10 Health</nobr>   <nobr>+10% Health</nobr>\n", modifiers.FormatModifierValue(withColor: false, columns: 2).Replace("\r", ""));
        }
    }
}
