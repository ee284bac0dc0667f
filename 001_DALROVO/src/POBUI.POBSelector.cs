/*
 * Drives the look and sound of one UI button-like element as it is hovered, selected, pressed,
 * clicked and deselected, using DOTween to animate scale, text colour, highlight image colours,
 * shadow distance and an optional bobbing text effect. Colours and scale come from per-instance
 * overrides, else from the shared ButtonUIConfig, else from the component's current colour. Unity
 * EventSystem callbacks feed the selection state, and OnSelect and OnDeselect start tweens toward
 * the selected or default look. Each channel keeps its own tween handle, which is killed before a
 * new tween starts so two tweens never fight over one property. A static depth counter lets
 * callers select objects without the hover sound.
 */
using DG.Tweening;
using LeTai.TrueShadow;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// Expects a Selectable on this object or a child, found in Awake; without one Awake logs a
    /// warning and stops, leaving the visual setup undone.
    /// </summary>
    public class POBButtonSelector : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
    IPointerDownHandler, IPointerClickHandler, ISubmitHandler, ISelectHandler, IDeselectHandler, IMoveHandler
    {
        /// <summary>
        /// When true, no text component is looked up automatically, and OnSelect skips the
        /// underline and text colour tween.
        /// </summary>
        [SerializeField]
        bool noTextEffect;
        [SerializeField]
        TextMeshProUGUI textComponent;
        public TextMeshProUGUI TextComponent
        {
            get
            {
                // The lookup is lazy and includes inactive children, so the property can find text
                // that Awake's active-only search missed.
                if (!textComponent && !noTextEffect)
                {
                    textComponent = GetComponentInChildren<TextMeshProUGUI>(true);
                }
                return textComponent;
            }
        }
        [SerializeField]
        bool useCustomTextColor;
        [SerializeField, ColorUsage(true, true)]
        Color defaultTextColor;
        [SerializeField, ColorUsage(true, true)]
        Color selectedTextColor;
        [SerializeField]
        Image highLightImage;

        [SerializeField]
        bool useCustomImageColor;
        [SerializeField, ColorUsage(true, true)]
        Color defaultImageColor;
        /// <summary>
        /// Turns on the custom image colour, so currentImageDefaultColor returns the new colour
        /// from now on. Pass applyImmediately false to let the next deselect or reset tween or
        /// apply it instead.
        /// </summary>
        public void SetDefaultImageColor(Color defaultColor, bool applyImmediately = true)
        {
            useCustomImageColor = true;
            defaultImageColor = defaultColor;

            if (applyImmediately && highLightImage)
                highLightImage.color = currentImageDefaultColor;
        }
        [SerializeField, ColorUsage(true, true)]
        Color selectedImageColor;
        static ButtonUIConfig config => POBAssets.ButtonUIConfig;
        /// <summary>
        /// Each of the four colour properties falls back in order: the custom field, then the
        /// shared config, then the component's current colour, then white. For example, with no
        /// custom colour, no config and text coloured red, both text colours resolve to red, so
        /// selection does not change the text colour.
        /// </summary>
        Color currentTextDefaultColor => useCustomTextColor
            ? defaultTextColor
            : (config ? config.TextDefaultColor : (textComponent ? textComponent.color : Color.white));
        Color currentTextSelectedColor => useCustomTextColor
            ? selectedTextColor
            : (config ? config.TextSelectColor : (textComponent ? textComponent.color : Color.white));
        Color currentImageDefaultColor => useCustomImageColor
            ? defaultImageColor
            : (config ? config.BGDefaultColor : (highLightImage ? highLightImage.color : Color.white));
        Color currentImageSelectedColor => useCustomImageColor
            ? selectedImageColor
            : (config ? config.BGSelectColor : (highLightImage ? highLightImage.color : Color.white));

        /// <summary>
        /// Extra images with their own colour rules. Their tweens sit in highlightColorTweens,
        /// which uses the same index.
        /// </summary>
        [SerializeField]
        HighlightImageConfig[] highlightImages;
        bool HasHighlightImages => highlightImages != null && highlightImages.Length > 0;

        /// <summary>
        /// When set, the unified colours override every entry in highlightImages, including those
        /// marked useConfigColor.
        /// </summary>
        [SerializeField]
        bool useUnifiedColor;
        [SerializeField, ColorUsage(true, true)]
        Color unifiedDefaultColor;
        [SerializeField, ColorUsage(true, true)]
        Color unifiedSelectedColor;

        /// <summary>
        /// An entry marked useConfigColor takes the config background colour. Without a config it
        /// returns the image's present colour, so the tween keeps that colour.
        /// </summary>
        Color GetHighlightDefaultColor(int index)
        {
            if (useUnifiedColor)
                return unifiedDefaultColor;
            if (highlightImages[index].useConfigColor)
                return config ? config.BGDefaultColor : GetCurrentHighlightColor(index);
            return highlightImages[index].defaultColor;
        }

        Color GetHighlightSelectedColor(int index)
        {
            if (useUnifiedColor)
                return unifiedSelectedColor;
            if (highlightImages[index].useConfigColor)
                return config ? config.BGSelectColor : GetCurrentHighlightColor(index);
            return highlightImages[index].selectedColor;
        }

        Color GetCurrentHighlightColor(int index)
        {
            if (!highlightImages[index].image)
                return Color.white;
            return highlightImages[index].image.color;
        }

        [SerializeField]
        bool noScale;
        [SerializeField]
        Transform scaleTransform;
        [SerializeField]
        bool useCustomScale;
        [SerializeField]
        MinMaxFloat buttonScale;
        /// <summary>
        /// Max is the scale when selected and Min the scale when deselected. Without custom values
        /// or a config, both are 1, so the size does not change.
        /// </summary>
        MinMaxFloat currentScale => useCustomScale
                    ? buttonScale
                    : (config ? config.ButtonScaleInfo : new MinMaxFloat(1, 1));
        /// <summary>
        /// Press scaling applies only to Button, Toggle and TMP_Dropdown, so other Selectables such
        /// as sliders keep their size while held.
        /// </summary>
        bool ShouldClickScale => !noScale && (selectable is Button || selectable is Toggle || selectable is TMP_Dropdown);

        [SerializeField]
        bool useShadowEffect;
        [SerializeField] private float defaultShadowDistance = 4f;
        [SerializeField] private float selectedShadowDistance = 12f;
        [SerializeField]
        TrueShadow[] trueShadows;

        RectTransform rectTransform;
        Button button;
        /// <summary>
        /// Fires with true on select and false on deselect, only on instances with useSelectObject
        /// set, so a listener can follow the selected rect.
        /// </summary>
        public static event Action<RectTransform, bool> OnSelectedGlobal;
        [SerializeField]
        bool useSelectObject;
        [SerializeField]
        bool showSelectionArrow;
        [SerializeField]
        bool useAdvancedTextEffect;
        /// <summary>
        /// Holds the object that most recently got OnSelect, from any instance. Deselect does not
        /// clear it.
        /// </summary>
        public static GameObject LastSelectedGameObject;

        Tween scaleTween;
        Tween textColorTween;
        Tween highlightColorTween;
        Tween[] highlightColorTweens;
        Tween[] shadowTweens;
        Sequence advancedTextTween;
        Tween advancedTextLoopTween;
        /// <summary>
        /// Counts nested RunWithoutSelectionAudio calls. OnSelect plays the hover sound only while
        /// it is zero.
        /// </summary>
        static int selectionAudioSuppressionDepth;

        public event Action OnSelected;
        public event Action OnDeselected;

        [SerializeField]
        Selectable selectable;
        void Awake()
        {
            // Overwrites any value assigned to the serialized field in the Inspector with the
            // first Selectable found on this object or its children.
            selectable = GetComponentInChildren<Selectable>();
            if (!selectable)
            {
                Debug.LogWarning(gameObject.name + "no selectable");
                return;
            }
            // Automatic, horizontal and vertical navigation are switched to None. Then OnMove
            // handles arrow and stick movement itself, and only Explicit links are left to Unity.
            if (selectable.navigation.mode != Navigation.Mode.None && selectable.navigation.mode != Navigation.Mode.Explicit)
            {
                var customNavigation = selectable.navigation;
                customNavigation.mode = Navigation.Mode.None;
                selectable.navigation = customNavigation;
            }


            // Null for a Toggle, Dropdown or other Selectable. Click feedback then comes from
            // OnPointerClick and OnSubmit instead of the onClick listener.
            button = selectable as Button;
            rectTransform = GetComponent<RectTransform>();

            if (!textComponent && !noTextEffect)
            {
                textComponent = GetComponentInChildren<TextMeshProUGUI>();
            }
            if (textComponent)
            {
                textComponent.color = currentTextDefaultColor;
            }
            if (highLightImage)
            {
                highLightImage.color = currentImageDefaultColor;
            }
            if (!noScale)
            {
                if (!scaleTransform)
                {
                    scaleTransform = transform;
                }
            }

            if (HasHighlightImages)
            {
                // The array starts with null entries. TweenHighlightImagesTo fills them and
                // rebuilds the array if its length no longer matches highlightImages.
                highlightColorTweens = new Tween[highlightImages.Length];
                for (int i = 0; i < highlightImages.Length; i++)
                {
                    if (highlightImages[i].image)
                    {
                        highlightImages[i].image.color = GetHighlightDefaultColor(i);
                    }
                }
            }

            // shadowTweens is only allocated here. Without useShadowEffect, TweenShadowTo returns
            // at once, so assigned shadows never animate, though ResetVisualState still sets their
            // distance.
            if (useShadowEffect)
            {
                if (trueShadows == null || trueShadows.Length == 0)
                {
                    var shadow = GetComponentInChildren<TrueShadow>();
                    if (shadow)
                    {
                        trueShadows = new TrueShadow[] { shadow };
                    }
                }
                if (trueShadows != null && trueShadows.Length > 0)
                {
                    shadowTweens = new Tween[trueShadows.Length];
                    foreach (var shadow in trueShadows)
                    {
                        if (shadow)
                        {
                            shadow.OffsetDistance = defaultShadowDistance;
                        }
                    }
                }
            }
        }

        private void Start()
        {
            // Registered in Start and removed in OnDestroy, so every Button click runs
            // PlayClickFeedback once.
            button?.onClick.AddListener(OnClick);
        }

        void Update()
        {
            // Only the selected instance checks the mouse. Any vertical scroll beyond 0.01 clears
            // the selection, which triggers OnDeselect.
            if (EventSystem.current?.currentSelectedGameObject != gameObject)
                return;

            var mouse = Mouse.current;
            if (mouse != null && Mathf.Abs(mouse.scroll.ReadValue().y) > 0.01f)
            {
                EventSystem.current?.SetSelectedGameObject(null);
            }
        }

        private void OnEnable()
        {
            // Forces the default look each time the object is enabled, so it never keeps a
            // selected or pressed look from before it was disabled.
            ResetVisualState();
        }

        private void OnDisable()
        {
            // Tweens are killed before the reset. Otherwise a running tween could overwrite the
            // default values on the next update.
            scaleTween?.Kill();
            textColorTween?.Kill();
            highlightColorTween?.Kill();
            advancedTextTween?.Kill();
            advancedTextLoopTween?.Kill();
            KillHighlightTweens();
            KillShadowTweens();
            ResetVisualState();
        }

        private void OnDestroy()
        {
            scaleTween?.Kill();
            textColorTween?.Kill();
            highlightColorTween?.Kill();
            advancedTextTween?.Kill();
            advancedTextLoopTween?.Kill();
            KillHighlightTweens();
            KillShadowTweens();
            button?.onClick.RemoveListener(OnClick);
        }

        void KillHighlightTweens()
        {
            if (highlightColorTweens == null)
                return;
            foreach (var tween in highlightColorTweens)
                tween?.Kill();
        }

        void KillShadowTweens()
        {
            if (shadowTweens == null)
                return;
            foreach (var tween in shadowTweens)
                tween?.Kill();
        }

        /// <summary>
        /// Sets default values at once with no tweening. Scale goes to exactly one rather than
        /// currentScale.Min, and the advanced text effect's position and scale are not touched
        /// here.
        /// </summary>
        void ResetVisualState()
        {
            if (scaleTransform)
                scaleTransform.localScale = Vector3.one;
            if (highLightImage)
                highLightImage.color = currentImageDefaultColor;
            if (HasHighlightImages)
            {
                for (int i = 0; i < highlightImages.Length; i++)
                {
                    if (highlightImages[i].image)
                    {
                        highlightImages[i].image.color = GetHighlightDefaultColor(i);
                    }
                }
            }
            if (trueShadows != null)
            {
                foreach (var shadow in trueShadows)
                {
                    if (shadow)
                    {
                        shadow.OffsetDistance = defaultShadowDistance;
                    }
                }
            }
            if (!textComponent)
                return;
            textComponent.color = currentTextDefaultColor;
            textComponent.fontStyle &= ~FontStyles.Underline;
        }

        /// <summary>
        /// colorGetter maps each image index to a target colour, and the getters above are passed
        /// in directly. Images that are null keep whatever tween slot they had.
        /// </summary>
        void TweenHighlightImagesTo(Func<int, Color> colorGetter, float duration)
        {
            if (!HasHighlightImages)
                return;

            if (highlightColorTweens == null || highlightColorTweens.Length != highlightImages.Length)
            {
                highlightColorTweens = new Tween[highlightImages.Length];
            }

            for (int i = 0; i < highlightImages.Length; i++)
            {
                if (highlightImages[i].image)
                {
                    highlightColorTweens[i]?.Kill();
                    highlightColorTweens[i] = highlightImages[i].image.DOColor(colorGetter(i), duration).SetUpdate(true).SetTarget(this);
                }
            }
        }

        void TweenShadowTo(float distance, float duration)
        {
            if (trueShadows == null || shadowTweens == null)
                return;
            for (int i = 0; i < trueShadows.Length; i++)
            {
                if (trueShadows[i])
                {
                    var shadow = trueShadows[i];
                    shadowTweens[i]?.Kill();
                    // The local shadow copy gives each closure its own TrueShadow, so the getter
                    // and setter always refer to that array element.
                    shadowTweens[i] = DOTween.To(() => shadow.OffsetDistance,
                        x => shadow.OffsetDistance = x,
                        distance, duration).SetUpdate(true).SetTarget(this);
                }
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // A null event, or a pointer moving no more than 0.1 pixels (0.01 squared), selects
            // silently. This covers a control arriving under a still cursor. Real movement selects
            // normally, and OnSelect plays the hover sound.
            if (eventData == null || eventData.delta.sqrMagnitude <= 0.01f)
            {
                SelectWithoutAudio(gameObject);
                return;
            }

            EventSystem.current?.SetSelectedGameObject(gameObject);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Exits with almost no pointer movement are ignored, so the selection stays when the
            // control moves away from a still cursor.
            if (!(eventData.delta.sqrMagnitude > 0.01f))
                return;

            EventSystem.current?.SetSelectedGameObject(null);
            OnDeselect(eventData);
        }

        public static void SelectWithoutAudio(GameObject target)
        {
            var eventSystem = EventSystem.current;
            if (!eventSystem)
                return;

            RunWithoutSelectionAudio(() => eventSystem.SetSelectedGameObject(target));
        }

        /// <summary>
        /// The try/finally keeps the counter balanced even when the action throws. Nesting works
        /// because each call adds one and removes one.
        /// </summary>
        public static void RunWithoutSelectionAudio(Action action)
        {
            if (action == null)
                return;

            selectionAudioSuppressionDepth++;
            try
            {
                action.Invoke();
            }
            finally
            {
                selectionAudioSuppressionDepth--;
            }
        }
        void OnClick()
        {
            PlayClickFeedback();
        }

        void PlayClickFeedback()
        {
            // The !this check covers a destroyed component that is still reachable through a
            // delegate. Non-interactable controls give no feedback or sound.
            if (!this || !isActiveAndEnabled || !IsSelectableInteractable())
                return;

            var config = POBButtonSelector.config;
            // Without a config only the click sound plays, since the tween durations come from the
            // config.
            if (!config)
            {
                var audioData = ConfigInitSingleton<AudioData>.Current;
                if (audioData)
                    BaseEvent<UIAudioEvent, AudioInfo>.Trigger(audioData.ButtonClickAudio);
                return;
            }
            if (scaleTransform)
            {
                // Jumps to ten percent above the selected scale, then eases back over half the
                // duration. For example, with Max 1.05 the scale snaps to 1.155 and shrinks back
                // to 1.05.
                scaleTransform.localScale = Vector3.one * currentScale.Max * 1.1f;
                scaleTween?.Kill();
                scaleTween = scaleTransform.DOScale(currentScale.Max, config.ButtonScaleDuration / 2).SetEase(Ease.Linear).SetUpdate(true).SetTarget(this);
            }
            if (highLightImage)
            {
                highlightColorTween?.Kill();
                highlightColorTween = highLightImage.DOColor(currentImageSelectedColor, config.ButtonScaleDuration).SetUpdate(true).SetTarget(this);
            }
            TweenHighlightImagesTo(GetHighlightSelectedColor, config.ButtonScaleDuration);
            if (textComponent)
            {
                textColorTween?.Kill();
                textColorTween = textComponent.DOColor(currentTextSelectedColor, config.ButtonScaleDuration / 2).SetEase(Ease.Linear).SetUpdate(true).SetTarget(this);
            }
            var audio = ConfigInitSingleton<AudioData>.Current;
            if (audio)
                BaseEvent<UIAudioEvent, AudioInfo>.Trigger(audio.ButtonClickAudio);
        }

        bool IsSelectableInteractable()
            => selectable && selectable.IsInteractable();

        public void OnPointerClick(PointerEventData eventData)
        {
            // When a Button is present its onClick already runs the feedback, so handling the
            // click here too would play it twice. Only left clicks count.
            if (button || eventData.button != PointerEventData.InputButton.Left)
                return;
            PlayClickFeedback();
        }

        public void OnSubmit(BaseEventData eventData)
        {
            if (button)
                return;
            PlayClickFeedback();
        }

        /// <summary>
        /// Side effects come first: the pointer notice, LastSelectedGameObject, global and local
        /// events, the arrow and the hover sound. Tweens follow only when a config exists, because
        /// their duration and ease come from it.
        /// </summary>
        public void OnSelect(BaseEventData eventData)
        {
            DescriptionText.NotifyTouchPointer(rectTransform, eventData);
            LastSelectedGameObject = gameObject;
            if (useSelectObject)
            {
                OnSelectedGlobal?.Invoke(rectTransform, true);
            }
            if (showSelectionArrow)
            {
                SelectionArrow.Show(rectTransform);
            }
            OnSelected?.Invoke();
            var audio = ConfigInitSingleton<AudioData>.Current;
            if (selectionAudioSuppressionDepth == 0 && audio)
            {
                BaseEvent<UIAudioEvent, AudioInfo>.Trigger(audio.ButtonHoverAudio);
            }
            var config = POBButtonSelector.config;
            if (!config)
                return;
            if (scaleTransform)
            {
                scaleTween?.Kill();
                scaleTween = scaleTransform.DOScale(currentScale.Max, config.ButtonScaleDuration).SetEase(config.ButtonEase).SetUpdate(true).SetTarget(this);
            }
            if (highLightImage)
            {
                highlightColorTween?.Kill();
                highlightColorTween = highLightImage.DOColor(currentImageSelectedColor, config.ButtonScaleDuration).SetUpdate(true).SetTarget(this);
            }
            TweenHighlightImagesTo(GetHighlightSelectedColor, config.ButtonScaleDuration);
            TweenShadowTo(selectedShadowDistance, config.ButtonScaleDuration);
            // Scale, image and shadow still animate when noTextEffect is set; only the underline,
            // the text colour and the advanced effect are skipped.
            if (!textComponent || noTextEffect)
                return;
            textComponent.fontStyle |= FontStyles.Underline;
            textColorTween?.Kill();
            textColorTween = textComponent.DOColor(currentTextSelectedColor, config.ButtonScaleDuration).SetEase(config.ButtonEase).SetUpdate(true).SetTarget(this);

            if (useAdvancedTextEffect)
            {
                PlayAdvancedTextEffect();
            }
        }

        /// <summary>
        /// Mirrors OnSelect. Without a config the default look is applied at once instead of
        /// tweened.
        /// </summary>
        public void OnDeselect(BaseEventData eventData)
        {
            if (useSelectObject)
            {
                OnSelectedGlobal?.Invoke(rectTransform, false);
            }
            if (showSelectionArrow)
            {
                SelectionArrow.Hide();
            }
            OnDeselected?.Invoke();
            var config = POBButtonSelector.config;
            if (!config)
            {
                ResetVisualState();
                if (useAdvancedTextEffect)
                {
                    StopAdvancedTextEffect();
                }
                return;
            }
            if (scaleTransform)
            {
                scaleTween?.Kill();
                scaleTween = scaleTransform.DOScale(currentScale.Min, config.ButtonScaleDuration).SetEase(config.ButtonEase).SetUpdate(true).SetTarget(this);
            }
            if (highLightImage)
            {
                highlightColorTween?.Kill();
                highlightColorTween = highLightImage.DOColor(currentImageDefaultColor, config.ButtonScaleDuration).SetUpdate(true).SetTarget(this);
            }
            TweenHighlightImagesTo(GetHighlightDefaultColor, config.ButtonScaleDuration);
            TweenShadowTo(defaultShadowDistance, config.ButtonScaleDuration);
            // Unlike OnSelect, noTextEffect is not checked here, so a text component that is
            // present is still restored to its default colour.
            if (!textComponent)
                return;
            textComponent.fontStyle &= ~FontStyles.Underline;
            textColorTween?.Kill();
            textColorTween = textComponent.DOColor(currentTextDefaultColor, config.ButtonScaleDuration).SetEase(config.ButtonEase).SetUpdate(true).SetTarget(this);

            if (useAdvancedTextEffect)
            {
                StopAdvancedTextEffect();
            }
        }

        /// <summary>
        /// Right and middle presses are ignored. The press look uses the config's click colours
        /// directly, even when custom colours are set.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            DescriptionText.NotifyTouchPointer(rectTransform, eventData);
            var config = POBButtonSelector.config;
            if (!config)
                return;
            if (scaleTransform && ShouldClickScale)
            {
                scaleTween?.Kill();
                // Grows to ten percent above the selected scale over half the duration. The later
                // select, deselect or click tween sets the final size.
                scaleTween = scaleTransform.DOScale(currentScale.Max * 1.1f, config.ButtonScaleDuration / 2).SetEase(Ease.Linear).SetUpdate(true).SetTarget(this);
            }
            if (highLightImage)
            {
                highlightColorTween?.Kill();
                highlightColorTween = highLightImage.DOColor(config.BGClickColor, config.ButtonScaleDuration).SetUpdate(true).SetTarget(this);
            }
            // Extra highlight images have no click colour of their own, so they move to their
            // selected colour on press.
            TweenHighlightImagesTo(GetHighlightSelectedColor, config.ButtonScaleDuration);
            if (textComponent)
            {
                textColorTween?.Kill();
                textColorTween = textComponent.DOColor(config.TextClickColor, config.ButtonScaleDuration / 2).SetEase(Ease.Linear).SetUpdate(true).SetTarget(this);
            }
        }
        public void OnMove(AxisEventData eventData)
        {
            // Runs only when navigation is None, the mode Awake forces for non-Explicit setups.
            // Explicit navigation is left to Unity.
            if (!selectable || selectable.navigation.mode != Navigation.Mode.None)
                return;
            if (ShouldDeferMove(eventData.moveDir))
                return;
            eventData.OnMove();
        }

        /// <summary>
        /// Any MonoBehaviour on this same GameObject that implements IPOBButtonMoveOverride can
        /// claim a direction and stop the move here. Components are fetched on every call, and
        /// children are not searched.
        /// </summary>
        bool ShouldDeferMove(MoveDirection moveDir)
        {
            var behaviours = GetComponents<MonoBehaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (behaviours[i] is IPOBButtonMoveOverride overrideHandler &&
                    overrideHandler.ShouldOverridePOBButtonMove(moveDir))
                {
                    return true;
                }
            }
            return false;
        }

        void PlayAdvancedTextEffect()
        {
            if (!textComponent) return;
            advancedTextTween?.Kill();
            advancedTextLoopTween?.Kill();
            textComponent.transform.localScale = Vector3.one;
            textComponent.characterSpacing = 0;
            advancedTextTween = DOTween.Sequence();
            // Pops the text to 1.1 scale over 0.3 seconds with an overshoot. The callback then
            // starts an endless bob of 4 units up and back, one second each way, measured from the
            // current anchored position.
            advancedTextTween.Append(textComponent.transform.DOScale(1.1f, 0.3f).SetEase(Ease.OutBack));
            advancedTextTween.AppendCallback(() =>
            {
                advancedTextLoopTween?.Kill();
                advancedTextLoopTween = textComponent.rectTransform.DOAnchorPosY(4f, 1).SetRelative(true).SetEase(Ease.InOutSine).SetLoops(-1, LoopType.Yoyo).SetUpdate(true).SetTarget(this);
            });
            // SetUpdate(true) on this and the other tweens lets them run while Time.timeScale is
            // zero, such as in a paused menu.
            advancedTextTween.SetUpdate(true).SetTarget(this);
        }

        void StopAdvancedTextEffect()
        {
            if (!textComponent) return;
            advancedTextTween?.Kill();
            advancedTextLoopTween?.Kill();
            textComponent.transform.localScale = Vector3.one;
            textComponent.characterSpacing = 0;
            // Puts the text back at anchored position zero rather than where it was before the bob
            // started.
            textComponent.rectTransform.anchoredPosition = Vector2.zero;
        }
    }
}
