/*
 * A HUD panel that shows four player resource amounts and fades in and out. Before use it finds or
 * builds its own hierarchy: a vertical layout on the root, one row per resource with a horizontal
 * layout, and a "text" child in each row carrying TextMeshPro text, a size fitter and a
 * TrueShadow. EnsureReferences rebuilds the type-to-view map, and both Awake and every SetVisible
 * call run it. While the object is active it listens for resource change events; showing it also
 * pulls current values from the player's inventory. Visibility is driven by a single DOTween fade
 * on the canvas group, which is killed before a new fade starts.
 */
using System.Collections.Generic;
using DG.Tweening;
using LeTai.TrueShadow;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public class PlayerResourceLayout : MonoBehaviour
    {
        /// <summary>
        /// When any of these four references is left empty, EnsureReferences finds or creates a row
        /// child by its constant name and stores the resulting text back into the field.
        /// </summary>
        [SerializeField] private TMP_Text bloodSample;

        [SerializeField] private TMP_Text coin;

        [SerializeField] private TMP_Text relationship;
        [SerializeField] private TMP_Text forgeToken;
        /// <summary>
        /// Applied to every resource text by EnsureText, together with fontSize.
        /// </summary>
        [SerializeField] private Color textColor = new Color(
            207.0f / 255.0f,
            185.0f / 255.0f,
            157.0f / 255.0f,
            220.0f / 255.0f);
        [SerializeField] private float fontSize = 10.0f;
        /// <summary>
        /// textSize becomes the sizeDelta of each row container, and textRectSize the sizeDelta of
        /// the text inside it.
        /// </summary>
        [SerializeField] private Vector2 textSize = new Vector2(10.0f, 12.0f);
        [SerializeField] private Vector2 textRectSize = new Vector2(5.56f, 10.0f);
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private float fadeDuration = 0.2f;
        [SerializeField] private Ease fadeEase = Ease.OutQuad;
        [SerializeField] private TMP_FontAsset fontAsset;
        private const string CoinTextName = "Coin";
        private const string BloodSampleTextName = "BloodSample";
        private const string RelationshipTextName = "Relationship";
        private const string ForgeTokenTextName = "ForgeToken";
        private const string TextChildName = "text";
        /// <summary>
        /// Offset of each text from its row's top-left anchor; the negative y moves it down.
        /// </summary>
        private static readonly Vector2 TextChildAnchoredPosition = new Vector2(0.0f, -6.0f);
        /// <summary>
        /// These two values describe the scaler the panel is laid out for. ApplyHudVisualScale
        /// compares the scale they would give against the parent canvas's real scale.
        /// </summary>
        private static readonly Vector2 HudCanvasReferenceResolution = new Vector2(800.0f, 600.0f);
        private const float HudCanvasMatchWidthOrHeight = 0.5f;
        private static readonly Color TextShadowColor = new Color(0.0f, 0.0f, 0.0f, 0.7f);
        private const float TextShadowOffsetAngle = 45.0f;
        private const float TextShadowOffsetDistance = 3.0f;

        /// <summary>
        /// Holds one view per ResourceType, so events and refreshes can look up the text to write
        /// to.
        /// </summary>
        private readonly Dictionary<ResourceType, PanelResourceView> resources = new Dictionary<ResourceType, PanelResourceView>();
        /// <summary>
        /// Holds the fade currently running, if any. Both KillVisibilityTween and the tween's own
        /// OnKill callback set it back to null.
        /// </summary>
        private Tweener visibilityTween;
        /// <summary>
        /// Holds the requested visibility, not the current alpha; SetVisible uses both to decide
        /// whether to return early.
        /// </summary>
        private bool visible;

        private void Awake()
        {
            // References are built before the canvas group is touched, because EnsureReferences is
            // what adds the group when it is missing. Unless a show is already under way,
            // deactivating here also runs OnDisable, so the panel starts hidden and unregistered.
            EnsureReferences();
            canvasGroup.alpha = 0.0f;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
            if (!visible)
            {
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The handler is registered only while the object is active. A hidden panel misses events
        /// and catches up through RefreshFromPlayerResources when it is shown.
        /// </summary>
        private void OnEnable()
        {
            OnPlayerResourceChangeEvent.Register(HandleResource);
        }

        private void OnDisable()
        {
            OnPlayerResourceChangeEvent.Unregister(HandleResource);
            // Deactivating the object in the middle of a fade leaves alpha at whatever value it
            // had reached.
            KillVisibilityTween();
        }

        private void OnDestroy()
        {
            KillVisibilityTween();
        }

        /// <summary>
        /// Returns early only when the requested state already matches and alpha has reached its
        /// target; otherwise it restarts the fade from the current alpha. Example: SetVisible(true)
        /// during a fade-out at alpha 0.4 kills the fade-out before its OnComplete runs, so the
        /// object stays active, and a new fade goes from 0.4 to 1.
        /// </summary>
        public void SetVisible(bool visible)
        {
            EnsureReferences();

            var done = visible
                ? Mathf.Approximately(canvasGroup.alpha, 1.0f)
                : Mathf.Approximately(canvasGroup.alpha, 0.0f);
            if (this.visible == visible && done)
            {
                return;
            }

            this.visible = visible;
            KillVisibilityTween();
            // Input is blocked at the start of both transitions.
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;

            if (visible)
            {
                // The object is activated first, so OnEnable registers the event handler before
                // values are refreshed. SetUpdate(true) runs the fade on unscaled time, so it
                // still advances when the time scale is zero. The link kills the tween if the
                // GameObject is destroyed.
                gameObject.SetActive(true);
                RefreshFromPlayerResources();
                visibilityTween = canvasGroup
                    .DOFade(1.0f, fadeDuration)
                    .SetEase(fadeEase)
                    .SetUpdate(true)
                    .SetLink(gameObject, LinkBehaviour.KillOnDestroy)
                    .OnKill(() => visibilityTween = null);
            }
            else
            {
                // Deactivating the object on completion triggers OnDisable, which unregisters the
                // event handler. A fade-out that is killed never reaches this deactivation.
                visibilityTween = canvasGroup
                    .DOFade(0.0f, fadeDuration)
                    .SetEase(fadeEase)
                    .SetUpdate(true)
                    .SetLink(gameObject, LinkBehaviour.KillOnDestroy)
                    .OnComplete(() => gameObject.SetActive(false))
                    .OnKill(() => visibilityTween = null);
            }
        }

        /// <summary>
        /// Any missing link in the null-conditional chain leaves data null, and every row then
        /// shows 0. Resource types absent from the data also show 0.
        /// </summary>
        private void RefreshFromPlayerResources()
        {
            var data = Player.Instance?.Core?
                .GetCoreComponent<CoreSystem.PlayerInventory>()?
                .ResourceInventory?
                .CurrentResources;
            foreach (var resource in resources)
            {
                var value = data != null ? data.GetValueOrDefault(resource.Key, 0) : 0;
                UpdateResource(resource.Value, value);
            }
        }

        /// <summary>
        /// Events for a type with no row are ignored. The amount is written as the new total, not
        /// added to the shown value.
        /// </summary>
        private void HandleResource((ResourceType type, int amount) context)
        {
            if (resources.TryGetValue(context.type, out var view))
            {
                UpdateResource(view, context.amount);
            }
        }

        private static void UpdateResource(PanelResourceView view, int amount)
        {
            // Uses Unity's object truth test, so a destroyed text component is skipped as well as
            // a null one.
            if (view?.Text)
            {
                view.Text.text = StringUtilities.ResourceString(view.Type, amount);
            }
        }

        private void EnsureReferences()
        {
            // Prefers the serialized reference, then a canvas group on the same object, and adds
            // one only as a last resort.
            if (!canvasGroup && !TryGetComponent(out canvasGroup))
            {
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            EnsureLayout();
            // Newly created rows are appended as the last child, so fresh rows stack in this
            // order: Coin, BloodSample, ForgeToken, Relationship. Rows that already exist keep
            // their place.
            coin = coin ? coin : EnsureText(CoinTextName);
            bloodSample = bloodSample ? bloodSample : EnsureText(BloodSampleTextName);
            forgeToken = forgeToken ? forgeToken : EnsureText(ForgeTokenTextName);
            relationship = relationship ? relationship : EnsureText(RelationshipTextName);

            // Clearing and refilling gives every lookup fresh views that point at the current text
            // references.
            resources.Clear();
            resources[ResourceType.Coin] = new PanelResourceView { Type = ResourceType.Coin, Text = coin };
            resources[ResourceType.BloodSample] = new PanelResourceView
                { Type = ResourceType.BloodSample, Text = bloodSample };
            resources[ResourceType.Relationship] = new PanelResourceView
                { Type = ResourceType.Relationship, Text = relationship };
            resources[ResourceType.ForgeToken] = new PanelResourceView
                { Type = ResourceType.ForgeToken, Text = forgeToken };
        }

        private void EnsureLayout()
        {
            // Outside a RectTransform there is nothing to lay out, so scaling, the layout group
            // and the fitter are all skipped.
            if (transform is not RectTransform rect)
            {
                return;
            }

            // Pins the panel's top-left corner to the parent's top-left corner.
            rect.anchorMin = new Vector2(0.0f, 1.0f);
            rect.anchorMax = new Vector2(0.0f, 1.0f);
            rect.pivot = new Vector2(0.0f, 1.0f);
            rect.anchoredPosition = Vector2.zero;
            ApplyHudVisualScale(rect);

            var layout = GetComponent<VerticalLayoutGroup>();
            if (!layout)
            {
                layout = gameObject.AddComponent<VerticalLayoutGroup>();
            }

            // Guards against AddComponent returning no component; the layout and fitter setup
            // below is then skipped.
            if (!layout)
            {
                return;
            }

            // Padding is 10 on the left and 5 on top. Because no child size is controlled, each
            // row keeps the size set in EnsureResourceContainer.
            layout.padding = new RectOffset(10, 0, 5, 0);
            layout.spacing = 2.0f;
            layout.childControlWidth = false;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            var sizeFitter = GetComponent<ContentSizeFitter>();
            if (!sizeFitter)
            {
                sizeFitter = gameObject.AddComponent<ContentSizeFitter>();
            }

            if (!sizeFitter)
            {
                return;
            }

            // Makes the root grow to the layout's preferred size, so the panel's bounds follow its
            // rows.
            sizeFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            sizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        /// <summary>
        /// A TextMeshProUGUI placed directly on the row container is disabled, so only the "text"
        /// child displays the value.
        /// </summary>
        private TMP_Text EnsureText(string childName)
        {
            var resourceContainer = EnsureResourceContainer(childName);
            var textObject = resourceContainer.Find(TextChildName);
            if (!textObject)
            {
                textObject = new GameObject(TextChildName, typeof(RectTransform)).transform;
                textObject.SetParent(resourceContainer, false);
            }

            if (resourceContainer.TryGetComponent(out TextMeshProUGUI legacyResourceText) &&
                legacyResourceText.gameObject != textObject.gameObject)
            {
                legacyResourceText.enabled = false;
            }

            if (!textObject.TryGetComponent(out TextMeshProUGUI text))
            {
                text = textObject.gameObject.AddComponent<TextMeshProUGUI>();
            }

            if (fontAsset)
            {
                text.font = fontAsset;
            }

            text.raycastTarget = true;
            text.richText = true;
            text.enableWordWrapping = true;
            text.fontSize = fontSize;
            // These bounds apply only when TextMeshPro auto sizing is on; the size actually
            // written is fontSize.
            text.fontSizeMin = 18.0f;
            text.fontSizeMax = 72.0f;
            text.color = textColor;
            text.alignment = TextAlignmentOptions.Center;
            if (textObject is RectTransform textRect)
            {
                textRect.anchorMin = new Vector2(0.0f, 1.0f);
                textRect.anchorMax = new Vector2(0.0f, 1.0f);
                // The pivot is at the left and middle, so text extends rightward from the row's
                // top-left anchor shifted by TextChildAnchoredPosition.
                textRect.pivot = new Vector2(0.0f, 0.5f);
                textRect.anchoredPosition = TextChildAnchoredPosition;
                textRect.sizeDelta = textRectSize;
            }

            // The fitter makes the width follow the text's preferred width while the height stays
            // at textRectSize.y.
            EnsureTextFitter(textObject.gameObject);
            EnsureTextShadow(textObject.gameObject);
            return text;
        }

        private Transform EnsureResourceContainer(string childName)
        {
            var container = transform.Find(childName);
            if (!container)
            {
                container = new GameObject(childName, typeof(RectTransform)).transform;
                container.SetParent(transform, false);
            }

            if (container is RectTransform rect)
            {
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.zero;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = textSize;
            }

            var rowLayout = container.GetComponent<HorizontalLayoutGroup>();
            if (!rowLayout)
            {
                rowLayout = container.gameObject.AddComponent<HorizontalLayoutGroup>();
            }

            if (!rowLayout)
            {
                return container;
            }

            // Rows keep their children's own sizes and align them middle-left with 5 units between
            // them.
            rowLayout.padding = new RectOffset(0, 0, 0, 0);
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.spacing = 5.0f;
            rowLayout.childControlWidth = false;
            rowLayout.childControlHeight = false;
            rowLayout.childForceExpandWidth = true;
            rowLayout.childForceExpandHeight = true;
            return container;
        }

        private static void EnsureTextFitter(GameObject textObject)
        {
            var fitter = textObject.GetComponent<ContentSizeFitter>();
            if (!fitter)
            {
                fitter = textObject.AddComponent<ContentSizeFitter>();
            }

            if (!fitter)
            {
                return;
            }

            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
        }

        private static void EnsureTextShadow(GameObject textObject)
        {
            var shadow = textObject.GetComponent<TrueShadow>();
            if (!shadow)
            {
                shadow = textObject.AddComponent<TrueShadow>();
            }

            if (!shadow)
            {
                return;
            }

            // Passes the enum's default value, with no algorithm named explicitly.
            shadow.Algorithm = default(LeTai.Effects.BlurAlgorithmSelection);
            shadow.Size = 1.0f;
            shadow.Spread = 0.3f;
            shadow.UseGlobalAngle = false;
            shadow.Inset = false;
            shadow.OffsetAngle = TextShadowOffsetAngle;
            shadow.OffsetDistance = TextShadowOffsetDistance;
            shadow.Color = TextShadowColor;
            shadow.UseCasterAlpha = true;
            shadow.IgnoreCasterColor = false;
            shadow.SkipTextHashing = false;
            shadow.DeallocateOnDisable = false;
            shadow.DisableFitCompensation = false;
            shadow.ShadowAsSibling = false;
            shadow.Cutout = false;
        }

        /// <summary>
        /// Scales the panel so it looks as it would under an 800x600, match 0.5 scaler, whatever
        /// scaler the parent canvas uses. Example: on a 1600x1200 screen the reference factor is 2;
        /// under a Constant Pixel Size parent with scale factor 1, compensation is 2. The scale is
        /// recomputed only when EnsureLayout runs, so after a screen resize it changes on the next
        /// SetVisible.
        /// </summary>
        private void ApplyHudVisualScale(RectTransform rect)
        {
            var referenceScaleFactor = CalculateScaleFactor(
                HudCanvasReferenceResolution,
                CanvasScaler.ScreenMatchMode.MatchWidthOrHeight,
                HudCanvasMatchWidthOrHeight);
            var actualScaleFactor = referenceScaleFactor;
            var parentScaler = GetComponentInParent<CanvasScaler>();
            if (parentScaler)
            {
                actualScaleFactor = CalculateScaleFactor(parentScaler);
            }

            // Falls back to scale 1 rather than dividing by a zero factor.
            var compensation = actualScaleFactor > Mathf.Epsilon
                ? referenceScaleFactor / actualScaleFactor
                : 1.0f;
            rect.localScale = new Vector3(compensation, compensation, 1.0f);
        }

        private static float CalculateScaleFactor(CanvasScaler scaler)
        {
            // For scalers not in Scale With Screen Size mode, the scaler's own scaleFactor is
            // used, clamped above zero.
            if (scaler.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize)
            {
                return Mathf.Max(Mathf.Epsilon, scaler.scaleFactor);
            }

            return CalculateScaleFactor(
                scaler.referenceResolution,
                scaler.screenMatchMode,
                scaler.matchWidthOrHeight);
        }

        private static float CalculateScaleFactor(
            Vector2 referenceResolution,
            CanvasScaler.ScreenMatchMode screenMatchMode,
            float matchWidthOrHeight)
        {
            // Screen and reference sizes are clamped to at least 1, so the ratios and logarithms
            // never see zero.
            var screenSize = new Vector2(
                Mathf.Max(1.0f, Screen.width),
                Mathf.Max(1.0f, Screen.height));
            float widthRatio = screenSize.x / Mathf.Max(1.0f, referenceResolution.x);
            float heightRatio = screenSize.y / Mathf.Max(1.0f, referenceResolution.y);
            // Expand takes the smaller ratio and Shrink the larger; the default case blends the
            // two in log space. Example: a 1280x720 screen against 800x600 gives ratios of 1.6 and
            // 1.2, and with a match of 0.5 the result is 2^((0.678+0.263)/2), about 1.386.
            return screenMatchMode switch
            {
                CanvasScaler.ScreenMatchMode.Expand => Mathf.Min(widthRatio, heightRatio),
                CanvasScaler.ScreenMatchMode.Shrink => Mathf.Max(widthRatio, heightRatio),
                _ => Mathf.Pow(2.0f, Mathf.Lerp(
                    Mathf.Log(widthRatio, 2.0f),
                    Mathf.Log(heightRatio, 2.0f),
                    matchWidthOrHeight))
            };
        }

        private void KillVisibilityTween()
        {
            // Passing false means the tween is not completed, so a pending fade-out's OnComplete
            // deactivation is skipped.
            visibilityTween?.Kill(false);
            visibilityTween = null;
        }

        /// <summary>
        /// Pairs a resource type with its text, so UpdateResource can format the amount for that
        /// type.
        /// </summary>
        private sealed class PanelResourceView
        {
            public ResourceType Type;
            public TMP_Text Text;
        }
    }
}
