/*
 * Turns localization keys into display text, mostly coloured rich text, for tooltips, alerts, the
 * difficulty panel and leaderboard rows. Most lookups go through GetText, which takes the Dialogue
 * System's current language or falls back to the user setting. Builders such as
 * GetDifficultySelectionText, GetSynergyText and GetClassText write lines into one shared
 * StringBuilder, copy the string out, then pass it to ParseAndHighlightTermsSeparated. That method
 * replaces <Term> tags with coloured names and collects one explanation line per distinct term.
 * The builder, term set and modifier list are static, so each call must copy out its result before
 * another builder clears them.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;

namespace DALROVO.POBUtilities
{
    using DALROVO.AbilitySystem;
    using DALROVO.AbilitySystem.EffectComponents;
    using DALROVO.BuffSystem;
    using DALROVO.CoreSystem;
    using DALROVO.Item;
    using DALROVO.ItemData;
    using DALROVO.ModifierSystem;
    using DALROVO.Weapons;
    using PixelCrushers;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using UnityEngine;
    using TelnoLio.UI.Toast;

    /// <summary>
    /// Holds the result of ParseAndHighlightTermsSeparated. MainText has its tags replaced by
    /// coloured names, and TermsList holds one explanation line per distinct term. TermsList is
    /// null only when the input was null or empty.
    /// </summary>
    public struct ParsedDescription
    {
        public string MainText; // 解析后的主文本
        public List<string> TermsList; // 需要单独展示的术语列表

        /// <summary>
        /// HasTerms is false both for a null list (empty input) and for an empty list (input
        /// without tags).
        /// </summary>
        public bool HasTerms => TermsList is { Count: > 0 };
    }

    public static class LocalizationUtilities
    {
        /// <summary>
        /// The getter reads POBAssets on every access instead of caching, so the current TextConfig
        /// is always used.
        /// </summary>
        private static TextConfig textConfig => POBAssets.TextConfig;

        /// <summary>
        /// The two Chinese codes get fixed names. Any other code goes to CultureInfo, whose
        /// constructor throws CultureNotFoundException for a name it does not recognise.
        /// </summary>
        public static string GetNativeName(string language)
        {
            var nativeName = language switch
            {
                "zh-CN" => "简体中文",
                "zh-TW" => "繁体中文",
                _ => new CultureInfo(language).NativeName
            };
            return nativeName;
        }

        #region Get Text Methods

        /// <summary>
        /// Unity's implicit bool check returns null here for a missing or destroyed table. The
        /// Dialogue System language is used first; the user setting applies only when that language
        /// is null or empty.
        /// </summary>
        public static string GetText(this TextTable table, string key)
        {
            if (!table) return null;
            var language = PixelCrushers.DialogueSystem.Localization.Language; // 获取当前语言
            if (string.IsNullOrEmpty(language)) language = RuntimeUserSettings.Current.LanguageCode;
            return table.GetFieldTextForLanguage(key, language);
        }

        /// <summary>
        /// This overload looks up the text and colours it in one step, and most builders below use
        /// it.
        /// </summary>
        public static string GetText(this TextTable table, string key, Color color)
        {
            return (GetText(table, key)).StringColor(color);
        }

        /// <summary>
        /// Returns the key itself when the config, the UI table or the entry is missing, so an
        /// untranslated key shows as its name instead of blank.
        /// </summary>
        public static string GetUIText(string key)
        {
            var activeTable = textConfig ? textConfig.UIContent : null;
            var value = activeTable ? GetText(activeTable, key) : null;
            if (!string.IsNullOrEmpty(value)) return value;
            return key;
        }

        /// <summary>恒星天赋的显示名（name 表）。恒星是独立池（dronestar_*），绝不走 GetTalentDescription prefab 栈。</summary>
        public static string GetDroneTalentName(string key)
        {
            // A null or empty key, or an absent table, yields null. GetUIText instead falls back
            // to the key.
            if (string.IsNullOrEmpty(key)) return null;
            var table = textConfig != null ? textConfig.DroneTalentName : null;
            return table ? GetText(table, key) : null;
        }

        /// <summary>恒星天赋的纯文本描述（des 表）。UI 自有，不套 {0}{1} 词条模板，逐字写入。</summary>
        public static string GetDroneTalentDescription(string key)
        {
            // Follows the same null rules as the name lookup, but reads the description table.
            if (string.IsNullOrEmpty(key)) return null;
            var table = textConfig != null ? textConfig.DroneTalentDes : null;
            return table ? GetText(table, key) : null;
        }

        #endregion

        #region Alert

        public static void ShowAlertFromUITable(string key)
        {
            POBAlert.ShowUITable(key);
        }

        public static void ShowAlert(string content, float duration = 2.0f)
        {
            POBAlert.Show(content, duration);
        }

        public static void ShowAlert(AlertInfo alertInfo)
        {
            // The text is looked up again on every call from the serialized table and key, so it
            // follows the current language.
            POBAlert.Show(
                GetText(alertInfo.LocalInfo.textTable, alertInfo.LocalInfo.key),
                alertInfo.duration);
        }

        public static void ShowNPCAlert(string npcName)
        {
            // Shows "<coloured NPC name>: <NPCToBase text>" for 2 seconds. textConfig has to be
            // loaded at this point.
            ShowAlert(GetText(textConfig.NPCName, npcName, textConfig.IDColor) + ": " +
                GetText(textConfig.UIContent, "NPCToBase"), 2f);
        }
        
        /// <summary>
        /// Empty input gives an empty string, and a name missing from the NPC table falls back to
        /// the raw actor name.
        /// </summary>
        public static string GetActorName(string actorName)
        {
            if (string.IsNullOrEmpty(actorName)) return string.Empty;
            var name = GetText(textConfig.NPCName, actorName);
            if (!string.IsNullOrEmpty(name)) return name;
            return actorName;
        }
        #endregion

        #region Description Parsing Methods

        /// <summary>
        /// Flattens the separated result into one string: the main text, a line break, then each
        /// term explanation on its own line. This method clears the shared sb, discarding anything
        /// another builder left in it.
        /// </summary>
        public static string ParseAndHighlightTerms(this string inputText)
        {
            // Use the separated version for consistency
            var parsed = ParseAndHighlightTermsSeparated(inputText);

            // Null or empty input also returns here, because its TermsList is null.
            if (!parsed.HasTerms)
                return parsed.MainText;

            // Reconstruct the original format for backward compatibility
            sb.Clear();
            sb.Append(parsed.MainText);
            // This ends the main text's last line so the first explanation starts on a new line.
            // If the main text already ended with a newline, a blank line appears before the
            // explanations.
            sb.AppendLine(string.Empty);

            foreach (var term in parsed.TermsList)
            {
                sb.AppendLine(term);
            }

            return sb.ToString();
        }

        /// <summary>
        /// 仅解析并高亮文本中的术语（如 &lt;Pierce&gt; 显示为中文名），移除尾部术语说明块。
        /// 用于 build overlay / hover tooltip 中的 Equipped 段刻印展示。
        /// 去掉首尾空白并把连续空行折叠为单个换行，保留单个硬换行。
        /// </summary>
        public static string ParseAndHighlightTermNamesOnly(string inputText)
        {
            var parsed = ParseAndHighlightTermsSeparated(inputText);
            // The explanation lines are discarded, and only the tag-replaced main text is kept and
            // compacted.
            return NormalizeCompactDescriptionWhitespace(parsed.MainText);
        }

        /// <summary>去掉说明文本末尾的空白。</summary>
        public static string TrimDescriptionTail(string text)
        {
            // Null and empty input come back unchanged. TrimEnd strips trailing spaces and
            // newlines.
            return string.IsNullOrEmpty(text) ? text : text.TrimEnd();
        }

        /// <summary>
        /// 去掉首尾空白，并把连续的空行（含只有空白的行）折叠为单个换行。
        /// </summary>
        public static string NormalizeCompactDescriptionWhitespace(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var trimmed = text.Trim();
            // Any run of two or more line breaks, with only spaces or tabs between them, becomes
            // one "\n". For example, "A\n \n\nB" becomes "A\nB", while "A\nB" stays as it is.
            return CompactDescriptionBlankLineRegex.Replace(trimmed, "\n");
        }

        /// <summary>
        /// 分离解析：主文本与尾部术语说明分开返回。
        /// </summary>
        public static ParsedDescription ParseAndHighlightTermsSeparated(string inputText)
        {
            // Null and empty input skip the regex and leave parsedTerms untouched.
            if (string.IsNullOrEmpty(inputText))
            {
                return new ParsedDescription { MainText = inputText, TermsList = null };
            }

            // Clearing parsedTerms here limits de-duplication to this one input string.
            parsedTerms.Clear();
            // A new list is made for each call because it is returned to the caller and must not
            // be shared.
            var descLines = new List<string>();

            // 正则同时捕获 <xxx> 对 与 <buffSeries=XXX> 前缀对
            // seriesKey 组: 匹配 "buffSeries"
            // seriesVal 组: 匹配 "=" 后的系列枚举名
            // term 组: 匹配普通 <xxx>（非 buffSeries，跳过 <nobr>）
            var result = TagRegex.Replace(inputText, match =>
            {
                // ---- 1) BuffSeries 前缀匹配 ----
                if (match.Groups["seriesKey"].Success)
                {
                    var seriesVal = match.Groups["seriesVal"].Value;
                    // The bracketed label comes from the TermsName table, keyed by the raw series
                    // name.
                    var chineseName = GetText(textConfig.TermsName, seriesVal);
                    var coloredName = $"[{chineseName}]".StringColor(textConfig.TermsColor);

                    // 去重：相同系列只输出一次术语，但标签始终替换
                    if (parsedTerms.Add($"buffSeries={seriesVal}")
                        && Enum.TryParse(seriesVal, out BuffSeries series)
                        && POBAssets.BuffBySeries.TryGetValue(series, out var buffs))
                    {
                        // The explanation lists every buff of the series by its localized name,
                        // joined with "、". Add runs first, so a series name that fails
                        // Enum.TryParse or has no buffs is still marked seen. Its label is
                        // replaced, but no explanation line is added for that input.
                        var buffNames = string.Join("、",
                            buffs.Select(b => GetText(textConfig.BuffName, b.BuffType.ToString())));
                        var termOverview = $"{coloredName}: {buffNames}".StringColor(textConfig.TermsColor);
                        descLines.Add(termOverview);
                    }
                    // The label replaces every occurrence of the tag, not only the first.
                    return coloredName;
                }

                // ---- 2) 普通 <xxx> 匹配 ----
                var term = match.Groups["term"].Value; //Get the key inside <>
                // Every single-word tag other than nobr reaches this branch, so a word tag that is
                // not a real term is still replaced by a bracketed lookup result.
                var calledName = GetText(textConfig.TermsName, term);
                var termColorName = $"[{calledName}]".StringColor(textConfig.TermsColor);
                // Only the first occurrence adds an explanation. For example, "<Pierce> …
                // <Pierce>" yields two coloured labels but only one TermsDes line.
                if (parsedTerms.Add(term))
                {
                    //Add term overview
                    var termOverview = GetText(textConfig.TermsDes, term);
                    descLines.Add($"{termColorName}: {termOverview}".StringColor(textConfig.TermsColor));
                }
                return termColorName;
            });
            // TermsList is an empty list, not null, when the input contained no matching tags.
            return new ParsedDescription { MainText = result, TermsList = descLines };
        }
        #endregion

        public static string GetSeedText()
        {
            // A null or empty seed shows nothing; otherwise the result is the "CurrentSeed" label
            // followed by the raw seed.
            var sendID = POBSceneManager.CurrentSeed;
            if (!string.IsNullOrEmpty(sendID))
                return GetText(textConfig.UIContent, "CurrentSeed") + ": " +
                       sendID;
            return string.Empty;
        }

        /// <summary>
        /// 排行榜排名文本。
        /// </summary>
        /// <param name="isSpeedRun">速通榜显示用时；其余显示波次。</param>
        /// <param name="entry">排行榜条目</param>
        /// <param name="isPlayer">是否为当前玩家，true 时在用户名前加红色"(你)"标识</param>
        /// <param name="userName">是否在过程中添加用户名称进入文本</param>
        /// <returns>格式: " #1 - 成绩 - (你)名字"</returns>
        public static string GetLeaderBoardText(bool isSpeedRun, LeaderboardEntry entry, bool isPlayer = false,
            bool userName = true)
        {
            // For example, rank 1, speed-run score 125 and isPlayer true give " #1 - 02m05s -
            // (You)Name", with the marker in red and the name in IDColor.
            var playerMarker = isPlayer
                ? ("(" + GetText(textConfig.UIContent, "You") + ")").StringColor(Color.red)
                : string.Empty;
            var userNameText = userName ? " - " + playerMarker + entry.Username.StringColor(textConfig.IDColor) : string.Empty;
            return " " + $"#{entry.Rank}".StringColor(textConfig.CurrentColor) + GetScore(isSpeedRun, entry.Score) + userNameText;
        }

        public static string GetScore(bool isSpeedRun, int score)
        {
            if (isSpeedRun)
                return $" - {score / 60:00}m{score % 60:00}s".StringColor(textConfig.IconUnlockColor);
            // Non-speed-run boards show the raw score followed by the localized "Wave" text, with
            // no space between them.
            return $" - {score}{GetText(textConfig.UIContent, "Wave")}";
        }

        public static string GetAffixesText(AffixesDataSO affixesData)
        {
            // The rarity indexes a colour on TextConfig. Exclusive affixes get a "[<series>Unique]
            // " prefix, and the series part is empty when the primary series is None.
            var color = textConfig.RarityImages[affixesData.Rarity];
            var uniqueText = string.Empty;
            if (affixesData.AffixesType == AffixesType.Exclusive)
            {
                var dominantSeries = affixesData.GetPrimarySeries();
                var weaponSeriesText = dominantSeries != WeaponSeries.None
                    ? GetText(textConfig.WeaponSeriesTable, dominantSeries.ToString())
                    : string.Empty;
                uniqueText = "[" + weaponSeriesText + GetText(textConfig.UIContent, "Unique") +
                             "] ";
            }

            // 存在 StatModifiers 时用运行时格式化生成描述，否则读取本地化描述表
            var effectText = affixesData.StatModifiers.Count > 0
                ? affixesData.StatModifiers.FormatModifierValue(withColor: true, statNameColor: color)
                : GetText(textConfig.AffixesDesTable, affixesData.ID);
            // With no effect text, the prefix is returned alone without its trailing space. A
            // non-exclusive affix in that case yields an empty coloured string.
            if (string.IsNullOrEmpty(effectText))
            {
                return uniqueText.TrimEnd().StringColor(color);
            }

            return (uniqueText + effectText).StringColor(color);
        }

        public static string GetDifficultySelectionText(int currentStacks, int maxStacks, DifficultyConfig config, DifficultyDataSO currentData,bool parseTerms = true)
        {
            // This method clears the shared sb. The text is copied out before
            // ParseAndHighlightTerms, which clears sb again.
            sb.Clear();

            var extraDifficulty = GetText(textConfig.UIContent, "ExtraDifficulty");

            // 1. 当前状态 (Current Selection)
            if (currentStacks > 0 && currentData)
            {
                // The Current block is written only when at least one stack is chosen and its data
                // asset exists.
                var diffName = GetText(textConfig.DifficultyName, currentData.name);
                var diffDesc = GetText(textConfig.DifficultyDes, currentData.name);
                sb.Append(POBAssets.TextConfig.TalentName.StringColor("Current", POBAssets.TextConfig.CurrentColor));
                sb.AppendLine($"[{extraDifficulty}:{currentData.DifficultyAmount}]");
                var diffNameColor = diffName.StringColor(POBAssets.TextConfig.IDColor);
                sb.AppendLine((diffNameColor + ": " + diffDesc + " ").StringColor(POBAssets.TextConfig.DesColor));
            }
            // Display next selection level info
            if (currentStacks == 0)
            {
                // At zero stacks the first entry is offered as Next, so DifficultyData must have
                // at least one element.
                var nextData = config.DifficultyData[0];
                var nextDiffName = GetText(textConfig.DifficultyName, nextData.name);
                var nextDiffDesc = GetText(textConfig.DifficultyDes, nextData.name);
                sb.Append(POBAssets.TextConfig.TalentName.StringColor("Next", POBAssets.TextConfig.NextColor));
                sb.AppendLine($"[{extraDifficulty}:{nextData.DifficultyAmount}]");
                sb.AppendLine((nextDiffName + ": " + nextDiffDesc + " ").StringColor(POBAssets.TextConfig.NextColor));
            }
            else if (currentStacks < maxStacks)
            {
                // A blank line separates the Current block from the Next block.
                sb.AppendLine("");
                // The stack count doubles as a zero-based index to the next tier. With 2 of 5
                // selected, entry 2 (the third) is shown. At maxStacks no Next block is written.
                var nextData = config.DifficultyData[currentStacks];
                var nextDiffName = GetText(textConfig.DifficultyName, nextData.name);
                var nextDiffDesc = GetText(textConfig.DifficultyDes, nextData.name);
                sb.Append(POBAssets.TextConfig.TalentName.StringColor("Next", POBAssets.TextConfig.NextColor));
                sb.AppendLine($"[{extraDifficulty}:{nextData.DifficultyAmount}]");
                sb.AppendLine(("(" + nextDiffName + ": " + nextDiffDesc + " ")
                    .StringColor(POBAssets.TextConfig.NextColor));
            }

            // With parseTerms false, the <Term> tags are left in the text unreplaced.
            if (!parseTerms) return sb.ToString();
            var descText = sb.ToString();
            return ParseAndHighlightTerms(descText);
        }

        public static void GetUnlockCardText(this DifficultyType difficultyType)
        {
            var unlock = GetText(textConfig.UIContent, "Unlock");
            // Shows one 2-second alert per card series locked behind this difficulty, reading
            // "Unlock" followed by the coloured series name. A difficulty with no entry, or a null
            // list, shows nothing.
            if (ConfigInitSingleton<DifficultySettingsConfig>.Current.LockedCardSeries.TryGetValue(difficultyType, out var series) &&
                series != null)
            {
                foreach (var synergyName in series.Select(GetSynergyName))
                {
                    ShowAlert(unlock + synergyName, 2f);
                }
            }
        }

        public static string GetTalentDescription(TalentDataSO data, int currentStacks)
        {
            // The header shows the talent's ID name and current/max stacks at 110% size, then the
            // blood-sample cost as a sprite plus the amount.
            sb.Clear();
            sb.AppendLine(
                $"<size=110%>{POBAssets.TextConfig.TalentName.StringColor(data.ID, POBAssets.TextConfig.IDColor)}({currentStacks}/{data.MaxStacks})</size>");
            sb.AppendLine(POBAssets.TextConfig.TalentName.StringColor("Cost", POBAssets.TextConfig.CostColor) +
                          $"<sprite name={ResourceType.BloodSample}>{data.ResourcesCost[ResourceType.BloodSample]}");

            // Display current effect
            if (currentStacks == data.MaxStacks || data.MaxStacks == 1)
            {
                // Maxed or single-level talents show one unlabelled block at the current stacks,
                // so a one-level talent at 0 stacks is formatted with multiplier 0.
                AddFormattedInfo(data, POBAssets.TextConfig.DesColor, currentStacks);
            }
            else
            {
                sb.AppendLine(POBAssets.TextConfig.TalentName.StringColor("Current", POBAssets.TextConfig.CurrentColor));
                AddFormattedInfo(data, POBAssets.TextConfig.DesColor, currentStacks);
                // Display next level effect
                sb.AppendLine(POBAssets.TextConfig.TalentName.StringColor("Next", POBAssets.TextConfig.NextColor));
                // The Next block uses currentStacks + 1 as the multiplier and withColor false. For
                // example, 2/5 shows the values for 3 stacks.
                AddFormattedInfo(data, POBAssets.TextConfig.NextDesColor, currentStacks + 1, false);
            }

            return sb.ToString();
        }

        #region ItemDescription

        /// <summary>
        /// Appends the TalentDes template for data.ID to sb, filled with the formatted modifier
        /// strings as {0}, {1}… arguments. Nothing is appended if the counts disagree.
        /// </summary>
        private static void AddFormattedInfo(POBItemDataSO data, Color textColor, int stackMultiplier,
            bool withColor = true)
        {
            // The shared list is cleared so leftovers from an earlier call cannot shift the
            // argument positions.
            formattedModifiers.Clear();
            // Every modifier of every stat is flattened in dictionary iteration order, and that
            // order decides which modifier fills which {n}.
            foreach (var kvp in data.StatModifiers)
            foreach (var mod in kvp.Value)
            {
                var formattedValue = kvp.Key.FormatModifierValue(
                    mod.ModType,
                    mod.Value,
                    stackMultiplier,
                    withColor
                );

                formattedModifiers.Add(formattedValue);
            }

            var formatStr = GetText(textConfig.TalentDes, data.ID);
            // The count is of occurrences, not distinct indices, so a template that uses {0} twice
            // counts as 2.
            var placeholderCount =
                Regex.Matches(formatStr, @"\{(\d+)\}").Count; // Returns {0},{1}... number of placeholders
            // For example, a template with {0} and {1} needs exactly two modifiers. With three,
            // only an error is logged and the talent gets no description line.
            if (placeholderCount == formattedModifiers.Count)
            {
                var formattedText =
                    string.Format(formatStr, formattedModifiers.Cast<object>().ToArray()); //Inject formattedString
                sb.AppendLine(formattedText.StringColor(textColor));
            }
            else
                Debug.LogError(
                    $"{data.ID} Mismatch between placeholders ({placeholderCount}) and arguments ({formattedModifiers.Count})");
        }

        #endregion

        #region Synergy Methods

        /// <summary>
        /// The getter reads POBAssets on every access.
        /// </summary>
        private static Dictionary<ItemSeries, List<CardSynergyDataSO>> synergyData => POBAssets.CardConfig.SynergyData;

        public static string GetSynergyText(ItemSeries series, bool parseTerms = true)
        {
            // This method clears the shared sb. The header line is the coloured series name plus
            // the "[current/max]" value, followed by a blank line.
            sb.Clear();
            var synergyName = GetSynergyName(series);

            sb.AppendLine(synergyName + " " + GetSynergyValue(series));
            sb.AppendLine("");

            var seriesColor = POBAssets.TextConfig.GetSeriesColor(series);
            var currentSynergy = 0f;
            // A series the player has no card status for counts as synergy 0.
            if (PersistentSingleton<Player>.Instance.Core.GetCoreComponent<PlayerInventory>()
                .CardInventory.CardStatus
                .TryGetValue(series, out var status))
            {
                currentSynergy = status.CurrentSynergy;
            }

            if (synergyData.TryGetValue(series, out var info))
            {
                // Tiers are listed by ascending unlock value, and a tier is unlocked once current
                // synergy reaches its value. For example, synergy 3 unlocks [2] but not [4];
                // locked lines use TextLockColor.
                foreach (var synergy in info.OrderBy(s => s.UnlockSynergyValue))
                {
                    var unlocked = currentSynergy >= synergy.UnlockSynergyValue;
                    var descColor = unlocked ? POBAssets.TextConfig.DesColor : POBAssets.TextConfig.TextLockColor;
                    var seriesDescColor = unlocked ? seriesColor : POBAssets.TextConfig.TextLockColor;
                    var synergyValue = $"[{synergy.UnlockSynergyValue}] ".StringColor(seriesDescColor);
                    // Synergy Description
                    var stdDesc = synergy.StatModifiers.Count > 0
                        ? synergy.StatModifiers.FormatModifierValue(withColor: unlocked)
                        : null;
                    // 有能力数据时：本地化描述后换行接数值化增益；否则只显示数值化增益。
                    var description = ComposeSynergyDescription(
                        synergy.AbilityData,
                        () => GetText(textConfig.SynergyDes, synergy.ID),
                        stdDesc);
                    sb.AppendLine((synergyValue + description).StringColor(descColor));
                }
            }

            if (!parseTerms) return sb.ToString();
            var descText = sb.ToString();
            return ParseAndHighlightTerms(descText);
        }

        private static string ComposeSynergyDescription(
            IEnumerable<AbilityDataSO> abilityData,
            Func<string> localizedDescriptionResolver,
            string modifierDescription)
        {
            // The localized text is fetched only when at least one non-null ability exists. The
            // resolver is therefore called lazily, and never for modifier-only tiers.
            var localizedDescription =
                abilityData != null
                && abilityData.Any(ability => ability != null)
                    ? localizedDescriptionResolver?.Invoke()
                    : null;
            // Without localized text, the result is the modifier text, or an empty string when
            // that is also null.
            if (string.IsNullOrEmpty(localizedDescription))
            {
                return modifierDescription ?? string.Empty;
            }

            return string.IsNullOrEmpty(modifierDescription)
                ? localizedDescription
                : localizedDescription + "\n" + modifierDescription;
        }

        public static string GetSynergyName(ItemSeries series)
        {
            // The series name is read from the SynergyName table and coloured with the series
            // colour.
            return GetText(textConfig.SynergyName, series.ToString(), POBAssets.TextConfig.GetSeriesColor(series));
        }

        public static string GetSynergyValue(ItemSeries series)
        {
            var inventory = PersistentSingleton<Player>.Instance.Inventory;
            if (inventory.CardInventory.CardStatus.TryGetValue(series, out var status))
            {
                return
                    $"[{status.CurrentSynergy}/{ConfigInitSingleton<CardConfig>.Current.GetMaxSynergy(series)}]"
                        .StringColor(POBAssets.TextConfig.IconUnlockColor);
            }

            // Returns null when the player has no status for the series. GetSynergyText's string
            // concatenation turns that null into nothing.
            return null;
        }

        #endregion

        #region Player Status Description

        public static string GetClassText(PlayerClassType classType, ClassTier currentTier)
        {
            sb.Clear();
            // This method clears the shared sb. The header is the class name in CostColor and the
            // tier in IconUnlockColor, at 120% size.
            var classText = GetText(textConfig.ClassTable, $"{classType}")
                .StringColor(POBAssets.TextConfig.CostColor);
            var tierText = $" {currentTier}".StringColor(POBAssets.TextConfig.IconUnlockColor);
            sb.AppendLine($"<size=120%>{classText + tierText}</size>");
            sb.AppendLine("");

            // Missing class or tier data returns just the header, without term parsing.
            if (!ConfigInitSingleton<POBAssetsData>.Current.ClassData.TryGetValue(classType, out var classData) ||
                !classData.TryGetTierData(currentTier, out var tierData))
            {
                return sb.ToString();
            }

            if (!tierData.PassiveData)
            {
                // When the tier has no passive data, only "???" follows the header, and the skill,
                // ultimate and passive lines are all skipped.
                sb.AppendLine("???");
            }
            else
            {
                if (tierData.PassiveData.StatModifiers.Count > 0)
                    sb.AppendLine(tierData.PassiveData.StatModifiers
                        .FormatModifierValue()
                        .StringColor(POBAssets.TextConfig.DesColor));

                var skillLabel = GetText(textConfig.UIContent, "Skill") + ": ";
                // Description keys follow the pattern "{classType}Skill-{currentTier}", with
                // Ultimate and Passive in the same form.
                var skillDesc = GetText(textConfig.ClassTable, $"{classType}{"Skill"}-{currentTier}");
                sb.AppendLine(skillLabel.StringColor(POBAssets.TextConfig.IDColor) +
                              skillDesc.StringColor(POBAssets.TextConfig.DesColor));
                sb.Append("\n");

                var ultimateLabel = GetText(textConfig.UIContent, "Ultimate") + ": ";
                var ultimateDesc = GetText(textConfig.ClassTable, $"{classType}{"Ultimate"}-{currentTier}");
                sb.AppendLine(ultimateLabel.StringColor(POBAssets.TextConfig.IDColor) +
                              ultimateDesc.StringColor(POBAssets.TextConfig.DesColor));
                sb.Append("\n");

                // Passive
                var passiveLabel = GetText(textConfig.ClassTable, "Passive") + ": ";
                // Unlike Skill and Ultimate, the Passive label is read from ClassTable rather than
                // UIContent.
                var passiveDesc = GetText(textConfig.ClassTable, $"{classType}{"Passive"}-{currentTier}");
                sb.AppendLine(passiveLabel.StringColor(POBAssets.TextConfig.IDColor) +
                              passiveDesc.StringColor(POBAssets.TextConfig.DesColor));
            }

            var descText = sb.ToString();
            // Class text is always term-parsed; there is no parseTerms switch here.
            return ParseAndHighlightTerms(descText);
        }

        #endregion

        #region Difficulty Panel

        public static string GetDifficultyInfo()
        {
            var difficulty =
                GetText(textConfig.UIContent, "Difficulty", POBAssets.TextConfig.DesColor);
            var finalName = GetText(textConfig.DifficultyName, DifficultyPanel.CurrentDifficultyType.ToString(),
                POBAssets.TextConfig.CostColor);
            var doubleDif = GetText(textConfig.UIContent, "ExtraDifficulty",
                POBAssets.TextConfig.DesColor);
            var dif = DifficultyPanel.CurrentDifficultyAmount.ToString().StringColor(POBAssets.TextConfig.CostColor);
            // The extra-difficulty part is appended only while ActiveSelectionDif is set.
            // Otherwise the result ends with two spaces.
            doubleDif = DifficultyPanel.ActiveSelectionDif ? " " + doubleDif + ": " + dif : string.Empty;
            return difficulty + ": " + finalName + " " + doubleDif + " ";
        }

        public static string GetSelectionDifficultyUnlock()
        {
            var clear = GetText(textConfig.UIContent, "Clear", POBAssets.TextConfig.DesColor);
            var unlock = GetText(textConfig.UIContent, "Unlock", POBAssets.TextConfig.DesColor);
            // The unlock hint always names the fixed PureBlood5 entry of the difficulty-name
            // table.
            var toClear = GetText(textConfig.DifficultyName, "PureBlood5", POBAssets.TextConfig.CostColor);
            return $"{clear} {toClear} {unlock}";
        }

        #endregion

        #region Keepsake

        public static string GetKeepsakeUnlock(KeepsakeDataSO newKeepsake)
        {
            // This method clears the shared sb and builds "Unlock: <keepsake name>".
            sb.Clear();
            var idString = newKeepsake.ID;
            sb.Append(
                GetText(textConfig.UIContent, "Unlock") + ": " + GetText(textConfig.KeepsakeName, idString));
            return sb.ToString();
        }

        #endregion

        #region RandomTips

        /// <summary>
        /// 从TipsKey中随机选择一个提示并返回对应的本地化文本
        /// </summary>
        /// <returns>随机选择的本地化提示文本</returns>
        public static string GetRandomTips()
        {
            // A missing config or an empty key array logs a warning and returns an empty string
            // instead of indexing.
            if (textConfig == null || textConfig.TipsKey == null || textConfig.TipsKey.Length == 0)
            {
                Debug.LogWarning("[RandomTips] TipsKey 未配置，返回空字符串");
                return string.Empty;
            }

            // Unity's int Random.Range excludes the maximum, so the index falls in 0..Length-1.
            var randomIndex = UnityEngine.Random.Range(0, textConfig.TipsKey.Length);

            // 获取对应的TipKey
            var selectedTipKey = textConfig.TipsKey[randomIndex];

            // 通过GetText方法获取本地化文本
            return GetText(textConfig.TipsTable, selectedTipKey, POBAssets.TextConfig.DesColor);
        }


        #endregion

        public static void BanMax()
        {
            POBAlert.ShowUITable("BanMax");
        }

        /// <summary>
        /// 显示武器禁用/解禁通知
        /// </summary>
        /// <param name="weaponData">对应的武器数据</param>
        /// <param name="ban">true=禁用, false=解除禁用</param>
        public static void BanUnban(WeaponDataSO weaponData, bool ban)
        {
            var weaponTemp = ban ? "Banned" : "UnBanned";
            // Weapons that belong to a series are announced by the series name. Only weapons
            // without a series use their own ID in the weapon-name table.
            var weaponName = weaponData.WeaponSeries == WeaponSeries.None
                ? GetText(textConfig.WeaponNameTable, weaponData.ID)
                : GetText(textConfig.WeaponSeriesTable, weaponData.WeaponSeries.ToString());
            POBAlert.Show(GetText(textConfig.UIContent, weaponTemp) + ": " + weaponName);
        }

        public static void BanUnban(string weaponId, WeaponSeries series, bool ban)
        {
            var weaponTemp = ban ? "Banned" : "UnBanned";
            // Follows the same naming rule as the overload above, taking the ID and series
            // directly instead of a data asset.
            var weaponName = series == WeaponSeries.None
                ? GetText(textConfig.WeaponNameTable, weaponId)
                : GetText(textConfig.WeaponSeriesTable, series.ToString());
            POBAlert.Show(GetText(textConfig.UIContent, weaponTemp) + ": " + weaponName);
        }

        /// <summary>
        /// 显示卡片禁用/解禁通知
        /// </summary>
        /// <param name="series">对应的卡片系列</param>
        /// <param name="ban">true=禁用, false=解除禁用</param>
        public static void BanUnban(ItemSeries series, bool ban)
        {
            var banTemp = ban ? "Banned" : "UnBanned";
            // One StringColor call on the SynergyName table looks up the series name and colours
            // it with that series' entry from SeriesImages.
            POBAlert.Show(GetText(textConfig.UIContent, banTemp) + ":" + textConfig.SynergyName
                .StringColor(series.ToString(), POBAssets.TextConfig.SeriesImages[series]));
        }

        /// <summary>
        /// This builder is shared by every description method, and each clears it on entry. A
        /// result has to be copied out with ToString before another of these methods is called.
        /// </summary>
        private static readonly StringBuilder sb = new StringBuilder(20);

        /// <summary>
        /// This set is shared by all calls and cleared at the start of each
        /// ParseAndHighlightTermsSeparated call. Buff-series entries are stored with a
        /// "buffSeries=" prefix so they cannot collide with a plain term of the same name.
        /// </summary>
        private static readonly HashSet<string> parsedTerms = new HashSet<string>();

        /// <summary>
        /// The regex matches either &lt;buffSeries=Name&gt; or a tag whose entire content is one
        /// word other than nobr. Tags with attributes, spaces or a slash, such as
        /// &lt;size=110%&gt;, &lt;sprite name=…&gt; or closing tags, pass through unchanged.
        /// </summary>
        private static readonly Regex TagRegex =
            new Regex(@"\<(?:(?<seriesKey>buffSeries)=(?<seriesVal>[\w_]+)|(?!nobr\b)(?<term>\w+))\>",
                RegexOptions.Compiled);

        /// <summary>
        /// The pattern matches two or more line breaks, each optionally followed by spaces or tabs;
        /// [^\S\r\n] is whitespace other than CR and LF.
        /// </summary>
        private static readonly Regex CompactDescriptionBlankLineRegex =
            new Regex(@"(?:\r?\n[^\S\r\n]*){2,}", RegexOptions.Compiled);

        /// <summary>
        /// This list is reused by AddFormattedInfo for its format arguments and cleared on each
        /// call.
        /// </summary>
        private static readonly List<string> formattedModifiers = new List<string>();
    }
}
