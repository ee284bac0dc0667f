/*
 * Computes a summon setting's effective value by copying stored modifiers onto a temporary Stat
 * seeded with the base value. Modifiers stored for the entity name and stat type go on first, then
 * global ones for that stat type. A bootstrap registers a string-based resolver with SummonRuntime
 * before the first scene loads. The resolver parses the stat type name and returns the base value
 * when parsing fails.
 */
using System;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.ModifierSystem;
using UnityEngine;

namespace DALROVO.Summon
{
    public class SummonSettingsModifierManager : StatModifierManagerBase<string, SummonSettingStatType>
    {
        public static float GetModifiedValue(
            string entityName,
            SummonSettingStatType statType,
            float baseValue
        )
        {
            // A blank name returns the base value untouched, so global modifiers are skipped too.
            if (string.IsNullOrWhiteSpace(entityName))
            {
                return baseValue;
            }

            Stat tempStat = new Stat();
            tempStat.Init(baseValue, false, false, true);

            if (
                DataStatModifiers.TryGetValue(entityName, out var dataStatDict)
                && dataStatDict.TryGetValue(statType, out var dataStat)
            )
            {
                ApplyStoredModifiers(dataStat, tempStat);
            }

            if (GlobalModifiers.TryGetValue(statType, out var globalStat))
            {
                ApplyStoredModifiers(globalStat, tempStat);
            }

            // The result is the temporary Stat's MaxValue after every copied modifier is applied.
            return tempStat.MaxValue;
        }

        private static void ApplyStoredModifiers(Stat sourceStat, Stat targetStat)
        {
            foreach (var modifier in sourceStat.StatModifiers)
            {
                targetStat.AddModifier(modifier, modifier.Source);
            }
        }
    }

    internal static class SummonSettingsModifierRuntimeBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            SummonRuntime.RegisterSettingModifierResolver(ResolveModifiedSettingValue);
        }

        private static float ResolveModifiedSettingValue(
            string entityName,
            string statTypeName,
            float baseValue
        )
        {
            // Parsing is case-sensitive, and numeric strings also parse, even to undefined enum
            // values.
            if (!Enum.TryParse(statTypeName, out SummonSettingStatType statType))
            {
                return baseValue;
            }

            return SummonSettingsModifierManager.GetModifiedValue(entityName, statType, baseValue);
        }
    }
}
