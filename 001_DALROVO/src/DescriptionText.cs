/*
 * Shows one shared detail panel beside a UI element. The panel has a main text box and optional
 * side panels for highlighted terms, forge text and affix text, each filled with pooled item
 * objects. Every public entry point goes through the singleton instance, which resets state, lays
 * out text, spawns items and forces TextMeshPro and layout rebuilds. It then places the panels
 * relative to the target and clamps them to the screen safe area. Update follows the moving target
 * and hides the panel once the target is gone, and touch input pins the panel against selection
 * loss.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DG.Tweening;
using DALROVO;
using DALROVO.AssetsSystem;
using DALROVO.POBUtilities;
using TMPro;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// All static entry points return without effect while Instance is null; the panel object hides
    /// itself in Awake until the first show.
    /// </summary>
    public class DescriptionText : MonoSingleton<DescriptionText>
    {
        /// <summary>
        /// Margin kept from the safe-area edges. CalculateSmartPosition uses it in canvas units
        /// when choosing a side, and the clamps use it scaled by the canvas lossy scale in world
        /// space.
        /// </summary>
        [SerializeField] private float padding = 10f;
        /// <summary>
        /// Added to half the target's width to build the default offset, so the main panel starts
        /// just past the target's right edge.
        /// </summary>
        [SerializeField] private float elementGap = 10f;
        [Header("Auto Width Adjustment")]
        [SerializeField] private float maxHeightRatio = 0.85f;
        /// <summary>
        /// Texts whose preferred height is at or below this are never widened, even on a short
        /// canvas.
        /// </summary>
        [SerializeField] private float minHeightToAdjust = 300f;
        /// <summary>
        /// Width grows in these steps up to maxWidth; from 400 with steps of 50 and a cap of 800,
        /// at most eight steps are taken.
        /// </summary>
        [SerializeField] private float widthIncrement = 50f;
        [SerializeField] private float maxWidth = 800f;
        /// <summary>
        /// Spacing between the main panel and the terms, affixes and forge panels respectively.
        /// </summary>
        [SerializeField] private float termsGap = 10f;
        [SerializeField] private float affixesGap = 10f;
        [SerializeField] private float forgeGap = 10f;

        /// <summary>
        /// Pooled items currently shown in each panel; each list is returned to the pool before new
        /// items are spawned and on hide.
        /// </summary>
        private readonly List<GameObject> spawnedTermItems = new List<GameObject>();
        private readonly List<GameObject> spawnedAffixItems = new List<GameObject>();
        private readonly List<GameObject> spawnedForgeItems = new List<GameObject>();
        /// <summary>
        /// Width, font size and resolver of the last ShowRefreshable call, replayed by
        /// HandleLanguageChanged; ClearRefreshableState resets them to 400, 24 and null.
        /// </summary>
        private float currentWidth = 400f;
        private float currentFontSize = 24f;
        private Func<string> currentTextResolver;

        /// <summary>
        /// Main text panel whose child TextMeshProUGUI becomes desText in Awake; its anchored
        /// position is the offset from the target centre chosen by CalculateSmartPosition.
        /// </summary>
        [SerializeField] private RectTransform desTransform;
        /// <summary>
        /// Side panel for parsed terms; also the fallback parent for affixes and extra text, and
        /// the layout source for a forge panel built in Awake.
        /// </summary>
        [SerializeField] private RectTransform termsTransform;
        [SerializeField] private GameObject termItemTemplate;

        /// <summary>附詞條面板（RectTransform）。</summary>
        [Header("Affixes Panel")]
        [SerializeField] private RectTransform affixesTransform;

        /// <summary>詞條專用模板。若未設置，回退為 termItemTemplate。</summary>
        [SerializeField] private GameObject affixItemTemplate;

        /// <summary>鍛造面板（RectTransform）。若未設置且有 termsTransform，Awake 時會依 termsTransform 自動建立。</summary>
        [Header("Forge Panel")]
        [SerializeField] private RectTransform forgeTransform;

        /// <summary>
        /// Root canvas of this panel; its rect sets the height limit and the safe-area bounds.
        /// </summary>
        private TextMeshProUGUI desText;
        private RectTransform rectTransform;
        private Canvas myCanvas;

        private Tween delayTween;

        /// <summary>
        /// Side decisions made by CalculateSmartPosition and read by the panel positioning methods;
        /// ResetForNewShow clears both.
        /// </summary>
        private bool isFlippedToLeft;
        private bool isTermsOnOpposite;
        private RectTransform currentTarget;
        /// <summary>
        /// Offset passed with the last show, replayed by Update and by language refreshes.
        /// </summary>
        private Vector3 currentDesPos;
        /// <summary>
        /// Root canvas of the target, used to turn its world point into a screen point when this
        /// panel sits on an overlay canvas.
        /// </summary>
        private Canvas cachedSourceCanvas;
        /// <summary>
        /// Target centre and screen size from the last positioning, compared each frame by
        /// TargetPositionChanged.
        /// </summary>
        private Vector3 lastTargetWorldCenter;
        private bool hasLastTargetWorldCenter;
        private int lastScreenWidth;
        private int lastScreenHeight;
        /// <summary>
        /// True while a touch show keeps the panel open on selection loss;
        /// touchDetailInputSubscribed records whether the cancel and control-change handlers are
        /// attached.
        /// </summary>
        private bool touchDetailPinned;
        private bool touchDetailInputSubscribed;

        protected override void Awake()
        {
            base.Awake();

            // The root must be a RectTransform, since UpdatePosition moves it to the target
            // centre.
            rectTransform = transform as RectTransform;

            // Takes the root canvas so the height limit and safe-area math use the top-level
            // canvas rather than a nested one.
            myCanvas = GetComponentInParent<Canvas>().rootCanvas;
            desText = desTransform?.GetComponentInChildren<TextMeshProUGUI>();

            // With no forge panel assigned, one is cloned from the terms panel's layout settings;
            // with neither panel, forge text is never shown.
            if (forgeTransform == null && termsTransform == null)
            {
                Debug.LogWarning("[DescriptionText] termsTransform is null — cannot create forgeTransform. Forge descriptions will not display.");
            }
            else if (forgeTransform == null && termsTransform != null)
            {
                // Parented under this object with local rather than world values kept.
                var go = new GameObject("ForgePanel", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                forgeTransform = go.GetComponent<RectTransform>();

                // Layout group and size fitter are copied only when the terms panel has them, so
                // the forge panel stacks its item the same way.
                var termsLayout = termsTransform.GetComponent<VerticalLayoutGroup>();
                if (termsLayout != null)
                {
                    var forgeLayout = go.AddComponent<VerticalLayoutGroup>();
                    forgeLayout.spacing = termsLayout.spacing;
                    // A new RectOffset is built so the forge layout does not share the terms
                    // layout's padding object.
                    forgeLayout.padding = new RectOffset(
                        termsLayout.padding.left, termsLayout.padding.right,
                        termsLayout.padding.top, termsLayout.padding.bottom);
                    forgeLayout.childAlignment = termsLayout.childAlignment;
                    forgeLayout.childForceExpandWidth = termsLayout.childForceExpandWidth;
                    forgeLayout.childForceExpandHeight = termsLayout.childForceExpandHeight;
                }

                var termsFitter = termsTransform.GetComponent<ContentSizeFitter>();
                if (termsFitter != null)
                {
                    var forgeFitter = go.AddComponent<ContentSizeFitter>();
                    forgeFitter.horizontalFit = termsFitter.horizontalFit;
                    forgeFitter.verticalFit = termsFitter.verticalFit;
                }

                // Starts at the terms panel's size and hidden; only a show with non-empty forge
                // text turns it on.
                forgeTransform.sizeDelta = termsTransform.sizeDelta;
                go.SetActive(false);
            }

            // The panel starts hidden; the language handler stays attached for the object's
            // lifetime and is removed in OnDestroy.
            gameObject.SetActive(false);
            SettingPanel.OnLanguageChange += HandleLanguageChanged;
        }

        /// <summary>
        /// Runs only while shown and hides as soon as the target is destroyed or inactive.
        /// Otherwise it repositions only when TargetPositionChanged reports movement or a screen
        /// resize, then caches the new state.
        /// </summary>
        private void Update()
        {
            if (!gameObject.activeInHierarchy)
                return;

            if (currentTarget == null || !currentTarget.gameObject.activeInHierarchy)
            {
                HideInternal();
                return;
            }

            if (!TargetPositionChanged())
                return;

            UpdatePosition(currentTarget, currentDesPos);
            CacheTargetPosition(currentTarget);
        }

        /// <summary>
        /// Detaches every static event handler so settings and input events no longer reach the
        /// destroyed instance.
        /// </summary>
        private void OnDestroy()
        {
            delayTween?.Kill();
            SetTouchDetailSubscriptions(false);
            SettingPanel.OnLanguageChange -= HandleLanguageChanged;
        }

        public static void Show(RectTransform element, string text, float width = 400f, float fontSize = 24f)
        {
            if (Instance == null || element == null)
                return;

            // Default offset from the target centre: a target 120 wide with elementGap 10 gives x
            // = 70, just past its right edge.
            Vector3 desPos = new Vector3(element.rect.width * 0.5f + Instance.elementGap, 0, 0);
            Instance.ShowInternal(element, text, desPos, width, fontSize);
        }

        /// <summary>
        /// Uses the caller's offset unchanged; a null element is not checked here and is dropped
        /// inside ApplyShow.
        /// </summary>
        public static void Show(RectTransform element, string text, Vector3 desPos, float width = 400f, float fontSize = 24f)
        {
            if (Instance == null)
                return;

            Instance.ShowInternal(element, text, desPos, width, fontSize);
        }

        /// <summary>
        /// The resolver is called once now and kept, so a language change can call it again and
        /// rebuild the text.
        /// </summary>
        public static void ShowRefreshable(RectTransform element, Func<string> textResolver, float width = 400f, float fontSize = 24f)
        {
            if (Instance == null || element == null || textResolver == null)
                return;

            Vector3 desPos = new Vector3(element.rect.width * 0.5f + Instance.elementGap, 0, 0);
            Instance.ShowRefreshableInternal(element, textResolver, desPos, width, fontSize);
        }

        public static void ShowRefreshable(RectTransform element, Func<string> textResolver, Vector3 desPos, float width = 400f, float fontSize = 24f)
        {
            if (Instance == null || element == null || textResolver == null)
                return;

            Instance.ShowRefreshableInternal(element, textResolver, desPos, width, fontSize);
        }

        public static void Hide()
        {
            if (Instance == null)
                return;

            Instance.HideInternal();
        }

        /// <summary>目標失焦時呼叫：touch 鎖定中保留介面，pointer 模式立即隱藏（邏輯見 TouchDetailSelectionPolicy）。</summary>
        public static bool HideSelection()
        {
            // Returns true when the panel is hidden or no instance exists, and false when the
            // touch pin keeps it open.
            if (Instance == null)
                return true;

            var inputMode = InputPresentationResolver.Current;
            // A stale pin is dropped first if input is no longer touch, so the policy sees the
            // current state.
            Instance.ClearTouchDetailPinIfNeeded(inputMode);
            var hasTarget = Instance.HasValidTarget();

            if (TouchDetailSelectionPolicy.ShouldKeepOnSelectionLost(
                    Instance.touchDetailPinned,
                    hasTarget,
                    inputMode))
            {
                return false;
            }

            Instance.HideInternal();
            return true;
        }

        /// <summary>
        /// 觸碰點擊目前顯示的目標（或其父子節點）時，鎖定 Detail，使其不隨失焦關閉。
        /// </summary>
        public static bool NotifyTouchPointer(RectTransform target, BaseEventData eventData)
        {
            // Returns false only when the event is not recognised as touch; every touch event
            // returns true, whether or not it pins.
            if (!TouchDetailInputSource.TryNotifyTouch(eventData))
            {
                return false;
            }

            if (Instance == null || target == null || !Instance.gameObject.activeInHierarchy)
            {
                return true;
            }

            // Pinning needs the touched element to be the shown target, inside it, or one of its
            // ancestors; any other element leaves the pin unchanged.
            var activeTarget = Instance.currentTarget;
            if (activeTarget == null ||
                (activeTarget != target &&
                 !target.IsChildOf(activeTarget) &&
                 !activeTarget.IsChildOf(target)))
            {
                return true;
            }

            // Pins only while the shown target is still active, and subscribes so cancel can close
            // the pinned panel.
            if (Instance.HasValidTarget())
            {
                Instance.touchDetailPinned = true;
                Instance.SetTouchDetailSubscriptions(true);
            }

            return true;

        }
        /// <summary>
        /// 目標失焦時使用：只在「外部這個目標」仍然是目前顯示物件時才隱藏。
        /// 避免另一個 UI item 比較晚 OnDeselect，導致它把後來才打開的 Detail 關掉。
        /// </summary>
        public static bool HideIfTarget(RectTransform target)
        {
            // Returns true only when this call hid the panel.
            if (Instance == null || target == null || Instance.currentTarget != target)
            {
                return false;
            }

            Instance.HideInternal();
            return true;
        }

        /// <param name="affixes">
        /// 若提供，附詞條面板（affixesTransform）會在主描述下方顯示對應詞條描述。
        /// </param>
        public static void ShowWithAffixes(
            RectTransform element,
            string mainText,
            IReadOnlyList<AffixInstance> affixes,
            float width = 400f,
            float fontSize = 24f)
        {
            if (Instance == null || element == null)
                return;

            // Passes null forge texts, so the forge panel stays hidden.
            Vector3 desPos = new Vector3(element.rect.width * 0.5f + Instance.elementGap, 0, 0);
            Instance.ShowWithAffixesInternal(element, mainText, affixes, null, desPos, width, fontSize);
        }

        /// <param name="forgeTexts">
        /// 鍛造區資料。鍛造面板（forgeTransform）會將每條資料合併顯示在詞條面板旁。
        /// </param>
        public static void ShowWithAffixes(
            RectTransform element,
            string mainText,
            IReadOnlyList<AffixInstance> affixes,
            IReadOnlyList<string> forgeTexts,
            float width = 400f,
            float fontSize = 24f)
        {
            if (Instance == null || element == null)
                return;

            Vector3 desPos = new Vector3(element.rect.width * 0.5f + Instance.elementGap, 0, 0);
            Instance.ShowWithAffixesInternal(element, mainText, affixes, forgeTexts, desPos, width, fontSize);
        }

        /// <summary>
        /// The extra text is shown as one additional item in the terms panel, after any terms
        /// parsed from the main text.
        /// </summary>
        public static void ShowWithExtra(
            RectTransform element,
            string mainText,
            string extraText,
            float width = 400f,
            float fontSize = 24f)
        {
            if (Instance == null || element == null)
                return;

            Vector3 desPos = new Vector3(element.rect.width * 0.5f + Instance.elementGap, 0, 0);
            Instance.ShowWithExtraInternal(element, mainText, extraText, desPos, width, fontSize);
        }

        private void ShowInternal(
            RectTransform element,
            string text,
            Vector3 desPos,
            float width,
            float fontSize)
        {
            // Any running delayed tween is killed first so it cannot act on the new show.
            delayTween?.Kill();

            ApplyShow(element, text, desPos, width, fontSize);
        }

        private void ShowRefreshableInternal(
            RectTransform element,
            Func<string> textResolver,
            Vector3 desPos,
            float width,
            float fontSize)
        {
            delayTween?.Kill();

            // ApplyShow clears the refreshable state, so the resolver, width and font size must be
            // stored after it returns, not before.
            ApplyShow(element, textResolver(), desPos, width, fontSize);
            currentTextResolver = textResolver;
            currentWidth = width;
            currentFontSize = fontSize;
        }

        /// <summary>
        /// Shared rebuild for plain and refreshable text. It trims the tail, drops the remembered
        /// resolver, activates the root, and resets panels and pin. It splits terms out of the text
        /// into main text and a terms list, lays them out, and hides the affix and forge panels
        /// before positioning. It does not kill delayTween; its callers do.
        /// </summary>
        private void ApplyShow(
            RectTransform element,
            string text,
            Vector3 desPos,
            float width,
            float fontSize)
        {
            if (element == null)
                return;

            text = LocalizationUtilities.TrimDescriptionTail(text);
            ClearRefreshableState();
            gameObject.SetActive(true);
            ResetForNewShow();

            var parsed = LocalizationUtilities.ParseAndHighlightTermsSeparated(text);

            SetupBasicLayout(parsed, width, fontSize);

            if (affixesTransform != null)
            {
                ClearAffixItems();
                affixesTransform.gameObject.SetActive(false);
            }

            if (forgeTransform != null)
            {
                ClearForgeItems();
                forgeTransform.gameObject.SetActive(false);
            }

            FinalizeShow(element, desPos, parsed.HasTerms);
        }

        private void ShowWithExtraInternal(
            RectTransform element,
            string mainText,
            string extraText,
            Vector3 desPos,
            float width,
            float fontSize)
        {
            if (element == null)
                return;

            mainText = LocalizationUtilities.TrimDescriptionTail(mainText);
            extraText = LocalizationUtilities.TrimDescriptionTail(extraText);

            delayTween?.Kill();

            ClearRefreshableState();
            gameObject.SetActive(true);
            ResetForNewShow();

            var parsed = LocalizationUtilities.ParseAndHighlightTermsSeparated(mainText);

            SetupBasicLayout(parsed, width, fontSize);

            if (affixesTransform != null)
            {
                ClearAffixItems();
                affixesTransform.gameObject.SetActive(false);
            }

            if (forgeTransform != null)
            {
                ClearForgeItems();
                forgeTransform.gameObject.SetActive(false);
            }

            // A null or empty extra string adds no item; when present, it keeps the terms panel on
            // in FinalizeShow even if the main text had no terms.
            bool hasExtra = !string.IsNullOrEmpty(extraText);

            // The extra item is appended after the items SetupBasicLayout spawned and is tracked
            // in the term list, so ClearTermItems returns it to the pool.
            if (hasExtra && termsTransform != null && termItemTemplate != null)
            {
                termsTransform.gameObject.SetActive(true);
                var item = AssetsManager.Spawn<GameObject>(termItemTemplate, termsTransform);
                var textComp = item.GetComponentInChildren<TextMeshProUGUI>();

                if (textComp != null)
                    textComp.text = extraText;

                spawnedTermItems.Add(item);
            }

            FinalizeShow(element, desPos, parsed.HasTerms || hasExtra);
        }

        private void ShowWithAffixesInternal(
            RectTransform element,
            string mainText,
            IReadOnlyList<AffixInstance> affixes,
            IReadOnlyList<string> forgeTexts,
            Vector3 desPos,
            float width,
            float fontSize)
        {
            if (element == null)
                return;

            mainText = LocalizationUtilities.TrimDescriptionTail(mainText);
            delayTween?.Kill();

            ClearRefreshableState();
            gameObject.SetActive(true);
            ResetForNewShow();

            var parsed = LocalizationUtilities.ParseAndHighlightTermsSeparated(mainText);

            SetupBasicLayout(parsed, width, fontSize);

            // Forge texts are merged into one pooled item with one line per entry, so ["a", "",
            // "b"] gives two lines. Each entry is trimmed, term-highlighted and trimmed again, and
            // empty results are skipped. If every entry ends empty, hasForges becomes false and
            // the panel stays hidden.
            bool hasForges = forgeTexts != null && forgeTexts.Count > 0;
            // The forge item reuses the terms item template.
            var tasteItemTemplate = termItemTemplate;

            if (forgeTransform != null)
            {
                ClearForgeItems();

                if (hasForges && tasteItemTemplate != null)
                {
                    var forgeContent = new StringBuilder();
                    foreach (var t in forgeTexts)
                    {
                        string trimmed = LocalizationUtilities.TrimDescriptionTail(t);
                        if (string.IsNullOrEmpty(trimmed))
                            continue;

                        string highlighted = LocalizationUtilities.TrimDescriptionTail(
                            LocalizationUtilities.ParseAndHighlightTerms(trimmed));
                        if (string.IsNullOrEmpty(highlighted))
                            continue;

                        if (forgeContent.Length > 0)
                            forgeContent.AppendLine();
                        forgeContent.Append(highlighted);
                    }

                    if (forgeContent.Length > 0)
                    {
                        forgeTransform.gameObject.SetActive(true);
                        var item = AssetsManager.Spawn<GameObject>(tasteItemTemplate, forgeTransform);
                        var textComp = item.GetComponentInChildren<TextMeshProUGUI>();

                        if (textComp != null)
                            textComp.text = LocalizationUtilities.TrimDescriptionTail(forgeContent.ToString());

                        spawnedForgeItems.Add(item);
                    }
                    else
                    {
                        hasForges = false;
                    }
                }

                forgeTransform.gameObject.SetActive(hasForges);
            }

            // Affixes go into affixesTransform when assigned, otherwise into the terms panel. They
            // use affixItemTemplate, or termItemTemplate when that is missing.
            bool hasAffixes = affixes != null && affixes.Count > 0;
            RectTransform affixPanel = affixesTransform != null ? affixesTransform : termsTransform;
            GameObject affixTemplate = affixItemTemplate != null ? affixItemTemplate : termItemTemplate;

            if (affixPanel != null)
            {
                ClearAffixItems();

                if (hasAffixes && affixTemplate != null)
                {
                    var affixContent = new StringBuilder();
                    foreach (var a in affixes)
                    {
                        // Entries with no instance or no Data are skipped, as are those whose text
                        // trims to empty.
                        if (a?.Data == null)
                            continue;

                        string desc = LocalizationUtilities.TrimDescriptionTail(
                            LocalizationUtilities.GetAffixesText(a.Data));
                        if (string.IsNullOrEmpty(desc))
                            continue;

                        if (affixContent.Length > 0)
                            affixContent.AppendLine();
                        affixContent.Append(desc);
                    }

                    if (affixContent.Length > 0)
                    {
                        affixPanel.gameObject.SetActive(true);
                        var item = AssetsManager.Spawn<GameObject>(affixTemplate, affixPanel);
                        var textComp = item.GetComponentInChildren<TextMeshProUGUI>();

                        if (textComp != null)
                            textComp.text = LocalizationUtilities.TrimDescriptionTail(affixContent.ToString());

                        spawnedAffixItems.Add(item);
                    }
                    else
                    {
                        hasAffixes = false;
                    }
                }

                // When affixes share the terms panel, that panel stays on for either parsed terms
                // or affixes; the affix item is added after the term items already spawned there.
                if (affixPanel == termsTransform)
                {
                    bool termsActive =
                        hasAffixes ||
                        parsed.HasTerms;

                    affixPanel.gameObject.SetActive(termsActive);
                }
                else
                {
                    affixPanel.gameObject.SetActive(hasAffixes);
                }
            }

            // hasAffixes lets FinalizeShow keep the terms panel on when it holds the affixes.
            FinalizeShow(element, desPos, parsed.HasTerms, hasAffixes, hasForges);
        }

        /// <summary>
        /// Sets the main text width, using 400 when width is not positive, and the font size, kept
        /// when not positive. It enables wrapping with overflow, widens the text if it is too tall,
        /// and fixes the height to the measured text. It respawns one term item per parsed term and
        /// only ever turns the terms panel on, leaving the final visibility to FinalizeShow.
        /// </summary>
        private void SetupBasicLayout(
            ParsedDescription parsed,
            float width,
            float fontSize)
        {
            if (desText != null)
            {
                float finalWidth = width > 0 ? width : 400f;
                var sizeDelta = desText.rectTransform.sizeDelta;
                sizeDelta.x = finalWidth;
                desText.rectTransform.sizeDelta = sizeDelta;

                if (fontSize > 0)
                    desText.fontSize = fontSize;

                desText.enableWordWrapping = true;
                desText.overflowMode = TextOverflowModes.Overflow;
                desText.text =  LocalizationUtilities.TrimDescriptionTail(parsed.MainText);

                // Widening runs before the height sync so the final height matches the final
                // width.
                AdjustWidthForHeight(finalWidth);
                SyncMainTextPreferredHeight();
            }

            if (termsTransform != null)
            {
                ClearTermItems();

                if (parsed.HasTerms && termItemTemplate != null)
                {
                    termsTransform.gameObject.SetActive(true);
                    foreach (var term in parsed.TermsList)
                    {
                        var item = AssetsManager.Spawn<GameObject>(termItemTemplate, termsTransform);
                        var textComp = item.GetComponentInChildren<TextMeshProUGUI>();

                        if (textComp != null)
                            textComp.text = LocalizationUtilities.TrimDescriptionTail(term);

                        spawnedTermItems.Add(item);
                    }
                }
            }
        }

        private void FinalizeShow(RectTransform element, Vector3 desPos, bool hasTerms, bool hasAffixes = false, bool hasForges = false)
        {
            currentTarget = element;
            currentDesPos = desPos;
            cachedSourceCanvas = element.GetComponentInParent<Canvas>()?.rootCanvas;
            // A touch show starts pinned and subscribed to cancel and control changes; other input
            // modes start unpinned.
            touchDetailPinned = InputPresentationResolver.Current == InputPresentationMode.Touch;
            SetTouchDetailSubscriptions(touchDetailPinned);


            if (desTransform != null)
            {
                desTransform.gameObject.SetActive(true);
            }

            if (termsTransform != null)
            {
                // Reads as hasTerms || (no affixes panel && hasAffixes), using Unity's
                // object-to-bool conversion, so the terms panel also stays on when it holds the
                // affixes.
                termsTransform.gameObject.SetActive(hasTerms || !affixesTransform && hasAffixes);
            }

            if (desText != null)
            {
                // Text meshes are regenerated and each active panel's layout rebuilt before the
                // canvases update. This way the rect sizes read during positioning reflect the new
                // content in this same frame.
                desText.ForceMeshUpdate();
            }

            ForceUpdateChildTMP(termsTransform);
            ForceUpdateChildTMP(affixesTransform);
            ForceUpdateChildTMP(forgeTransform);

            if (desTransform != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(desTransform);

            if (termsTransform != null && termsTransform.gameObject.activeSelf)
                LayoutRebuilder.ForceRebuildLayoutImmediate(termsTransform);

            if (affixesTransform != null && affixesTransform.gameObject.activeSelf)
                LayoutRebuilder.ForceRebuildLayoutImmediate(affixesTransform);

            if (forgeTransform != null && forgeTransform.gameObject.activeSelf)
                LayoutRebuilder.ForceRebuildLayoutImmediate(forgeTransform);

            Canvas.ForceUpdateCanvases();

            UpdatePosition(element, desPos);
            CacheTargetPosition(element);
            // Clearing the flag right after caching makes TargetPositionChanged return true, so
            // the next Update runs one more position pass.
            hasLastTargetWorldCenter = false;
        }

        /// <summary>
        /// Drops any previous pin and subscriptions, returns all pooled items, hides the side
        /// panels and clears the side and cache flags, so each show starts from the same state.
        /// </summary>
        private void ResetForNewShow()
        {
            touchDetailPinned = false;
            SetTouchDetailSubscriptions(false);
            ClearTermItems();
            ClearAffixItems();
            ClearForgeItems();

            if (termsTransform != null)
                termsTransform.gameObject.SetActive(false);

            if (affixesTransform != null)
                affixesTransform.gameObject.SetActive(false);

            if (forgeTransform != null)
                forgeTransform.gameObject.SetActive(false);

            isFlippedToLeft = false;
            isTermsOnOpposite = false;
            hasLastTargetWorldCenter = false;
        }

        /// <summary>
        /// Regenerates the meshes of active TextMeshPro components under an active panel; inactive
        /// panels and inactive children are skipped.
        /// </summary>
        private static void ForceUpdateChildTMP(RectTransform panel)
        {
            if (panel == null || !panel.gameObject.activeInHierarchy)
                return;

            var items = panel.GetComponentsInChildren<TextMeshProUGUI>(false);
            foreach (var comp in items)
                comp.ForceMeshUpdate();
        }

        /// <summary>
        /// Sets vertical fitting on the text to unconstrained so the height set here is not
        /// overwritten. The height becomes the preferred height plus the top and bottom margins,
        /// rounded up; preferred 123.4 with margins 5 and 5 gives 134.
        /// </summary>
        private void SyncMainTextPreferredHeight()
        {
            if (desText == null)
                return;

            desText.ForceMeshUpdate();

            var fitter = desText.GetComponent<ContentSizeFitter>();
            if (fitter != null)
                fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;

            var rect = desText.rectTransform;
            var sizeDelta = rect.sizeDelta;
            var m = desText.margin;

            sizeDelta.y = Mathf.Ceil(desText.preferredHeight + m.y + m.w);
            rect.sizeDelta = sizeDelta;
        }

        /// <summary>
        /// Widens the main text in widthIncrement steps, regenerating the mesh each time, while its
        /// preferred height exceeds maxHeightRatio of the canvas height. Nothing changes at or
        /// below minHeightToAdjust or within the limit. The loop stops at maxWidth or after 20
        /// attempts, and never runs when starting at or above maxWidth. On a 1080 canvas a
        /// 1000-high text at 400 tries 450, 500 and so on up to 800.
        /// </summary>
        private void AdjustWidthForHeight(float initialWidth)
        {
            if (desText == null || myCanvas == null)
                return;

            RectTransform canvasRect = myCanvas.transform as RectTransform;
            if (canvasRect == null)
                return;

            float maxAllowedHeight = canvasRect.rect.height * maxHeightRatio;
            // This local shadows the currentWidth field, which this method leaves unchanged.
            float currentWidth = initialWidth;

            desText.ForceMeshUpdate();
            if (desText.preferredHeight <= minHeightToAdjust)
                return;

            if (desText.preferredHeight <= maxAllowedHeight)
                return;

            int maxAttempts = 20;
            int attempt = 0;

            while (desText.preferredHeight > maxAllowedHeight && currentWidth < maxWidth && attempt < maxAttempts)
            {
                currentWidth += widthIncrement;
                currentWidth = Mathf.Min(currentWidth, maxWidth);

                var sizeDelta = desText.rectTransform.sizeDelta;
                sizeDelta.x = currentWidth;
                desText.rectTransform.sizeDelta = sizeDelta;

                desText.ForceMeshUpdate();

                attempt++;
            }
        }

        /// <summary>
        /// Moves this object to the target's centre in its parent's space and places the main panel
        /// at the chosen offset from there. It then positions the side panels, clamps, and places
        /// the forge and affix panels again from the clamped main panel.
        /// </summary>
        private void UpdatePosition(RectTransform element, Vector3 desPos)
        {
            if (element == null)
                return;

            Vector3 targetWorldPos = element.TransformPoint(element.rect.center);
            Vector2 localPoint;

            // On an overlay canvas the target centre must become a screen point. An overlay
            // source's world position already is one, a source with a camera is projected through
            // it, and otherwise the world position is used as is. A null camera is passed because
            // this canvas is overlay.
            if (myCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                Vector2 targetScreenPos = cachedSourceCanvas != null && cachedSourceCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                    ? targetWorldPos
                    : cachedSourceCanvas != null && cachedSourceCanvas.worldCamera != null
                        ? cachedSourceCanvas.worldCamera.WorldToScreenPoint(targetWorldPos)
                        : (Vector2)targetWorldPos;

                RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    rectTransform.parent as RectTransform,
                    targetScreenPos,
                    null,
                    out localPoint);
            }
            else
            {
                // For camera or world-space canvases the world point goes straight into the
                // parent's local space; with no RectTransform parent it falls back to zero.
                RectTransform parent = rectTransform.parent as RectTransform;
                localPoint = parent != null
                    ? parent.InverseTransformPoint(targetWorldPos)
                    : Vector2.zero;
            }

            rectTransform.localPosition = localPoint;

            Vector3 finalPos = CalculateSmartPosition(localPoint, desPos);
            if (desTransform != null)
                desTransform.anchoredPosition3D = finalPos;

            // Terms go first because forge anchors to the terms panel and affixes to the forge
            // panel; after the clamp, terms is not re-placed but shifted by ClampTermsToScreen
            // instead.
            PositionTermsPanel();
            PositionForgePanel();
            PositionAffixesPanel();

            // 先 clamp 主面板（含 terms/forge 已由上方計算好的位置）。
            ClampToScreen();

            // 主面板可能被 ClampToScreen 移動，重新定位 forge/affixes。
            // 確保 forge 最終位置相對主面板（和 terms）正確堆疊。
            PositionForgePanel();
            PositionAffixesPanel();
        }

        /// <summary>
        /// Places the terms panel level with the main panel and sets its x pivot so it grows away
        /// from it. Normally it sits past the main panel's far edge on the same side: with the main
        /// panel at x 60, width 400 and gap 10, it starts at 470. With isTermsOnOpposite it is
        /// mirrored across the target centre and ends at -70 for that same x 60.
        /// </summary>
        private void PositionTermsPanel()
        {
            if (termsTransform == null || desTransform == null)
                return;

            if (!termsTransform.gameObject.activeSelf)
                return;

            // Forces a canvas update so rect.width reflects the latest layout.
            Canvas.ForceUpdateCanvases();

            float mainWidth = desTransform.rect.width;
            var desAnchoredPos = desTransform.anchoredPosition;

            if (isTermsOnOpposite)
            {
                if (!isFlippedToLeft)
                {
                    float termsXInLeft = -Mathf.Abs(desAnchoredPos.x) - termsGap;
                    termsTransform.pivot = new Vector2(1f, termsTransform.pivot.y);
                    termsTransform.anchoredPosition = new Vector2(termsXInLeft, desAnchoredPos.y);
                }
                else
                {
                    float termsXInRight = Mathf.Abs(desAnchoredPos.x) + termsGap;
                    termsTransform.pivot = new Vector2(0f, termsTransform.pivot.y);
                    termsTransform.anchoredPosition = new Vector2(termsXInRight, desAnchoredPos.y);
                }
            }
            else
            {
                if (isFlippedToLeft)
                {
                    termsTransform.pivot = new Vector2(1f, termsTransform.pivot.y);
                    float termsLeftX = desAnchoredPos.x - mainWidth - termsGap;
                    termsTransform.anchoredPosition = new Vector2(termsLeftX, desAnchoredPos.y);
                }
                else
                {
                    termsTransform.pivot = new Vector2(0f, termsTransform.pivot.y);
                    float termsRightX = desAnchoredPos.x + mainWidth + termsGap;
                    termsTransform.anchoredPosition = new Vector2(termsRightX, desAnchoredPos.y);
                }
            }
        }

        /// <summary>
        /// Chooses the side and vertical direction for the main panel from the space around the
        /// target inside the safe area. It sets the pivot so the panel grows away from the target,
        /// then writes and returns the anchored position.
        /// </summary>
        private Vector3 CalculateSmartPosition(Vector2 anchorLocalPos, Vector3 preferredOffset)
        {
            if (desTransform == null)
                return preferredOffset;

            RectTransform canvasRect = myCanvas.transform as RectTransform;
            if (canvasRect == null)
                return preferredOffset;

            Vector2 mainSize = desTransform.rect.size;
            Rect canvasBounds = GetSafeAreaBoundsInCanvas(canvasRect);
            float canvasLeft = canvasBounds.xMin;
            float canvasRight = canvasBounds.xMax;
            float canvasBottom = canvasBounds.yMin;
            float canvasTop = canvasBounds.yMax;

            // Side panel widths count only when the panel is active, each with its gap.
            float termsWidth = 0f;
            if (termsTransform != null && termsTransform.gameObject.activeSelf)
                termsWidth = termsTransform.rect.width + termsGap;

            float forgeWidth = 0f;
            if (forgeTransform != null && forgeTransform.gameObject.activeSelf)
                forgeWidth = forgeTransform.rect.width + forgeGap;

            // The target centre goes from parent space to canvas space so it can be compared with
            // the safe-area bounds.
            Vector3 targetWorldCenter = rectTransform.parent.TransformPoint(anchorLocalPos);
            Vector2 targetCanvasPos = canvasRect.InverseTransformPoint(targetWorldCenter);

            // The x pivot is set to 0 while measuring and replaced at the end in every branch.
            Vector2 tempPivot = new Vector2(0f, desTransform.pivot.y);
            desTransform.pivot = tempPivot;

            Vector3 finalPos = preferredOffset;
            bool needFlipToLeft = false;
            bool needFlipToRight = false;
            isTermsOnOpposite = false;

            // For a right-facing offset: keep it if everything fits right. Otherwise keep the main
            // panel right with terms sent left if it alone fits, or flip everything left if it all
            // fits there; failing both, stay right for ClampToScreen. With target x 500, right
            // edge 960 and padding 10, 450 remains but offset 60 plus width 400 needs 460, so with
            // 1450 free on the left the panel flips to x -60. Left-facing offsets mirror this.
            float mainTotalWidth = Mathf.Abs(preferredOffset.x) + mainSize.x;
            float rightTotalWidth = mainTotalWidth + termsWidth + forgeWidth;
            float rightRemainingX = canvasRight - targetCanvasPos.x - padding;
            float leftRemainingX = targetCanvasPos.x - canvasLeft - padding;
            float topRemainingY = canvasTop - targetCanvasPos.y - padding;
            float bottomRemainingY = targetCanvasPos.y - canvasBottom - padding;

            float totalHeight = mainSize.y + Mathf.Abs(preferredOffset.y);
            bool isOffsetPositive = preferredOffset.x >= 0;

            if (isOffsetPositive)
            {
                if (rightRemainingX >= rightTotalWidth)
                {
                }
                else if (rightRemainingX >= mainTotalWidth && termsWidth > 0)
                {
                    isTermsOnOpposite = true;
                }
                else
                {
                    if (leftRemainingX >= rightTotalWidth)
                    {
                        needFlipToLeft = true;
                        finalPos.x = -Mathf.Abs(preferredOffset.x);
                    }
                }
            }
            else
            {
                if (leftRemainingX >= rightTotalWidth)
                {
                }
                else if (leftRemainingX >= mainTotalWidth && termsWidth > 0)
                {
                    isTermsOnOpposite = true;
                }
                else
                {
                    if (rightRemainingX >= rightTotalWidth)
                    {
                        needFlipToRight = true;
                        finalPos.x = Mathf.Abs(preferredOffset.x);
                    }
                }
            }

            // The vertical offset is reversed only when its side lacks room and the other side has
            // it; a zero y offset stays zero.
            if (preferredOffset.y >= 0)
            {
                if (topRemainingY >= totalHeight || bottomRemainingY < totalHeight)
                {
                }
                else
                {
                    finalPos.y = -Mathf.Abs(preferredOffset.y);
                }
            }
            else
            {
                if (bottomRemainingY >= totalHeight || topRemainingY < totalHeight)
                {
                }
                else
                {
                    finalPos.y = Mathf.Abs(preferredOffset.y);
                }
            }

            // The pivot ends on the edge nearest the target: 1 when flipped left or when a left
            // offset is kept, 0 otherwise, and isFlippedToLeft records which.
            if (needFlipToLeft)
            {
                desTransform.pivot = new Vector2(1f, tempPivot.y);
                isFlippedToLeft = true;
            }
            else if (needFlipToRight || isOffsetPositive)
            {
                desTransform.pivot = new Vector2(0f, tempPivot.y);
                isFlippedToLeft = false;
            }
            else
            {
                desTransform.pivot = new Vector2(1f, tempPivot.y);
                isFlippedToLeft = true;
            }

            desTransform.anchoredPosition3D = finalPos;
            return desTransform.anchoredPosition3D;
        }

        /// <summary>
        /// Works in world space. A main panel crossing the padded safe area is shifted back, with
        /// the right and top edges taking precedence when both sides cross. The world offset is
        /// divided by the panel's lossy scale before it is added to the anchored position, and
        /// shifts under 0.01 are ignored.
        /// </summary>
        private void ClampToScreen()
        {
            if (desTransform == null)
                return;

            RectTransform canvasRect = myCanvas.transform as RectTransform;
            if (canvasRect == null)
                return;

            Rect safeWorld = GetSafeAreaWorldBounds(canvasRect);
            float canvasLeft = safeWorld.xMin;
            float canvasRight = safeWorld.xMax;
            float canvasBottom = safeWorld.yMin;
            float canvasTop = safeWorld.yMax;

            Vector3[] corners = new Vector3[4];
            desTransform.GetWorldCorners(corners);

            float panelLeft = corners[0].x;
            float panelRight = corners[2].x;
            float panelBottom = corners[0].y;
            float panelTop = corners[2].y;

            float offsetX = 0f;
            float offsetY = 0f;
            float scaledPadding = padding * canvasRect.lossyScale.x;

            if (panelRight > canvasRight - scaledPadding)
                offsetX = (canvasRight - scaledPadding) - panelRight;
            else if (panelLeft < canvasLeft + scaledPadding)
                offsetX = (canvasLeft + scaledPadding) - panelLeft;

            if (panelTop > canvasTop - scaledPadding)
                offsetY = (canvasTop - scaledPadding) - panelTop;
            else if (panelBottom < canvasBottom + scaledPadding)
                offsetY = (canvasBottom + scaledPadding) - panelBottom;

            if (Mathf.Abs(offsetX) > 0.01f || Mathf.Abs(offsetY) > 0.01f)
            {
                Vector3 scale = desTransform.lossyScale;
                Vector2 apply = new Vector2(offsetX / scale.x, offsetY / scale.y);
                desTransform.anchoredPosition += apply;
            }

            // The terms panel is clamped on its own, against the full canvas rather than the safe
            // area.
            ClampTermsToScreen(canvasRect);
        }

        /// <summary>
        /// Same shift as the main panel clamp, applied to an active terms panel, with the padding
        /// scaled per axis.
        /// </summary>
        private void ClampTermsToScreen(RectTransform canvasRect)
        {
            if (termsTransform == null || !termsTransform.gameObject.activeSelf)
                return;

            Vector3[] corners = new Vector3[4];
            canvasRect.GetWorldCorners(corners);

            float canvasLeft = corners[0].x;
            float canvasRight = corners[2].x;
            float canvasBottom = corners[0].y;
            float canvasTop = corners[2].y;

            Vector3[] termsCorners = new Vector3[4];
            termsTransform.GetWorldCorners(termsCorners);

            float termsLeft = termsCorners[0].x;
            float termsRight = termsCorners[2].x;
            float termsBottom = termsCorners[0].y;
            float termsTop = termsCorners[2].y;

            float offsetX = 0f;
            float offsetY = 0f;

            if (termsRight > canvasRight - padding * canvasRect.lossyScale.x)
                offsetX = (canvasRight - padding * canvasRect.lossyScale.x) - termsRight;
            else if (termsLeft < canvasLeft + padding * canvasRect.lossyScale.x)
                offsetX = (canvasLeft + padding * canvasRect.lossyScale.x) - termsLeft;

            if (termsTop > canvasTop - padding * canvasRect.lossyScale.y)
                offsetY = (canvasTop - padding * canvasRect.lossyScale.y) - termsTop;
            else if (termsBottom < canvasBottom + padding * canvasRect.lossyScale.y)
                offsetY = (canvasBottom + padding * canvasRect.lossyScale.y) - termsBottom;

            if (Mathf.Abs(offsetX) > 0.01f || Mathf.Abs(offsetY) > 0.01f)
            {
                Vector3 scale = termsTransform.lossyScale;
                Vector2 apply = new Vector2(offsetX / scale.x, offsetY / scale.y);
                termsTransform.anchoredPosition += apply;
            }
        }

        /// <summary>
        /// Clamps a local position so a window of the given pivot and size stays padding inside the
        /// parent rect, measured from the parent centre. With pivot x 0, width 400, parent width
        /// 1920 and padding 10, x is held between -950 and 550.
        /// </summary>
        private Vector3 ClampInsideParent(Vector3 desired, RectTransform win, RectTransform parent)
        {
            Vector2 pivot = win.pivot;
            Vector2 winSize = win.rect.size;
            Rect refRect = parent.rect;
            Vector2 halfRect = refRect.size * 0.5f;

            float left = winSize.x * pivot.x;
            float right = winSize.x * (1f - pivot.x);
            float bottom = winSize.y * pivot.y;
            float top = winSize.y * (1f - pivot.y);

            float minX = -halfRect.x + left + padding;
            float maxX = halfRect.x - right - padding;
            float minY = -halfRect.y + bottom + padding;
            float maxY = halfRect.y - top - padding;

            float x = Mathf.Clamp(desired.x, minX, maxX);
            float y = Mathf.Clamp(desired.y, minY, maxY);

            return new Vector3(x, y, desired.z);
        }

        /// <summary>
        /// Full teardown: clears the pin, subscriptions and resolver, returns all pooled items and
        /// forgets the target. It also resets the text width to 400 and deactivates every panel and
        /// this object, which stops Update.
        /// </summary>
        private void HideInternal()
        {
            delayTween?.Kill();
            touchDetailPinned = false;
            SetTouchDetailSubscriptions(false);
            currentTextResolver = null;

            ClearTermItems();
            ClearAffixItems();
            ClearForgeItems();
            currentTarget = null;
            cachedSourceCanvas = null;
            hasLastTargetWorldCenter = false;

            if (desText != null)
            {
                var sizeDelta = desText.rectTransform.sizeDelta;
                sizeDelta.x = 400f;
                desText.rectTransform.sizeDelta = sizeDelta;
            }

            if (termsTransform != null)
                termsTransform.gameObject.SetActive(false);

            if (affixesTransform != null)
                affixesTransform.gameObject.SetActive(false);

            if (forgeTransform != null)
                forgeTransform.gameObject.SetActive(false);

            gameObject.SetActive(false);
        }

        private bool HasValidTarget()
        {
            return currentTarget != null && currentTarget.gameObject.activeInHierarchy;
        }

        /// <summary>Touch 鎖定時按「取消」關閉 Detail，不走 Parent UI 關閉，其他模式一律 false 避免干擾。</summary>
        private bool TryConsumeTouchDetailCancel()
        {
            var inputMode = InputPresentationResolver.Current;
            ClearTouchDetailPinIfNeeded(inputMode);
            var hasTarget = HasValidTarget();

            if (!TouchDetailSelectionPolicy.ShouldConsumeCancel(
                    touchDetailPinned,
                    gameObject.activeInHierarchy,
                    hasTarget,
                    inputMode))
            {
                // When cancel is not consumed but the target is gone, the leftover panel is still
                // hidden before the cancel passes on.
                if (!hasTarget && gameObject.activeSelf)
                    HideInternal();
                return false;
            }

            HideInternal();
            return true;
        }

        /// <summary>持續監聽輸入模式，一旦從 Touch 退回 Desktop/Gamepad 立刻清掉鎖定。</summary>
        private void HandleInputPresentationChanged()
        {
            ClearTouchDetailPinIfNeeded(InputPresentationResolver.Current);
        }

        /// <summary>不是觸碰輸入時，撤銷之前建立的 pin 旗標與訂閱，讓行為回到桌面/手把的正常路徑。</summary>
        private void ClearTouchDetailPinIfNeeded(InputPresentationMode currentMode)
        {
            if (!TouchDetailSelectionPolicy.ShouldClearTouchPin(touchDetailPinned, currentMode))
            {
                return;
            }

            touchDetailPinned = false;
            SetTouchDetailSubscriptions(false);
        }
        /// <summary>
        /// pin 時訂閱 Cancel 與輸入模式變化；clear 時取消訂閱，避免 Detail 關閉後還留著 handler。
        /// </summary>
        private void SetTouchDetailSubscriptions(bool shouldSubscribe)
        {
            // The flag makes repeated calls with the same value no-ops, so handlers are never
            // added twice or removed when absent.
            if (shouldSubscribe == touchDetailInputSubscribed)
            {
                return;
            }

            if (shouldSubscribe)
            {
                POBInputManager.OnTryConsumeUICancel += TryConsumeTouchDetailCancel;
                POBInputManager.OnControlChange += HandleInputPresentationChanged;
            }
            else
            {
                POBInputManager.OnTryConsumeUICancel -= TryConsumeTouchDetailCancel;
                POBInputManager.OnControlChange -= HandleInputPresentationChanged;
            }

            touchDetailInputSubscribed = shouldSubscribe;
        }

        /// <summary>
        /// Only shows made through a resolver are refreshed. The resolver, width and font size are
        /// copied before ApplyShow because it clears them, and written back afterwards.
        /// </summary>
        private void HandleLanguageChanged()
        {
            if (!gameObject.activeInHierarchy || currentTextResolver == null)
                return;

            if (currentTarget == null || !currentTarget.gameObject.activeInHierarchy)
            {
                HideInternal();
                return;
            }

            Func<string> textResolver = currentTextResolver;
            float width = currentWidth;
            float fontSize = currentFontSize;
            ApplyShow(currentTarget, currentTextResolver(), currentDesPos, currentWidth, currentFontSize);
            currentTextResolver = textResolver;
            currentWidth = width;
            currentFontSize = fontSize;
        }

        private void ClearRefreshableState()
        {
            currentTextResolver = null;
            // Defaults match the field initialisers and the Show parameter defaults.
            currentWidth = 400f;
            currentFontSize = 24f;
        }

        private void ClearTermItems()
        {
            // Destroyed entries are skipped; the list is emptied in every case.
            foreach (var item in spawnedTermItems)
            {
                if (item != null)
                    AssetsManager.ReturnObjectToPool(item, false);
            }
            spawnedTermItems.Clear();
        }

        private void ClearAffixItems()
        {
            foreach (var item in spawnedAffixItems)
            {
                if (item != null)
                    AssetsManager.ReturnObjectToPool(item, false);
            }
            spawnedAffixItems.Clear();
        }

        private void ClearForgeItems()
        {
            foreach (var item in spawnedForgeItems)
            {
                if (item != null)
                    AssetsManager.ReturnObjectToPool(item, false);
            }
            spawnedForgeItems.Clear();
        }

        /// <summary>
        /// Places the forge panel past the terms panel when that is active, otherwise past the main
        /// panel, on the outward side. It goes left when terms went opposite on a right-facing
        /// panel or when the panel is flipped left, and right otherwise. With terms at 470, width
        /// 200 and gap 10, forge starts at 680.
        /// </summary>
        private void PositionForgePanel()
        {
            if (forgeTransform == null || desTransform == null)
                return;

            if (!forgeTransform.gameObject.activeSelf)
                return;

            Canvas.ForceUpdateCanvases();

            RectTransform anchorPanel = (termsTransform != null && termsTransform.gameObject.activeSelf)
                ? termsTransform
                : desTransform;

            float anchorWidth = anchorPanel.rect.width;
            var anchorAnchoredPos = anchorPanel.anchoredPosition;

            if (isTermsOnOpposite)
            {
                if (!isFlippedToLeft)
                {
                    forgeTransform.pivot = new Vector2(1f, forgeTransform.pivot.y);
                    float forgeLeftX = anchorAnchoredPos.x - anchorWidth - forgeGap;
                    forgeTransform.anchoredPosition = new Vector2(forgeLeftX, anchorAnchoredPos.y);
                }
                else
                {
                    forgeTransform.pivot = new Vector2(0f, forgeTransform.pivot.y);
                    float forgeRightX = anchorAnchoredPos.x + anchorWidth + forgeGap;
                    forgeTransform.anchoredPosition = new Vector2(forgeRightX, anchorAnchoredPos.y);
                }
            }
            else
            {
                if (isFlippedToLeft)
                {
                    forgeTransform.pivot = new Vector2(1f, forgeTransform.pivot.y);
                    float forgeLeftX = anchorAnchoredPos.x - anchorWidth - forgeGap;
                    forgeTransform.anchoredPosition = new Vector2(forgeLeftX, anchorAnchoredPos.y);
                }
                else
                {
                    forgeTransform.pivot = new Vector2(0f, forgeTransform.pivot.y);
                    float forgeRightX = anchorAnchoredPos.x + anchorWidth + forgeGap;
                    forgeTransform.anchoredPosition = new Vector2(forgeRightX, anchorAnchoredPos.y);
                }
            }
        }

        /// <summary>
        /// Hangs the affix panel below the forge panel when active, otherwise below the main panel,
        /// sharing that anchor's x and the main panel's x pivot. Its top sits at the anchor's y
        /// minus the anchor height and gap, so anchor y 0, height 300 and gap 10 give -310.
        /// </summary>
        private void PositionAffixesPanel()
        {
            if (affixesTransform == null || desTransform == null)
                return;

            if (!affixesTransform.gameObject.activeSelf)
                return;

            Canvas.ForceUpdateCanvases();

            RectTransform anchorPanel = (forgeTransform != null && forgeTransform.gameObject.activeSelf)
                ? forgeTransform
                : desTransform;

            float anchorHeight = anchorPanel.rect.height;
            var anchorAnchoredPos = anchorPanel.anchoredPosition;

            affixesTransform.pivot = new Vector2(desTransform.pivot.x, 1f);
            float affixesY = anchorAnchoredPos.y - anchorHeight - affixesGap;
            affixesTransform.anchoredPosition = new Vector2(anchorAnchoredPos.x, affixesY);
        }

        /// <summary>
        /// Scales Screen.safeArea from pixels to canvas units per axis and shifts it so the canvas
        /// centre is zero. A 2400-pixel screen on a 1920-unit canvas scales by 0.8, so a safe-area
        /// left of 100 becomes 80 - 960 = -880.
        /// </summary>
        private Rect GetSafeAreaBoundsInCanvas(RectTransform canvasRect)
        {
            Rect safeArea = Screen.safeArea;
            Vector2 canvasSize = canvasRect.rect.size;

            float scaleX = canvasSize.x / Screen.width;
            float scaleY = canvasSize.y / Screen.height;

            float left = safeArea.xMin * scaleX - canvasSize.x * 0.5f;
            float right = safeArea.xMax * scaleX - canvasSize.x * 0.5f;
            float bottom = safeArea.yMin * scaleY - canvasSize.y * 0.5f;
            float top = safeArea.yMax * scaleY - canvasSize.y * 0.5f;

            return new Rect(left, bottom, right - left, top - bottom);
        }

        /// <summary>
        /// Maps the same safe area onto the canvas's world corners by the fraction of screen width
        /// and height it covers, for the world-space clamp.
        /// </summary>
        private Rect GetSafeAreaWorldBounds(RectTransform canvasRect)
        {
            Rect safeArea = Screen.safeArea;
            Vector3[] corners = new Vector3[4];
            canvasRect.GetWorldCorners(corners);

            float canvasLeft = corners[0].x;
            float canvasRight = corners[2].x;
            float canvasBottom = corners[0].y;
            float canvasTop = corners[2].y;
            float canvasWidth = canvasRight - canvasLeft;
            float canvasHeight = canvasTop - canvasBottom;

            float safeLeftRatio = safeArea.xMin / Screen.width;
            float safeRightRatio = safeArea.xMax / Screen.width;
            float safeBottomRatio = safeArea.yMin / Screen.height;
            float safeTopRatio = safeArea.yMax / Screen.height;

            float left = canvasLeft + safeLeftRatio * canvasWidth;
            float right = canvasLeft + safeRightRatio * canvasWidth;
            float bottom = canvasBottom + safeBottomRatio * canvasHeight;
            float top = canvasBottom + safeTopRatio * canvasHeight;

            return new Rect(left, bottom, right - left, top - bottom);
        }

        /// <summary>
        /// Reports a change when nothing is cached yet, when the screen size differs, or when the
        /// centre moved more than 0.01 world units (squared threshold 0.0001).
        /// </summary>
        private bool TargetPositionChanged()
        {
            if (currentTarget == null)
                return false;

            if (!hasLastTargetWorldCenter)
                return true;

            if (lastScreenWidth != Screen.width || lastScreenHeight != Screen.height)
                return true;

            return (GetTargetWorldCenter(currentTarget) - lastTargetWorldCenter).sqrMagnitude > 0.0001f;
        }

        private void CacheTargetPosition(RectTransform target)
        {
            if (target == null)
            {
                hasLastTargetWorldCenter = false;
                return;
            }

            lastTargetWorldCenter = GetTargetWorldCenter(target);
            hasLastTargetWorldCenter = true;
            // Screen size is cached with the centre so a resize alone triggers repositioning.
            lastScreenWidth = Screen.width;
            lastScreenHeight = Screen.height;
        }

        private static Vector3 GetTargetWorldCenter(RectTransform target)
        {
            return target.TransformPoint(target.rect.center);
        }
    }
}
