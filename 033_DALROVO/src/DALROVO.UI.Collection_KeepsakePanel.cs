/*
 * Builds and maintains a grid of keepsake buttons, one per resolved keepsake group, and keeps
 * their icons, equipped markers and an equipped-count label in step with the player's keepsake
 * inventory. Groups come from KeepsakeGroupResolver, which is fed the dialogue config, NPC
 * relationship values and talent stack counts. Buttons are created once per group key and then
 * reused, while resolvedGroups is refilled on each refresh. Clicking a button toggles it through
 * the inventory, and selecting it shows a refreshable description. Relationship changes re-resolve
 * that actor's groups and may show unlock toasts; while the panel is entered it also follows the
 * inventory's EquippedKeepsakesChanged event.
 */
#nullable enable
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TelnoLio.UI.Toast;

namespace DALROVO
{
    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true, null, "DALROVO.Runtime")]
    public class KeepsakePanel : BasePanel
    {
        /// <summary>
        /// Instantiated once per group. It needs a child named "Icon" with an Image and a Button on
        /// its root, because CreateGroupElement looks both up without null checks.
        /// </summary>
        [SerializeField]
        private GameObject keepsakePrefab = null!;

        /// <summary>
        /// Parent of the generated buttons. Its grandparent also becomes the parent of a
        /// runtime-created count label.
        /// </summary>
        [SerializeField]
        private Transform keepsakeLayout = null!;

        /// <summary>
        /// Shown instead of the keepsake icon whenever the group cannot be equipped.
        /// </summary>
        [SerializeField]
        private Sprite lockSprite = null!;

        /// <summary>
        /// Template for the equipped marker. OnInitAsync hides it, and CreateGroupElement clones it
        /// into every button.
        /// </summary>
        [SerializeField]
        private GameObject selectedImage = null!;
        
        /// <summary>
        /// Optional. When unassigned, EnsureEquippedCountText builds a label at runtime.
        /// </summary>
        [SerializeField]
        private TMPro.TextMeshProUGUI? equippedCountText;

        /// <summary>
        /// Offset, width and font size passed to DescriptionText.ShowRefreshable when a button is
        /// selected.
        /// </summary>
        [Header("Description Text")]
        [SerializeField]
        private Vector3 desPos = new Vector3(200, 0f, 0f);

        [SerializeField]
        private float desWidth = 300f;

        [SerializeField]
        private float desFontSize = 24f;

        /// <summary>
        /// Icon image per group key. A non-empty map means the buttons have already been generated,
        /// and entries are never removed.
        /// </summary>
        private readonly Dictionary<string, Image> elements = new();
        /// <summary>
        /// Equipped marker per group key, filled with the same keys as elements.
        /// </summary>
        private readonly Dictionary<string, GameObject> selectedImages = new();
        /// <summary>
        /// Latest resolved group per key. RefreshGroup reads the previous entry before replacing
        /// it, so it can tell when a group's CurrentKeepsake has changed.
        /// </summary>
        private readonly Dictionary<string, ResolvedKeepsakeGroup> resolvedGroups = new();

        private string currentActor = null!;
        private string currentGroupKey = null!;
        private const string EquippedCountLocalizationKey = "KeepsakeEquippedCount";
        private static DialogueConfig dialogueConfig => ConfigInitSingleton<DialogueConfig>.Current;

        /// <summary>
        /// Counts the entries in resolvedGroups that currently hold a keepsake. The result is
        /// reported to POBAchievements after each full refresh and after each relationship change.
        /// </summary>
        private int UnlockedKSCount
        {
            get
            {
                var count = 0;
                foreach (var group in resolvedGroups)
                {
                    if (group.Value.CurrentKeepsake)
                        count++;
                }

                return count;
            }
        }

        /// <summary>
        /// The inventory the change handler is attached to, kept so that unsubscribing targets that
        /// same instance even if the player's inventory is later replaced.
        /// </summary>
        private KeepsakeInventory? subscribedKeepsakeInventory;

        /// <summary>
        /// The template marker is hidden before any clones exist. Buttons are then generated and
        /// their state filled in from the current slot.
        /// </summary>
        protected override UniTask OnInitAsync()
        {
            selectedImage.gameObject.SetActive(false);
            EnsureEquippedCountText();
            NPCManager.Instance.OnRelationshipChange += HandleBestKeepsake;
            EnsureKeepsakesGenerated();
            RefreshKeepsakeStateFromCurrentSlot();

            return base.OnInitAsync();
        }

        /// <summary>
        /// The relationship handler is removed only here, not in OnExit, so relationship changes
        /// keep updating icons and equipment while the panel is not entered.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            UnsubscribeKeepsakeDisplayChanges();

            NPCManager.Instance.OnRelationshipChange -= HandleBestKeepsake;
        }

        /// <summary>
        /// Subscribes before refreshing, so inventory changes made after the refresh are not
        /// missed.
        /// </summary>
        public override void OnEnter()
        {
            SubscribeKeepsakeDisplayChanges();
            RefreshKeepsakeStateFromCurrentSlot();
            base.OnEnter();
        }

        /// <summary>
        /// If no inventory is reachable, the cached actor and group key keep their previous values.
        /// Equipped actors are persisted through SaveEquippedActors on each exit.
        /// </summary>
        public override void OnExit()
        {
            base.OnExit();
            UnsubscribeKeepsakeDisplayChanges();
            DescriptionText.Hide();

            var keepsakeInventory = Player.Instance?.Inventory?.KeepsakeInventory;
            currentActor = keepsakeInventory?.CurrentActor ?? currentActor;
            currentGroupKey = keepsakeInventory?.CurrentGroupKey ?? currentGroupKey;
            keepsakeInventory?.SaveEquippedActors();
        }

        /// <summary>
        /// Re-resolves the changed actor's groups first, so the loop sees their new state. For each
        /// of that actor's equipped groups, a group that now has a keepsake is re-equipped with the
        /// fresh group data, and an unlocked group with no keepsake is unequipped. Locked groups
        /// are left as they are.
        /// </summary>
        private void HandleBestKeepsake(string actor)
        {
            RefreshActorGroups(actor);

            var keepsakeInventory = Player.Instance?.Inventory?.KeepsakeInventory;
            if (keepsakeInventory != null)
            {
                foreach (var group in resolvedGroups.Values)
                {
                    if (group.Actor != actor || !keepsakeInventory.IsEquippedGroup(group.GroupKey))
                        continue;

                    if (group.CurrentKeepsake)
                    {
                        keepsakeInventory.TryEquipGroup(group);
                    }
                    else if (group.GroupUnlocked)
                    {
                        keepsakeInventory.TryUnequipGroup(group.GroupKey);
                    }
                }
            }

            RefreshSelectedMarkers();
            RefreshEquippedCountText();
            POBAchievements.RecordKeepsakeCount(UnlockedKSCount);
        }

        /// <summary>
        /// Does nothing once any button exists. Groups that appear later with new keys get their
        /// buttons through RefreshGroup instead.
        /// </summary>
        private void EnsureKeepsakesGenerated()
        {
            if (elements.Count > 0)
                return;

            var groups = ResolveAllGroups();
            foreach (var group in groups)
            {
                CreateGroupElement(group);
            }
        }

        /// <summary>
        /// Synchronizes the NPC slot before relationships are read. resolvedGroups is cleared so
        /// that keys which no longer resolve drop out, and every group is refreshed with init set,
        /// so no unlock toasts appear. Buttons for keys that are no longer resolved stay in the
        /// layout. lastSelected is pointed at the current group's button so focus returns to it.
        /// </summary>
        private void RefreshKeepsakeStateFromCurrentSlot()
        {
            EnsureKeepsakesGenerated();
            if (NPCManager.Instance != null)
                NPCManager.Instance.EnsureSlotSynchronizedForRead();

            resolvedGroups.Clear();
            var groups = ResolveAllGroups();
            foreach (var group in groups)
            {
                RefreshGroup(group, true);
            }

            currentActor = Player.Instance?.Inventory?.KeepsakeInventory?.CurrentActor ?? string.Empty;
            currentGroupKey = Player.Instance?.Inventory?.KeepsakeInventory?.CurrentGroupKey ?? string.Empty;

            if (!string.IsNullOrEmpty(currentGroupKey) && elements.TryGetValue(currentGroupKey, out var targetICon))
            {
                lastSelected = targetICon.transform.parent.gameObject;
            }

            RefreshSelectedMarkers();
            RefreshEquippedCountText();

            POBAchievements.RecordKeepsakeCount(UnlockedKSCount);
        }

        /// <summary>
        /// Resolves every group but refreshes only the given actor's. Because init is false here, a
        /// changed keepsake can raise an unlock toast.
        /// </summary>
        private void RefreshActorGroups(string actor)
        {
            var groups = ResolveAllGroups();
            foreach (var group in groups)
            {
                if (group.Actor == actor)
                {
                    RefreshGroup(group);
                }
            }
        }

        /// <summary>
        /// Groups with an empty key are ignored completely. For example, if the stored entry had no
        /// current keepsake and the new group can equip keepsake A, the icon becomes A's icon and,
        /// unless init is set, an unlock toast for A shows for 6 seconds. A group that cannot equip
        /// always gets lockSprite.
        /// </summary>
        private void RefreshGroup(ResolvedKeepsakeGroup group, bool init = false)
        {
            var keepsakeKey = group.GroupKey;
            if (string.IsNullOrEmpty(keepsakeKey))
                return;

            var currentId = resolvedGroups.TryGetValue(keepsakeKey, out var existing) ? existing.CurrentKeepsake : null;
            resolvedGroups[keepsakeKey] = group;

            CreateGroupElement(group);
            if (elements.TryGetValue(keepsakeKey, out var icon))
            {
                icon.sprite = group.CanEquip ? group.CurrentKeepsake.Icon : lockSprite;
            }

            if (!init && group.CanEquip && group.CurrentKeepsake != currentId)
            {
                POBAlert.Show(LocalizationUtilities.GetKeepsakeUnlock(group.CurrentKeepsake), 6f,
                    ToastSeverity.Info, ToastAnchor.TopCenter);
            }
        }

        /// <summary>
        /// For a group that cannot be equipped, the click shows its description as a 3-second toast
        /// instead of toggling it.
        /// </summary>
        private void OnKeepsakeButtonClicked(string groupKey)
        {
            if (!resolvedGroups.TryGetValue(groupKey, out var group))
                return;

            if (!group.CanEquip)
            {
                POBAlert.Show(BuildKeepsakeDescription(groupKey), 3f, ToastSeverity.Info, ToastAnchor.TopCenter);
                return;
            }

            ToggleKeepsake(group, true);
        }

        /// <summary>
        /// A refreshable description is used, so the text is rebuilt while it is showing, for
        /// example after relationship values change.
        /// </summary>
        private void OnKeepsakeButtonSelected(string groupKey)
        {
            if (!resolvedGroups.ContainsKey(groupKey))
                return;

            if (!elements.TryGetValue(groupKey, out var icon))
                return;

            DescriptionText.ShowRefreshable(icon.rectTransform, () => BuildKeepsakeDescription(groupKey), desPos,
                desWidth, desFontSize);
        }

        /// <summary>
        /// Covers three cases. A locked group gets its requirement label followed by the locked
        /// description of RelationshipKeepsake, or of NextRelationshipKeepsake when that is
        /// missing. An unlocked group without a current keepsake gets the locked description of the
        /// next keepsake. Otherwise the current keepsake's description is built with the actor's
        /// relationship, which is 0 when the actor is unknown.
        /// </summary>
        private string BuildKeepsakeDescription(string groupKey)
        {
            if (!resolvedGroups.TryGetValue(groupKey, out var group))
                return string.Empty;

            var currentRelationship = NPCManager.Instance.NPCRelationship.GetValueOrDefault(group.Actor, 0);

            if (!group.GroupUnlocked)
            {
                var reference = group.RelationshipKeepsake
                    ? group.RelationshipKeepsake
                    : group.NextRelationshipKeepsake;

                var dynamicDes = KeepsakeDataSO.GetLockedKeepsakeDes(group.Actor, reference);
                return $"{group.UnlockRequirement.GetDebugLabel()}\n\n{dynamicDes}";
            }

            if (!group.CurrentKeepsake)
            {
                return KeepsakeDataSO.GetLockedKeepsakeDes(group.Actor, group.NextRelationshipKeepsake);
            }

            return group.CurrentKeepsake.GetKeepsakeDes(group.Actor, currentRelationship,
                group.NextRelationshipKeepsake);
        }

        /// <summary>
        /// A failed toggle on a group that was not equipped is treated as full slots: the count is
        /// refreshed and a toast shows equipped and maximum counts. A failed toggle on an already
        /// equipped group falls through to the normal update. With updateUI false, only the count
        /// label is refreshed.
        /// </summary>
        private void ToggleKeepsake(ResolvedKeepsakeGroup group, bool updateUI)
        {
            if (!group.CanEquip)
                return;

            var keepsakeInventory = Player.Instance?.Inventory?.KeepsakeInventory;
            if (keepsakeInventory == null)
                return;

            var wasEquipped = keepsakeInventory.IsEquippedGroup(group.GroupKey);
            if (!keepsakeInventory.ToggleEquipGroup(group) && !wasEquipped)
            {
                RefreshEquippedCountText();
                POBAlert.Show(
                    $"信物栏已满 ({keepsakeInventory.EquippedCount}/{keepsakeInventory.MaxEquippedKeepsakeCount})",
                    3f, ToastSeverity.Info, ToastAnchor.TopCenter);
                return;
            }

            currentActor = keepsakeInventory.CurrentActor;
            currentGroupKey = keepsakeInventory.CurrentGroupKey;

            if (!updateUI)
            {
                RefreshEquippedCountText();
                return;
            }

            RefreshSelectedMarkers();
            RefreshEquippedCountText();

            if (!string.IsNullOrEmpty(currentGroupKey) && elements.TryGetValue(currentGroupKey, out var targetICon))
            {
                lastSelected = targetICon.transform.parent.gameObject;
            }
        }

        /// <summary>
        /// The label is hidden when there is no inventory. Counts come from the inventory's display
        /// snapshot.
        /// </summary>
        private void RefreshEquippedCountText()
        {
            EnsureEquippedCountText();
            if (!equippedCountText)
                return;

            var keepsakeInventory = Player.Instance?.Inventory?.KeepsakeInventory;
            equippedCountText.gameObject.SetActive(keepsakeInventory != null);
            if (keepsakeInventory == null)
                return;

            var snapshot = keepsakeInventory.GetDisplaySnapshot();
            equippedCountText.text = FormatEquippedCountText(snapshot.EquippedCount, snapshot.MaxEquippedCount);
        }

        /// <summary>
        /// A lookup that returns empty or the key itself counts as missing. Otherwise the localized
        /// text is used as a format string with {0} for equipped and {1} for maximum; for example,
        /// "{0}/{1}" with 2 and 5 gives "2/5". If the text is missing,
        /// CollectionStatusUtility.FormatCount is used instead.
        /// </summary>
        private static string FormatEquippedCountText(int equippedCount, int maxEquippedCount)
        {
            var localized = LocalizationUtilities.GetText(POBAssets.TextConfig?.UIContent, EquippedCountLocalizationKey);
            if (!string.IsNullOrEmpty(localized) && localized != EquippedCountLocalizationKey)
                return string.Format(localized, equippedCount, maxEquippedCount);

            return CollectionStatusUtility.FormatCount(equippedCount, maxEquippedCount);
        }

        /// <summary>
        /// Does nothing when already attached to the same instance, which includes both being null.
        /// Otherwise it detaches from the old inventory first, so the handler is never attached to
        /// two inventories at once.
        /// </summary>
        private void SubscribeKeepsakeDisplayChanges()
        {
            var keepsakeInventory = Player.Instance?.Inventory?.KeepsakeInventory;
            if (ReferenceEquals(subscribedKeepsakeInventory, keepsakeInventory))
                return;

            UnsubscribeKeepsakeDisplayChanges();

            if (keepsakeInventory == null)
                return;

            subscribedKeepsakeInventory = keepsakeInventory;
            subscribedKeepsakeInventory.EquippedKeepsakesChanged += HandleKeepsakeDisplayChanged;
        }

        private void UnsubscribeKeepsakeDisplayChanges()
        {
            if (subscribedKeepsakeInventory == null)
                return;

            subscribedKeepsakeInventory.EquippedKeepsakesChanged -= HandleKeepsakeDisplayChanged;
            subscribedKeepsakeInventory = null;
        }

        /// <summary>
        /// Updates only the markers and the count. Groups are not re-resolved here.
        /// </summary>
        private void HandleKeepsakeDisplayChanged()
        {
            var keepsakeInventory = Player.Instance?.Inventory?.KeepsakeInventory;
            currentActor = keepsakeInventory?.CurrentActor ?? string.Empty;
            currentGroupKey = keepsakeInventory?.CurrentGroupKey ?? string.Empty;
            RefreshSelectedMarkers();
            RefreshEquippedCountText();
        }

        /// <summary>
        /// An existing label is moved to the last sibling so it draws above its siblings. Otherwise
        /// a label is created, anchored to the top-right corner 48 units left and 24 down, sized
        /// 180 by 40, and set not to block raycasts on the buttons below.
        /// </summary>
        private void EnsureEquippedCountText()
        {
            if (equippedCountText)
            {
                equippedCountText.transform.SetAsLastSibling();
                return;
            }

            var textObject = new GameObject("EquippedCountText", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            textObject.transform.SetParent(ResolveEquippedCountParent(), false);
            textObject.transform.SetAsLastSibling();
            LocalizedUIFontManager.ApplyCurrentLanguageFontToText(textObject.GetComponent<TMPro.TextMeshProUGUI>());

            var rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-48f, -24f);
            rect.sizeDelta = new Vector2(180f, 40f);
            textObject.GetOrAddComponent<CanvasRenderer>();

            equippedCountText = textObject.GetComponent<TMPro.TextMeshProUGUI>();
            equippedCountText.alignment = TMPro.TextAlignmentOptions.Right;
            equippedCountText.fontSize = 28f;
            equippedCountText.color = new Color(1f, 0.92f, 0.68f, 1f);
            equippedCountText.enableWordWrapping = false;
            equippedCountText.raycastTarget = false;
        }

        /// <summary>
        /// Uses the grandparent of keepsakeLayout, or the panel's own transform when the layout,
        /// its parent or its grandparent is missing.
        /// </summary>
        private Transform ResolveEquippedCountParent()
        {
            var layoutParent = keepsakeLayout ? keepsakeLayout.parent : null;
            var contentParent = layoutParent ? layoutParent.parent : null;
            return contentParent ? contentParent : transform;
        }

        /// <summary>
        /// A marker is active only when an inventory exists and its group is equipped. Destroyed
        /// markers are skipped.
        /// </summary>
        private void RefreshSelectedMarkers()
        {
            var keepsakeInventory = Player.Instance?.Inventory?.KeepsakeInventory;
            foreach (var (key, marker) in selectedImages)
            {
                if (!marker)
                    continue;

                marker.SetActive(keepsakeInventory != null && keepsakeInventory.IsEquippedGroup(key));
            }
        }

        /// <summary>
        /// Runs at most once per key. The marker clone takes the Icon's sibling index, so it is
        /// drawn behind the icon. The key is copied into a local so each listener captures its own
        /// value. Deselecting hides the description.
        /// </summary>
        private void CreateGroupElement(ResolvedKeepsakeGroup group)
        {
            if (string.IsNullOrEmpty(group.GroupKey) || elements.ContainsKey(group.GroupKey))
                return;

            var ksButtonO = Instantiate(keepsakePrefab, keepsakeLayout);
            LocalizedUIFontManager.ApplyTo(ksButtonO);
            var icon = ksButtonO.transform.Find("Icon").GetComponent<Image>();
            elements[group.GroupKey] = icon;

            var selectedImageO = Instantiate(selectedImage, ksButtonO.transform);
            selectedImageO.transform.SetSiblingIndex(icon.transform.GetSiblingIndex());
            selectedImageO.SetActive(false);
            selectedImages[group.GroupKey] = selectedImageO;

            var groupKey = group.GroupKey;
            ksButtonO.GetComponent<Button>().onClick
                .AddListener(() => OnKeepsakeButtonClicked(groupKey));

            ksButtonO.AddEventTrigger(EventTriggerType.Select,
                () => OnKeepsakeButtonSelected(groupKey));
            ksButtonO.AddEventTrigger(EventTriggerType.Deselect,
                () => DescriptionText.HideSelection());
        }

        /// <summary>
        /// Relationship lookups return 0 when NPCManager is missing or the actor has no entry.
        /// </summary>
        private List<ResolvedKeepsakeGroup> ResolveAllGroups()
        {
            var npcManager = NPCManager.Instance;
            return KeepsakeGroupResolver.ResolveAll(
                dialogueConfig,
                actor => npcManager?.NPCRelationship.GetValueOrDefault(actor, 0) ?? 0,
                GetTalentStackCount);
        }

        /// <summary>
        /// Scans the current talent statuses in order and returns the stacks of the first talent
        /// with a matching ID. It returns 0 for a blank ID, a missing inventory or no match.
        /// </summary>
        private static int GetTalentStackCount(string talentId)
        {
            if (string.IsNullOrWhiteSpace(talentId))
                return 0;

            var talentStatusDict = Player.Instance?.Inventory?.TalentInventory?.CurrentTalentStatus;
            if (talentStatusDict == null)
                return 0;

            foreach (var (talent, status) in talentStatusDict)
            {
                if (talent && talent.ID == talentId)
                {
                    return status.Stacks;
                }
            }

            return 0;
        }
    }
}
