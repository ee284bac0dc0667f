/*
 * Runs the save-slot selection screen. On init it creates three slot tiles, or binds existing
 * children, and wires each tile's click, delete and selector events through a SlotBinding so they
 * can be removed later. On entering it refreshes every tile from SaveUtilities and moves focus to
 * a starting slot. Choosing a slot asks for confirmation, switches the active save, prepares
 * runtime data behind loading feedback, then starts the game; on a failure it alerts and stays, or
 * reopens the start and slot panels. Closing without starting a slot while no run is active
 * returns to the start scene.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DALROVO
{
    public class SaveSlotPanel : BasePanel
    {
        [SerializeField] private Transform slotsContainer;
        [SerializeField] private Button backButton;
        [SerializeField] private SaveSlotButton slotButtonPrefab;
        /// <summary>
        /// Entry i holds slot number i+1; RefreshSlots and GetSelectableForSlot rely on this order.
        /// </summary>
        private readonly List<SaveSlotButton> _slotButtons = new();
        /// <summary>
        /// Keeps the exact delegates that were added so UnbindSlotListeners can remove them.
        /// </summary>
        private readonly List<SlotBinding> _slotBindings = new();

        /// <summary>
        /// Set while a start is under way, so the OnExit caused by closing this panel does not send
        /// the player back to the start scene.
        /// </summary>
        private bool startingSelectedSlot;
        /// <summary>
        /// Blocks a second start from repeated confirmations; every failure path clears it, and
        /// OnEnter clears it too.
        /// </summary>
        private bool selectedSlotStartInProgress;
        
        /// <summary>
        /// 槽位选中回调。
        /// 参数1：被选中的槽位编号（1~3）。
        /// </summary>
        public static event Action<int> OnSlotSelected;
        
        /// <summary>
        /// 槽位删除回调。
        /// 参数1：被删除的槽位编号（1~3）。
        /// </summary>
        public static event Action<int> OnSlotDeleted;

        /// <summary>
        /// The back-button listener is removed before being added, so re-initialising does not
        /// attach it twice.
        /// </summary>
        protected override UniTask OnInitAsync()
        {
            SpawnSlots();
            if (backButton)
            {
                backButton.onClick.RemoveListener(ClosePanel);
                backButton.onClick.AddListener(ClosePanel);
            }

            return base.OnInitAsync();
        }

        public override void OnEnter()
        {
            // Cleared before base.OnEnter so a reopened panel can start a slot again.
            selectedSlotStartInProgress = false;
            base.OnEnter();
            RefreshSlots();
            UIUtility.PlayChildrenStaggerFade(slotsContainer, true);
        }

        public override void OnPause(bool pause)
        {
            if (pause)
            {
                // Pausing hides every delete button; resuming leaves them hidden until the next
                // hover or selection.
                HideAllDeleteButtons();
            }
            base.OnPause(pause);
        }
        
        public override void OnExit()
        {
            // Decided before the flag is reset. For example, Back pressed with no active run gives
            // false and None, so it returns to the start scene; a close from
            // StartSelectedSlotAsync has the flag true, so there is no scene change.
            bool returnToStartScene = !startingSelectedSlot
                                       && POBSceneManager.CurrentRunMode == GameRunMode.None;
            startingSelectedSlot = false;
            UIUtility.KillStaggerFade(slotsContainer);
            HideAllDeleteButtons();
            base.OnExit();
            if (returnToStartScene)
            {
                PersistentSingleton<POBSceneManager>.Instance.ChangeToStartScene();
            }
        }

        public void RefreshSlots()
        {
            // Destroyed tiles are skipped, so slotInfos can be shorter than the button list, while
            // slot numbers still follow list position.
            List<SlotInfo> slotInfos = new(_slotButtons.Count);
            for (int i = 0; i < _slotButtons.Count; i++)
            {
                SaveSlotButton slotButton = _slotButtons[i];
                if (!slotButton)
                {
                    continue;
                }

                int slotIndex = i + 1;

                SlotInfo slotInfo = SaveUtilities.GetSlotInfo(slotIndex);
                slotInfos.Add(slotInfo);
                // A tile's current-slot marker is on when its number equals
                // SaveUtilities.CurrentSlotIndex.
                slotButton.SetInfo(slotInfo, slotIndex == SaveUtilities.CurrentSlotIndex);
            }

            ApplyInitialSlotSelection(slotInfos);
        }

        /// <summary>
        /// Prefers the current slot if it has a save, then the first slot with a save, else slot 1.
        /// For example, current 3 with no save and slot 2 saved gives 2; nothing saved gives 1; a
        /// null or empty list gives 1.
        /// </summary>
        public static int ResolveInitialSlotIndex(IReadOnlyList<SlotInfo> slotInfos, int currentSlotIndex)
        {
            if (slotInfos == null || slotInfos.Count == 0)
            {
                return 1;
            }

            for (int i = 0; i < slotInfos.Count; i++)
            {
                SlotInfo slotInfo = slotInfos[i];
                if (slotInfo.HasSave && slotInfo.SlotIndex == currentSlotIndex)
                {
                    return slotInfo.SlotIndex;
                }
            }

            for (int i = 0; i < slotInfos.Count; i++)
            {
                SlotInfo slotInfo = slotInfos[i];
                if (slotInfo.HasSave)
                {
                    return slotInfo.SlotIndex;
                }
            }

            return 1;
        }

        private void SelectSlot(int slotIndex)
        {
            // The confirm key depends on whether the slot already has a save; the start runs only
            // through the confirm callback.
            OpenConfirmPanel.Trigger((SaveUtilities.GetSlotInfo(slotIndex).HasSave ? "ContinueSave" : "NewSave", () =>
            {
                StartSelectedSlotAsync(slotIndex).Forget();
            }));
        }

        /// <summary>
        /// Both flags are set before any await, and every early return clears them so the panel can
        /// try again. editorTest only suppresses OnSlotSelected.
        /// </summary>
        private async UniTaskVoid StartSelectedSlotAsync(int slotIndex, bool editorTest = false)
        {
            if (selectedSlotStartInProgress)
            {
                return;
            }

            selectedSlotStartInProgress = true;
            startingSelectedSlot = true;

            if (!SaveUtilities.SwitchSlot(slotIndex))
            {
                selectedSlotStartInProgress = false;
                startingSelectedSlot = false;
                POBUtilities.LocalizationUtilities.ShowAlertFromUITable("SaveOperationFailed");
                return;
            }

            // The switch succeeded but the slot is write-protected, so the start is refused.
            if (SaveUtilities.IsCurrentSlotWriteProtected)
            {
                selectedSlotStartInProgress = false;
                startingSelectedSlot = false;
                POBUtilities.LocalizationUtilities.ShowAlertFromUITable("ProtectedSaveRepairUnavailable");
                return;
            }

            if (!editorTest)
            {
                OnSlotSelected?.Invoke(slotIndex);
            }

            try
            {
                // Panels close only after loading feedback is showing; closing this panel runs
                // OnExit with startingSelectedSlot true.
                await PersistentSingleton<POBSceneManager>.Instance.ShowRunStartLoadingFeedbackAsync();
                MonoSingleton<PanelManager>.Instance.ClosePanel(POBPanelKey.SaveSlotPanel);
                MonoSingleton<PanelManager>.Instance.ClosePanel(POBPanelKey.StartPanel);
                await StartupLoadingProfiler.ProfileAsync(
                    "SaveSlotAwaitRunStartRuntime",
                    async () =>
                    {
                        await POBAssets.LoadDeferredStartupConfigsAsync();
                        await POBAssets.EnsureRunStartRuntimeReadyAsync();
                    });
            }
            catch (Exception exception)
            {
                Debug.LogError($"[SaveSlotPanel] Failed to prepare gameplay runtime: {exception.Message}\n{exception.StackTrace}");
                selectedSlotStartInProgress = false;
                startingSelectedSlot = false;
                PersistentSingleton<POBSceneManager>.Instance.HideRunStartLoadingFeedback();
                MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(POBPanelKey.StartPanel);
                MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(POBPanelKey.SaveSlotPanel);
                return;
            }

            // Reached only when runtime preparation finished without an exception.
            PersistentSingleton<POBSceneManager>.Instance.StartGameAfterSlotPrepared();
        }

        private void ConfirmDeleteSlot(int slotIndex)
        {
            // On failure the alert separates a deletion still pending from a general failure. On
            // success OnSlotDeleted fires, then RefreshSlots redraws the tiles and reapplies the
            // starting selection.
            OpenConfirmPanel.Trigger(("DeleteSave", () =>
            {
                if (!SaveUtilities.DeleteSlot(slotIndex))
                {
                    POBUtilities.LocalizationUtilities.ShowAlertFromUITable(
                        SaveUtilities.IsSlotDeletionPending(slotIndex)
                            ? "ProtectedSaveRepairUnavailable"
                            : "SaveOperationFailed");
                    return;
                }

                OnSlotDeleted?.Invoke(slotIndex);
                RefreshSlots();
            }));
        }

        /// <summary>
        /// Does nothing without an EventSystem or a tile for the chosen slot. All delete buttons
        /// are hidden after selecting, whatever the selection triggered.
        /// </summary>
        private void ApplyInitialSlotSelection(IReadOnlyList<SlotInfo> slotInfos)
        {
            if (!EventSystem.current)
            {
                return;
            }

            int initialSlotIndex = ResolveInitialSlotIndex(slotInfos, SaveUtilities.CurrentSlotIndex);
            GameObject initialSelectable = GetSelectableForSlot(initialSlotIndex);
            if (!initialSelectable)
            {
                return;
            }

            SetSelected(initialSelectable);
            HideAllDeleteButtons();
        }

        /// <summary>
        /// Slot number n maps to list index n-1. It returns the object carrying the tile's
        /// POBButtonSelector, else the select button, else the tile; an out-of-range slot or
        /// destroyed tile gives null.
        /// </summary>
        private GameObject GetSelectableForSlot(int slotIndex)
        {
            int index = slotIndex - 1;
            if (index < 0 || index >= _slotButtons.Count)
            {
                return null;
            }

            SaveSlotButton slotButton = _slotButtons[index];
            if (!slotButton)
            {
                return null;
            }

            POBButtonSelector selector = slotButton.GetComponent<POBButtonSelector>();
            if (selector)
            {
                return selector.gameObject;
            }

            return slotButton.SelectButton
                ? slotButton.SelectButton.gameObject
                : slotButton.gameObject;
        }

        private void HideAllDeleteButtons()
        {
            for (int i = 0; i < _slotButtons.Count; i++)
            {
                SaveSlotButton slotButton = _slotButtons[i];
                if (slotButton)
                {
                    slotButton.ShowDeleteButton(false);
                }
            }
        }

        /// <summary>
        /// Every tile except activeSlot hides its delete button, so at most that one keeps it
        /// shown.
        /// </summary>
        private void HideOtherDeleteButtons(SaveSlotButton activeSlot)
        {
            for (int i = 0; i < _slotButtons.Count; i++)
            {
                SaveSlotButton slotButton = _slotButtons[i];
                if (!slotButton || slotButton == activeSlot)
                {
                    continue;
                }

                slotButton.ShowDeleteButton(false);
            }
        }

        /// <summary>
        /// The tile count is fixed at three, numbered 1 to 3. Without a prefab, existing children
        /// are bound instead of destroyed; with a prefab, the container's children are destroyed
        /// and rebuilt.
        /// </summary>
        private void SpawnSlots()
        {
            if (!slotsContainer)
            {
                Debug.LogError("[SaveSlotPanel] slotsContainer 未设置，无法生成槽位。");
                return;
            }

            // 重复打开或重新初始化时先完整释放旧监听，避免监听槽重复累积。
            UnbindSlotListeners();
            _slotButtons.Clear();

            if (!slotButtonPrefab)
            {
                if (TryBindExistingSlotsFallback())
                {
                    Debug.LogWarning("[SaveSlotPanel] slotButtonPrefab 未设置，已回退绑定现有槽位。");
                    return;
                }

                Debug.LogError("[SaveSlotPanel] slotButtonPrefab 未设置，且现有槽位不足，无法生成槽位。");
                return;
            }
            slotsContainer.DestroyChildObjects();

            int slotCount = 3;
            for (int i = 0; i < slotCount; i++)
            {
                int slotIndex = i + 1;
                SaveSlotButton slot = Instantiate(slotButtonPrefab, slotsContainer);
                BindSlot(slot, slotIndex);
            }
        }

        /// <summary>
        /// Needs at least three children and takes the first three, adding a SaveSlotButton to any
        /// that lack one. Further children are left untouched.
        /// </summary>
        private bool TryBindExistingSlotsFallback()
        {
            int slotCount = 3;
            if (slotsContainer.childCount < slotCount)
            {
                return false;
            }

            List<SaveSlotButton> slots = new(slotCount);
            for (int i = 0; i < slotsContainer.childCount && slots.Count < slotCount; i++)
            {
                Transform child = slotsContainer.GetChild(i);
                if (!child)
                {
                    continue;
                }

                if (!child.TryGetComponent(out SaveSlotButton slotButton))
                {
                    slotButton = child.gameObject.AddComponent<SaveSlotButton>();
                }

                slots.Add(slotButton);
            }

            if (slots.Count < slotCount)
            {
                return false;
            }

            for (int i = 0; i < slotCount; i++)
            {
                int slotIndex = i + 1;
                BindSlot(slots[i], slotIndex);
            }

            return true;
        }

        /// <summary>
        /// Init runs before wiring, so flags are reset before any event can arrive. Each lambda
        /// captures its own slotIndex, so tile 2's click always reports 2.
        /// </summary>
        private void BindSlot(SaveSlotButton slot, int slotIndex)
        {
            if (!slot)
            {
                return;
            }

            slot.name = $"SlotButton_{slotIndex}";
            slot.Init(slotIndex);

            SlotBinding binding = new()
            {
                Slot = slot
            };

            if (slot.SelectButton)
            {
                binding.SelectClick = () => SelectSlot(slotIndex);
                slot.SelectButton.onClick.AddListener(binding.SelectClick);
            }

            if (slot.DeleteButton)
            {
                binding.DeleteClick = () => ConfirmDeleteSlot(slotIndex);
                slot.DeleteButton.onClick.AddListener(binding.DeleteClick);
            }

            POBButtonSelector selector = slot.GetComponent<POBButtonSelector>();
            if (selector)
            {
                binding.Selector = selector;
                // Hides every other tile's delete button before this tile may show its own.
                binding.OnSelected = () =>
                {
                    HideOtherDeleteButtons(slot);
                    slot.HandleSelectorSelected();
                };
                binding.OnDeselected = slot.HandleSelectorDeselected;
                selector.OnSelected += binding.OnSelected;
                selector.OnDeselected += binding.OnDeselected;
            }

            // A binding is stored even when nothing was attached; list order follows call order,
            // which keeps tile i at slot i+1.
            _slotBindings.Add(binding);
            _slotButtons.Add(slot);
        }


        private void ClosePanel()
        {
            MonoSingleton<PanelManager>.Instance.ClosePanel();
        }

        /// <summary>
        /// Stops stagger tweens and removes every slot and back-button listener when the panel is
        /// destroyed.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            UIUtility.KillStaggerFade(slotsContainer);
            UnbindSlotListeners();
            if (backButton)
            {
                backButton.onClick.RemoveListener(ClosePanel);
            }
        }

        /// <summary>
        /// Only delegates recorded in bindings are removed; tiles whose slot or button is gone are
        /// skipped for those listeners.
        /// </summary>
        private void UnbindSlotListeners()
        {
            foreach (SlotBinding binding in _slotBindings)
            {
                if (binding == null)
                {
                    continue;
                }

                if (binding.Slot && binding.Slot.SelectButton && binding.SelectClick != null)
                {
                    binding.Slot.SelectButton.onClick.RemoveListener(binding.SelectClick);
                }

                if (binding.Slot && binding.Slot.DeleteButton && binding.DeleteClick != null)
                {
                    binding.Slot.DeleteButton.onClick.RemoveListener(binding.DeleteClick);
                }

                if (binding.Selector != null)
                {
                    if (binding.OnSelected != null)
                    {
                        binding.Selector.OnSelected -= binding.OnSelected;
                    }

                    if (binding.OnDeselected != null)
                    {
                        binding.Selector.OnDeselected -= binding.OnDeselected;
                    }
                }
            }

            _slotBindings.Clear();
        }

        /// <summary>
        /// Stores the same delegate instances passed to AddListener and +=, because a new lambda
        /// would not match them on removal.
        /// </summary>
        private sealed class SlotBinding
        {
            public SaveSlotButton Slot;
            public POBButtonSelector Selector;
            public UnityEngine.Events.UnityAction SelectClick;
            public UnityEngine.Events.UnityAction DeleteClick;
            public Action OnSelected;
            public Action OnDeselected;
        }
    }
}
