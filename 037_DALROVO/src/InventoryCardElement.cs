/*
 * Displays one inventory card: its name colored by rarity with a stack-count suffix, a
 * half-transparent series tint, and an overlay when the card's ability is blocked. SetInformation
 * stores the card and its block state and resets the stack to one, while MultiplyCard grows the
 * stack for duplicates. On selection, the description shows the card text and, if the ability is
 * blocked, extra localized lines naming the source of the block. OnEnable re-runs both refreshes,
 * so state set while the object was inactive shows once it is enabled.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Scripting.APIUpdating;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine.EventSystems;

namespace DALROVO
{
[MovedFrom(true, null, "DALROVO.Runtime")]
public class InventoryCardElement : SerializedMonoBehaviour, ISelectHandler, IDeselectHandler
{
    [SerializeField] TextMeshProUGUI nameText;
    [SerializeField] Image seriesImage;
    [SerializeField] GameObject disabledOverlay;
    [SerializeField] Image disabledIcon;

    int count;
    bool abilityBlocked;
    /// <summary>
    /// A null resolver means no source is known, and the description then falls back to a localized
    /// unknown-source line.
    /// </summary>
    Func<string> abilityBlockSourceTextResolver;
    
    public CardDataSO Data { get; private set; }
    public bool AbilityBlockedForTest => abilityBlocked;
    public string AbilityBlockSourceTextForTest => abilityBlockSourceTextResolver?.Invoke() ?? string.Empty;
    static TextConfig textConfig => POBAssets.TextConfig;
    
    void OnEnable()
    {
        RefreshNameText();
        RefreshDisabledOverlay();
    }

    public void SetInformation(CardDataSO card)
    {
        SetInformation(card, false, (Func<string>)null);
    }

    public void SetInformation(CardDataSO card, bool blocked, string blockSourceText)
    {
        // Blank or whitespace-only text becomes a null resolver, so a lambda capturing the string
        // exists only when the string is usable.
        SetInformation(card, blocked, string.IsNullOrWhiteSpace(blockSourceText) ? null : () => blockSourceText);
    }

    public void SetInformation(CardDataSO card, bool blocked, Func<string> blockSourceTextResolver)
    {
        // Every call starts a new stack of one; duplicates added later go through MultiplyCard.
        count = 1;
        
        Data = card;
        SetAbilityBlockInfo(blocked, blockSourceTextResolver);

        var color = textConfig.GetSeriesColor(card.ItemSeries);
        // Half alpha replaces whatever alpha the configured series color had, so the tint never
        // fully covers the card.
        color.a = 0.5f;
        seriesImage.color = color;
        
        RefreshNameText();
    }

    public void SetSynergyInformation(ItemSeries series)
    {
        var color = textConfig.GetSeriesColor(series);
        color.a = 0.5f;
        seriesImage.color = color;
    }

    public void MultiplyCard()
    {
        count++;
        
        RefreshNameText();
    }

    public void SetAbilityBlockInfo(bool blocked, string blockSourceText)
    {
        SetAbilityBlockInfo(blocked, string.IsNullOrWhiteSpace(blockSourceText) ? null : () => blockSourceText);
    }

    public void SetAbilityBlockInfo(bool blocked, Func<string> blockSourceTextResolver)
    {
        abilityBlocked = blocked;
        abilityBlockSourceTextResolver = blockSourceTextResolver;
        RefreshDisabledOverlay();
    }

    void RefreshNameText()
    {
        // Covers OnEnable running before SetInformation, when there is no card yet to name.
        if (!Data || !nameText)
        {
            return;
        }

        // A count of 3 appends "(3)" after the colored name, and a count of 1 appends nothing.
        var additionalCount = count > 1 ? $"({count})" : string.Empty;
        nameText.text = POBUtilities.StringUtilities.StringColor(textConfig.CardName, Data.ID, textConfig.GetRarityColor(Data.Rarity)) + additionalCount;
    }

    public void OnSelect(BaseEventData eventData)
    {
        // The touch pointer is reported before the Data check, so even an empty card reports it.
        DescriptionText.NotifyTouchPointer(transform as RectTransform, eventData);

        if (!Data)
        {
            return;
        }

        // The builder method itself is passed rather than a finished string.
        DescriptionText.ShowRefreshable(transform as RectTransform, BuildDescriptionText, 400f, 24f);
    }

    public void OnDeselect(BaseEventData eventData)
    {
        DescriptionText.HideSelection();
    }

    void OnDisable()
    {
        DescriptionText.HideIfTarget(transform as RectTransform);
    }

    public string BuildDescriptionTextForTest()
    {
        return BuildDescriptionText();
    }

    string BuildDescriptionText()
    {
        if (!Data)
        {
            return string.Empty;
        }

        var cardText = Data.GetCardText(count, false, false);
        if (!abilityBlocked)
        {
            return cardText;
        }

        // The resolver is invoked only when the text is built, so it yields the source as it
        // stands at that moment.
        var sourceText = abilityBlockSourceTextResolver?.Invoke();
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            sourceText = LocalizeUIContent("InventoryAbilityEffectUnknownSource");
        }

        // The result is the card text, a blank line, the disabled notice, then "Source: X" on its
        // own line, all labels localized.
        return cardText + "\n\n" + LocalizeUIContent("InventoryAbilityEffectDisabled") + "\n" + LocalizeUIContent("InventoryAbilityEffectSource") + ": " + sourceText;
    }

    static string LocalizeUIContent(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        if (textConfig == null || textConfig.UIContent == null)
        {
            // With no config the raw key is returned, just as when the lookup yields null, so a
            // missing entry shows its key instead of blank text.
            return key;
        }

        return POBUtilities.LocalizationUtilities.GetText(textConfig.UIContent, key) ?? key;
    }

    void RefreshDisabledOverlay()
    {
        if (disabledOverlay)
        {
            disabledOverlay.SetActive(abilityBlocked);
        }

        if (disabledIcon)
        {
            // The icon shows only when the ability is blocked and a sprite is assigned, so an
            // empty image is never displayed.
            disabledIcon.enabled = abilityBlocked && disabledIcon.sprite != null;
        }
    }
}

}
