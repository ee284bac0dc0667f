/*
 * Shows the part blueprints saved in the player profile that are not already in an incubation
 * slot, lets the player pick one, starts manufacturing it in one configured slot, and completes
 * that slot once it is ready. The panel builds or repairs its own UI hierarchy at runtime.
 * EnsureRuntimeLayout creates any missing child by path and applies fixed layout values, then
 * AutoWirePanelReferences fills empty serialized fields from those same paths. Refresh is the
 * central path: it loads the profile, normalizes it and saves it if that changed anything,
 * rebuilds the blueprint rows, and updates the slot texts and button states. The start, complete
 * and row-click handlers each set state and then call Refresh, so the display is redrawn from a
 * freshly loaded profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// Overrides the BasePanel hooks to add button listeners on init, refresh its content on enter,
    /// and remove those listeners on destroy.
    /// </summary>
    public class DroneIncubationPanel : BasePanel
    {
        /// <summary>
        /// Sizes are in UI units. The list (420 wide) and the slot panel (460 wide) sit in opposite
        /// top corners of the 960-wide content, leaving 80 between them. Body 420 plus actions 72
        /// is 492, which fits inside the 560 height.
        /// </summary>
        private const float PanelWidth = 960f;
        private const float PanelHeight = 560f;
        private const float BlueprintListWidth = 420f;
        private const float SlotPanelWidth = 460f;
        private const float BodyHeight = 420f;
        private const float ActionsHeight = 72f;
        private const float SectionGap = 32f;
        private const float BlueprintRowHeight = 48f;
        /// <summary>
        /// Paths are relative to the panel root and serve both to find existing objects and to
        /// create missing ones through GetOrCreatePath, so changing one moves both lookups.
        /// CloseButton hangs directly under the root, outside MainContent.
        /// </summary>
        private const string LabelName = "Label";
        private const string MainContentName = "MainContent";
        private const string BlueprintListContentPath = MainContentName + "/BlueprintList/Viewport/Content";
        private const string SlotStatusPath = MainContentName + "/SlotPanel/SlotStatusText";
        private const string ProgressPath = MainContentName + "/SlotPanel/ProgressText";
        private const string ResultPath = MainContentName + "/SlotPanel/ResultText";
        private const string EmptyPath = MainContentName + "/BlueprintList/EmptyText";
        private const string StartButtonPath = MainContentName + "/Actions/StartButton";
        private const string HatchButtonPath = MainContentName + "/Actions/HatchButton";
        private const string RefreshButtonPath = MainContentName + "/Actions/RefreshButton";
        private const string CloseButtonPath = "CloseButton";
        /// <summary>
        /// The start and refresh buttons sit 140 + 32 = 172 units left and right of the centred
        /// hatch button.
        /// </summary>
        private static readonly Vector2 ActionButtonSize = new Vector2(140f, 52f);
        private static readonly Vector2 CloseButtonSize = new Vector2(120f, 48f);
        /// <summary>
        /// These may be set in the inspector. Any field left empty is filled from the path
        /// constants by AutoWirePanelReferences.
        /// </summary>
        [SerializeField] private Transform blueprintListContent;
        [SerializeField] private TextMeshProUGUI slotStatusText;
        [SerializeField] private TextMeshProUGUI progressText;
        [SerializeField] private TextMeshProUGUI resultText;
        [SerializeField] private TextMeshProUGUI emptyText;
        [SerializeField] private Button startButton;
        [SerializeField] private Button hatchButton;
        [SerializeField] private Button refreshButton;
        [SerializeField] private Button closeButton;
        /// <summary>
        /// Row buttons made by the latest RefreshBlueprintList call; the list is cleared before
        /// each rebuild.
        /// </summary>
        private readonly List<Button> blueprintButtons = new List<Button>();
        /// <summary>
        /// An empty string means nothing is selected. Refresh moves the selection to the first
        /// listed blueprint when the current one is no longer available.
        /// </summary>
        private string selectedBlueprintId = "";
        /// <summary>
        /// Outcome of the last action, shown in resultText unless the slot is complete.
        /// </summary>
        private string resultMessage = "";
        /// <summary>
        /// Set after the first wiring pass, so the path lookups in AutoWirePanelReferences run once
        /// per instance even though Refresh calls it every time.
        /// </summary>
        private bool panelWired;
        /// <summary>
        /// Builds the hierarchy and wires references on wake. Later calls from OnInitAsync and
        /// Refresh reuse the existing children rather than duplicating them.
        /// </summary>
        private void Awake()
        {
            EnsureRuntimeLayout();
            AutoWirePanelReferences();
        }

        /// <summary>
        /// Each button is hooked only if it was found or created, and a missing one is skipped.
        /// Init finishes synchronously.
        /// </summary>
        protected override UniTask OnInitAsync()
        {
            EnsureRuntimeLayout();
            AutoWirePanelReferences();
            if (startButton)
            {
                startButton.onClick.AddListener(StartSelectedBlueprint);
            }

            if (hatchButton)
            {
                hatchButton.onClick.AddListener(CompleteSlot);
            }

            if (refreshButton)
            {
                refreshButton.onClick.AddListener(Refresh);
            }

            if (closeButton)
            {
                // The method group becomes a delegate that compares equal to the one passed to
                // RemoveListener in OnDestroy, because delegate equality checks target and method.
                closeButton.onClick.AddListener(PanelManager.Instance.ClosePanel);
            }

            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Removes the listeners added in OnInitAsync before base cleanup runs.
        /// </summary>
        protected override void OnDestroy()
        {
            if (startButton)
            {
                startButton.onClick.RemoveListener(StartSelectedBlueprint);
            }

            if (hatchButton)
            {
                hatchButton.onClick.RemoveListener(CompleteSlot);
            }

            if (refreshButton)
            {
                refreshButton.onClick.RemoveListener(Refresh);
            }

            if (closeButton)
            {
                closeButton.onClick.RemoveListener(PanelManager.Instance.ClosePanel);
            }

            base.OnDestroy();
        }

        public override void OnEnter()
        {
            // Refreshing before base.OnEnter makes the content current by the time the base enter
            // logic runs.
            Refresh();
            base.OnEnter();
        }

        /// <summary>
        /// Reloads the profile on every call instead of caching it, so the panel reflects changes
        /// the manufacturing manager has saved.
        /// </summary>
        public void Refresh()
        {
            EnsureRuntimeLayout();
            AutoWirePanelReferences();
            DroneConfig config = POBAssets.DroneConfig;
            DroneStableSaveData profile = DroneSelectionManager.LoadProfile();
            // Saves only when normalization returns true, meaning it altered the profile.
            if (DronePartManufacturingManager.NormalizeManufacturingState(profile))
            {
                DroneSelectionManager.SaveProfile(profile);
            }

            IReadOnlyList<DroneBlueprintSaveData> availableBlueprints = GetAvailableBlueprints(profile, config);
            // All returns true on an empty list, so with nothing available the selection becomes
            // "": FirstOrDefault yields null, ?. keeps null, and ?? gives "". For example, if the
            // selected blueprint has just started manufacturing, it is filtered out and the first
            // listed one becomes selected.
            if (availableBlueprints.All(blueprint => blueprint.BlueprintId != selectedBlueprintId))
            {
                selectedBlueprintId = availableBlueprints.FirstOrDefault()?.BlueprintId ?? "";
            }

            // The list is rebuilt before the slot because the rows read selectedBlueprintId for
            // their highlight, and RefreshSlot reads it to enable Start.
            RefreshBlueprintList(availableBlueprints, config);
            RefreshSlot(profile, config);
        }

        private void StartSelectedBlueprint()
        {
            // With no selection, the manager is not called; only the message is set and the panel
            // redrawn.
            if (string.IsNullOrWhiteSpace(selectedBlueprintId))
            {
                resultMessage = "Select a part blueprint";
                Refresh();
                return;
            }

            // Starts manufacturing in the single configured slot; the boolean result picks the
            // message.
            resultMessage = DronePartManufacturingManager.StartManufacturing(DroneIncubationConfig.ManufacturingSlotId, selectedBlueprintId)
                ? "Manufacturing"
                : "Cannot start";
            Refresh();
        }

        private void CompleteSlot()
        {
            // part is read only when completion succeeded.
            resultMessage = DronePartManufacturingManager.TryCompleteManufacturing(DroneIncubationConfig.ManufacturingSlotId, out DronePartInstanceSaveData part)
                ? "Completed " + part.PartDataId
                : "Not ready";
            Refresh();
        }

        private void RefreshBlueprintList(IReadOnlyList<DroneBlueprintSaveData> availableBlueprints, DroneConfig config)
        {
            // Without a content container there is nowhere to put rows, so neither the empty text
            // nor the sizing is touched.
            if (!blueprintListContent)
            {
                return;
            }

            ClearBlueprintRows();
            blueprintButtons.Clear();
            if (emptyText)
            {
                // The empty text is visible only when no blueprint is available, but its wording
                // is set every time.
                emptyText.gameObject.SetActive(availableBlueprints.Count == 0);
                emptyText.text = "No part blueprints available";
            }

            foreach (DroneBlueprintSaveData blueprint in availableBlueprints)
            {
                if (blueprint == null)
                {
                    continue;
                }

                string label = ResolveBlueprintDisplayName(config, blueprint.BlueprintDataId);
                Button button = CreateBlueprintButton(blueprint.BlueprintId, label);
                blueprintButtons.Add(button);
            }

            // Runs after all rows are added so the scroll content height matches them.
            UpdateBlueprintListContentSize();
        }

        private void RefreshSlot(DroneStableSaveData profile, DroneConfig config)
        {
            // Progress is computed against the current UTC time in ticks. An invalid view means
            // the slot holds nothing active.
            DroneIncubationSlotView view = DronePartManufacturingManager.GetSlotView(profile, config, DroneIncubationConfig.ManufacturingSlotId, DateTime.UtcNow.Ticks);
            bool hasActive = view.IsValid;
            if (slotStatusText)
            {
                slotStatusText.text = hasActive
                    ? view.Slot.SlotId + ": " + ResolveBlueprintDisplayName(config, view.Blueprint.BlueprintDataId)
                    : DroneIncubationConfig.ManufacturingSlotId + ": Empty";
            }

            if (progressText)
            {
                progressText.text = hasActive
                    ? (view.IsComplete ? "Ready to complete" : "Progress " + Mathf.RoundToInt(view.Progress * 100f) + "%")
                    : "No active manufacturing";
            }

            if (resultText)
            {
                // A completed slot overrides any stored action message.
                resultText.text = view.IsComplete ? "Ready to complete" : resultMessage;
            }

            if (startButton)
            {
                // Start is enabled only with an empty slot and a selection. Complete is enabled
                // only once the slot is complete.
                startButton.interactable = !hasActive && !string.IsNullOrWhiteSpace(selectedBlueprintId);
            }

            if (hatchButton)
            {
                hatchButton.interactable = view.IsComplete;
            }
        }

        /// <summary>
        /// Keeps blueprints that are non-null, not held in any incubation slot, and known to the
        /// config. They are sorted by data id, then instance id, using ordinal comparison, so the
        /// order is stable from one refresh to the next. Returns an empty array when the profile,
        /// its blueprint list, or the config is null.
        /// </summary>
        private IReadOnlyList<DroneBlueprintSaveData> GetAvailableBlueprints(DroneStableSaveData profile, DroneConfig config)
        {
            if (profile?.Blueprints == null || config == null)
            {
                return Array.Empty<DroneBlueprintSaveData>();
            }

            return profile.Blueprints
                .Where(blueprint => blueprint != null && !IsBlueprintManufacturing(profile, blueprint.BlueprintId) && config.TryGetBlueprint(blueprint.BlueprintDataId, out DroneBlueprintDataSO blueprintData))
                .OrderBy(blueprint => blueprint.BlueprintDataId, StringComparer.Ordinal)
                .ThenBy(blueprint => blueprint.BlueprintId, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// A blueprint counts as manufacturing if any non-null slot holds its id, not just the
        /// configured manufacturing slot.
        /// </summary>
        private static bool IsBlueprintManufacturing(DroneStableSaveData profile, string blueprintId)
        {
            return profile?.IncubationSlots != null && profile.IncubationSlots.Any(slot => slot != null && slot.BlueprintId == blueprintId);
        }

        /// <summary>
        /// Fallback order: the asset's display name, then the asset Id, then the raw data id, then
        /// "Unknown Part Blueprint" when the id is blank.
        /// </summary>
        private static string ResolveBlueprintDisplayName(DroneConfig config, string blueprintDataId)
        {
            if (config && config.TryGetBlueprint(blueprintDataId, out DroneBlueprintDataSO blueprintData) && blueprintData)
            {
                return string.IsNullOrWhiteSpace(blueprintData.DisplayName)
                    ? blueprintData.Id
                    : blueprintData.DisplayName;
            }

            return string.IsNullOrWhiteSpace(blueprintDataId)
                ? "Unknown Part Blueprint"
                : blueprintDataId;
        }

        /// <summary>
        /// Each row is named "Blueprint_" plus the instance id and coloured light blue when
        /// selected. Its height is pinned at 48 by the LayoutElement, while the parent vertical
        /// group controls its width.
        /// </summary>
        private Button CreateBlueprintButton(string blueprintId, string label)
        {
            RectTransform row = CreateRectChild(blueprintListContent, "Blueprint_" + blueprintId);
            row.sizeDelta = new Vector2(360f, BlueprintRowHeight);
            row.anchorMin = new Vector2(0f, 1f);
            row.anchorMax = new Vector2(1f, 1f);
            row.pivot = new Vector2(0.5f, 1f);

            LayoutElement layoutElement = row.gameObject.GetOrAddComponent<LayoutElement>();
            layoutElement.minHeight = BlueprintRowHeight;
            layoutElement.preferredHeight = BlueprintRowHeight;
            layoutElement.flexibleHeight = 0f;
            Image image = row.gameObject.GetOrAddComponent<Image>();
            image.color = blueprintId == selectedBlueprintId ? new Color(0.55f, 0.72f, 0.95f, 0.9f) : new Color(0.16f, 0.18f, 0.22f, 0.9f);
            Button button = row.gameObject.GetOrAddComponent<Button>();
            button.targetGraphic = image;
            // The lambda captures this row's blueprintId. A click selects it, clears the message
            // and refreshes, which destroys this row and builds a new one.
            button.onClick.AddListener(() =>
            {
                selectedBlueprintId = blueprintId;
                resultMessage = "";
                Refresh();
            });

            // EnsureText applies the font, size 24 and white colour. The label is then
            // left-aligned with 16-unit side margins and stretched over the row.
            TextMeshProUGUI text = EnsureText(GetOrCreatePath(row.transform, LabelName), label);
            text.text = label;
            text.alignment = TextAlignmentOptions.Left;
            text.margin = new Vector4(16f, 0f, 16f, 0f);
            text.color = Color.white;
            ConfigureTextFillRect(text.transform as RectTransform);
            return button;
        }

        private void ClearBlueprintRows()
        {
            // Walks backwards so the indices stay valid when DestroyImmediate detaches children at
            // once in edit mode. In play mode, Destroy takes effect at the end of the frame.
            for (int i = blueprintListContent.childCount - 1; i >= 0; i--)
            {
                Transform child = blueprintListContent.GetChild(i);
                if (Application.isPlaying)
                {
                    Destroy(child.gameObject);
                }
                else
                {
                    DestroyImmediate(child.gameObject);
                }
            }
        }

        /// <summary>
        /// Runs in two passes. First it picks up existing components; then, for each field still
        /// empty, it adds components to the object at the path through EnsureText or EnsureButton.
        /// Those return null if the path is missing.
        /// </summary>
        private void AutoWirePanelReferences()
        {
            if (panelWired)
            {
                return;
            }

            TryWireExistingPanelReferences();
            if (!slotStatusText)
            {
                slotStatusText = EnsureText(transform.Find(SlotStatusPath), "SlotStatusText");
            }

            if (!progressText)
            {
                progressText = EnsureText(transform.Find(ProgressPath), "ProgressText");
            }

            if (!resultText)
            {
                resultText = EnsureText(transform.Find(ResultPath), "ResultText");
            }

            if (!emptyText)
            {
                emptyText = EnsureText(transform.Find(EmptyPath), "EmptyText");
            }

            if (!startButton)
            {
                startButton = EnsureButton(transform.Find(StartButtonPath), "Start");
            }

            if (!hatchButton)
            {
                hatchButton = EnsureButton(transform.Find(HatchButtonPath), "Complete");
            }

            if (!refreshButton)
            {
                refreshButton = EnsureButton(transform.Find(RefreshButtonPath), "Refresh");
            }

            if (!closeButton)
            {
                closeButton = EnsureButton(transform.Find(CloseButtonPath), "Close");
            }

            panelWired = true;
        }

        /// <summary>
        /// Assigns only empty fields, so references set in the inspector take priority. The
        /// null-conditional works here because transform.Find returns a real null when nothing
        /// matches.
        /// </summary>
        private void TryWireExistingPanelReferences()
        {
            if (!blueprintListContent)
            {
                blueprintListContent = transform.Find(BlueprintListContentPath);
            }

            if (!slotStatusText)
            {
                slotStatusText = transform.Find(SlotStatusPath)?.GetComponent<TextMeshProUGUI>();
            }

            if (!progressText)
            {
                progressText = transform.Find(ProgressPath)?.GetComponent<TextMeshProUGUI>();
            }

            if (!resultText)
            {
                resultText = transform.Find(ResultPath)?.GetComponent<TextMeshProUGUI>();
            }

            if (!emptyText)
            {
                emptyText = transform.Find(EmptyPath)?.GetComponent<TextMeshProUGUI>();
            }

            if (!startButton)
            {
                startButton = transform.Find(StartButtonPath)?.GetComponent<Button>();
            }

            if (!hatchButton)
            {
                hatchButton = transform.Find(HatchButtonPath)?.GetComponent<Button>();
            }

            if (!refreshButton)
            {
                refreshButton = transform.Find(RefreshButtonPath)?.GetComponent<Button>();
            }

            if (!closeButton)
            {
                closeButton = transform.Find(CloseButtonPath)?.GetComponent<Button>();
            }
        }

        /// <summary>
        /// Creates every child path first, then applies the layout to each. The scroll-rect setup
        /// comes last and sets the content anchors again after the list layout has run.
        /// </summary>
        private void EnsureRuntimeLayout()
        {
            RectTransform mainContent = GetOrCreatePath(transform, MainContentName) as RectTransform;
            RectTransform blueprintList = GetOrCreatePath(transform, MainContentName + "/BlueprintList") as RectTransform;
            RectTransform blueprintViewport = GetOrCreatePath(transform, MainContentName + "/BlueprintList/Viewport") as RectTransform;
            RectTransform blueprintContent = GetOrCreatePath(transform, BlueprintListContentPath) as RectTransform;
            RectTransform slotPanel = GetOrCreatePath(transform, MainContentName + "/SlotPanel") as RectTransform;
            RectTransform actions = GetOrCreatePath(transform, MainContentName + "/Actions") as RectTransform;
            RectTransform emptyTextRect = GetOrCreatePath(transform, EmptyPath) as RectTransform;
            RectTransform startRect = GetOrCreatePath(transform, StartButtonPath) as RectTransform;
            RectTransform hatchRect = GetOrCreatePath(transform, HatchButtonPath) as RectTransform;
            RectTransform refreshRect = GetOrCreatePath(transform, RefreshButtonPath) as RectTransform;
            RectTransform closeRect = GetOrCreatePath(transform, CloseButtonPath) as RectTransform;
            GetOrCreatePath(transform, SlotStatusPath);
            GetOrCreatePath(transform, ProgressPath);
            GetOrCreatePath(transform, ResultPath);

            ConfigureRootRect(transform as RectTransform);
            ConfigureFixedContainerLayout(mainContent);
            ConfigureBlueprintListLayout(blueprintList, blueprintViewport, blueprintContent, emptyTextRect);
            ConfigureVerticalLayout(blueprintContent, 6f);
            ConfigureSlotPanelLayout(slotPanel);
            ConfigureActionsLayout(actions, startRect, hatchRect, refreshRect);
            ConfigureCloseButtonLayout(closeRect);
            ConfigureBlueprintScrollRect(blueprintList, blueprintViewport, blueprintContent);
        }

        /// <summary>
        /// Sets up vertical-only, clamped scrolling. RectMask2D clips rows to the viewport, and
        /// ContentSizeFitter sets the content height to its preferred height from the vertical
        /// group.
        /// </summary>
        private static void ConfigureBlueprintScrollRect(RectTransform blueprintList, RectTransform viewport, RectTransform content)
        {
            if (!blueprintList || !viewport || !content)
            {
                return;
            }

            ScrollRect scrollRect = blueprintList.gameObject.GetOrAddComponent<ScrollRect>();
            scrollRect.viewport = viewport;
            scrollRect.content = content;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 24f;
            viewport.gameObject.GetOrAddComponent<RectMask2D>();
            ContentSizeFitter fitter = content.gameObject.GetOrAddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Forces layout to compute now instead of at the next canvas update, then writes the
        /// preferred height. The height is clamped at zero or above.
        /// </summary>
        private void UpdateBlueprintListContentSize()
        {
            if (!(blueprintListContent is RectTransform content))
            {
                return;
            }

            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            float preferredHeight = LayoutUtility.GetPreferredHeight(content);
            content.sizeDelta = new Vector2(content.sizeDelta.x, Mathf.Max(0f, preferredHeight));
        }

        /// <summary>
        /// Stretches the root to fill its parent exactly.
        /// </summary>
        private static void ConfigureRootRect(RectTransform rect)
        {
            if (!rect)
            {
                return;
            }

            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Fixed 960 by 560 box centred in the root. Layout groups are removed so they cannot
        /// override the children's anchored positions, and the raycast-target background keeps
        /// clicks from reaching objects behind it.
        /// </summary>
        private static void ConfigureFixedContainerLayout(RectTransform rect)
        {
            if (!rect)
            {
                return;
            }

            ConfigureAnchoredRect(rect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(PanelWidth, PanelHeight));
            RemoveLayoutGroups(rect);

            Image image = rect.gameObject.GetOrAddComponent<Image>();
            image.color = new Color(0.03f, 0.04f, 0.06f, 0.72f);
            image.raycastTarget = true;
        }

        /// <summary>
        /// The group sets child sizes from their layout elements. With no padding, three 48-unit
        /// rows at spacing 6 give 3×48 + 2×6 = 156.
        /// </summary>
        private static void ConfigureVerticalLayout(RectTransform rect, float spacing)
        {
            if (!rect)
            {
                return;
            }

            VerticalLayoutGroup group = rect.gameObject.GetOrAddComponent<VerticalLayoutGroup>();
            group.spacing = spacing;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
        }

        private static void ConfigureBlueprintListLayout(
            RectTransform blueprintList,
            RectTransform viewport,
            RectTransform content,
            RectTransform emptyText)
        {
            if (!blueprintList)
            {
                return;
            }

            RemoveLayoutGroups(blueprintList);
            // Anchored and pivoted at the top-left corner of MainContent.
            ConfigureAnchoredRect(blueprintList, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(BlueprintListWidth, BodyHeight));
            blueprintList.gameObject.GetOrAddComponent<Image>().color = new Color(0.08f, 0.1f, 0.14f, 0.9f);

            if (viewport)
            {
                viewport.anchorMin = new Vector2(0f, 0f);
                viewport.anchorMax = new Vector2(1f, 1f);
                viewport.pivot = new Vector2(0.5f, 0.5f);
                // The viewport is inset 16 on every side, giving a visible area of 388 by 388.
                viewport.offsetMin = new Vector2(16f, 16f);
                viewport.offsetMax = new Vector2(-16f, -16f);
            }

            if (content)
            {
                content.anchorMin = new Vector2(0f, 1f);
                content.anchorMax = new Vector2(1f, 1f);
                content.pivot = new Vector2(0.5f, 1f);
                content.anchoredPosition = Vector2.zero;
                content.sizeDelta = new Vector2(0f, 0f);
            }

            if (emptyText)
            {
                emptyText.anchorMin = new Vector2(0f, 0.5f);
                emptyText.anchorMax = new Vector2(1f, 0.5f);
                emptyText.pivot = new Vector2(0.5f, 0.5f);
                emptyText.anchoredPosition = Vector2.zero;
                // Centred vertically, 32 narrower than the list, one row tall.
                emptyText.sizeDelta = new Vector2(-32f, BlueprintRowHeight);
            }
        }

        private static void ConfigureSlotPanelLayout(RectTransform slotPanel)
        {
            if (!slotPanel)
            {
                return;
            }

            // Anchored and pivoted at the top-right corner, the mirror of the list.
            ConfigureAnchoredRect(slotPanel, new Vector2(1f, 1f), new Vector2(1f, 1f), Vector2.zero, new Vector2(SlotPanelWidth, BodyHeight));
            slotPanel.gameObject.GetOrAddComponent<Image>().color = new Color(0.08f, 0.1f, 0.14f, 0.9f);

            VerticalLayoutGroup group = slotPanel.gameObject.GetOrAddComponent<VerticalLayoutGroup>();
            group.padding = new RectOffset(24, 24, 24, 24);
            group.spacing = 14f;
            group.childControlWidth = true;
            // Widths are controlled but heights are not, so each status text keeps its own height
            // (44 from CreateRectChild unless changed).
            group.childControlHeight = false;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            group.childAlignment = TextAnchor.UpperLeft;
        }

        private static void ConfigureActionsLayout(
            RectTransform actions,
            RectTransform startButton,
            RectTransform hatchButton,
            RectTransform refreshButton)
        {
            if (!actions)
            {
                return;
            }

            RemoveLayoutGroups(actions);
            // Bar along the bottom centre of the panel, the full 960 wide.
            ConfigureAnchoredRect(actions, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(PanelWidth, ActionsHeight));
            // With 140-wide buttons at -172, 0 and +172, the outer edges reach ±242 from centre.
            ConfigureActionButtonLayout(startButton, -ActionButtonSize.x - SectionGap, ActionButtonSize);
            ConfigureActionButtonLayout(hatchButton, 0f, ActionButtonSize);
            ConfigureActionButtonLayout(refreshButton, ActionButtonSize.x + SectionGap, ActionButtonSize);
        }

        private static void ConfigureActionButtonLayout(RectTransform button, float x, Vector2 size)
        {
            ConfigureAnchoredRect(button, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(x, 0f), size);
        }

        private static void ConfigureCloseButtonLayout(RectTransform button)
        {
            // Inset 24 from the root's top-right corner.
            ConfigureAnchoredRect(button, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-24f, -24f), CloseButtonSize);
        }

        /// <summary>
        /// anchorMin equals anchorMax, so sizeDelta is the rect's absolute size.
        /// </summary>
        private static void ConfigureAnchoredRect(RectTransform rect, Vector2 anchor, Vector2 pivot, Vector2 anchoredPosition, Vector2 size)
        {
            if (!rect)
            {
                return;
            }

            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Explicit anchored positions only hold when no layout group on the object overrides its
        /// children.
        /// </summary>
        private static void RemoveLayoutGroups(RectTransform rect)
        {
            if (!rect)
            {
                return;
            }

            RemoveComponent<HorizontalLayoutGroup>(rect.gameObject);
            RemoveComponent<VerticalLayoutGroup>(rect.gameObject);
            RemoveComponent<GridLayoutGroup>(rect.gameObject);
        }

        private static void RemoveComponent<T>(GameObject obj) where T : Component
        {
            if (!obj || !obj.TryGetComponent(out T component))
            {
                return;
            }

            // In play mode, Destroy removes the component at the end of the frame.
            // DestroyImmediate is used in edit mode.
            if (Application.isPlaying)
            {
                Destroy(component);
            }
            else
            {
                DestroyImmediate(component);
            }
        }

        /// <summary>
        /// Walks a slash-separated path, finding or creating each segment under the one before.
        /// Empty segments are skipped, so "A//B" acts as "A/B". Find with a single name searches
        /// only direct children.
        /// </summary>
        private static Transform GetOrCreatePath(Transform root, string path)
        {
            Transform current = root;
            string[] parts = path.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
                string name = parts[i];
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                Transform child = current.Find(name);
                if (!child)
                {
                    child = CreateRectChild(current, name).transform;
                }

                current = child;
            }

            return current;
        }

        /// <summary>
        /// A new child starts centred at 220 by 44. Passing false to SetParent keeps these local
        /// values instead of preserving a world position.
        /// </summary>
        private static RectTransform CreateRectChild(Transform parent, string childName)
        {
            GameObject childGo = new GameObject(childName, typeof(RectTransform));
            RectTransform child = childGo.transform as RectTransform;
            child.SetParent(parent, false);
            child.anchorMin = new Vector2(0.5f, 0.5f);
            child.anchorMax = new Vector2(0.5f, 0.5f);
            child.pivot = new Vector2(0.5f, 0.5f);
            child.sizeDelta = new Vector2(220f, 44f);
            return child;
        }

        /// <summary>
        /// Returns null for a missing target and otherwise adds TextMeshProUGUI if needed. On every
        /// call it overwrites the text with fallbackName and resets font, size and colour. Turning
        /// off raycastTarget keeps the text from swallowing clicks meant for a button underneath.
        /// </summary>
        private static TextMeshProUGUI EnsureText(Transform target, string fallbackName)
        {
            if (!target)
            {
                return null;
            }

            TextMeshProUGUI text = target.GetComponent<TextMeshProUGUI>();
            if (!text)
            {
                text = target.gameObject.AddComponent<TextMeshProUGUI>();
            }

            LocalizedUIFontManager.ApplyCurrentLanguageFontToText(text);
            text.text = fallbackName;
            text.fontSize = 24f;
            text.color = Color.white;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Uses the object's Image as the button's target graphic. The label lives in a "Label"
        /// child that is always created, so the text returned by EnsureText is never null here.
        /// </summary>
        private static Button EnsureButton(Transform target, string label)
        {
            if (!target)
            {
                return null;
            }

            Image image = target.gameObject.GetOrAddComponent<Image>();
            image.color = new Color(0.14f, 0.16f, 0.2f, 0.92f);
            Button button = target.gameObject.GetOrAddComponent<Button>();
            button.targetGraphic = image;
            ConfigureButtonColors(button);

            TextMeshProUGUI text = EnsureText(GetOrCreatePath(target, LabelName), label);
            text.text = label;
            text.alignment = TextAlignmentOptions.Center;
            ConfigureTextFillRect(text.transform as RectTransform);
            return button;
        }

        private static void ConfigureButtonColors(Button button)
        {
            if (!button)
            {
                return;
            }

            // Tint colours multiply the image colour. A highlight of 1.08 lightens it slightly,
            // pressed gives a cool tint, and disabled dims and fades it to 0.55 alpha.
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.08f, 1.08f, 1.08f, 1f);
            colors.pressedColor = new Color(0.78f, 0.82f, 0.9f, 1f);
            colors.selectedColor = Color.white;
            colors.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.55f);
            colors.colorMultiplier = 1f;
            button.colors = colors;
        }

        /// <summary>
        /// Stretches the rect to fill its parent with no offsets.
        /// </summary>
        private static void ConfigureTextFillRect(RectTransform rect)
        {
            if (!rect)
            {
                return;
            }

            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
