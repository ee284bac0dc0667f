/*
 * Affix and weapon-forge item assets decide which weapons they fit from a list of weapon IDs, each
 * resolved to a weapon series through WeaponDataProvider's catalog entry or, failing that, by a
 * case-insensitive match of the ID's start against a series enum name. Both asset classes hand
 * applicability and series listing to WeaponModApplicability, so the two follow the same rules.
 * Forge assets also build a localized display name, tooltip text, collection visibility and a
 * collection order from their primary series (the first resolved series) and the digits ending
 * their ID. WeaponModCatalogNormalization dedupes and sorts ID and series lists.
 */
using System.Collections.Generic;
using System.Linq;
using MoreMountains.Tools;
using DALROVO.POBUtilities;
using DALROVO.ModifierSystem;
using DALROVO.Weapons;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;

namespace DALROVO.ItemData
{
    [CreateAssetMenu(fileName = "AffixesData", menuName = "POB/ItemData/AffixesData")]
    [Manageable]
    public class AffixesDataSO : POBItemDataSO
    {
        [field: SerializeField] public AffixesType AffixesType { get; private set; }
        [field: SerializeField] public ItemRarity Rarity { get; private set; }
        /// <summary>
        /// A list that is empty or holds only blank IDs makes the affix apply to every series, but
        /// any non-blank ID restricts it, even one that resolves to no series.
        /// </summary>
        [field: SerializeField] [field: SearchableString(nameof(WeaponIdSelection.GetWeaponIdOptions), typeof(WeaponIdSelection))]
        public List<string> ApplicableWeaponIds { get; private set; } = new();

        public bool AppliesToWeapon(WeaponDataSO weapon)
        {
            return WeaponModApplicability.AppliesToWeapon(ApplicableWeaponIds, weapon);
        }

        public bool AppliesToSeries(WeaponSeries weaponSeries)
        {
            return WeaponModApplicability.AppliesToSeries(ApplicableWeaponIds, weaponSeries);
        }

        /// <summary>
        /// 此词条适用的主系列：ApplicableWeaponIds 中第一个可解析的系列；
        /// 无可解析系列或列表为空时返回 WeaponSeries.None。
        /// </summary>
        public WeaponSeries GetPrimarySeries()
        {
            // GetApplicableSeries yields series in ApplicableWeaponIds order after dropping
            // duplicates, so this is the series of the earliest resolvable ID.
            return GetApplicableSeries().FirstOrDefault();
        }

        /// <summary>
        /// 适用系列序列（去重，无法解析的 ID 跳过）
        /// </summary>
        public IEnumerable<WeaponSeries> GetApplicableSeries()
        {
            return WeaponModApplicability.GetApplicableSeries(ApplicableWeaponIds);
        }
    }

    /// <summary>
    /// 武器锻造词条：ApplicableWeaponIds 与词条共用同一套适用规则。
    /// </summary>
    [CreateAssetMenu(fileName = "WeaponForgeData", menuName = "POB/ItemData/WeaponForgeData")]
    [ManageableData]
    public class WeaponForgeDataSO : POBItemDataSO
    {
        [field: SerializeField] public ItemRarity Rarity { get; private set; }
        [field: SerializeField] public Sprite ForgeIcon { get; private set; }
        [field: SerializeField] [field: SearchableString(nameof(WeaponIdSelection.GetWeaponIdOptions), typeof(WeaponIdSelection))]
        public List<string> ApplicableWeaponIds { get; private set; } = new();

        // 显示名“系列·锻造 [数字]”：
        // - 系列：WeaponSeriesTable 中以 WeaponSeries 枚举名为 key 的本地化文本；
        // - 锻造：UIContent 中 key "Forge" 的文本，取不到时用 "Forge"；
        // - 数字：ID 末尾的数字，用 textConfig.DesColor 着色。
        // 结果为空时回退到资源名，再回退到 ID。
        public string GetForgeName()
        {
            // The static overload gives the same result as the instance series list here, because
            // this is never null.
            var primarySeries = GetPrimarySeries(this);
            // The series text is only looked up when a real series was resolved and the table is
            // assigned; otherwise the name has no series part.
            string seriesLocalized = primarySeries != WeaponSeries.None && textConfig != null && textConfig.WeaponSeriesTable
                ? LocalizationUtilities.GetText(textConfig.WeaponSeriesTable, primarySeries.ToString())
                : null;
            string forgeWord = textConfig != null && textConfig.UIContent
                ? LocalizationUtilities.GetText(textConfig.UIContent, "Forge")
                : null;
            if (string.IsNullOrEmpty(forgeWord))
                forgeWord = "Forge";

            // Example: an ID ending "Forge12" yields "12", and an ID without trailing digits
            // yields null, so the bracketed number is left out.
            string number = TryParseForgeNumber(ID);
            string display = ComposeForgeDisplayName(
                seriesLocalized,
                forgeWord,
                number,
                textConfig != null ? textConfig.DesColor : (Color?)null);
            return string.IsNullOrEmpty(display)
                ? (!string.IsNullOrEmpty(name) ? name : ID)
                : display;
        }

        /// <summary>
        /// The pattern is anchored at the end, so only the last run of digits is captured: "A12B34"
        /// gives "34", and "A12B" gives no match.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex ForgeNumberRegex =
            new System.Text.RegularExpressions.Regex(@"(\d+)$", System.Text.RegularExpressions.RegexOptions.Compiled);

        public static string TryParseForgeNumber(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var m = ForgeNumberRegex.Match(id);
            if (!m.Success) return null;
            return m.Groups[1].Value;
        }
        /// <summary>
        /// A null forge, an ID without trailing digits, or digits too large for int rank
        /// int.MaxValue, so they sort after every numbered forge. Leading zeros are ignored: "X07"
        /// and "X7" tie and fall through to rarity and ID.
        /// </summary>
        static int GetForgeNumberRank(WeaponForgeDataSO forge)
        {
            return int.TryParse(TryParseForgeNumber(forge?.ID), out int number) ? number : int.MaxValue;
        }

        /// <summary>
        /// 拼接“系列·锻造 [数字]”，有颜色时数字部分着色。
        /// </summary>
        public static string ComposeForgeDisplayName(
            string seriesLocalized, string forgeWord, string number, Color? numberColor)
        {
            // Example: series "S", word "Forge" and number "3" with no colour give "S·Forge [3]";
            // without a series the result is "Forge [3]".
            string head = !string.IsNullOrEmpty(seriesLocalized)
                ? seriesLocalized + "·" + forgeWord
                : forgeWord ?? string.Empty;
            if (string.IsNullOrEmpty(number)) return head;
            string wrappedNumber = numberColor.HasValue
                ? StringUtilities.StringColor("[" + number + "]", numberColor.Value)
                : "[" + number + "]";
            // head is empty only when there is no series text and forgeWord is null or empty; then
            // the bracketed number stands alone.
            return string.IsNullOrEmpty(head) ? wrappedNumber : head + " " + wrappedNumber;
        }

        /// <summary>适用系列中的第一个；forge 为空时返回 WeaponSeries.None。</summary>
        public static WeaponSeries GetPrimarySeries(WeaponForgeDataSO forge)
        {
            // Null-safe wrappers let the sorting and visibility code below take null forges.
            return forge == null ? WeaponSeries.None : forge.GetApplicableSeries().FirstOrDefault();
        }

        /// <summary>forge 的全部适用系列；forge 为空时返回空序列。</summary>
        public static IEnumerable<WeaponSeries> GetApplicableSeries(WeaponForgeDataSO forge)
        {
            return forge == null ? Enumerable.Empty<WeaponSeries>() : forge.GetApplicableSeries();
        }

        public IEnumerable<WeaponSeries> GetApplicableSeries()
        {
            return WeaponModApplicability.GetApplicableSeries(ApplicableWeaponIds);
        }

        public bool AppliesToWeapon(WeaponDataSO weapon)
        {
            return WeaponModApplicability.AppliesToWeapon(ApplicableWeaponIds, weapon);
        }

        public bool AppliesToSeries(WeaponSeries weaponSeries)
        {
            return WeaponModApplicability.AppliesToSeries(ApplicableWeaponIds, weaponSeries);
        }

        /// <summary>
        /// 收集表可见性：任一适用系列已解锁即可见；没有适用系列的通用锻造始终可见。
        /// </summary>
        public static bool IsRevealedInCollection(WeaponForgeDataSO forge, ISet<WeaponSeries> unlockedSeries)
        {
            if (forge == null) return false;
            // Only IDs that resolve to a real series set this flag, so a forge whose IDs all fail
            // to resolve counts as generic here, although AppliesToSeries treats the same forge as
            // restricted.
            bool anySeries = false;
            foreach (var series in GetApplicableSeries(forge))
            {
                anySeries = true;
                // A null unlockedSeries hides every forge that has at least one series and leaves
                // generic forges visible.
                if (unlockedSeries != null && unlockedSeries.Contains(series))
                    return true;
            }
            return !anySeries;
        }

        /// <summary>
        /// 收集表排序：主系列在 seriesOrder 中的位置 → 锻造数字 → 品阶 → ID。
        /// 不在 seriesOrder 中的系列与解析不出数字的条目排在末尾。
        /// </summary>
        public static IEnumerable<WeaponForgeDataSO> SortForCollection(
            IEnumerable<WeaponForgeDataSO> forges, IList<WeaponSeries> seriesOrder)
        {
            if (forges == null) return Enumerable.Empty<WeaponForgeDataSO>();
            // A series missing from seriesOrder, or a null seriesOrder, ranks int.MaxValue and
            // goes last.
            int Rank(WeaponSeries s) => seriesOrder == null ? int.MaxValue : (seriesOrder.IndexOf(s) is int i && i >= 0 ? i : int.MaxValue);
            // Items are ordered lazily on enumeration, with null forges dropped. Example: two
            // forges of one series with IDs "A10" and "A2" order as A2 then A10 by number, where
            // the ordinal ID tiebreak alone would put A10 first.
            return forges
                .Where(f => f != null)
                .OrderBy(f => Rank(GetPrimarySeries(f)))
                .ThenBy(GetForgeNumberRank).ThenBy(f => f.Rarity)
                .ThenBy(f => f.ID, System.StringComparer.Ordinal);
        }

        /// <summary>锻造词条 tooltip 文本：属性修饰行 + ForgeDesTable（缺省时 CardDes）中以 ID 为 key 的描述行。</summary>
        public string GetForgeText(bool parseTerms = true)
        {
            sb.Clear();
            GetNegativeText();
            if (StatModifiers != null && StatModifiers.Count > 0)
            {
                sb.AppendLine(StringUtilities.FormatModifierValue(StatModifiers, 1, true, true));
            }
            // The description is looked up by ID in ForgeDesTable when that table is assigned,
            // else in CardDes, and is coloured with DesColor.
            string display = StringUtilities.StringColor(textConfig.ForgeDesTable ? textConfig.ForgeDesTable : textConfig.CardDes, ID, textConfig.DesColor);
            if (!string.IsNullOrEmpty(display))
                sb.AppendLine(display);
            // An empty result gives null rather than an empty string.
            if (sb.Length == 0) return null;
            // With parseTerms false the text is returned without term highlighting.
            if (!parseTerms) return sb.ToString();
            return LocalizationUtilities.ParseAndHighlightTerms(sb.ToString());
        }

        /// <summary>
        /// Walks the IDs in list order and returns the pickup sprite of the first weapon that
        /// TryGetLoaded finds and that has a sprite; IDs it does not find are skipped.
        /// </summary>
        public Sprite GetFirstLoadedApplicableWeaponIcon()
        {
            if (ApplicableWeaponIds == null) return null;
            foreach (var weaponId in ApplicableWeaponIds)
            {
                if (!string.IsNullOrWhiteSpace(weaponId)
                    && WeaponDataProvider.TryGetLoaded(weaponId, out var weapon)
                    && weapon
                    && weapon.PickupSprite)
                {
                    return weapon.PickupSprite;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// 武器修饰适用规则：ApplicableWeaponIds 通过 WeaponDataProvider 的武器目录或 ID 前缀解析系列。
    /// </summary>
    internal static class WeaponModApplicability
    {
        /// <summary>
        /// Holds every enum value including None, which the prefix loop skips. Enum.GetValues is
        /// ordered by underlying value, so when one series name is a prefix of another, the
        /// lower-valued series wins.
        /// </summary>
        static readonly WeaponSeries[] ResolvableSeries = (WeaponSeries[])System.Enum.GetValues(typeof(WeaponSeries));

        internal static bool AppliesToWeapon(IEnumerable<string> applicableWeaponIds, WeaponDataSO weapon)
        {
            // A null or destroyed weapon fails Unity's object truth test and gives false.
            return weapon && AppliesToSeries(applicableWeaponIds, weapon.WeaponSeries);
        }

        internal static bool AppliesToSeries(IEnumerable<string> applicableWeaponIds, WeaponSeries weaponSeries)
        {
            // A null list counts as generic and applies to every series.
            if (applicableWeaponIds == null) return true;
            bool hasCatalog = false;
            foreach (var weaponId in applicableWeaponIds)
            {
                // Blank IDs are ignored and do not make the list restrictive.
                if (string.IsNullOrWhiteSpace(weaponId)) continue;
                hasCatalog = true;
                if (TryResolveSeries(weaponId, out var scriptSeries) && scriptSeries == weaponSeries)
                    return true;
            }
            // Reached with no match: true only if every ID was blank, otherwise false.
            return !hasCatalog;
        }

        /// <summary>
        /// An iterator: the IDs are resolved anew each time the sequence is enumerated, and each
        /// series is yielded once, in first-seen order.
        /// </summary>
        internal static IEnumerable<WeaponSeries> GetApplicableSeries(IEnumerable<string> applicableWeaponIds)
        {
            if (applicableWeaponIds == null) yield break;
            var seen = new HashSet<WeaponSeries>();
            foreach (var weaponId in applicableWeaponIds)
            {
                if (string.IsNullOrWhiteSpace(weaponId)) continue;
                if (!TryResolveSeries(weaponId, out var series)) continue;
                // A catalog entry may report None; such IDs contribute no series.
                if (series == WeaponSeries.None) continue;
                if (seen.Add(series)) yield return series;
            }
        }

        /// <summary>武器 ID 列表为 null 或为空时视为通用。</summary>
        internal static bool IsGeneric(IReadOnlyCollection<string> applicableWeaponIds)
        {
            // Only the count is checked, so a list of blank strings is not generic here, while
            // AppliesToSeries treats it as generic.
            return applicableWeaponIds == null || applicableWeaponIds.Count == 0;
        }

        internal static bool CatalogAppliesToSeries(
            bool isGeneric,
            IReadOnlyCollection<WeaponSeries> applicableSeries,
            WeaponSeries weaponSeries)
        {
            return isGeneric || (applicableSeries != null && applicableSeries.Contains(weaponSeries));
        }

        static bool TryResolveSeries(string weaponId, out WeaponSeries series)
        {
            // A catalog entry wins over the prefix match and counts as resolved even when its
            // series is None.
            if (WeaponDataProvider.TryGetEntry(weaponId, out var entry))
            {
                series = entry.WeaponSeries;
                return true;
            }

            foreach (var candidate in ResolvableSeries)
            {
                // The ID must begin with the enum member's name, compared case-insensitively; a
                // match anywhere later in the ID does not count.
                if (candidate != WeaponSeries.None
                    && weaponId.StartsWith(candidate.ToString(), System.StringComparison.OrdinalIgnoreCase))
                {
                    series = candidate;
                    return true;
                }
            }

            series = WeaponSeries.None;
            return false;
        }
    }

    internal static class WeaponModCatalogNormalization
    {
        internal static List<string> NormalizeIds(IEnumerable<string> ids)
        {
            // Blank IDs are dropped, duplicates removed and the rest sorted, all by ordinal
            // comparison; a null input gives a new empty list.
            var normalized = ids?
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(System.StringComparer.Ordinal)
                .OrderBy(id => id, System.StringComparer.Ordinal)
                .ToList();
            return normalized ?? new List<string>();
        }

        internal static List<WeaponSeries> NormalizeSeries(IEnumerable<WeaponSeries> series)
        {
            // None is dropped, and series are sorted by enum name, not by numeric value.
            var normalized = series?
                .Where(value => value != WeaponSeries.None)
                .Distinct()
                .OrderBy(value => value.ToString(), System.StringComparer.Ordinal)
                .ToList();
            return normalized ?? new List<WeaponSeries>();
        }

        internal static WeaponSeries ResolvePrimarySeries(WeaponSeries primarySeries, IEnumerable<WeaponSeries> applicableSeries)
        {
            // An explicit primary series takes precedence over the list.
            if (primarySeries != WeaponSeries.None) return primarySeries;

            // A null list gives None; a list with no non-None element gives the enum's default
            // value from FirstOrDefault.
            return applicableSeries?.FirstOrDefault(value => value != WeaponSeries.None) ?? WeaponSeries.None;
        }
    }
}
