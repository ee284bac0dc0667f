/*
 * Shows one owned relic and its count in a selectable UI cell, with optional discard, replace and
 * upgrade overlays that appear only while the cell is selected. Init fills the icon, localized
 * name, count and rarity tint from a snapshot, and first resets the replace and upgrade modes. The
 * button selector's selected and deselected events drive ShowDescription and HideDescription,
 * which toggle the overlays and the shared description popup. Each overlay has an enabled flag
 * that sets the mode and a visibility that follows selection, and it shows only when both are
 * true. The upgrade overlay and the replace label are built in code the first time they are needed
 * and then reused.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.POBUtilities;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>Inventory cell for one owned relic and current count.</summary>
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class InventoryRelicElement : MonoBehaviour, IRelicSelectorRelicView
    {
        /// <summary>
        /// Margin in pixels between the icon and the cell edge in normal mode. Upgrade mode uses
        /// the smaller value below, and the replace label also uses this value as its largest
        /// auto-size font.
        /// </summary>
        private const float IconRarityFrameInset = 20f;
        private const float UpgradeIconRarityFrameInset = 8f;
        private const float UpgradeOverlayInset = 4f;
        private static readonly Color UpgradeOverlayColor = new Color(0.035f, 0.028f, 0.045f, 0.9f);
        private static readonly Color UpgradeAccentColor = new Color(0.95f, 0.78f, 0.34f, 1f);
        private static readonly Color UpgradeUnavailableColor = new Color(1f, 0.42f, 0.36f, 1f);
        private static readonly Color UpgradeMaxColor = new Color(0.72f, 0.72f, 0.72f, 1f);
        /// <summary>
        /// Option size at which the upgrade texts reach full font size. For example, a size of 150
        /// gives a scale of 0.75.
        /// </summary>
        private const float UpgradeReferenceOptionSize = 200f;
        [SerializeField] private Image icon;
        [SerializeField] private Image rarityBG;
        [SerializeField] private TextMeshProUGUI nameText;
        [SerializeField] private TextMeshProUGUI countText;
        [SerializeField] private GameObject discardOverlay;
        [SerializeField] private Image discardIcon;
        /// <summary>
        /// Fetched lazily by CacheButtonSelector, so the component may be missing and every use
        /// checks it first.
        /// </summary>
        private POBButtonSelector buttonSelector;
        /// <summary>
        /// Used only when rarityBG is unassigned. It caches the Image on this same object.
        /// </summary>
        private Image fallbackRarityBG;
        /// <summary>
        /// OnEnable and Bind can both subscribe, and this flag keeps the handlers from being added
        /// twice.
        /// </summary>
        private bool selectorSubscribed;
        private bool discardOverlayEnabled;
        private bool replacementOverlayEnabled;
        private TMP_Text replacementActionText;
        private GameObject upgradeOverlay;
        private RectTransform upgradeSourceIconRect;
        private Image upgradeSourceIcon;
        private Image upgradeTargetIcon;
        private TMP_Text upgradeArrowText;
        private TMP_Text upgradeActionText;
        private TMP_Text upgradePriceText;
        private Outline upgradeOutline;
        private bool upgradeOverlayEnabled;
        /// <summary>
        /// Null whenever upgrade mode is off, so ShowDescription falls back to the normal relic
        /// text.
        /// </summary>
        private RelicDataSO upgradePreviewTarget;
        
        public RelicDataSO Data { get; private set; }
        
        /// <summary>
        /// Also feeds the count into the description text in ShowDescription, not only tests.
        /// </summary>
        public int CountForTest { get; private set; }
        public string CountTextForTest => countText ? countText.text : null;

        GameObject IRelicSelectorRelicView.gameObject => gameObject;
        
        private void Awake()
        {
            CacheButtonSelector();
        }
        
        private void OnEnable()
        {
            SubscribeButtonSelector();
        }

        /// <summary>
        /// Unsubscribes and hides both overlays, and closes the description only if it points at
        /// this cell, so a disabled cell leaves no popup behind.
        /// </summary>
        private void OnDisable()
        {
            UnsubscribeButtonSelector();
            SetDiscardOverlayVisible(false);
            SetUpgradeOverlayVisible(false);
            DescriptionText.HideIfTarget((RectTransform)transform);
        }
        
        /// <summary>
        /// Swaps in label and icon references at runtime. Subscription is guarded by
        /// selectorSubscribed, so calling this after OnEnable adds no extra handlers.
        /// </summary>
        internal void Bind(Image iconImage, TextMeshProUGUI nameLabel, TextMeshProUGUI countLabel)
        {
            icon = iconImage;
            nameText = nameLabel;
            countText = countLabel;
            SubscribeButtonSelector();
        }
        
        /// <summary>
        /// Turns both special modes off before filling in data, so a reused cell starts plain.
        /// Callers must enable replace or upgrade mode after calling Init.
        /// </summary>
        public void Init(InventoryRelicSnapshot snapshot)
        {
            SetReplacementOverlayEnabled(false);
            SetUpgradeOverlayEnabled(false, null, string.Empty, false, true);
            Data = snapshot.Data;
            CountForTest = snapshot.Count;
            // The count is written before the Data check, so an empty snapshot still shows its
            // count while the icon, name and tint keep their previous values.
            if (countText)
            {
                countText.text = snapshot.Count.ToString();
            }

            if (!Data)
            {
                return;
            }

            if (icon)
            {
                icon.sprite = Data.Icon;
                // The icon is hidden when the relic has no sprite, instead of drawing an empty
                // image.
                icon.enabled = Data.Icon != null;
            }

            if (nameText)
            {
                nameText.text = LocalizationUtilities.GetText(ConfigInitSingleton<TextConfig>.Current.RelicName, Data.ID);
            }

            // Sets the icon margin back to 20 and then tints the frame by rarity.
            ApplyRarityFrameLayout();
            RefreshRarityVisual();
        }
        
        public void InitRelicOption(RelicDataSO relic, int count)
        {
            Init(new InventoryRelicSnapshot { Data = relic, Count = count });
        }

        /// <summary>
        /// Turning the mode on does not show the overlay. It appears on the next selection, while
        /// turning it off hides it at once.
        /// </summary>
        public void SetDiscardOverlayEnabled(bool enabled)
        {
            discardOverlayEnabled = enabled;
            if (!enabled)
            {
                SetDiscardOverlayVisible(false);
            }
        }

        /// <summary>
        /// Replace mode is a form of discard mode: it also sets the discard flag, and turning it
        /// off turns discard off too.
        /// </summary>
        public void SetReplacementOverlayEnabled(bool enabled)
        {
            replacementOverlayEnabled = enabled;
            SetDiscardOverlayEnabled(enabled);

            if (!enabled)
            {
                return;
            }

            // The label can only be created when a discardOverlay is assigned. Without one,
            // replace mode changes only the flags.
            EnsureReplacementActionText();
            if (replacementActionText)
            {
                replacementActionText.text = LocalizationUtilities.GetUIText("Replace");
            }
        }

        /// <summary>
        /// Reconfigures the cell for an upgrade preview. The icon margin shrinks from 20 to 8 while
        /// the mode is on, and turning it off restores 20 and hides the overlay.
        /// </summary>
        public void SetUpgradeOverlayEnabled(bool enabled, RelicDataSO upgradeTarget, string priceText, bool canUpgrade, bool affordable)
        {
            upgradeOverlayEnabled = enabled;
            upgradePreviewTarget = enabled ? upgradeTarget : null;
            ApplyIconRarityFrameInset(enabled ? UpgradeIconRarityFrameInset : IconRarityFrameInset);
            if (!enabled)
            {
                SetUpgradeOverlayVisible(false);
                return;
            }

            EnsureUpgradeOverlay();
            ApplyUpgradePreviewVisual(upgradeTarget);
            // The accent colour is grey at max level, gold when upgradable and affordable, and red
            // when upgradable but not affordable.
            Color accentColor = !canUpgrade
                ? UpgradeMaxColor
                : affordable
                    ? UpgradeAccentColor
                    : UpgradeUnavailableColor;

            if (upgradeOutline)
            {
                upgradeOutline.effectColor = accentColor;
            }

            if (upgradeActionText)
            {
                upgradeActionText.text = LocalizationUtilities.GetUIText(canUpgrade ? "Upgrade" : "RelicUpgrade_Max");
                upgradeActionText.color = accentColor;
            }

            if (upgradePriceText)
            {
                // The price is blank at max level. When the player cannot afford it, the colour
                // tags are stripped so the red text colour applies to the whole string.
                upgradePriceText.text = !canUpgrade
                    ? string.Empty
                    : affordable
                        ? priceText
                        : StringUtilities.StripColorTags(priceText);
                upgradePriceText.color = affordable ? Color.white : UpgradeUnavailableColor;
            }

            // Shows the overlay right away only if this cell already has the EventSystem's
            // selection, so enabling the mode on a focused cell does not wait for reselection.
            SetUpgradeOverlayVisible(EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject);
        }

        /// <summary>
        /// Scales the overlay fonts to the option size, clamped to between 0.55 and 1. For example,
        /// size 100 gives 0.5, which clamps to 0.55, so the arrow, action and price become 15.4,
        /// 13.2 and 8.8. Texts not yet created are skipped and later get their base sizes.
        /// </summary>
        public void SetSelectorOptionSize(float size)
        {
            float scale = Mathf.Clamp(size / UpgradeReferenceOptionSize, 0.55f, 1f);
            if (upgradeArrowText)
            {
                upgradeArrowText.fontSize = 28f * scale;
            }

            if (upgradeActionText)
            {
                upgradeActionText.fontSize = 24f * scale;
            }

            if (upgradePriceText)
            {
                upgradePriceText.fontSize = 16f * scale;
            }
        }

        private void CacheButtonSelector()
        {
            if (!buttonSelector)
            {
                buttonSelector = GetComponent<POBButtonSelector>();
            }
        }
        
        /// <summary>
        /// Needs the selector to exist. If it is missing, nothing is subscribed and selection never
        /// shows overlays or descriptions.
        /// </summary>
        private void SubscribeButtonSelector()
        {
            CacheButtonSelector();
            if (!buttonSelector || selectorSubscribed)
            {
                return;
            }

            buttonSelector.OnSelected += ShowDescription;
            buttonSelector.OnDeselected += HideDescription;
            selectorSubscribed = true;
        }

        private void UnsubscribeButtonSelector()
        {
            if (!buttonSelector || !selectorSubscribed)
            {
                return;
            }

            buttonSelector.OnSelected -= ShowDescription;
            buttonSelector.OnDeselected -= HideDescription;
            selectorSubscribed = false;
        }

        /// <summary>
        /// Overlays become visible according to their mode flags. The description then uses the
        /// upgrade preview text at width 420 when a target exists, and otherwise the normal relic
        /// text at width 400.
        /// </summary>
        private void ShowDescription()
        {
            SetDiscardOverlayVisible(discardOverlayEnabled);
            SetUpgradeOverlayVisible(upgradeOverlayEnabled);
            if (!Data)
            {
                return;
            }

            if (upgradeOverlayEnabled && upgradePreviewTarget)
            {
                DescriptionText.Show((RectTransform)transform, Data.GetRelicUpgradePreviewText(upgradePreviewTarget, CountForTest, false), 420f, 24f);
                return;
            }

            DescriptionText.Show((RectTransform)transform, Data.GetRelicText(CountForTest, false, false), 400f, 24f);
        }

        /// <summary>
        /// Uses HideSelection here, unlike OnDisable, which closes the popup only when this cell is
        /// its target.
        /// </summary>
        private void HideDescription()
        {
            SetDiscardOverlayVisible(false);
            SetUpgradeOverlayVisible(false);
            DescriptionText.HideSelection();
        }

        /// <summary>
        /// The overlay needs the discard mode and visibility to both be true. The discard icon
        /// appears only in plain discard mode with a sprite, and the replace label only in replace
        /// mode, so the two never show together.
        /// </summary>
        private void SetDiscardOverlayVisible(bool visible)
        {
            if (discardOverlay)
            {
                discardOverlay.SetActive(discardOverlayEnabled && visible);
            }

            if (discardIcon)
            {
                discardIcon.enabled = discardOverlayEnabled && !replacementOverlayEnabled && visible && discardIcon.sprite != null;
            }

            if (replacementActionText)
            {
                replacementActionText.gameObject.SetActive(replacementOverlayEnabled && visible);
            }
        }

        /// <summary>
        /// Builds the replace label to fill the discard overlay, with auto-sizing between 12 and 20
        /// and small margins.
        /// </summary>
        private void EnsureReplacementActionText()
        {
            if (replacementActionText || !discardOverlay)
            {
                return;
            }

            replacementActionText = CreateUpgradeOverlayText(
                (RectTransform)discardOverlay.transform,
                "ReplacementAction",
                IconRarityFrameInset,
                Vector2.zero,
                Vector2.one);
            replacementActionText.enableAutoSizing = true;
            replacementActionText.fontSizeMin = 12f;
            replacementActionText.fontSizeMax = IconRarityFrameInset;
            replacementActionText.margin = new Vector4(4f, 2f, 4f, 2f);
        }

        /// <summary>
        /// Builds the upgrade overlay once, 4 pixels inside the cell, as a tinted panel with an
        /// outline. The source icon, arrow and target icon sit in the upper half, the action text
        /// in the middle band and the price in the bottom band.
        /// </summary>
        private void EnsureUpgradeOverlay()
        {
            if (upgradeOverlay)
            {
                return;
            }

            upgradeOverlay = new GameObject(
                "UpgradeOverlay",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(Outline));

            RectTransform rect = (RectTransform)upgradeOverlay.transform;
            rect.SetParent(transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(UpgradeOverlayInset, UpgradeOverlayInset);
            rect.offsetMax = new Vector2(-UpgradeOverlayInset, -UpgradeOverlayInset);
            // As the last child, the overlay draws over the icon and labels already in the cell.
            rect.SetAsLastSibling();

            Image background = upgradeOverlay.GetComponent<Image>();
            background.color = UpgradeOverlayColor;
            // Raycasts pass through the overlay, so the cell's button still gets clicks and
            // selection.
            background.raycastTarget = false;

            upgradeOutline = upgradeOverlay.GetComponent<Outline>();
            upgradeOutline.effectColor = UpgradeAccentColor;
            upgradeOutline.effectDistance = new Vector2(1.5f, -1.5f);
            upgradeOutline.useGraphicAlpha = true;

            upgradeSourceIcon = CreateUpgradePreviewIcon(rect, "UpgradeSourceIcon", new Vector2(0.08f, 0.5f), new Vector2(0.40f, 0.9f));
            upgradeSourceIconRect = (RectTransform)upgradeSourceIcon.transform;
            upgradeArrowText = CreateUpgradeOverlayText(rect, "UpgradeArrow", 28f, new Vector2(0.4f, 0.55f), new Vector2(0.6f, 0.88f));
            upgradeArrowText.text = ">";
            upgradeTargetIcon = CreateUpgradePreviewIcon(rect, "UpgradeTargetIcon", new Vector2(0.6f, 0.5f), new Vector2(0.92f, 0.9f));
            upgradeActionText = CreateUpgradeOverlayText(rect, "UpgradeAction", 24f, new Vector2(0f, 0.24f), new Vector2(1f, 0.5f));
            upgradePriceText = CreateUpgradeOverlayText(rect, "UpgradePrice", 16f, new Vector2(0f, 0.04f), new Vector2(1f, 0.26f));

            // Starts hidden, and selection or SetUpgradeOverlayEnabled shows it later.
            SetUpgradeOverlayVisible(false);
        }

        /// <summary>
        /// With no upgrade target, such as at max level, the arrow is hidden and the source icon is
        /// centred between anchors 0.30 and 0.70. With a target, it moves left to 0.08–0.40, next
        /// to the target icon.
        /// </summary>
        private void ApplyUpgradePreviewVisual(RelicDataSO upgradeTarget)
        {
            // This uses Unity's object-to-bool conversion, which is false for null and for
            // destroyed objects.
            bool hasTarget = upgradeTarget;
            if (upgradeSourceIcon)
            {
                upgradeSourceIcon.sprite = Data ? Data.Icon : null;
                upgradeSourceIcon.enabled = upgradeSourceIcon.sprite != null;
            }

            if (upgradeTargetIcon)
            {
                upgradeTargetIcon.sprite = hasTarget ? upgradeTarget.Icon : null;
                upgradeTargetIcon.enabled = upgradeTargetIcon.sprite != null;
            }

            if (upgradeArrowText)
            {
                upgradeArrowText.gameObject.SetActive(hasTarget);
            }

            if (upgradeSourceIconRect)
            {
                upgradeSourceIconRect.anchorMin = hasTarget ? new Vector2(0.08f, 0.5f) : new Vector2(0.30f, 0.5f);
                upgradeSourceIconRect.anchorMax = hasTarget ? new Vector2(0.40f, 0.9f) : new Vector2(0.70f, 0.9f);
            }
        }

        /// <summary>
        /// Stretches the icon between the given anchors with zero offsets, keeping the sprite's
        /// aspect ratio and blocking no clicks.
        /// </summary>
        private static Image CreateUpgradePreviewIcon(RectTransform parent, string objectName, Vector2 anchorMin, Vector2 anchorMax)
        {
            GameObject iconObject = new GameObject(
                objectName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));

            RectTransform rect = (RectTransform)iconObject.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Image image = iconObject.GetComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Centred single-line text with 3 pixels of side padding. The current language font is
        /// applied before the size is set.
        /// </summary>
        private static TMP_Text CreateUpgradeOverlayText(RectTransform parent, string objectName, float fontSize, Vector2 anchorMin, Vector2 anchorMax)
        {
            GameObject textObject = new GameObject(
                objectName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));

            RectTransform rect = (RectTransform)textObject.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = new Vector2(3f, 0f);
            rect.offsetMax = new Vector2(-3f, 0f);

            TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
            LocalizedUIFontManager.ApplyCurrentLanguageFontToText(text);
            text.fontSize = fontSize;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            text.enableWordWrapping = false;
            return text;
        }

        /// <summary>
        /// Even when asked to show, the overlay stays hidden unless upgrade mode is on.
        /// </summary>
        private void SetUpgradeOverlayVisible(bool visible)
        {
            if (upgradeOverlay)
            {
                upgradeOverlay.SetActive(upgradeOverlayEnabled && visible);
            }
        }
        
        /// <summary>
        /// Skips the tint when there is no relic, no background image, or no loaded TextConfig.
        /// </summary>
        private void RefreshRarityVisual()
        {
            if (!Data)
            {
                return;
            }

            Image rarityBackground = GetRarityBackgroundImage();
            if (!rarityBackground)
            {
                return;
            }

            if (ConfigInitSingleton<TextConfig>.Current == null)
            {
                return;
            }

            rarityBackground.color = ConfigInitSingleton<TextConfig>.Current.GetRarityColor(Data.Rarity);
        }

        /// <summary>
        /// Prefers the assigned rarityBG and otherwise falls back to the Image on this object.
        /// </summary>
        private Image GetRarityBackgroundImage()
        {
            if (rarityBG)
            {
                return rarityBG;
            }

            if (!fallbackRarityBG)
            {
                fallbackRarityBG = GetComponent<Image>();
            }

            return fallbackRarityBG;
        }

        private void ApplyRarityFrameLayout()
        {
            ApplyIconRarityFrameInset(IconRarityFrameInset);
        }

        /// <summary>
        /// Changes offsets only when the icon stretches across its whole parent (anchors 0,0 to
        /// 1,1). For example, an inset of 20 leaves a 20-pixel margin on each side, and icons with
        /// other anchors are left as they are.
        /// </summary>
        private void ApplyIconRarityFrameInset(float inset)
        {
            if (!icon || icon.transform is not RectTransform rect)
            {
                return;
            }

            if (rect.anchorMin != Vector2.zero || rect.anchorMax != Vector2.one)
            {
                return;
            }

            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }
    }
}
