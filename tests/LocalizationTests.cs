/*
 * Builds a TextConfig in memory from small TextTables, makes it the current config and checks
 * talent tooltips and stat modifier text against it. Stat names, talent names and descriptions all
 * come from these tables. Colour tags are stripped before the tooltip is compared, and the config
 * is cleared in finally so it cannot reach other tests.
 */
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
            // Arguments come as key, text, key, text, and each pair is stored under the "Default"
            // language.
            for (int i = 0; i < pairs.Length; i += 2) table.SetFieldTextForLanguage(pairs[i], "Default", pairs[i + 1]);
            return table;
        }

        [Fact]
        public void ATalentTooltipShowsItsCostAndEffectsWithTheirSignsPercentsAndColours()
        {
            var config = ScriptableObject.CreateInstance<TextConfig>();
            // The trailing space in "Attack Damage " does not reach the output, which shows the
            // name trimmed.
            Set(config, "StatsTable", Table("AttackDamage", "Attack Damage ", "CriticalChancePercent", "Crit", "Health", "Health"));
            Set(config, "TalentName", Table("T_MIGHT", "Might", "Cost", "Price", "Current", "Now", "Next", "Then"));
            Set(config, "TalentDes", Table("T_MIGHT", "Gain {0} and {1}", "T_BROKEN", "Gain {0}"));
            // Set returns its target, so the calls chain. InitializeCurrent makes this config the
            // one the utilities read, which is why finally resets Current.
            Set(Set(config, "PositiveValueColor", Color.green), "NegativeValueColor", Color.red).InitializeCurrent();
            try
            {
                var talent = Set(Set(ScriptableObject.CreateInstance<TalentDataSO>(), "ID", "T_MIGHT"), "MaxStacks", 3);
                Set(talent, "ResourcesCost", new Dictionary<ResourceType, int> { [ResourceType.BloodSample] = 40 });
                talent.StatModifiers[StatType.AttackDamage] = new List<StatModifier> { new StatModifier(2.5f) };
                talent.StatModifiers[StatType.CriticalChancePercent] = new List<StatModifier> { new StatModifier(0.05f) };
                string Tooltip(int stacks) => StringUtilities.StripColorTags(LocalizationUtilities.GetTalentDescription(talent, stacks)).Replace("\r", "");

                // At one of three stacks the tooltip shows the current effect and then the next
                // stack's: 2.5 per stack gives +2.5 and then +5, and 0.05 crit gives +5% and then
                // +10%.
                Assert.Equal("<size=110%>Might(1/3)</size>\nPrice<sprite name=BloodSample>40\nNow\nGain <nobr>+2.5 Attack Damage</nobr> and <nobr>+5% Crit</nobr>\n" +
                             "Then\nGain <nobr>+5 Attack Damage</nobr> and <nobr>+10% Crit</nobr>\n", Tooltip(1));
                // At the maximum of 3 stacks the Now and Then sections are gone, and the totals of
                // +7.5 and +15% follow straight after the cost.
                Assert.EndsWith("40\nGain <nobr>+7.5 Attack Damage</nobr> and <nobr>+15% Crit</nobr>\n", Tooltip(3));
                // Signs follow the value, percents the stat or modifier kind, colours what is good for the player.
                Assert.Equal("<nobr>-6 Attack Damage</nobr>", StatType.AttackDamage.FormatModifierValue(StatModType.Flat, -3f, 2, withColor: false));
                // PercentAdd 0.1 at 2 stacks gives +20%, even though Health is not a percent stat.
                Assert.Equal("<nobr>+20% Health</nobr>", StatType.Health.FormatModifierValue(StatModType.PercentAdd, 0.1f, 2, withColor: false));
                Assert.StartsWith("<nobr><color=#FF0000FF>-1</color>", StatType.Health.FormatModifierValue(StatModType.Flat, -1f));
                // This is the same -1 as the Health line above, but it gets the opposite colour.
                Assert.StartsWith("<nobr><color=#00FF00FF>-1</color>", StatType.ShieldDissolve.FormatModifierValue(StatModType.Flat, -1f));
                // A description whose placeholders don't match the modifiers shows no effect line.
                Set(talent, "ID", "T_BROKEN");
                Assert.DoesNotContain("Gain", Tooltip(3));
            }
            finally
            {
                // Setting Current back to null through reflection keeps this table-built config
                // out of later tests.
                typeof(ConfigInitSingleton<TextConfig>).GetProperty("Current").SetValue(null, null);
            }
        }
    }
}
