/*
 * Builds a feedback form panel with contact and description fields, optional screenshot slots and
 * a send button. Start wires the listeners once and hides the screenshot slots and label on Steam
 * Deck. OnEnter resets the labels, picked paths and slot previews each time the panel opens.
 * Picking a screenshot records that slot's file path and shows a preview shaped like the image;
 * sending packs both texts and every recorded path into one payload submitted from a coroutine.
 * The isSending flag and the disabled send button block repeat sends until the coroutine's finally
 * block restores them.
 */
using DALROVO.POBUtilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TALVOLIX.Analytics;
using TelnoLio.Feedback;
using Object = UnityEngine.Object;

namespace DALROVO
{
    public class BugReportPanel : BasePanel
    {
        [SerializeField] private TMP_InputField contactAddressInput;
        [SerializeField] private TMP_InputField feedbackInput;
        [SerializeField] private Button sendButton;
        [SerializeField] private TextMeshProUGUI contactAddressText;
        [SerializeField] private TextMeshProUGUI feedbackText;
        [SerializeField] private TextMeshProUGUI screenshotText;
        [SerializeField] private Dictionary<Button, RawImage> scButtons;
        [SerializeField] private Texture defaultSprite;
        /// <summary>
        /// Maps each screenshot slot button to the file picked for it, so picking again for a slot
        /// overwrites its entry and each slot adds at most one attachment. Cleared on every
        /// OnEnter.
        /// </summary>
        private readonly Dictionary<Button, string> chosenPaths = new();
        private FeedbackSubmissionController submissionController;
        /// <summary>
        /// True from the send click until the submission coroutine finishes, including when it
        /// throws.
        /// </summary>
        private bool isSending;

        private void Start()
        {
            // Returning here skips all listener wiring, the screenshot buttons included.
            if (!sendButton)
            {
                Debug.LogError("[BugReportPanel] sendButton is not assigned.");
                return;
            }

            submissionController = new FeedbackSubmissionController(null);

            bool isSteamDeck = PlatformServiceFactory.Instance.IsSteamDeck;
            bool shouldEnableScreenshotPicker = ShouldEnableScreenshotPicker(isSteamDeck);
            if (screenshotText)
            {
                screenshotText.gameObject.SetActive(shouldEnableScreenshotPicker);
            }
            // Each listener captures its own button so OnPickScreenshot knows which slot to fill.
            foreach (var kvp in scButtons)
            {
                if (!kvp.Key)
                {
                    Debug.LogWarning("[BugReportPanel] Found null screenshot button binding.");
                    continue;
                }

                kvp.Key.gameObject.SetActive(shouldEnableScreenshotPicker);
                if (shouldEnableScreenshotPicker)
                {
                    kvp.Key.onClick.AddListener(() => OnPickScreenshot(kvp.Key));
                }
            }

            sendButton.onClick.AddListener(OnSendClicked);
        }

        /// <summary>
        /// The screenshot picker is shown on every platform except Steam Deck.
        /// </summary>
        private static bool ShouldEnableScreenshotPicker(bool isSteamDeck)
        {
            return !isSteamDeck;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (sendButton)
            {
                sendButton.onClick.RemoveListener(OnSendClicked);
            }
            foreach (var kvp in scButtons)
            {
                if (kvp.Key)
                {
                    // RemoveAllListeners also clears the picker lambdas, which can't be removed
                    // one by one because no reference to them is kept.
                    kvp.Key.onClick.RemoveAllListeners();
                }
            }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            contactAddressText.text = LocalizationUtilities.GetText(textConfig.UIContent, "ContactAddress");
            feedbackText.text = LocalizationUtilities.GetText(textConfig.UIContent, "FeedbackInfo");
            screenshotText.text = LocalizationUtilities.GetText(textConfig.UIContent, "Screenshot");
            chosenPaths.Clear();
            foreach (var kvp in scButtons)
            {
                // Squares the preview to its width, undoing the height a previous pick set; for
                // example, a 200-wide slot left at 200x112.5 returns to 200x200.
                float size = kvp.Value.rectTransform.sizeDelta.x;
                kvp.Value.rectTransform.sizeDelta = new Vector2(size, size);
                kvp.Value.texture = defaultSprite;
            }
        }

        private void OnSendClicked()
        {
            if (isSending)
            {
                return;
            }

            // Set before the coroutine starts, so a second click in the same frame returns early.
            isSending = true;
            if (sendButton)
            {
                sendButton.interactable = false;
            }

            FeedbackFormData payload = new FeedbackFormData
            {
                Description = feedbackInput.text,
                Contact = contactAddressInput.text,
                Attachments = chosenPaths.Values.ToArray()
            };
            POBAnalytics.StartCoroutine(SendBugReportCoroutine(payload));
        }

        private IEnumerator SendBugReportCoroutine(FeedbackFormData data)
        {
            bool acceptedLocally = false;
            try
            {
                // Recreates the controller if Start returned early before creating it.
                if (submissionController == null)
                {
                    submissionController = new FeedbackSubmissionController(null);
                }

                // acceptedLocally stays false unless the callback reports acceptance, and in that
                // case the panel stays open.
                yield return submissionController.Submit(data, (FeedbackSubmissionResult result) =>
                {
                    acceptedLocally = result.AcceptedLocally;
                });

                if (acceptedLocally)
                {
                    CloseCurrentPanel();
                }
            }
            finally
            {
                // Runs whether Submit completes or throws, so the send button is re-enabled either
                // way.
                if (sendButton)
                {
                    sendButton.interactable = true;
                }

                isSending = false;
            }
        }
        private void OnPickScreenshot(Button senderButton)
        {
            try
            {
                var filters = new[]
                {
                    new SFB.ExtensionFilter("Image", new[] {"png","jpg","jpeg"})
                };

                // Opens a single-selection dialog limited to png, jpg and jpeg. Cancelling gives
                // an empty array or an empty first entry, which is handled below.
                var paths = SFB.StandaloneFileBrowser.OpenFilePanel("Select", "", filters, false);

                if (paths.Length == 0 || string.IsNullOrEmpty(paths[0]))
                {
                    return;
                }
                string filePath = paths[0];
                if (!File.Exists(filePath))
                {
                    return;
                }
                // Ignores buttons that are not registered as screenshot slots.
                if (!scButtons.TryGetValue(senderButton, out var img))
                {
                    return;
                }
                chosenPaths[senderButton] = filePath;
                // The 2x2 size is only initial, because LoadImage resizes the texture to the
                // decoded image.
                var tex = new Texture2D(2, 2);
                tex.LoadImage(File.ReadAllBytes(filePath));
                img.texture = tex;
                // Height follows the image's aspect ratio: a 1920x1080 image gives a ratio of
                // about 1.78, so a 200-wide slot becomes 200x112.5.
                float imageRatio = (float)tex.width / tex.height;
                float size = img.rectTransform.sizeDelta.x;
                img.rectTransform.sizeDelta = new Vector2(size, size / imageRatio);
            }
            catch (Exception e)
            {
                // Logs only the exception type, without its message or the file path.
                Debug.LogError($"[BugReportPanel] Screenshot pick failed: {e.GetType().Name}");
            }
        }
    }
}
