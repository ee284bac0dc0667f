/*
 * Turns buff state into display entries and UI text. TryCreateLiveEntry copies a running
 * BuffHandler into a BuffDisplayEntry. TryCreateSnapshotEntry builds one from BuffData and a stack
 * count alone. Both reject null data, neutral buffs, non-positive stacks and buffs without an
 * icon, so only displayable buffs become entries. The label, tooltip and selection-option builders
 * then look up localized names and descriptions, falling back to the BuffType enum name when a
 * name lookup yields nothing. Tooltips are assembled in one static StringBuilder that is shared
 * across calls.
 */
using System.Text;
using DALROVO.BuffSystem;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Immutable copy of what the UI needs for one buff. Snapshot entries carry 0 for RemainingTime
    /// and Duration and a null SourceCore, so consumers must not rely on those fields being set.
    /// </summary>
    public readonly struct BuffDisplayEntry
    {
        public BuffDisplayEntry(
            BuffType buffType,
            BuffData buffData,
            int stacks,
            int maxStacks,
            float remainingTime,
            float duration,
            DALROVO.CoreSystem.Core sourceCore)
        {
            BuffType = buffType;
            BuffData = buffData;
            Stacks = stacks;
            MaxStacks = maxStacks;
            RemainingTime = remainingTime;
            Duration = duration;
            SourceCore = sourceCore;
        }

        public BuffType BuffType { get; }
        public BuffData BuffData { get; }
        public int Stacks { get; }
        public int MaxStacks { get; }
        public float RemainingTime { get; }
        public float Duration { get; }
        public DALROVO.CoreSystem.Core SourceCore { get; }
    }

    public static class BuffDisplayPresenter
    {
        /// <summary>
        /// Every BuildTooltipText call clears and reuses this builder with no locking, so each
        /// returned string is built fresh from the shared buffer.
        /// </summary>
        private static readonly StringBuilder TooltipBuilder = new StringBuilder();

        /// <summary>
        /// Checks run in order and return false with a default entry on the first failure. Unlike
        /// the snapshot path, a live entry also requires a source core.
        /// </summary>
        public static bool TryCreateLiveEntry(BuffHandler handler, out BuffDisplayEntry entry)
        {
            entry = default;
            if (handler == null || handler.BuffData == null)
            {
                return false;
            }

            if (handler.BuffData.BuffCategoryType == BuffCategoryType.Neutral)
            {
                return false;
            }

            if (handler.CurrentStacks <= 0)
            {
                return false;
            }

            // The implicit bool test rejects a missing source core even when the other checks
            // pass.
            if (!handler.SourceCore)
            {
                return false;
            }

            if (!handler.BuffData.BuffIcon)
            {
                return false;
            }

            entry = new BuffDisplayEntry(
                handler.BuffData.BuffType,
                handler.BuffData,
                handler.CurrentStacks,
                handler.MaxStacks,
                handler.RemainingTime,
                handler.BuffDuration,
                handler.SourceCore);
            return true;
        }

        /// <summary>
        /// Builds an entry without a handler. Max stacks are read from the buff data itself, and no
        /// timing or source information is available.
        /// </summary>
        public static bool TryCreateSnapshotEntry(BuffData buffData, int stacks, out BuffDisplayEntry entry)
        {
            entry = default;
            if (buffData == null)
            {
                return false;
            }

            if (buffData.BuffCategoryType == BuffCategoryType.Neutral)
            {
                return false;
            }

            if (stacks <= 0)
            {
                return false;
            }

            if (!buffData.BuffIcon)
            {
                return false;
            }

            int maxStacks = ResolveMaxStacks(buffData);
            entry = new BuffDisplayEntry(buffData.BuffType, buffData, stacks, maxStacks, 0f, 0f, null);
            return true;
        }

        public static string FormatStackText(int stacks, int maxStacks)
        {
            // Only stackable buffs show a count. For example, stacks 3 with max 5 gives "3", while
            // max 1 gives an empty string whatever the stack count.
            return maxStacks > 1 ? $"{stacks}" : string.Empty;
        }

        public static string FormatLabel(BuffDisplayEntry entry)
        {
            return FormatLabel(entry.BuffData, entry.Stacks, entry.MaxStacks);
        }

        public static string FormatLabel(BuffData buffData, int stacks, int maxStacks)
        {
            string buffName = GetBuffName(buffData);
            string stackText = FormatStackText(stacks, maxStacks);

            // With name "Burn", stacks 2 and max 5, the result is "[Burn] :  2". With max 1 it is
            // just "[Burn]".
            return string.IsNullOrEmpty(stackText)
                ? $"[{buffName}]"
                : $"[{buffName}] :  {stackText}";
        }

        public static string BuildTooltipText(BuffDisplayEntry entry)
        {
            // This config is used only for colouring. Names and descriptions come from
            // POBAssets.TextConfig inside the helper methods.
            var textConfig = ConfigInitSingleton<TextConfig>.Current;
            string buffName = GetBuffName(entry.BuffData);
            string buffDescription = GetBuffDescription(entry.BuffData);

            // Without a current config, the name and description are appended uncoloured.
            if (textConfig != null)
            {
                buffName = DALROVO.POBUtilities.StringUtilities.StringColor(buffName, textConfig.IDColor);
                buffDescription = DALROVO.POBUtilities.StringUtilities.StringColor(buffDescription, textConfig.DesColor);
            }

            TooltipBuilder.Clear();
            TooltipBuilder.Append("<size=120%>[");
            TooltipBuilder.Append(buffName);
            TooltipBuilder.Append(']');

            string stackText = FormatStackText(entry.Stacks, entry.MaxStacks);
            if (!string.IsNullOrEmpty(stackText))
            {
                TooltipBuilder.Append(" :  ").Append(stackText);
            }

            // AppendLine followed by '\n' leaves one blank line between the header and the
            // description. The description itself also ends with a newline.
            TooltipBuilder.AppendLine("</size>");
            TooltipBuilder.Append('\n');
            TooltipBuilder.AppendLine(buffDescription);
            return TooltipBuilder.ToString();
        }

        public static string BuildSelectionOptionText(BuffData buffData)
        {
            if (buffData == null)
            {
                return string.Empty;
            }

            string buffName = GetBuffName(buffData);
            // A missing description yields an empty string here instead of the enum name, which
            // produces the name-only option below.
            string buffDescription = GetBuffDescription(buffData, fallbackToKey: false);

            if (string.IsNullOrWhiteSpace(buffDescription))
            {
                return $"<size=120%>{buffName}</size>";
            }

            // Term highlighting runs over the whole combined string, so it can also match inside
            // the name.
            return DALROVO.POBUtilities.LocalizationUtilities.ParseAndHighlightTerms($"<size=120%>{buffName}</size>\n\n{buffDescription}");
        }

        private static int ResolveMaxStacks(BuffData buffData)
        {
            if (buffData == null)
            {
                return 1;
            }

            // The cast truncates toward zero, so 3.7 becomes 3. Zero or negative values fall back
            // to 1, which makes FormatStackText hide the count.
            int maxStacks = (int)buffData.GetBuffValue(global::BuffStatType.MaxStacks);
            return maxStacks > 0 ? maxStacks : 1;
        }

        private static string GetBuffName(BuffData buffData)
        {
            if (buffData == null)
            {
                return string.Empty;
            }

            string buffTypeKey = buffData.BuffType.ToString();
            TextConfig textConfig = POBAssets.TextConfig;
            // If the config or its name table is missing, the lookup is skipped, and the empty
            // result falls back to the enum name below.
            string localizedBuffName = textConfig && textConfig.BuffName
                ? DALROVO.POBUtilities.LocalizationUtilities.GetText(textConfig.BuffName, buffTypeKey)
                : string.Empty;

            return string.IsNullOrWhiteSpace(localizedBuffName) ? buffTypeKey : localizedBuffName;
        }

        private static string GetBuffDescription(BuffData buffData)
        {
            return GetBuffDescription(buffData, fallbackToKey: true);
        }

        private static string GetBuffDescription(BuffData buffData, bool fallbackToKey)
        {
            if (buffData == null)
            {
                return string.Empty;
            }

            string buffTypeKey = buffData.BuffType.ToString();
            TextConfig textConfig = POBAssets.TextConfig;
            string localizedBuffDescription = textConfig && textConfig.BuffDes
                ? DALROVO.POBUtilities.LocalizationUtilities.GetText(textConfig.BuffDes, buffTypeKey)
                : string.Empty;

            // A blank localized description returns the enum name only when fallbackToKey is true.
            // Otherwise the blank text is returned as is.
            return string.IsNullOrWhiteSpace(localizedBuffDescription) && fallbackToKey
                ? buffTypeKey
                : localizedBuffDescription;
        }
    }
}
