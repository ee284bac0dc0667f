/*
 * Builds the rich-text tooltip for a card data asset: a rarity-coloured title, one synergy line
 * per shown series, stat modifiers, a description and an optional trigger count. All text goes
 * through the shared builder sb, which GetCardText clears first and reads out last. Names and
 * descriptions come from RuntimeContentTextRegistry first and fall back to textConfig tables keyed
 * by ID.
 */
using DALROVO.POBUtilities;
using DALROVO.AbilitySystem;
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;
using UnityEngine;
using Sirenix.OdinInspector;

namespace DALROVO
{
    #region 卡牌数据
    /// <summary>
    /// 卡牌数据
    /// </summary>
    [ManageableData]
    [CreateAssetMenu(fileName = "TarotCardData", menuName = "POB/ItemData/TarotCardData")]
    public class CardDataSO : POBItemDataSO
    {
        /// <summary>
        /// 系列
        /// </summary>
        [field: SerializeField] public ItemSeries ItemSeries { get; private set; } = ItemSeries.Normal;

        /// <summary>
        /// 额外系列。与 ItemSeries 并集。
        /// </summary>
        [field: SerializeField] public ItemSeries[] ExtraSeries { get; private set; }

        /// <summary>
        /// 稀有度
        /// </summary>
        [field: SerializeField] public ItemRarity Rarity { get; private set; }

        /// <summary>
        /// 卡牌图像
        /// </summary>
        [field: SerializeField] public Sprite CardSprite { get; private set; }

        /// <summary>
        /// Resolved on every access rather than cached, so it follows whatever ConfigInitSingleton
        /// currently holds.
        /// </summary>
        private static CardConfig cardConfig => ConfigInitSingleton<CardConfig>.Current;

        public string GetCardText(int count = 1, bool showTriggerTimes = false, bool parseTerms = true)
        {
            sb.Clear();

            if (!RuntimeContentTextRegistry.TryGetName(RuntimeContentTextKind.Card, ID, out var name))
            {
                name = textConfig.CardName.GetText(ID) ?? "";
            }

            sb.AppendLine("<size=120%>" + name.StringColor(textConfig.RarityImages[Rarity]) + "</size>");
            GetNegativeText();

            // The lookup result is ignored, so a rarity with no entry leaves cardSynergy at 0 and
            // its series lines read "+0". With an entry of 2, every displayed series line shows
            // "+2", whatever the series.
            ConfigInitSingleton<SelectorConfig>.Current.CardSynergy.TryGetValue(Rarity, out var cardSynergy);

            if (cardConfig.ShowSynergy(ItemSeries))
            {
                sb.AppendLine(BuildSeriesLine(ItemSeries, cardSynergy));
            }
            // ExtraSeries may be null on assets that never set it. Each extra is checked against
            // ShowSynergy on its own, like the primary series.
            if (ExtraSeries != null)
            {
                foreach (var extra in ExtraSeries)
                {
                    if (cardConfig.ShowSynergy(extra))
                    {
                        sb.AppendLine(BuildSeriesLine(extra, cardSynergy));
                    }
                }
            }

            sb.AppendLine("");
            if (StatModifiers is { Count: > 0 })
            {
                sb.AppendLine(StatModifiers.FormatModifierValue(count));
            }

            // A registry entry wins even when blank: a whitespace-only description shows nothing
            // and also suppresses the CardDes fallback below.
            if (RuntimeContentTextRegistry.TryGetDescription(RuntimeContentTextKind.Card, ID, out var authoredCardDescription))
            {
                if (!string.IsNullOrWhiteSpace(authoredCardDescription))
                {
                    sb.AppendLine(authoredCardDescription.StringColor(textConfig.DesColor));
                }
            }
            else if (AbilityData.Count > 0)
            {
                // The fallback description only appears for cards with at least one ability entry.
                var cardExplain = textConfig.CardDes.StringColor(ID, textConfig.DesColor);
                if (!string.IsNullOrEmpty(cardExplain))
                {
                    sb.AppendLine(cardExplain);
                }
            }

            if (showTriggerTimes)
            {
                string triggerTimes = GetTriggerTimes();
                if (!string.IsNullOrEmpty(triggerTimes))
                {
                    sb.Append(triggerTimes);
                }
            }

            return parseTerms ? sb.ToString().ParseAndHighlightTerms() : sb.ToString();
        }

        /// <summary>
        /// Example: a series whose SynergyName entry is "Fire", with synergyPerCard 1.5, yields
        /// "[Fire]" in the series colour followed by " +1.5" in the positive-value colour. The
        /// enum's name is the lookup key.
        /// </summary>
        private string BuildSeriesLine(ItemSeries series, float synergyPerCard)
        {
            var color = textConfig.GetSeriesColor(series);
            var label = textConfig.SynergyName.GetText(series.ToString());
            label = "[" + label + "]";
            label = label.StringColor(color);
            var conut = $" +{synergyPerCard}".StringColor(textConfig.PositiveValueColor);
            return label + conut;
        }

        /// <summary>
        /// 获取触发次数文本。
        /// 仅当触发次数大于 1 时返回格式化字符串，否则返回 null。
        /// </summary>
        private string GetTriggerTimes()
        {
            // The history is keyed by this data asset, so the count is per card definition. The
            // leading newline in the result leaves a blank line after the preceding AppendLine
            // output.
            if (AbilityHandler.TriggerHistory.TryGetValue(this, out var times) && times > 1)
            {
                return $"\n [{textConfig.UIContent.StringColor("TriggerTimes", textConfig.DesColor)} {times.ToString().StringColor(textConfig.PositiveValueColor)}]";
            }
            return null;
        }
    }
    #endregion
}
