/*
 * Start menu panel. Init builds the button lookups, starts the panel fully black with its content
 * invisible, and validates the save, locking the current slot against writes if validation throws.
 * OnEnter attaches the stored button listeners, reveals the menu, runs a series of independent
 * best-effort setup steps, may open the version notes and queues background warmup; OnExit removes
 * the same listeners, so the two must pair. Version notes appear either as one combined text or as
 * one button per version with a highlight that moves to the chosen one. Starting a game first
 * makes sure the save slot panel is registered, then opens it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using PixelCrushers;
using PixelCrushers.DialogueSystem;
using DG.Tweening;
using MoreMountains.Feedbacks;
using TMPro;
using Cysharp.Threading.Tasks;
using DALROVO.POBUtilities;
using UnityEngine.Events;

namespace DALROVO
{
    public class StartPanel : BasePanel
    {
        /// <summary>
        /// One version key taken from a field name of the version text table; the key is both the
        /// button label and the lookup for its description.
        /// </summary>
        private readonly struct VersionEntry
        {
            public VersionEntry(string key)
            {
                Key = key;
            }

            public string Key { get; }
        }

        /// <summary>
        /// Keeps each instantiated version button and its label so they can be relabeled or
        /// destroyed later.
        /// </summary>
        private readonly struct VersionButtonEntry
        {
            public VersionButtonEntry(Transform transform, TextMeshProUGUI label)
            {
                Transform = transform;
                Label = label;
            }

            public Transform Transform { get; }
            public TextMeshProUGUI Label { get; }
        }

        /// <summary>
        /// Child object looked up under each version button; only the first button built has it
        /// shown.
        /// </summary>
        private const string LatestVersionIconName = "LatestIcon";

        [SerializeField] private CanvasGroup mainContent;
        [SerializeField] private Image mask;


        /// <summary>
        /// Keys not found here are skipped by RegisterButtonAction, so that button gets no click
        /// handler and no localized text.
        /// </summary>
        [SerializeField] Dictionary<string, Button> buttons = new();
        private readonly Dictionary<string, TMP_Text> buttonTexts = new();
        /// <summary>
        /// Delegates are stored per Button so OnExit removes the exact instances OnEnter added; a
        /// freshly created lambda would not match and would stay attached.
        /// </summary>
        private readonly Dictionary<Button, UnityAction> buttonActions = new();

        [SerializeField] BasePanel versionPanel;
        [SerializeField] TextMeshProUGUI verSionText;
        [SerializeField] private ScrollRect versionScrollRect;
        [SerializeField] private RectTransform versionContent;
        [SerializeField] private GameObject versionButtonPrefab;
        [SerializeField] private Transform versionSelectionObject;
        [SerializeField][FormerlySerializedAs("localizionText")] TextMeshProUGUI localizationText;

        private readonly List<VersionEntry> versionEntries = new();
        private readonly Dictionary<string, VersionButtonEntry> versionButtons = new();
        /// <summary>
        /// Original parent of the highlight, captured at init so the highlight can be moved back
        /// before the buttons it sits under are destroyed.
        /// </summary>
        private Transform versionSelectionRoot;
        private string selectedVersionKey;
        /// <summary>
        /// Blocks a second StartGame while one is pending; cleared in OnEnter, OnResume and when
        /// preparing the slot panel fails.
        /// </summary>
        bool startingGame;

        static POBAssetsData assets => ConfigInitSingleton<POBAssetsData>.Current;

        protected override async UniTask OnInitAsync()
        {
            // The button lookups must exist before OnEnter walks buttonActions.
            InitDictionaries();
            versionSelectionRoot = versionSelectionObject ? versionSelectionObject.parent : null;
            // The panel opens as solid black with the menu content invisible; OnEnter clears the
            // mask and shows the content.
            mask.color = Color.black;
            canvasGroup.alpha = 1;
            mainContent.alpha = 0;
            LoadInit();

            await base.OnInitAsync();
        }

        private void LoadInit()
        {
            // If validation throws, the current slot is marked ReadOnlyIntegrityFailure through
            // SlotWriteGuard, the error is logged, and initialization carries on.
            try
            {
                // Startup validation must never destructively rewrite a slot.
                SaveUtilities.InitVersionAndValidateSave();
            }
            catch (Exception ex)
            {
                SlotWriteGuard.Protect(
                    SaveUtilities.CurrentSlotIndex,
                    SlotWriteBlockReason.ReadOnlyIntegrityFailure,
                    "Startup save validation failed: " + ex.Message);
                Debug.LogError($"[StartPanel] Save validation failed; original slot preserved: {ex}");
            }
        }

        void InitDictionaries()
        {
            RegisterButtonAction("Start", StartGame);
            RegisterButtonAction("Settings", OpenSettings);
            RegisterButtonAction("Roadmap", OpenIdleMode);
            // Exit does not quit directly: it opens the confirm panel with the "ExitGame" key and
            // HandleQuitGame as its callback.
            RegisterButtonAction("Exit", () =>
            {
                OpenConfirmPanel.Trigger(("ExitGame", new UnityAction(HandleQuitGame)));
            });
            RegisterButtonAction("Version", Version);
            RegisterButtonAction("Bug", BugReport);

            // Text lookups include inactive children; a button with no TMP_Text child is left out
            // of UpdateText.
            foreach (var kvp in buttons)
            {
                var tmp = kvp.Value.GetComponentInChildren<TMP_Text>(true);
                if (tmp != null) buttonTexts[kvp.Key] = tmp;
            }
        }
        void RegisterButtonAction(string key, UnityAction action)
        {
            if (buttons.TryGetValue(key, out var btn))
            {
                buttonActions[btn] = action;
            }
        }

        public override void OnEnter()
        {
            startingGame = false;
            // AddListener does not deduplicate, so entering twice without an OnExit in between
            // would make each click fire twice.
            foreach (var kvp in buttonActions)
                kvp.Key.onClick.AddListener(kvp.Value);
            base.OnEnter();

            mask.color = Color.clear;
            mainContent.alpha = 1f;
            SetCanvas(mainContent, true);
            // Each step is wrapped on its own, so one throwing step, such as a missing singleton,
            // logs a warning and the rest still run.
            RunOptionalMenuStep(() => ConfigLoadSingleton<LoadAssets>.Current.SetAllFeatureActive(false));
            RunOptionalMenuStep(DialogueManager.StopAllConversations);
            RunOptionalMenuStep(POBAlert.ClearAll);
            RunOptionalMenuStep(() => MonoSingleton<POBHUDManager>.Instance?.SetHUDVisible(false));
            RunOptionalMenuStep(() => PersistentSingleton<POBSceneManager>.Instance.ChangeToStartScene());
            RunOptionalMenuStep(() => PersistentSingleton<AudioManager>.Instance.PlayMusic(LevelType.StartScene, RoomType.StartRoom));
            RunOptionalMenuStep(() => PersistentSingleton<AudioManager>.Instance.PlayNormalLowPass());
            RunOptionalMenuStep(UpdateText);
            // The version notes open automatically only when a new version is flagged and startup
            // was not degraded.
            if (!POBAssets.MenuStartupDegraded && POBAssets.NewVersionAvailable)
            {
                RunOptionalMenuStep(Version);
            }
            // Fire-and-forget: OnEnter returns before the deferred configs load.
            QueueMenuIdleWarmupAsync().Forget();
        }

        static void RunOptionalMenuStep(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[StartPanel] Optional menu initialization skipped: {ex}");
            }
        }

        /// <summary>
        /// Loads the deferred startup configs first. If that throws, or UIPanelConfig is null,
        /// nothing is queued. Otherwise it enqueues the menu idle warmup requests under the
        /// "MenuIdleWarmup" label and starts warming run-start data.
        /// </summary>
        static async UniTaskVoid QueueMenuIdleWarmupAsync()
        {
            try
            {
                await POBAssets.LoadDeferredStartupConfigsAsync();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[StartPanel] Menu idle warmup skipped, deferred configs failed: {ex.Message}");
                return;
            }

            var uiPanelConfig = ConfigInitSingleton<UIPanelConfig>.Current;
            if (uiPanelConfig == null)
            {
                return;
            }

            PanelWarmupScheduler.EnqueueMany(
                uiPanelConfig.GetMenuIdleWarmupRequests(),
                "MenuIdleWarmup");
            POBAssets.WarmRunStartDataInBackground();
        }

        public override void OnExit()
        {
            // These are the same stored delegates added in OnEnter, so each one is actually
            // removed.
            foreach (var kvp in buttonActions)
                kvp.Key.onClick.RemoveListener(kvp.Value);
            base.OnExit();
        }

        public override void OnResume()
        {
            // StartGameAsync and OpenIdleMode hide the content and leave it hidden, so resuming
            // clears the start guard and shows it again.
            startingGame = false;
            base.OnResume();
            mainContent.alpha = 1;
            SetCanvas(mainContent, true);
            UpdateText();
        }

        void UpdateText()
        {
            foreach (var kvp in buttonTexts)
            {
                // The Roadmap button uses the "IdleMode" text key, matching the idle mode panel it
                // opens; every other button uses its dictionary key as the localization key.
                string name = kvp.Key == "Roadmap" ? "IdleMode" : kvp.Key;
                kvp.Value.text = LocalizationUtilities.GetText(textConfig.UIContent, name);
            }
            localizationText.SetText(LocalizationUtilities.GetText(textConfig.UIContent, "LocalizationText"));
        }

        void BugReport()
        {
            MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(POBPanelKey.BugReportPanel);
        }

        void StartGame()
        {
            // In degraded startup, the click only shows an alert and leaves startingGame
            // untouched.
            if (POBAssets.MenuStartupDegraded)
            {
                LocalizationUtilities.ShowAlertFromUITable("SaveOperationFailed");
                return;
            }

            if (startingGame)
            {
                return;
            }

            startingGame = true;
            StartGameAsync().Forget();
        }

        async UniTaskVoid StartGameAsync()
        {
            // Content stays hidden while registration is awaited. It is restored only on failure
            // and stays hidden once the slot panel opens.
            SetCanvas(mainContent, false);
            try
            {
                bool slotPanelReady = await MonoSingleton<PanelManager>.Instance
                    .EnsureRegisteredPanelAsync(POBPanelKey.SaveSlotPanel);
                if (!slotPanelReady)
                {
                    // A false result is turned into an exception so it shares the catch path: log,
                    // clear startingGame, show the content again.
                    throw new InvalidOperationException("[StartPanel] SaveSlotPanel could not be registered.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[StartPanel] Failed to prepare save slot panel: {ex.Message}\n{ex.StackTrace}");
                startingGame = false;
                SetCanvas(mainContent, true);
                return;
            }

            MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(POBPanelKey.SaveSlotPanel);
        }

        void OpenIdleMode()
        {
            SetCanvas(mainContent, false);
            MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(POBPanelKey.IdleModePanel);
        }

        void OpenSettings()
        {
            MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(POBPanelKey.SettingPanel);
        }

        /// <summary>
        /// Opens the version panel and reloads the entries, then takes one of three paths: no
        /// entries clears the text and buttons; a list UI that is not fully assigned gets one
        /// combined text; otherwise it builds buttons, selects the first entry and scrolls to the
        /// top, where a verticalNormalizedPosition of 1 is the top.
        /// </summary>
        void Version()
        {
            MonoSingleton<PanelManager>.Instance.OpenPanel(versionPanel, true);
            RefreshVersionEntries();

            if (versionEntries.Count == 0)
            {
                verSionText.SetText(string.Empty);
                ClearVersionButtons();
                return;
            }

            if (!HasVersionListConfigured())
            {
                RenderAllVersionText();
                return;
            }

            BuildVersionButtons();
            // Forced because selectedVersionKey may still hold this key from an earlier opening,
            // which would otherwise return early and leave the text unset after the rebuild.
            SelectVersion(versionEntries[0].Key, true);

            if (versionScrollRect)
            {
                versionScrollRect.StopMovement();
                versionScrollRect.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Entries follow the enumeration order of the table's fields, and blank field names are
        /// skipped; the first entry is the one later shown as latest and selected by default.
        /// </summary>
        void RefreshVersionEntries()
        {
            versionEntries.Clear();

            if (textConfig.VersionTable == null)
            {
                return;
            }

            foreach (KeyValuePair<int, TextTableField> field in textConfig.VersionTable.fields)
            {
                string key = textConfig.VersionTable.GetFieldName(field.Key);
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                versionEntries.Add(new VersionEntry(key));
            }
        }

        bool HasVersionListConfigured()
        {
            // All three references must be assigned for the button list; otherwise the combined
            // text is used.
            return versionScrollRect && versionContent && versionButtonPrefab;
        }

        /// <summary>
        /// Every entry is followed by a blank-line gap; two entries A and B give
        /// "A\n\nA-desc\n\nB\n\nB-desc\n\n" before colouring.
        /// </summary>
        void RenderAllVersionText()
        {
            verSionText.SetText(string.Empty);
            foreach (var entry in versionEntries)
            {
                verSionText.text += BuildVersionText(entry.Key);
                verSionText.text += "\n\n";
            }
        }

        /// <summary>
        /// The key is coloured with CurrentColor, followed by the table text for that key in
        /// DesColor.
        /// </summary>
        string BuildVersionText(string key)
        {
            return StringUtilities.StringColor(key, textConfig.CurrentColor) +
                   "\n\n" +
                   StringUtilities.StringColor(textConfig.VersionTable, key, textConfig.DesColor);
        }

        void ClearVersionButtons()
        {
            // The highlight may be parented under a button about to be destroyed, so it is moved
            // out first or it would be destroyed along with it.
            ResetVersionSelectionObject();

            foreach (var button in versionButtons.Values)
            {
                if (button.Transform)
                {
                    Destroy(button.Transform.gameObject);
                }
            }

            versionButtons.Clear();
            if (versionButtonPrefab)
            {
                versionButtonPrefab.SetActive(false);
            }
        }

        void ResetVersionSelectionObject()
        {
            if (!versionSelectionObject)
            {
                return;
            }

            // The parent falls back from the original parent, to versionContent, to this panel's
            // own transform; passing false keeps its local position and scale values.
            Transform parent = versionSelectionRoot
                ? versionSelectionRoot
                : versionContent
                    ? versionContent
                    : transform;
            versionSelectionObject.SetParent(parent, false);
            versionSelectionObject.gameObject.SetActive(false);
        }

        void BuildVersionButtons()
        {
            ClearVersionButtons();

            if (!versionContent || !versionButtonPrefab)
            {
                return;
            }

            // The template stays hidden so that only the clones appear in the list.
            versionButtonPrefab.SetActive(false);

            foreach (var entry in versionEntries)
            {
                var button = Instantiate(versionButtonPrefab, versionContent);
                button.name = versionButtonPrefab.name + "_" + entry.Key;
                button.SetActive(true);
                // versionButtons grows only at the end of each iteration, so the count is 0 only
                // for the first clone, which gets the latest icon.
                SetVersionLatestIcon(button, versionButtons.Count == 0);

                // Navigation is configured for each clone's button before its click handler is
                // attached.
                var unityButton = ResolveVersionButton(button);
                RuntimeGeometryNavigationUtility.Configure(unityButton);
                if (unityButton)
                {
                    // A per-entry local is captured so each click selects its own key.
                    string capturedKey = entry.Key;
                    unityButton.onClick.AddListener(() => SelectVersion(capturedKey));
                }

                var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
                if (label)
                {
                    label.SetText(entry.Key);
                }

                versionButtons[entry.Key] = new VersionButtonEntry(button.transform, label);
            }
        }

        /// <summary>
        /// Looks for a Button on the root, then on any child including inactive ones, and otherwise
        /// adds one to the root, so a non-null object always yields a Button.
        /// </summary>
        static Button ResolveVersionButton(GameObject buttonObject)
        {
            if (!buttonObject)
            {
                return null;
            }

            var unityButton = buttonObject.GetComponent<Button>();
            if (!unityButton)
            {
                unityButton = buttonObject.GetComponentInChildren<Button>(true);
            }

            return unityButton ? unityButton : buttonObject.AddComponent<Button>();
        }

        static void SetVersionLatestIcon(GameObject buttonObject, bool isLatest)
        {
            if (!buttonObject)
            {
                return;
            }

            // A button without the icon child is left as is.
            Transform icon = buttonObject.transform.Find(LatestVersionIconName);
            if (icon)
            {
                icon.gameObject.SetActive(isLatest);
            }
        }

        /// <summary>
        /// With no entries it clears the text and hides the highlight. The same key without force
        /// does nothing. An unknown key falls back to the first entry. Otherwise it sets the text,
        /// relabels the buttons, moves the highlight and selects the button for navigation.
        /// </summary>
        void SelectVersion(string key, bool force = false)
        {
            if (versionEntries.Count == 0)
            {
                verSionText.SetText(string.Empty);
                ResetVersionSelectionObject();
                return;
            }

            if (!force && string.Equals(selectedVersionKey, key, StringComparison.Ordinal))
            {
                return;
            }

            if (!TryGetVersionEntry(key, out var entry))
            {
                entry = versionEntries[0];
            }

            selectedVersionKey = entry.Key;
            verSionText.SetText(BuildVersionText(entry.Key));
            RefreshVersionButtonTexts();

            if (versionButtons.TryGetValue(entry.Key, out var buttonEntry))
            {
                MoveVersionSelection(buttonEntry.Transform, 1);
                // Prefers a Selectable on the button's own root, otherwise the first one among its
                // children, including inactive ones.
                var selectable = buttonEntry.Transform.TryGetComponent(out Selectable ownSelectable) ? ownSelectable
                                 : buttonEntry.Transform.GetComponentInChildren<Selectable>(true);
                selectable?.Select();
            }
        }

        bool TryGetVersionEntry(string key, out VersionEntry entry)
        {
            foreach (var versionEntry in versionEntries)
            {
                if (string.Equals(versionEntry.Key, key, StringComparison.Ordinal))
                {
                    entry = versionEntry;
                    return true;
                }
            }

            entry = default;
            return false;
        }

        void RefreshVersionButtonTexts()
        {
            foreach (var entry in versionEntries)
            {
                if (versionButtons.TryGetValue(entry.Key, out var button) && button.Label)
                {
                    button.Label.SetText(entry.Key);
                }
            }
        }

        /// <summary>
        /// The highlight must be a RectTransform. Running tweens are killed first so an earlier
        /// pop-in does not fight the new one. The highlight is reparented with local values kept,
        /// and its sibling index is clamped to at least 0; the default 1 places it right after the
        /// first child. It is then centred and scaled from 0 to 1 over 0.2 s with OutBack on
        /// unscaled time, so it still animates while timeScale is 0.
        /// </summary>
        void MoveVersionSelection(Transform target, int siblingIndex = 1)
        {
            if (!versionSelectionObject || target == null)
            {
                return;
            }

            if (versionSelectionObject is not RectTransform selectionRect)
            {
                return;
            }

            versionSelectionObject.gameObject.SetActive(true);
            selectionRect.DOKill();

            selectionRect.SetParent(target, false);
            selectionRect.SetSiblingIndex(Mathf.Max(0, siblingIndex));
            selectionRect.anchoredPosition = Vector2.zero;

            selectionRect.localScale = Vector3.zero;
            selectionRect.DOScale(Vector3.one, .2f).SetEase(Ease.OutBack)
                .SetUpdate(true);

        }
        void HandleQuitGame()
        {
            // Sounds are stopped first; in the Unity editor Application.Quit has no effect, so
            // only this step is seen there.
            AudioManager.Manager.StopAllSounds();
            Application.Quit();
        }
    }
}
