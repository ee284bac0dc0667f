/*
 * A single node in a talent tree UI. It shows a talent's icon and its stack count, colours the
 * node and the connector lines and arrows to its prerequisite nodes by lock, invested and maxed
 * state, and plays DOTween reveal and pulse animations that add a generated scan overlay. Init or
 * InitPreview binds the data. SetStatus records stacks and unlock state, and UpdateUI then pushes
 * the text and colours. Clicks raise a resource-decrease event on the player's core, and an
 * add-talent event when that reports success. The static CurrentSelected, set by selection or
 * hover, decides which node shows the description tooltip and which node HandleReturnClick removes
 * from.
 */
using System.Collections.Generic;
using DG.Tweening;
using DALROVO.CoreSystem;
using DALROVO.Item;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Talent
{
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class TalentUIElement : MonoBehaviour, ISelectHandler, IDeselectHandler, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private Button button;
        [SerializeField] private Image iconImage;
        [SerializeField] private Image iconBG;
        [SerializeField] private TMP_Text stacks;
        /// <summary>
        /// The icon and background colours come in lock, unlock, invested and max pairs, one pair
        /// for each state that GetFinalVisualState chooses. ColorUsage(true, true) lets the
        /// inspector edit alpha and HDR values.
        /// </summary>
        [SerializeField, ColorUsage(true, true)] private Color iconLockColor = new Color(0.3f, 0.3f, 0.3f, 1f);
        [SerializeField, ColorUsage(true, true)] private Color iconUnlockColor = new Color(1f, 1f, 1f, 1f);
        [SerializeField, ColorUsage(true, true)] private Color iconInvestedColor = new Color(0.55f, 1f, 0.9f, 1f);
        [SerializeField, ColorUsage(true, true)] private Color iconMaxColor = new Color(1f, 0.8f, 0.2f, 1f);
        [SerializeField, ColorUsage(true, true)] private Color bgLockColor = new Color(0.2f, 0.2f, 0.2f, 1f);
        [SerializeField, ColorUsage(true, true)] private Color bgUnlockColor = new Color(0.4f, 0.4f, 0.4f, 1f);
        [SerializeField, ColorUsage(true, true)] private Color bgInvestedColor = new Color(0.12f, 0.72f, 0.64f, 1f);
        [SerializeField, ColorUsage(true, true)] private Color bgMaxColor = new Color(0.6f, 0.5f, 0.1f, 1f);
        /// <summary>
        /// Only its RGB is used, for the scan overlay and bar; their alpha starts at zero and is
        /// tweened separately.
        /// </summary>
        [SerializeField, ColorUsage(true, true)] private Color techPulseColor = new Color(0.25f, 0.95f, 1f, 1f);
        [SerializeField, ColorUsage(true, true)] private Color connectionActiveColor = new Color(0.82f, 0.95f, 1f, 1f);
        /// <summary>
        /// Horizontal distance added beyond half the node's width when placing the tooltip.
        /// </summary>
        [SerializeField] private float talentTooltipGap = 80f;

        private TalentDataSO talent;
        private int currentStacks;
        private bool isUnlocked;
        private bool isPreview;
        private string text;
        /// <summary>
        /// Resolved through the persistent Player singleton on every access rather than cached.
        /// </summary>
        private static CoreSystem.Core playerCore => PersistentSingleton<Player>.Instance.Core;
        /// <summary>
        /// These three collections are keyed by the same prerequisite nodes and kept in step by
        /// AddPrerequisite. ApplyFinalConnectionVisualState indexes both dictionaries with every
        /// list entry.
        /// </summary>
        private readonly List<TalentUIElement> prerequisiteTalents = new List<TalentUIElement>();
        private readonly Dictionary<TalentUIElement, Image> linesToPrerequisites = new Dictionary<TalentUIElement, Image>();
        private readonly Dictionary<TalentUIElement, List<Image>> arrowsToPrerequisites = new Dictionary<TalentUIElement, List<Image>>();
        /// <summary>
        /// Shared by every node. Only the node stored here shows a tooltip on UpdateText and
        /// receives HandleReturnClick.
        /// </summary>
        public static TalentUIElement CurrentSelected = null;

        private readonly struct TalentVisualState
        {
            public readonly Color IconColor;
            public readonly Color BackgroundColor;

            public TalentVisualState(Color iconColor, Color backgroundColor)
            {
                IconColor = iconColor;
                BackgroundColor = backgroundColor;
            }
        }

        /// <summary>
        /// The listener is added here and removed in OnDisable, so disabling and re-enabling the
        /// node does not register the click handler twice.
        /// </summary>
        private void OnEnable()
        {
            if (!button) return;
            button.interactable = true;
            button.onClick.AddListener(HandleButtonClick);
        }

        private void OnDisable()
        {
            if (!button) return;
            button.onClick.RemoveListener(HandleButtonClick);
        }

        /// <summary>
        /// isPreview is cleared before SetStatus, because SetStatus ignores calls in preview mode.
        /// Colours are not applied here; UpdateUI does that.
        /// </summary>
        public void Init(TalentDataSO data)
        {
            talent = data;
            isPreview = false;
            button.interactable = true;
            iconImage.sprite = data.TalentIcon;
            SetStatus(0, false);
        }

        /// <summary>
        /// The fields are set directly because SetStatus would return early in preview mode. The
        /// node is painted with lock colours at once and shows no stack text.
        /// </summary>
        public void InitPreview(TalentDataSO data)
        {
            talent = data;
            isPreview = true;
            currentStacks = 0;
            isUnlocked = false;
            button.interactable = true;
            iconImage.sprite = data.TalentIcon;
            stacks.text = string.Empty;
            ApplyFinalNodeVisualState(immediate: true);
        }

        public void PlayRevealAnimation(float delay = 0f)
        {
            CanvasGroup canvasGroup = gameObject.GetOrAddComponent<CanvasGroup>();
            // The scale is captured before the squash below so the sequence can return to it. Any
            // tween still running on the transform is completed first, so its end scale is captured.
            DOTween.Complete(transform);
            Vector3 finalScale = transform.localScale;

            // Old tweens on the transform and the canvas group are killed so the new sequence
            // fully controls scale and alpha.
            DOTween.Kill(transform);
            DOTween.Kill(canvasGroup);
            ApplyFinalNodeVisualState(immediate: true);
            // The node starts squashed: a final scale of (1, 1, 1) begins at (0.62, 0.12, 1) and
            // springs back.
            transform.localScale = new Vector3(finalScale.x * 0.62f, finalScale.y * 0.12f, finalScale.z);
            canvasGroup.alpha = 0f;
            // Clicks and raycasts stay off until the sequence's OnComplete turns them back on.
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            PlayScanOverlay(0.46f, 0.7f, delay);

            // SetUpdate(true) runs the sequence on unscaled time, so it plays while the game is
            // paused. SetTarget(transform) lets DOTween.Complete and Kill on the transform reach
            // it, including in CompleteTweens. The scale overshoots to 1.12 times the width for
            // 0.2 s, then settles over 0.12 s.
            DOTween.Sequence()
                .SetUpdate(true)
                .SetTarget(transform)
                .AppendInterval(delay)
                .Join(canvasGroup.DOFade(1f, 0.18f))
                .Append(transform.DOScale(new Vector3(finalScale.x * 1.12f, finalScale.y, finalScale.z), 0.2f).SetEase(Ease.OutCubic))
                .Append(transform.DOScale(finalScale, 0.12f).SetEase(Ease.OutSine))
                .OnComplete(() =>
                {
                    canvasGroup.interactable = true;
                    canvasGroup.blocksRaycasts = true;
                    ApplyFinalNodeVisualState(immediate: true);
                });
        }

        public void PlayActivationPulse()
        {
            // Completing before reading the scale keeps pulses from compounding: rapid clicks
            // would otherwise capture an already enlarged scale. A scale of 1 goes to 1.08 and
            // back to 1.
            DOTween.Complete(transform);
            Vector3 finalScale = transform.localScale;
            DOTween.Kill(transform);
            ApplyFinalNodeVisualState(immediate: true);
            PlayScanOverlay(0.28f, 0.5f);

            DOTween.Sequence()
                .SetUpdate(true)
                .SetTarget(transform)
                .Append(transform.DOScale(finalScale * 1.08f, 0.1f).SetEase(Ease.OutCubic))
                .Append(transform.DOScale(finalScale, 0.14f).SetEase(Ease.OutSine))
                .OnComplete(() => ApplyFinalNodeVisualState(immediate: true));
        }

        public void PlayPreviewPromoteAnimation(float delay = 0f)
        {
            PlayRevealAnimation(delay);
        }

        /// <summary>
        /// The arrows are copied into a new list. Adding the same prerequisite again replaces its
        /// line and arrows but appends a second list entry, so that entry is coloured twice.
        /// </summary>
        public void AddPrerequisite(TalentUIElement prerequisite, Image line, params Image[] arrows)
        {
            prerequisiteTalents.Add(prerequisite);
            linesToPrerequisites[prerequisite] = line;
            arrowsToPrerequisites[prerequisite] = new List<Image>(arrows);
        }

        /// <summary>
        /// Only forgets the connections; the images keep whatever colour they last had.
        /// </summary>
        public void ClearPrerequisiteConnections()
        {
            prerequisiteTalents.Clear();
            linesToPrerequisites.Clear();
            arrowsToPrerequisites.Clear();
        }

        /// <summary>
        /// Ignored in preview mode. With stacksValue 2 and MaxStacks 5 the label reads "2/5".
        /// Colours do not change until UpdateUI or another visual refresh runs.
        /// </summary>
        public void SetStatus(int stacksValue, bool unlocked)
        {
            if (isPreview)
                return;

            currentStacks = stacksValue;
            stacks.text = $"{currentStacks}/{talent.MaxStacks}";
            isUnlocked = unlocked;
        }

        public void UpdateUI(bool immediate = false)
        {
            UpdateText();
            ApplyFinalVisualState(immediate);
        }

        private void ApplyFinalVisualState(bool immediate)
        {
            ApplyFinalConnectionVisualState(immediate);
            ApplyFinalNodeVisualState(immediate);
        }

        private void ApplyFinalConnectionVisualState(bool immediate)
        {

            // Running tweens on the line and arrows are killed before recolouring so an earlier
            // fade cannot finish over the new colour. Connections fade in 0.25 s, quicker than the
            // default used for nodes.
            foreach (var prerequisite in prerequisiteTalents)
            {
                Color connectionColor = GetPrerequisiteConnectionColor(prerequisite);

                DOTween.Kill(linesToPrerequisites[prerequisite]);
                foreach (var arrow in arrowsToPrerequisites[prerequisite])
                    DOTween.Kill(arrow);

                ApplyColor(linesToPrerequisites[prerequisite], connectionColor, immediate, 0.25f);
                foreach (var arrow in arrowsToPrerequisites[prerequisite])
                    ApplyColor(arrow, connectionColor, immediate, 0.25f);
            }
        }

        private void ApplyFinalNodeVisualState(bool immediate)
        {
            TalentVisualState visualState = GetFinalVisualState();
            ApplyColor(iconImage, visualState.IconColor, immediate);
            ApplyColor(iconBG, visualState.BackgroundColor, immediate);
        }

        /// <summary>
        /// The order of the checks matters. With MaxStacks 3, three stacks shows max colours. One
        /// stack shows invested colours even when isUnlocked is false. Zero stacks shows lock or
        /// unlock colours by isUnlocked. A MaxStacks of 0 never reaches the max state.
        /// </summary>
        private TalentVisualState GetFinalVisualState()
        {
            if (isPreview)
                return new TalentVisualState(iconLockColor, bgLockColor);

            if (talent && talent.MaxStacks > 0 && currentStacks >= talent.MaxStacks)
                return new TalentVisualState(iconMaxColor, bgMaxColor);

            if (currentStacks > 0)
                return new TalentVisualState(iconInvestedColor, bgInvestedColor);

            if (!isUnlocked)
                return new TalentVisualState(iconLockColor, bgLockColor);

            return new TalentVisualState(iconUnlockColor, bgUnlockColor);
        }

        /// <summary>
        /// A connector lights up once its prerequisite has at least one stack, whatever this node's
        /// own state. In preview every connector uses the lock colour.
        /// </summary>
        private Color GetPrerequisiteConnectionColor(TalentUIElement prerequisite)
        {
            if (isPreview)
                return iconLockColor;

            if (prerequisite.currentStacks <= 0)
                return iconLockColor;

            return connectionActiveColor;
        }

        /// <summary>
        /// Any tween on the image is killed first so it cannot overwrite the new colour. In the
        /// non-immediate case no tween is started when the colour already matches.
        /// </summary>
        private static void ApplyColor(Image image, Color targetColor, bool immediate, float duration = 0.5f)
        {
            if (!image) return;

            DOTween.Kill(image);

            if (immediate)
            {
                image.color = targetColor;
                return;
            }

            if (image.color != targetColor)
                image.DOColor(targetColor, duration).SetUpdate(true);
        }

        /// <summary>
        /// Builds two temporary children under iconBG: a full-size tinted copy of the background
        /// that widens, and a thin vertical bar that sweeps across it. Existing ones are cleared
        /// first so repeated calls do not stack overlays.
        /// </summary>
        private void PlayScanOverlay(float duration, float peakAlpha, float delay = 0f)
        {
            if (!iconBG)
                return;

            ClearScanEffects();

            GameObject overlayGo = new GameObject("TalentRevealScanOverlay", typeof(RectTransform), typeof(Image));
            overlayGo.transform.SetParent(iconBG.transform, false);

            RectTransform overlayRect = overlayGo.GetComponent<RectTransform>();
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            // The overlay starts as a sliver 0.08 of the width and grows to 1.12, slightly wider
            // than the icon.
            overlayRect.localScale = new Vector3(0.08f, 1f, 1f);

            Image overlayImage = overlayGo.GetComponent<Image>();
            overlayImage.sprite = iconBG.sprite;
            overlayImage.type = iconBG.type;
            overlayImage.raycastTarget = false;
            overlayImage.color = new Color(techPulseColor.r, techPulseColor.g, techPulseColor.b, 0f);

            GameObject scanBarGo = new GameObject("TalentRevealScanBar", typeof(RectTransform), typeof(Image));
            scanBarGo.transform.SetParent(iconBG.transform, false);

            RectTransform scanBarRect = scanBarGo.GetComponent<RectTransform>();
            scanBarRect.anchorMin = new Vector2(0.5f, 0f);
            scanBarRect.anchorMax = new Vector2(0.5f, 1f);
            scanBarRect.pivot = new Vector2(0.5f, 0.5f);
            scanBarRect.offsetMin = new Vector2(scanBarRect.offsetMin.x, 0f);
            scanBarRect.offsetMax = new Vector2(scanBarRect.offsetMax.x, 0f);
            RectTransform iconRect = (RectTransform)iconBG.transform;
            // A 70-unit floor covers a rect that has not been laid out yet. A width of 100 gives
            // an 18-unit bar moving from x −65 to +65. A width of 40 is raised to 70, giving a
            // 12.6-unit bar starting at −45.5.
            float iconWidth = Mathf.Max(iconRect.rect.width, Mathf.Abs(iconRect.sizeDelta.x), 70f);
            float scanBarWidth = Mathf.Max(10f, iconWidth * 0.18f);
            float scanStartX = iconWidth * 0.65f;
            scanBarRect.sizeDelta = new Vector2(scanBarWidth, 0f);
            scanBarRect.anchoredPosition = new Vector2(-scanStartX, 0f);

            Image scanBarImage = scanBarGo.GetComponent<Image>();
            scanBarImage.sprite = iconBG.sprite;
            scanBarImage.type = iconBG.type;
            scanBarImage.raycastTarget = false;
            scanBarImage.color = new Color(techPulseColor.r, techPulseColor.g, techPulseColor.b, 0f);

            // The joined tweens all start with the first fade, so the fade-outs are appended after
            // the longest one, the 0.72 × duration sweep. For duration 0.46 and peakAlpha 0.7, the
            // overlay peaks at 0.35 alpha and the bar at 0.7. The target is overlayRect, not the
            // node transform, so CompleteTweens removes these objects through ClearScanEffects.
            DOTween.Sequence()
                .SetUpdate(true)
                .SetTarget(overlayRect)
                .AppendInterval(delay)
                .Append(overlayImage.DOFade(peakAlpha * 0.5f, duration * 0.2f))
                .Join(scanBarImage.DOFade(peakAlpha, duration * 0.12f))
                .Join(overlayRect.DOScaleX(1.12f, duration * 0.55f).SetEase(Ease.OutCubic))
                .Join(scanBarRect.DOAnchorPosX(scanStartX, duration * 0.72f).SetEase(Ease.OutCubic))
                .Append(overlayImage.DOFade(0f, duration * 0.35f))
                .Join(scanBarImage.DOFade(0f, duration * 0.18f))
                .OnComplete(() =>
                {
                    DestroyGeneratedOverlay(overlayGo);
                    DestroyGeneratedOverlay(scanBarGo);
                });
        }

        /// <summary>
        /// Tweens on the object and its images are killed before destruction so none keeps updating
        /// a destroyed component. DestroyImmediate is used outside play mode, where Destroy cannot
        /// be used.
        /// </summary>
        private static void DestroyGeneratedOverlay(GameObject overlay)
        {
            if (!overlay)
                return;

            DOTween.Kill(overlay.transform);
            Image[] images = overlay.GetComponentsInChildren<Image>();
            foreach (var image in images)
                DOTween.Kill(image);

            if (Application.isPlaying)
                Destroy(overlay);
            else
                DestroyImmediate(overlay);
        }

        private void ClearScanEffects()
        {
            if (!iconBG)
                return;

            // Children are walked from the end because DestroyImmediate removes a child at once
            // and would shift the later indices. Matching is by name, so any child carrying these
            // names is removed.
            for (int i = iconBG.transform.childCount - 1; i >= 0; i--)
            {
                var child = iconBG.transform.GetChild(i);
                if (child.name == "TalentRevealScanOverlay" || child.name == "TalentRevealScanBar")
                    DestroyGeneratedOverlay(child.gameObject);
            }
        }

        /// <summary>
        /// Jumps every running animation to its end. Completing the transform fires the reveal
        /// sequence's OnComplete, which restores interaction. The scan objects are then removed and
        /// final colours applied without tweening.
        /// </summary>
        public void CompleteTweens()
        {
            DOTween.Complete(transform);

            var canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup != null)
                DOTween.Complete(canvasGroup);

            DOTween.Complete(iconImage);
            DOTween.Complete(iconBG);
            foreach (var line in linesToPrerequisites.Values)
                CompleteConnectionTween(line);
            foreach (var arrows in arrowsToPrerequisites.Values)
            {
                foreach (var arrow in arrows)
                    CompleteConnectionTween(arrow);
            }
            ClearScanEffects();
            ApplyFinalVisualState(immediate: true);
        }

        private static void CompleteConnectionTween(Image image)
        {
            if (!image)
                return;

            DOTween.Complete(image);
            DOTween.Complete(image.transform);
            // Forces the connector back to unit scale after completing its tweens.
            image.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Hovering routes through here as well, so mouse and navigation selection share one
        /// tooltip path.
        /// </summary>
        public void OnSelect(BaseEventData eventData)
        {
            CurrentSelected = this;
            UpdateText();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            OnSelect(eventData);
        }

        private void UpdateText()
        {
            if (CurrentSelected == this)
            {
                var myRect = (RectTransform)transform;
                // The tooltip sits to the right of the node's centre: a width of 100 and a gap of
                // 80 give x = 130.
                Vector3 descriptionOrigin = new Vector3(myRect.rect.width * 0.5f + talentTooltipGap, 0f, 0f);
                DescriptionText.Show(myRect, BuildDescriptionText(), descriptionOrigin, 400f, 24f);
            }
        }

        private string BuildDescriptionText()
        {
            return LocalizationUtilities.GetTalentDescription(talent, currentStacks);
        }

        /// <summary>
        /// Clears the shared selection whichever node held it, and hides the tooltip.
        /// </summary>
        public void OnDeselect(BaseEventData eventData)
        {
            CurrentSelected = null;
            DescriptionText.Hide();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            OnDeselect(eventData);
        }

        private void HandleButtonClick()
        {
            if (isPreview)
                return;
            if (!isUnlocked)
                return;

            if (currentStacks < talent.MaxStacks)
            {
                // The event returns a nullable bool. GetValueOrDefault treats a missing result as
                // false, so the talent is added only when the resource handler reports that the
                // cost was paid. At max stacks the click does nothing.
                bool consumed = SubjectFuncEvent<DecreaseResourceEvent, CoreSystem.Core, Dictionary<ResourceType, int>, bool>
                    .Trigger(playerCore, talent.ResourcesCost).GetValueOrDefault();
                if (consumed)
                    SubjectEvent<AddTalentEvent, CoreSystem.Core, TalentDataSO>.Trigger(playerCore, talent);
            }
        }

        /// <summary>
        /// Acts on whichever node was last selected or hovered, and does nothing when none is.
        /// </summary>
        public static void HandleReturnClick()
        {
            if (CurrentSelected != null)
                CurrentSelected.RemoveTalent();
        }

        /// <summary>
        /// The remove event is raised only for an unlocked node that has at least one stack.
        /// </summary>
        private void RemoveTalent()
        {
            if (!isUnlocked)
                return;

            if (currentStacks == 0) return;

            SubjectEvent<RemoveTalentEvent, CoreSystem.Core, TalentDataSO>.Trigger(playerCore, talent);
        }
    }
}
