/*
 * Adapts the generic collection panel to CardDataSO items: names come from localization keyed by
 * card ID, selecting an entry shows a refreshable card description, and deselecting hides it. Each
 * entry's selector gets a rarity color at 30% alpha.
 */
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    [MovedFrom(true, "POB.Runtime")]
    public abstract class CardCollectionPanelBase : BaseCollectionPanel<CardDataSO>
    {
        protected static CardConfig cardConfig => POBAssets.CardConfig;
        protected static TextConfig textConfig => ConfigInitSingleton<TextConfig>.Current;

        // ── 子类需要实现的抽象 ──────────────────────────────────
        protected override string LocalizeName(CardDataSO data)
            => LocalizationUtilities.GetText(textConfig.CardName, data.ID);

        protected override void OnItemSelected(RectTransform elementRect, CardDataSO data)
        {
            DescriptionText.ShowRefreshable(
                elementRect,
                () =>
                {
                    var text = data.GetCardText(1, false, false); // 图鉴不需要 ×1 标记
                    // If the card text is empty, the card ID is shown instead.
                    return string.IsNullOrEmpty(text) ? data.ID : text;
                },
                400f,
                24f);
        }

        /// <summary>
        /// Clicking an entry deliberately does nothing at this level.
        /// </summary>
        protected override void OnItemClicked(CardDataSO data) { }

        protected override void OnItemDeselected(CardDataSO data)
        {
            DescriptionText.HideSelection();
        }

        protected override void AfterItemCreated(GameObject go, CardDataSO data, TextMeshProUGUI nameLabel)
        {
            // POBButtonSelector 按稀有度上色等公共处理
            var selector = go.GetComponentInChildren<POBButtonSelector>(true);
            var c = textConfig.GetRarityColor(data.Rarity);
            // 0.3 alpha keeps the rarity color as a faint tint on the selector.
            c.a = 0.3f;
            if (selector) selector.SetDefaultImageColor(c, true);
        }
    }
}
