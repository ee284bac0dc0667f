/*
 * Builds TextMeshPro rich-text strings for the UI. These cover resource costs with sprite tags,
 * colored localized text, stat modifier lines colored by sign, readable input binding names and a
 * synergy summary. It also encodes a source object as an "id|LocalName" string or a
 * "-Hide-"-prefixed name and decodes it back. It gathers run-end analytics properties from the
 * player, inventories and global managers. Colors and text tables come from the TextConfig exposed
 * by POBAssets.
 */
using System.Text;
using UnityEngine;
using TMPro;
using PixelCrushers;
using UnityEngine.InputSystem;
using System.Collections.Generic;
using System.Linq;
using DALROVO.ModifierSystem;
using DALROVO.CoreSystem;
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DALROVO.POBUtilities
{
    public static class StringUtilities
    {
        /// <summary>
        /// Shared buffer used by ResourceString, BuildUnlockHint, the dictionary
        /// FormatModifierValue and CalculateTotalSynergyValue. Each clears it on entry and returns
        /// its ToString, so calls to these methods must not overlap.
        /// </summary>
        private static readonly StringBuilder sb = new StringBuilder(256);
        /// <summary>
        /// Stats where a lower value is the good outcome. For these, FormatModifierValue picks the
        /// positive color when the value is negative.
        /// </summary>
        private static readonly HashSet<StatType> InvertedSemanticStats = new HashSet<StatType>
        {
            StatType.ShieldDissolve,
            StatType.PurchaseVectorPercent,
        };
        /// <summary>
        /// Matches opening and closing color tags with any attributes, ignoring case: both
        /// "&lt;color=#FF0000&gt;" and "&lt;/COLOR&gt;" are removed, while the text between them is
        /// kept.
        /// </summary>
        private static readonly Regex ColorTagRegex = new Regex(@"</?color\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Read through POBAssets on every access rather than stored here.
        /// </summary>
        private static TextConfig textConfig => POBAssets.TextConfig;

        /// <summary>
        /// Marks source strings that carry no analytics id. IsIgnored, GetId and GetLocalName all
        /// check for this prefix.
        /// </summary>
        private const string IgnorePrefix = "-Hide-";

        /// <summary>
        /// The declared order Attack, Defense, Utility is the sort order the multi-column modifier
        /// output uses.
        /// </summary>
        private enum StatCategory
        {
            Attack,
            Defense,
            Utility
        }

        /// <summary>
        /// Any stat not listed here falls into Utility, so it sorts after attack and defense stats.
        /// </summary>
        private static StatCategory GetStatCategory(StatType type)
        {
            return type switch
            {
                StatType.AttackDamage or
                StatType.AbilityPower or
                StatType.CriticalChancePercent or
                StatType.CriticalDamagePercent or
                StatType.DamageIncreasePercent or
                StatType.ArmorPenetrationPercent or
                StatType.LifeStealPercent => StatCategory.Attack,

                StatType.Health or StatType.Shield or StatType.Armor or
                StatType.DamageReducePercent or
                StatType.MagicResistPercent or StatType.Poise or StatType.ShieldDissolve => StatCategory.Defense,

                _ => StatCategory.Utility
            };
        }

        #region 属性词条显示

        /// <summary>
        /// Multiplies each non-negative requirement by amount, e.g. Coin 5 with amount 3 prints a
        /// coin sprite and 15. Zero entries still print and negative ones are dropped. Each entry
        /// ends with a space, and a null color falls back to IconUnlockColor.
        /// </summary>
        public static string ResourceString(this IReadOnlyDictionary<ResourceType, int> resource, int amount = 1, Color? color = null)
        {
            sb.Clear();
            foreach (var item in resource.Where(pair => pair.Value >= 0))
            {
                int requiredAmount = item.Value * amount;
                sb.Append(StringColor($"<sprite name={item.Key}> {requiredAmount} ", color ?? textConfig.IconUnlockColor));
            }
            return sb.ToString();
        }
        
        public static string ResourceString(ResourceType type, int value)
        {
            // The sprite tag uses the enum name, so TextMeshPro looks up a sprite named exactly
            // like the ResourceType value.
            return $"<sprite name={type}> {value}";
        }
        
        public static string CoinString(this int value)
        {
            return ResourceString(ResourceType.Coin, value);
        }

        /// <summary>
        /// Lists each needed resource as current/required: having Coin 3 and needing Coin 10 prints
        /// "3/10". A type missing from have shows 0, because TryGetValue leaves cur at its default.
        /// Resources in have but not in need are not shown, and every entry uses the same color
        /// whether or not it is met.
        /// </summary>
        public static string BuildUnlockHint(IReadOnlyDictionary<ResourceType, int> have, IReadOnlyDictionary<ResourceType, int> need)
        {
            sb.Clear();
            foreach (var (type, req) in need)
            {
                have.TryGetValue(type, out var cur);
                sb.Append(StringColor($"<sprite name={type}> {cur}/{req} ", textConfig.IconUnlockColor));
            }

            return sb.ToString();
        }

        /// <summary>
        /// 返回带颜色的字符串，颜色参数必须是Color
        /// </summary>
        public static string StringColor(this TextTable textTable, string key, Color color)
        {
            // ToHtmlStringRGBA gives eight hex digits including alpha, with no leading '#', so the
            // tag adds it.
            string hexColor = ColorUtility.ToHtmlStringRGBA(color);
            string text = LocalizationUtilities.GetText(textTable, key);
            // If the lookup returns the key itself, the text is treated as untranslated and null
            // is returned, not an empty string.
            return text != key ? $"<color=#{hexColor}>{text}</color>" : default;
        }

        public static string StringColor(this string text, Color color)
        {
            string hexColor = ColorUtility.ToHtmlStringRGBA(color);
            return $"<color=#{hexColor}>{text}</color>";
        }

        public static string StripColorTags(string s)
        {
            // Null and empty input are returned unchanged.
            return string.IsNullOrEmpty(s) ? s : ColorTagRegex.Replace(s, string.Empty);
        }

        /// <summary>
        /// 格式化单个或多个属性值（支持负数+正确符号）
        /// </summary>
        public static string FormatModifierValue(
            this Dictionary<StatType, List<StatModifier>> statModifiers,
            int stackMultiplier = 1,
            bool changeLine = true,
            bool withColor = true,
            int columns = 1,
            Color? statNameColor = null,
            bool wholeNumbers = false)
        {
            // Resets the shared buffer. The per-value overload called in the loop does not use it,
            // so the buffer stays intact through the loop.
            sb.Clear();
            List<(StatType Type, string Line)> lines = new List<(StatType Type, string Line)>();
            foreach (var (statType, modifierList) in statModifiers)
            {
                if (modifierList == null || modifierList.Count == 0)
                    continue;
                // Modifiers of one stat are summed per ModType: Flat 5 and Flat 3 become a single
                // Flat 8, while a PercentAdd entry stays separate. Groups keep the order in which
                // their ModType first appears.
                var modGroups = modifierList
                    .GroupBy(m => m.ModType)
                    .Select(g => new { ModType = g.Key, TotalValue = g.Sum(m => m.Value) });
                // With two or more columns, each ModType group becomes its own entry so it can be
                // sorted and spaced on its own. Otherwise all groups of one stat share one line,
                // joined with a full-width comma.
                if (columns >= 2)
                {
                    foreach (var group in modGroups)
                    {
                        lines.Add((statType, FormatModifierValue(statType, group.ModType, group.TotalValue, stackMultiplier,
                            withColor, statNameColor, wholeNumbers)));
                    }
                }
                else
                {
                    List<string> vals = new List<string>();
                    foreach (var group in modGroups)
                    {
                        vals.Add(FormatModifierValue(statType, group.ModType, group.TotalValue, stackMultiplier,
                            withColor, statNameColor, wholeNumbers));
                    }
                    lines.Add((statType, string.Join("，", vals)));
                }
            }

            // Single-column output keeps dictionary order. With changeLine false, entries are
            // separated by two spaces, leaving a trailing pair.
            if (columns <= 1)
            {
                foreach (var (_, line) in lines)
                {
                    if (changeLine)
                        sb.AppendLine(line);
                    else
                        sb.Append(line + "  ");
                }
            }
            else
            {
                // OrderBy is stable, so entries within a category keep dictionary order. All
                // entries end up on one line joined by three spaces; any columns value from 2 up
                // gives the same result.
                var grouped = lines
                    .OrderBy(l => GetStatCategory(l.Type))
                    .Select(l => l.Line)
                    .ToList();

                // Empty input gives an empty string instead of a blank line.
                if (grouped.Count > 0)
                    sb.AppendLine(string.Join("   ", grouped));
            }
            return sb.ToString();
        }

        public static string FormatModifierValue(this StatType statType, StatModType modType, float value,
            int stackMultiplier = 1, bool withColor = true, Color? statNameColor = null, bool wholeNumbers = false)
        {
            // The stat's enum name is the localization key, and Trim removes padding around the
            // table entry.
            string statName = LocalizationUtilities.GetText(textConfig.StatsTable, statType.ToString()).Trim();
            string nameStr = StringColor(statName, statNameColor ?? textConfig.DesColor);
            //后缀，百分比
            string formatted;
            // Stats whose enum name contains "Percent", and any PercentAdd or PercentMult
            // modifier, are shown as whole percentages. For example, 0.15 with stackMultiplier 2
            // prints "30%", and the '+' sign is added afterwards.
            if (statType.ToString().Contains("Percent") ||
                modType == StatModType.PercentAdd ||
                modType == StatModType.PercentMult)
            {
                formatted = $"{(value * stackMultiplier * 100):F0}%";
            }
            else
            {
                // Flat values are scaled by stackMultiplier: 2.5 times 3 prints "7.5", or "8" when
                // wholeNumbers rounds it.
                formatted = modType switch
                {
                    StatModType.Flat => FormatDisplayFloat(value * stackMultiplier, wholeNumbers),
                    StatModType.PercentAdd => $"{100 + (value * stackMultiplier * 100):F0}%",
                    StatModType.PercentMult => $"{100 + (value * stackMultiplier * 100):F0}%",
                    _ => FormatDisplayFloat(value, wholeNumbers)
                };
            }
            //值有正负
            formatted = (value > 0 ? "+" : "") + formatted;
            // Only values above zero get a '+' sign; negatives already carry '-' and zero stays
            // unsigned. The nobr tag keeps the value and the stat name from wrapping apart.
            if (!withColor)
                return $"<nobr>{formatted} {statName}</nobr>";
            // Zero counts as positive for normal stats but as negative for inverted ones, so a
            // ShieldDissolve of -0.1 gets the positive color.
            bool isPositive = InvertedSemanticStats.Contains(statType) ? value < 0 : value >= 0;
            string valueColored = StringColor(formatted,
                isPositive ? textConfig.PositiveValueColor : textConfig.NegativeValueColor);
            return $"<nobr>{valueColored} {nameStr}</nobr>";
        }

        public static string FormatCompactFloat(float value)
        {
            // Prints up to three decimals, drops trailing zeros and always uses a dot: 1.50 prints
            // "1.5" and 2.0004 prints "2".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        public static string FormatWholeFloat(float value)
        {
            // Rounds to the nearest integer, sending midpoints to the even neighbor, so 2.5 prints
            // "2" and 3.5 prints "4".
            return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
        }

        private static string FormatDisplayFloat(float value, bool wholeNumbers)
        {
            return wholeNumbers ? FormatWholeFloat(value) : FormatCompactFloat(value);
        }

        #endregion

        #region 键位

        public static string GetBindingName(string bindingPath)
        {
            // OmitDevice leaves out the device part of the binding, so only the control's readable
            // name remains.
            return InputControlPath.ToHumanReadableString(
                bindingPath,
                InputControlPath.HumanReadableStringOptions.OmitDevice
            );
        }

        #endregion

        /// <summary>
        /// Writes one line per card series in the player's card status: the localized series name
        /// in its series color, then ':' and the current synergy in DesColor. The result replaces
        /// the whole text of the given label.
        /// </summary>
        public static void CalculateTotalSynergyValue(Core core, TMP_Text text)
        {
            Dictionary<ItemSeries, CardStatus> status = core.GetCoreComponent<PlayerInventory>().CardInventory.CardStatus;
            sb.Clear();
            foreach (var item in status)
            {
                string texting = StringColor(LocalizationUtilities.GetText(textConfig.SynergyName, item.Key.ToString()),
                    textConfig.GetSeriesColor(item.Key));
                string value = StringColor($":{item.Value.CurrentSynergy}", textConfig.DesColor);
                sb.AppendLine(texting + value);
            }

            text.text = sb.ToString();
        }

        /// <summary>
        /// 从source构造id|LocalName字符串，id走Analytics，LocalName走本地化显示
        /// </summary>
        public static (string id, System.Func<string> localNameGetter) BuildSourceInfo(object source)
        {
            // Only INameLocalizable sources with a non-empty id give a result. Every other source,
            // including null, returns two nulls.
            if (source == null) 
                return (null, null);

            // 1. 高优先级：检查是否实现了INameLocalizable接口 → 优选字段/属性作为id
            if (source is INameLocalizable localizable)
            {
                string id = localizable.GetId();
                // The getter reads the localized name only when invoked and falls back to the id
                // when that name is null.
                if (string.IsNullOrEmpty(id))
                    return (null, null);
                // LocalName走本地化显示，延迟获取（本地化可能晚于初始化）
                return (id, () => localizable.GetLocalizedName() ?? id);
            }
            return (null, null);
        }

        /// <summary>
        /// 从source构造最终存储字符串：id|LocalName或-Hide-ClassName
        /// </summary>
        public static string BuildSourceName(object source)
        {
            // There are three encodings. A localizable source becomes "id|name", a string already
            // holding '|' is kept as it is, and anything else becomes the prefix plus text, so an
            // object of class Trap gives "-Hide-Trap".
            if (source == null) return string.Empty;

            if (source is INameLocalizable)
            {
                var (id, localNameGetter) = BuildSourceInfo(source);
                // A localizable source with no id gives an empty string, not a hidden marker.
                if (id == null) return string.Empty;
                // The getter is invoked here, so the stored string keeps whatever localized name
                // is current at this moment.
                string localName = localNameGetter?.Invoke();
                return $"{id}|{localName}";
            }
            if (source is string str)
            {
                // "a|b" is returned unchanged. "Trap" becomes "-Hide-Trap", and so does any string
                // starting with the prefix.
                if (str.Contains("|") && !str.StartsWith(IgnorePrefix))
                    return str;
                return $"{IgnorePrefix}{str}";
            }
            string className = source.GetType().Name;
            return $"{IgnorePrefix}{className}";
        }

        public static bool IsIgnored(string sourceStr)
        {
            // Null and empty strings are not treated as ignored here; GetId and GetLocalName
            // return null for them by their own checks.
            return sourceStr != null && sourceStr.StartsWith(IgnorePrefix);
        }

        /// <summary>
        /// 从存储字符串中提取id（首段，用于Analytics）
        /// </summary>
        public static string GetId(this string combined)
        {
            if (IsIgnored(combined)) return null;
            if (string.IsNullOrEmpty(combined)) return null;
            // Only the first segment is used: "sword_01|Sword" gives "sword_01", and a string
            // without '|' is returned whole.
            var parts = combined.Split('|');
            return parts.Length > 0 ? parts[0] : null;
        }

        /// <summary>
        /// 从存储字符串中提取LocalName（次段，用于本地化显示）
        /// 无LocalName时回退使用id
        /// </summary>
        public static string GetLocalName(this string combined)
        {
            if (IsIgnored(combined)) return null;
            if (string.IsNullOrEmpty(combined)) return null;
            var parts = combined.Split('|');
            // Falls back to the id when there is no second segment or it is empty, so "sword_01|"
            // gives "sword_01".
            return parts.Length > 1 && !string.IsNullOrEmpty(parts[1]) ? parts[1] : GetId(combined);
        }

        /// <summary>
        /// 构建 game_end analytics 属性。不要在这里决定它属于哪个 run。
        /// </summary>
        public static Dictionary<string, object> BuildGameEndAnalyticsProperties()
        {
            // Returns null when there is no player, and SendGameEndAnalytics then sends nothing.
            var player = Player.Instance;
            if (player == null)
                return null;

            var inv = player.Inventory;
            var currentResources = inv.ResourceInventory.CurrentResources;

            // A missing keepsake inventory or list gives an empty list, reported as "None".
            // Keepsakes that are null or have an empty ID are skipped.
            var equippedKeepsakeIds = inv.KeepsakeInventory?.EquippedKeepsakes?
                .Where(keepsake => keepsake != null && !string.IsNullOrEmpty(keepsake.ID))
                .Select(keepsake => keepsake.ID)
                .ToList() ?? new List<string>();
            var keepsakeStr = equippedKeepsakeIds.Count > 0 ? string.Join(",", equippedKeepsakeIds) : "None";

            var cardIds = new List<string>();
            var cardSeriesIds = new List<string>();
            // Series names come from the status keys, and card IDs from each series' CardsData,
            // flattened into one list in dictionary order.
            foreach (var statusKvp in inv.CardInventory.CardStatus)
            {
                cardSeriesIds.Add(statusKvp.Key.ToString());
                foreach (var cArc in statusKvp.Value.CardsData)
                    cardIds.Add(cArc.ID);
            }

            var weaponIds = new List<string>();
            var weaponSeriesIds = new List<string>();
            var allWeaponAffixIds = new List<string>();
            foreach (var kvp in inv.WeaponInventory.CurrentStatus)
            {
                // Slots with no status or no weapon data are skipped and add no id, series or
                // affix entry.
                if (kvp.Value?.WeaponData != null)
                {
                    weaponIds.Add(kvp.Value.WeaponData.ID);

                    var seriesId = kvp.Value.WeaponData.WeaponSeries.ToString();
                    // Series are deduplicated but weapon IDs are not, so two weapons of one series
                    // give two IDs and one series.
                    if (!weaponSeriesIds.Contains(seriesId))
                        weaponSeriesIds.Add(seriesId);

                    var affixIds = kvp.Value.RuntimeRandomAffixes?
                        .Where(affix => affix?.Data != null)
                        .Select(affix => affix.Data.ID)
                        .ToList() ?? new List<string>();
                    // Each weapon adds one comma-joined affix string, and these are joined with
                    // '|' below so their positions match the weapons list. A weapon with no
                    // affixes adds an empty string: two weapons give, for example, "a1,a2|".
                    allWeaponAffixIds.Add(string.Join(",", affixIds));
                }
            }

            var weaponHistoryIds = new List<string>();
            // Only AddWeapon timeline entries whose Data is a string-keyed dictionary with a "msg"
            // entry count; all other entries are ignored.
            foreach (var entry in POBAnalytics.GetTimelineSnapshot())
            {
                if (entry.Event == "AddWeapon" && entry.Data is Dictionary<string, object> dict &&
                    dict.TryGetValue("msg", out var msgObj))
                {
                    weaponHistoryIds.Add(msgObj.ToString());
                }
            }

            var resourceDict = new Dictionary<string, int>();
            foreach (var res in currentResources)
            {
                // Only resources with a positive amount are included.
                if (res.Value > 0)
                    resourceDict[res.Key.ToString()] = res.Value;
            }

            // is_win is true when the current room is EndRoom or RoomTower. game_mode names
            // EndlessRoom and RoomTower and calls every other room Normal. is_editor is also true
            // in cheat mode.
            return new Dictionary<string, object>
            {
                { "seed", POBSceneManager.CurrentSeed },
                { "difficulty", $"{DifficultyPanel.CurrentDifficultyType}-{DifficultyPanel.CurrentDifficultyAmount}" },
                { "total_time", GameTimer.Instance.TotalTimer },
                { "battle_time", GameTimer.Instance.BattleTimer },
                { "total_rooms", POBSceneManager.TotalRoomCount },
                { "player_class", $"{player.CurrentClassType}-{player.CurrentClassTier}" },
                { "keepsake", keepsakeStr },
                { "cards", string.Join(",", cardIds) },
                { "selected_card_series", string.Join(",", cardSeriesIds) },
                { "weapons", string.Join(",", weaponIds) },
                { "selected_weapon_series", string.Join(",", weaponSeriesIds) },
                { "weapon_history", string.Join(",", weaponHistoryIds) },
                { "weapon_affixes", string.Join("|", allWeaponAffixIds) },
                { "resources", resourceDict },
                { "total_kills", GameProgressManager.SaveData.RoundKills },
                { "total_taken", DamageCounter.Instance.TotalDamageTaken },
                { "is_win", POBSceneManager.CurrentRoomType == RoomType.EndRoom ||
                            POBSceneManager.CurrentRoomType == RoomType.RoomTower },
                { "game_mode", POBSceneManager.CurrentRoomType switch
                    {
                        RoomType.EndlessRoom => "Endless",
                        RoomType.RoomTower => "Tower",
                        _ => "Normal"
                    }
                },
                { "load_time", LoadingManager.LoadingTime },
                { "culture", CultureInfo.CurrentCulture.Name },
                { "avg_fps", POBFPSCounter.AverageFPS },
                { "banned_card_series", string.Join(",", CollectionBanAccess.GetEffectivePlayerBannedCardSeries()) },
                { "banned_weapon_series", string.Join(",", CollectionBanAccess.GetEffectivePlayerBannedWeaponSeries()) },
                { "is_editor", Application.isEditor || GameManager.CheatMode }
            };
        }

        /// <summary>
        /// DEPRECATED. POBRunAnalyticsTracker 拥有完整 run 生命周期，禁止业务代码直接发送 game_end。
        /// </summary>
        [Obsolete("game_end lifecycle is owned by POBRunAnalyticsTracker.")]
        public static void SendGameEndAnalytics()
        {
            // Nothing is sent when the builder returns null, which happens when there is no
            // player.
            var properties = BuildGameEndAnalyticsProperties();
            if (properties != null)
                POBAnalytics.LogEvent("game_end", properties);
        }
    }
}
