/*
 * Builds the display text for quests: titles, objective lines, accept/complete/submit alerts,
 * state labels and resource names, all read from TextConfig text tables through
 * LocalizationUtilities. Each resolver first looks up a key derived from the config. Titles and
 * objectives then try a "loc:key||fallback" reference stored in the config's own text field.
 * Failing both, a bracketed missing-text marker that names the key is returned. Every lookup
 * passes through ResolveQuestTableText, and RegisterService plugs a nested adapter into
 * QuestServiceRegistry so quest-system callers reach these same resolvers.
 */
using System;
using UnityEngine;
using PixelCrushers;
using TelnoLio.Quest;
using DALROVO.POBUtilities;

namespace DALROVO
{
    /// <summary>
    /// 任务展示文本本地化服务 — 任务标题、目标、状态和提示展示文本的解析层。
    /// 文本表：TextConfig.QuestTitleTable, TextConfig.QuestObjectiveTable, TextConfig.UIContent。
    /// </summary>
    public static class POBQuestLocalization
    {
        /// <summary>
        /// Marks a field value as a table reference rather than literal text, e.g.
        /// "loc:Q1.Title||Find the key" splits into key "Q1.Title" and fallback "Find the key".
        /// </summary>
        private const string ExplicitLocalizationPrefix = "loc:";
        private const string ExplicitLocalizationFallbackSeparator = "||";
        private const string QuestAlertAcceptedKey = "Quest.Alert.Accepted";
        private const string QuestAlertCompletedKey = "Quest.Alert.Completed";
        private const string QuestAlertSubmittedKey = "Quest.Alert.Submitted";
        private const string QuestStateInactiveKey = "Quest.State.Inactive";
        private const string QuestStateActiveKey = "Quest.State.Active";
        private const string QuestStateSuccessfulKey = "Quest.State.Successful";
        private const string QuestStateTheEndKey = "Quest.State.TheEnd";

        public static void RegisterService()
        {
            // The adapter holds no state and only forwards to the static resolvers below.
            QuestServiceRegistry.SetLocalizationService(new POBQuestLocalizationService());
        }

        public static string ResolveQuestTitle(QuestConfigSO config)
        {
            if (config == null)
            {
                return string.Empty;
            }

            // The table entry for the derived key takes priority over anything written in
            // questName.
            var key = QuestConfigExtensions.GetQuestTitleKey(config);
            var localized = ResolveQuestTableText(ConfigInitSingleton<TextConfig>.Current?.QuestTitleTable, key);
            if (!string.IsNullOrWhiteSpace(localized))
            {
                return localized;
            }

            // questName is only used when it is a "loc:" reference, so a plain-text questName is
            // never shown and the derived-key marker is returned instead.
            if (TryResolveExplicitReference(config.questName, ConfigInitSingleton<TextConfig>.Current?.QuestTitleTable, out var explicitFallback, out var explicitKey))
            {
                return explicitFallback;
            }

            // explicitKey is non-empty when a reference parsed but neither its table entry nor its
            // fallback gave text, so the marker names the key the author actually wrote.
            if (!string.IsNullOrWhiteSpace(explicitKey))
            {
                return FormatMissingQuestTitle(explicitKey);
            }

            return FormatMissingQuestTitle(key);
        }

        public static string ResolveObjectiveText(string questId, QuestCondition condition)
        {
            if (condition == null)
            {
                return string.Empty;
            }

            // questId may be null when the adapter is called without a quest.
            var key = QuestConfigExtensions.GetConditionObjectiveKey(questId, condition);
            var localized = ResolveQuestTableText(ConfigInitSingleton<TextConfig>.Current?.QuestObjectiveTable, key);
            if (!string.IsNullOrWhiteSpace(localized))
            {
                return localized;
            }

            if (TryResolveExplicitReference(condition.Description, ConfigInitSingleton<TextConfig>.Current?.QuestObjectiveTable, out var explicitFallback, out var explicitKey))
            {
                return explicitFallback;
            }

            if (!string.IsNullOrWhiteSpace(explicitKey))
            {
                return FormatMissingObjective(explicitKey);
            }

            return FormatMissingObjective(key);
        }

        public static string FormatProgress(int current, int target)
        {
            // Negatives clamp to zero but current is not capped at target: (-2, 5) gives "0/5",
            // (7, 5) gives "7/5".
            return $"{Mathf.Max(0, current)}/{Mathf.Max(0, target)}";
        }

        public static string FormatQuestAlert(POBQuestAlertKind kind, QuestConfigSO config)
        {
            var title = ResolveQuestTitle(config);
            // An unknown kind maps to an empty key, which the lookup rejects, so the result is the
            // marker with an empty key followed by the title.
            var key = kind switch
            {
                POBQuestAlertKind.Accepted => QuestAlertAcceptedKey,
                POBQuestAlertKind.Completed => QuestAlertCompletedKey,
                POBQuestAlertKind.Submitted => QuestAlertSubmittedKey,
                _ => string.Empty
            };
            // Alert templates are read from the quest title table, not from UIContent.
            var template = ResolveQuestTableText(ConfigInitSingleton<TextConfig>.Current?.QuestTitleTable, key);
            return string.IsNullOrWhiteSpace(template)
                ? $"{FormatMissingQuestAlert(key)} {title}".TrimEnd()
                : FormatTemplate(template, title);
        }

        public static string ResolveStateLabel(QuestState state)
        {
            var key = state switch
            {
                QuestState.Active => QuestStateActiveKey,
                QuestState.Successful => QuestStateSuccessfulKey,
                QuestState.TheEnd => QuestStateTheEndKey,
                QuestState.Inactive => QuestStateInactiveKey,
                _ => string.Empty
            };

            // State labels also come from the quest title table.
            var localized = ResolveQuestTableText(ConfigInitSingleton<TextConfig>.Current?.QuestTitleTable, key);
            return string.IsNullOrWhiteSpace(localized) ? FormatMissingQuestState(key) : localized;
        }

        public static string ResolveResourceName(ResourceType resourceType)
        {
            // Tries "Resource.Gold" first and then bare "Gold" in UIContent; the missing marker
            // always names the prefixed key.
            var key = $"Resource.{resourceType}";
            var localized = ResolveQuestTableText(ConfigInitSingleton<TextConfig>.Current?.UIContent, key);
            if (!string.IsNullOrWhiteSpace(localized))
            {
                return localized;
            }

            localized = ResolveQuestTableText(ConfigInitSingleton<TextConfig>.Current?.UIContent, resourceType.ToString());
            return string.IsNullOrWhiteSpace(localized) ? FormatMissingResourceName(key) : localized;
        }

        public static bool IsLocalizationReference(string value)
        {
            return !string.IsNullOrEmpty(value) && value.StartsWith(ExplicitLocalizationPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// With "{0}" the value is substituted; without it, the value is appended with no
        /// separator, so "Accepted: " plus "Q" gives "Accepted: Q".
        /// </summary>
        private static string FormatTemplate(string template, string value)
        {
            if (string.IsNullOrEmpty(template))
            {
                return value;
            }

            if (!template.Contains("{0}"))
            {
                return string.IsNullOrEmpty(value) ? template : template + value;
            }

            // string.Format throws on other placeholders or stray braces such as "{1}" or a lone
            // "{"; the catch then falls back to a literal "{0}" replacement.
            try
            {
                return string.Format(template, value);
            }
            catch (FormatException)
            {
                return template.Replace("{0}", value);
            }
        }

        /// <summary>
        /// Returns true only when it has displayable text; key is still set on a false result
        /// whenever value was a reference, so the caller can name it in the marker.
        /// </summary>
        private static bool TryResolveExplicitReference(string value, TextTable table, out string text, out string key)
        {
            text = null;
            key = null;
            if (!IsLocalizationReference(value))
            {
                return false;
            }

            var reference = value.Substring(ExplicitLocalizationPrefix.Length);
            var fallback = (string)null;
            var separatorIndex = reference.IndexOf(ExplicitLocalizationFallbackSeparator, StringComparison.Ordinal);
            if (separatorIndex >= 0)
            {
                // Only the first "||" splits, so any later "||" stays inside the fallback text.
                fallback = reference.Substring(separatorIndex + ExplicitLocalizationFallbackSeparator.Length);
                key = reference.Substring(0, separatorIndex);
            }
            else
            {
                // For a bare "loc:" the key is empty, the lookup returns null, and the caller
                // falls back to the derived key because an empty explicitKey counts as whitespace.
                key = reference;
            }

            text = ResolveQuestTableText(table, key);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(fallback))
            {
                text = fallback;
                return true;
            }

            return false;
        }

        private static string FormatMissingQuestTitle(string key) => $"[缺少任务标题本地化: {key}]";

        private static string FormatMissingObjective(string key) => $"[缺少任务目标本地化: {key}]";

        private static string FormatMissingQuestAlert(string key) => $"[缺少任务提示本地化: {key}]";

        private static string FormatMissingQuestState(string key) => $"[缺少任务状态本地化: {key}]";

        private static string FormatMissingResourceName(string key) => $"[缺少资源名称本地化: {key}]";

        private static string ResolveQuestTableText(TextTable table, string key)
        {
            if (table == null || string.IsNullOrEmpty(key))
            {
                return null;
            }

            var text = LocalizationUtilities.GetText(table, key);
            // A result equal to the key is treated as not found, so an echoed key never reaches
            // the UI as if it were real text.
            return !string.IsNullOrWhiteSpace(text) && text != key ? text : null;
        }

        /// <summary>
        /// Adapter for the quest system: descriptions are always empty, and reward text comes from
        /// the reward's own preview.
        /// </summary>
        private sealed class POBQuestLocalizationService : IQuestLocalizationService
        {
            public string GetQuestTitle(QuestConfigSO quest) => ResolveQuestTitle(quest);

            public string GetQuestDescription(QuestConfigSO quest) => string.Empty;

            public string GetConditionText(QuestConfigSO quest, QuestCondition condition)
            {
                // A null quest passes a null questId into objective-key derivation.
                return ResolveObjectiveText(quest == null ? null : quest.questId, condition);
            }

            public string GetRewardText(QuestConfigSO quest, QuestReward reward)
            {
                return reward != null ? reward.GetPreviewText() : string.Empty;
            }
        }
    }
}
