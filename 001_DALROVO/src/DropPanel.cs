/*
 * A dropdown control that opens itself through the PanelManager when its button is clicked and
 * lists option buttons cloned from a prefab. It closes when a pointer press lands outside the
 * panel, its button and every interactable option. AddSelection wires each option to run its
 * action, optionally save a global value, show its text and close the panel. An option whose load
 * value equals its save value is marked selected when it is created. While open, the panel draws
 * above other UI and can switch option labels to a language-name font held through a disposable
 * lease, which is restored and released on exit or destroy.
 */
using System;
using Cysharp.Threading.Tasks;
using DALROVO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public class DropPanel : BasePanel
    {
        [SerializeField] private TMP_Text selectedText;
        [SerializeField] private Button selectionPrefab;
        [SerializeField] private Transform selectionContent;
        [SerializeField] private Button button;
        [SerializeField] private TMP_Text title;

        /// <summary>
        /// The panel's own Canvas with override sorting, so its sorting order can lift it above
        /// other UI on the "TopUI" layer while open.
        /// </summary>
        private Canvas canvas;
        private RectTransform dropPanelRect;
        private RectTransform buttonRect;
        /// <summary>
        /// Lease returned by RetainLanguageNameFont, held from OnEnter until OnExit or OnDestroy.
        /// </summary>
        private IDisposable languageNameFontLease;
        private bool useLanguageNameFontForSelections;
        /// <summary>
        /// Labels of options created by AddSelection that have a TMP_Text child, kept so their
        /// fonts can be swapped on enter and exit.
        /// </summary>
        private readonly System.Collections.Generic.List<TMP_Text> selectionTexts = new System.Collections.Generic.List<TMP_Text>();

        protected override UniTask OnInitAsync()
        {
            dropPanelRect = transform as RectTransform;
            // Stays null without a button; ContainsScreenPoint treats a null rect as not
            // containing the point.
            buttonRect = button ? button.transform as RectTransform : null;

            // GetOrAddComponent reuses an existing Canvas, so initialising twice does not stack
            // canvases.
            if (!canvas)
            {
                canvas = gameObject.GetOrAddComponent<Canvas>();
                canvas.overrideSorting = true;
                canvas.sortingLayerName = "TopUI";
                canvas.sortingOrder = 0;
            }

            button.onClick.AddListener(OpenDropPanel);
            return base.OnInitAsync();
        }

        protected override void OnDestroy()
        {
            // Fonts are put back before the lease is disposed, in the same order OnExit uses.
            RestoreCurrentLanguageFontForSelections();
            ReleaseLanguageNameFontLease();
            button.onClick.RemoveListener(OpenDropPanel);
            base.OnDestroy();
        }


        public override void OnEnter()
        {
            POBButtonSelector.LastSelectedGameObject = lastSelected;
            base.OnEnter();
            // Order 99 while open and 0 after exit; ignoreParentGroups stops a parent
            // CanvasGroup's alpha and interactable settings from applying to the open list.
            canvas.sortingOrder = 99;
            canvasGroup.ignoreParentGroups = true;
            ApplyLanguageNameFontForSelections();
        }

        public override void OnExit()
        {
            RestoreCurrentLanguageFontForSelections();
            ReleaseLanguageNameFontLease();
            base.OnExit();
            canvas.sortingOrder = 0;
            canvasGroup.ignoreParentGroups = false;
        }

        public void UpdateTitle(string text)
        {
            title.text = text;
        }

        public void UpdateSelected(string text)
        {
            selectedText.text = text;
        }

        public void SetInteractable(bool value)
        {
            button.interactable = value;
        }

        /// <summary>
        /// Only takes effect if called before OnEnter, because the flag is read only when fonts are
        /// applied or restored.
        /// </summary>
        public void UseLanguageNameFontForSelections()
        {
            useLanguageNameFontForSelections = true;
        }

        private void LateUpdate()
        {
            // Outside-press dismissal runs only while this panel is the current one.
            if (PanelManager.CurrentPanel != this)
            {
                return;
            }

            if (!TryGetPointerDownPosition(out Vector2 position))
            {
                return;
            }

            if (ContainsScreenPoint(dropPanelRect, position))
            {
                return;
            }

            if (ContainsScreenPoint(buttonRect, position))
            {
                return;
            }

            // Presses on options leave the panel open here; the option's own click listener closes
            // it.
            if (ContainsSelectionScreenPoint(position))
            {
                return;
            }

            PanelManager.Instance.ClosePanel();
        }

        private static bool TryGetPointerDownPosition(out Vector2 position)
        {
            // A left mouse press is checked before touch, and only touch 0 in its Began phase
            // counts, so a held finger does not trigger again on later frames.
            if (Input.GetMouseButtonDown(0))
            {
                position = Input.mousePosition;
                return true;
            }

            if (Input.touchCount > 0)
            {
                var touch = Input.GetTouch(0);
                if (touch.phase == TouchPhase.Began)
                {
                    position = touch.position;
                    return true;
                }
            }

            position = default;
            return false;
        }

        private static bool ContainsScreenPoint(RectTransform rect, Vector2 position)
        {
            if (!rect)
            {
                return false;
            }

            // For overlay canvases the camera must be null when passed to
            // RectangleContainsScreenPoint; other modes use the canvas's world camera.
            var eventCamera = rect.GetComponentInParent<Canvas>();
            var camera = eventCamera && eventCamera.renderMode != RenderMode.ScreenSpaceOverlay
                ? eventCamera.worldCamera
                : null;

            return RectTransformUtility.RectangleContainsScreenPoint(rect, position, camera);
        }

        private bool ContainsSelectionScreenPoint(Vector2 position)
        {
            if (!selectionContent)
            {
                return false;
            }

            // Inactive options are excluded, and disabled ones are skipped below, so pressing a
            // disabled option closes the panel.
            var selections = selectionContent.GetComponentsInChildren<Button>(false);
            foreach (var selection in selections)
            {
                if (!selection || !selection.interactable)
                {
                    continue;
                }

                if (ContainsScreenPoint(selection.transform as RectTransform, position))
                {
                    return true;
                }
            }

            return false;
        }

        public Button AddSelection(Action action, string loadValue, string saveKey, string saveValue, string selectText,bool local = false, bool invokeOnLoad = true, bool saveGlobal = true)
        {
            Button selection = Instantiate(selectionPrefab, selectionContent);
            LocalizedUIFontManager.ApplyTo(selection.gameObject);
            // On click: remember the option, run the action, optionally save, show its text, then
            // close.
            selection.onClick.AddListener(() =>
            {
                lastSelected = selection.gameObject;
                action.Invoke();
                if (saveGlobal)
                    ES3Compat.SaveGlobal(saveKey, saveValue);
                UpdateSelected(local ? POBUtilities.LocalizationUtilities.GetText(BasePanel.textConfig.UIContent, selectText) : selectText);
                PanelManager.Instance.ClosePanel();
            });
            string displayText = local ? POBUtilities.LocalizationUtilities.GetText(BasePanel.textConfig.UIContent, selectText) : selectText;
            // For example, loadValue "en" and saveValue "en" mark this option selected at
            // creation. If several options match, the last one added decides the shown text and
            // lastSelected.
            if (loadValue == saveValue)
            {
                lastSelected = selection.gameObject;
                UpdateSelected(displayText);
                if (invokeOnLoad)
                    action.Invoke();
            }

            // This local shadows the field; it is the option's own label, not the panel's
            // selected-text display.
            TMP_Text selectedText = selection.GetComponentInChildren<TMP_Text>();
            if (selectedText)
            {
                selectedText.text = displayText;
                selectionTexts.Add(selectedText);
            }

            return selection;
        }

        private void OpenDropPanel()
        {
            PanelManager.Instance.OpenPanel(this);
        }

        private void ApplyLanguageNameFontForSelections()
        {
            if (!useLanguageNameFontForSelections)
            {
                return;
            }

            // Any earlier lease is released first, so repeated OnEnter calls hold at most one.
            ReleaseLanguageNameFontLease();
            languageNameFontLease = LocalizedUIFontManager.RetainLanguageNameFont();
            foreach (var text in selectionTexts)
            {
                // SetAllDirty runs only when the font was actually applied, forcing the label to
                // rebuild with the new font.
                if (LocalizedUIFontManager.ApplyLanguageNameFontToText(text))
                {
                    text.SetAllDirty();
                }
            }
        }

        private void RestoreCurrentLanguageFontForSelections()
        {
            if (!useLanguageNameFontForSelections)
            {
                return;
            }

            foreach (var text in selectionTexts)
            {
                if (LocalizedUIFontManager.ApplyCurrentLanguageFontToText(text))
                {
                    text.SetAllDirty();
                }
            }
        }

        private void ReleaseLanguageNameFontLease()
        {
            languageNameFontLease?.Dispose();
            languageNameFontLease = null;
        }
    }
}
