/*
 * Runs the training-mode overlay: a row of tab buttons, a secondary row of series, entity-type or
 * NPC buttons, and a content area of item buttons whose clicks call TrainingService to give
 * weapons, cards, relics or keepsakes, or to spawn entities. OnEnable shows or hides the panel
 * from the training state, rebinds the fixed buttons and opens the weapons tab. A tab switch
 * clears the content and rebuilds the secondary row. Building that row selects one entry, and
 * selecting an entry clears the content and fills it again. Highlighting depends on the secondary
 * buttons being created in the same order as the list each Select method recomputes, so a button's
 * position matches its list index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.POBUtilities;
using DALROVO.Weapons;
using DALROVO.Item;
using UnityEngine;
using UnityEngine.UI;
using PixelCrushers;

namespace DALROVO
{
    public class TrainingOverlay : MonoBehaviour
    {
        #region Serialized Fields

        [Header("Tab Buttons")]
        [SerializeField] private Button weaponTabButton;
        [SerializeField] private Button cardTabButton;
        [SerializeField] private Button relicTabButton;
        [SerializeField] private Button enemyTabButton;
        [SerializeField] private Button keepsakeTabButton;
        [SerializeField] private Button modPanelButton;

        [Header("Action Buttons")]
        [SerializeField] private Button clearCardsButton;
        [SerializeField] private Button clearRelicsButton;
        [SerializeField] private Button clearBuffsButton;
        [SerializeField] private Button clearEnemiesButton;
        [SerializeField] private Button resetDummiesButton;
        [SerializeField] private Button clearBodiesButton;
        [SerializeField] private Button healButton;
        [SerializeField] private Button addCoinsButton;
        [SerializeField] private Button leaveButton;

        [Header("Content")]
        [SerializeField] private Transform contentRoot;
        [SerializeField] private Transform seriesContentRoot;
        [SerializeField] private Button itemButtonPrefab;
        [SerializeField] private ScrollRect scrollRect;

        #endregion

        #region Private Fields

        /// <summary>
        /// Item buttons in the content area; ClearContent destroys every one of them and empties
        /// the list.
        /// </summary>
        private readonly List<Button> spawnedButtons = new List<Button>();
        /// <summary>
        /// Secondary-row buttons in creation order; a button's position here is the index that
        /// HighlightSeriesButton compares against.
        /// </summary>
        private readonly List<Button> seriesButtons = new List<Button>();
        private static readonly Color SeriesSelectedColor = new Color(0.2f, 0.6f, 0.8f, 1f);
        /// <summary>
        /// Last index passed to HighlightSeriesButton; -1 means no secondary button is highlighted.
        /// </summary>
        private int selectedSeriesIndex = -1;
        /// <summary>
        /// Sets the order of the entity-type buttons and must stay parallel to the labels array
        /// built in PopulateEntityTypeNav.
        /// </summary>
        private static readonly EntityType[] AvailableEntityTypes =
        {
            EntityType.Enemy,
            EntityType.Friendly,
            EntityType.Summon
        };
        private EntityType currentSpawnType;

        private NpcInfo selectedNpcInfo;
        /// <summary>
        /// Kept across tab switches, so going back to a tab selects the same entry again if it is
        /// still in the list.
        /// </summary>
        private WeaponSeries? selectedWeaponSeries;
        private ItemSeries? selectedCardSeries;
        private string selectedKeepsakeNpc;

        /// <summary>
        /// Starts at TabType.None, the enum default, so the first SwitchTab call always gets past
        /// its same-tab check.
        /// </summary>
        private TabType currentTab;

        #endregion

        /// <summary>
        /// Unbinding before binding stops listeners from stacking when the overlay is enabled more
        /// than once. If currentTab is already Weapons, ShowWeapons returns early and the existing
        /// content stays.
        /// </summary>
        private void OnEnable()
        {
            var active = TrainingService.IsTrainingActive;
            if (transform.childCount > 0)
            {
                // Only the first child is toggled, so the overlay object stays enabled while its
                // visible panel follows the training state.
                transform.GetChild(0).gameObject.SetActive(active);
            }
            // When training is inactive, the method returns before any button is bound.
            if (!active) return;
            UpdateButtonTexts();
            UnbindButtons();
            BindButtons();
            ShowWeapons();
        }

        /// <summary>
        /// Looks up each fixed button's label in the training text table using the key from
        /// TrainingConfig. If either config or the table is missing, it returns without changing
        /// any text.
        /// </summary>
        private void UpdateButtonTexts()
        {
            var config = ConfigInitSingleton<TrainingConfig>.Current;
            var text = ConfigInitSingleton<TextConfig>.Current;
            if (config == null || text == null) return;
            var table = text.TrainingTable;
            if (table == null) return;

            SetButtonText(weaponTabButton, table.GetText(config.WeaponsKey));
            SetButtonText(cardTabButton, table.GetText(config.CardsKey));
            SetButtonText(relicTabButton, table.GetText(config.RelicsKey));
            SetButtonText(enemyTabButton, table.GetText(config.EnemiesKey));
            SetButtonText(keepsakeTabButton, table.GetText(config.KeepsakesKey));
            SetButtonText(clearCardsButton, table.GetText(config.ClearCardsKey));
            SetButtonText(clearRelicsButton, table.GetText(config.ClearRelicsKey));
            SetButtonText(clearBuffsButton, table.GetText(config.ClearBuffsKey));
            SetButtonText(clearEnemiesButton, table.GetText(config.ClearEnemiesKey));
            SetButtonText(resetDummiesButton, table.GetText(config.ResetDummiesKey));
            SetButtonText(clearBodiesButton, table.GetText(config.ClearBodiesKey));
            SetButtonText(healButton, table.GetText(config.HealKey));
            SetButtonText(addCoinsButton, table.GetText(config.AddCoinsKey));
            SetButtonText(leaveButton, table.GetText(config.LeaveKey));
            SetButtonText(modPanelButton, table.GetText(config.ModPanelKey));
        }

        /// <summary>
        /// Unity's bool conversion treats both a null and a destroyed button as false. The text
        /// goes to the first TextMeshPro label found in the button's children.
        /// </summary>
        private void SetButtonText(Button btn, string text)
        {
            if (!btn) return;
            var label = btn.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            if (label) label.text = text;
        }

        #region Lifecycle

        private void OnDisable()
        {
            UnbindButtons();
        }

        private void OnDestroy()
        {
            UnbindButtons();
        }

        #endregion

        #region Event Binding

        /// <summary>
        /// Method-group and static delegates compare equal by target and method, so UnbindButtons
        /// can remove exactly the listeners added here.
        /// </summary>
        private void BindButtons()
        {
            if (weaponTabButton) weaponTabButton.onClick.AddListener(ShowWeapons);
            if (cardTabButton) cardTabButton.onClick.AddListener(ShowCards);
            if (relicTabButton) relicTabButton.onClick.AddListener(ShowRelics);
            if (enemyTabButton) enemyTabButton.onClick.AddListener(ShowEnemies);
            if (keepsakeTabButton) keepsakeTabButton.onClick.AddListener(ShowKeepsakes);

            if (clearCardsButton) clearCardsButton.onClick.AddListener(TrainingService.ClearCards);
            // Routed through HandleClearRelics instead of straight to TrainingService, so an open
            // relic list is rebuilt after clearing.
            if (clearRelicsButton) clearRelicsButton.onClick.AddListener(HandleClearRelics);
            if (clearBuffsButton) clearBuffsButton.onClick.AddListener(TrainingService.ClearBuffs);
            if (clearEnemiesButton) clearEnemiesButton.onClick.AddListener(TrainingService.ClearEnemies);
            if (resetDummiesButton) resetDummiesButton.onClick.AddListener(TrainingService.ResetDummies);
            if (clearBodiesButton) clearBodiesButton.onClick.AddListener(TrainingService.ClearDeadBodies);
            if (healButton) healButton.onClick.AddListener(TrainingService.Heal);
            if (addCoinsButton) addCoinsButton.onClick.AddListener(TrainingService.AddCoins);
            if (leaveButton) leaveButton.onClick.AddListener(TrainingService.LeaveTraining);
            if (modPanelButton) modPanelButton.onClick.AddListener(TrainingService.OpenWeaponModPanel);
        }

        private void UnbindButtons()
        {
            if (weaponTabButton) weaponTabButton.onClick.RemoveListener(ShowWeapons);
            if (cardTabButton) cardTabButton.onClick.RemoveListener(ShowCards);
            if (relicTabButton) relicTabButton.onClick.RemoveListener(ShowRelics);
            if (enemyTabButton) enemyTabButton.onClick.RemoveListener(ShowEnemies);
            if (keepsakeTabButton) keepsakeTabButton.onClick.RemoveListener(ShowKeepsakes);

            if (clearCardsButton) clearCardsButton.onClick.RemoveListener(TrainingService.ClearCards);
            if (clearRelicsButton) clearRelicsButton.onClick.RemoveListener(HandleClearRelics);
            if (clearBuffsButton) clearBuffsButton.onClick.RemoveListener(TrainingService.ClearBuffs);
            if (clearEnemiesButton) clearEnemiesButton.onClick.RemoveListener(TrainingService.ClearEnemies);
            if (resetDummiesButton) resetDummiesButton.onClick.RemoveListener(TrainingService.ResetDummies);
            if (clearBodiesButton) clearBodiesButton.onClick.RemoveListener(TrainingService.ClearDeadBodies);
            if (healButton) healButton.onClick.RemoveListener(TrainingService.Heal);
            if (addCoinsButton) addCoinsButton.onClick.RemoveListener(TrainingService.AddCoins);
            if (leaveButton) leaveButton.onClick.RemoveListener(TrainingService.LeaveTraining);
            if (modPanelButton) modPanelButton.onClick.RemoveListener(TrainingService.OpenWeaponModPanel);
        }

        #endregion

        #region Tab Routing

        /// <summary>
        /// Clicking the tab that is already open does nothing. Otherwise the order is: record the
        /// tab, run the optional callback, destroy the content buttons, then rebuild the secondary
        /// row, which in turn fills the content again.
        /// </summary>
        private void SwitchTab(TabType tab, Action onSwitch = null)
        {
            if (currentTab == tab) return;
            currentTab = tab;
            onSwitch?.Invoke();
            ClearContent();
            RefreshSecondaryNav();
        }

        private void ShowWeapons() => SwitchTab(TabType.Weapons);
        private void ShowCards() => SwitchTab(TabType.Cards);
        private void ShowRelics() => SwitchTab(TabType.Relics);
        private void ShowEnemies() => SwitchTab(TabType.Enemies);
        private void ShowKeepsakes() => SwitchTab(TabType.Keepsakes);

        /// <summary>
        /// The relic list is only rebuilt while the relic tab is open. On other tabs the clear
        /// happens without touching the UI.
        /// </summary>
        private void HandleClearRelics()
        {
            TrainingService.ClearRelics();
            if (currentTab != TabType.Relics) return;
            ClearContent();
            PopulateRelics();
        }
        
        #endregion

        #region Secondary Navigation

        /// <summary>
        /// The old secondary buttons are destroyed first. Relics have no secondary row, so that
        /// case fills the content directly.
        /// </summary>
        private void RefreshSecondaryNav()
        {
            ClearSeriesButtons();
            switch (currentTab)
            {
                case TabType.Weapons:
                    PopulateWeaponSeriesNav();
                    break;
                case TabType.Cards:
                    PopulateCardSeriesNav();
                    break;
                case TabType.Relics:
                    PopulateRelics();
                    break;
                case TabType.Enemies:
                    PopulateEntityTypeNav();
                    break;
                case TabType.Keepsakes:
                    PopulateKeepsakeNpcNav();
                    break;
            }
        }

        #region Series and Type Nav

        /// <summary>
        /// Builds one button per distinct weapon series among available weapons, sorted by the
        /// enum's order. It then selects the remembered series if it is still present, otherwise
        /// the first one. With no series nothing is selected and the content stays empty.
        /// </summary>
        private void PopulateWeaponSeriesNav()
        {
            var text = ConfigInitSingleton<TextConfig>.Current;
            var series = WeaponDataProvider.GetCatalogEntries()
                .Where(IsWeaponAvailable)
                .ToList()
                .Select(w => w.WeaponSeries)
                .Distinct()
                .OrderBy(s => s)
                .ToList();

            foreach (var capturedSeries in series)
            {
                // The lambda captures this copy, so each button selects its own series.
                var s = capturedSeries;
                var btn = CreateSeriesButton(
                    text.WeaponSeriesTable.GetText(capturedSeries.ToString()),
                    () => SelectWeaponSeries(s));
                if (btn) seriesButtons.Add(btn);
            }

            // Example: the available series sort to [A, B, C] and B was selected before. B is
            // still in the list, so it is selected again and its button at index 1 is highlighted.
            if (selectedWeaponSeries.HasValue && series.Contains(selectedWeaponSeries.Value))
                SelectWeaponSeries(selectedWeaponSeries.Value);
            else if (series.Count > 0)
                SelectWeaponSeries(series[0]);
        }

        /// <summary>
        /// Does the same as the weapon series row, but for the series of selectable, unlocked
        /// cards, with labels from the synergy name table.
        /// </summary>
        private void PopulateCardSeriesNav()
        {
            var text = ConfigInitSingleton<TextConfig>.Current;
            var series = CardDataProvider.GetSelectableCards()
                .Where(c => c != null && IsCardAvailable(c))
                .ToList()
                .Select(c => c.ItemSeries)
                .Distinct()
                .OrderBy(s => s)
                .ToList();

            foreach (var capturedSeries in series)
            {
                var s = capturedSeries;
                var btn = CreateSeriesButton(
                    text.SynergyName.GetText(capturedSeries.ToString()),
                    () => SelectCardSeries(s));
                if (btn) seriesButtons.Add(btn);
            }

            if (selectedCardSeries.HasValue && series.Contains(selectedCardSeries.Value))
                SelectCardSeries(selectedCardSeries.Value);
            else if (series.Count > 0)
                SelectCardSeries(series[0]);
        }

        /// <summary>
        /// Rebuilds the sorted series list to find the index of the chosen series. Example: [A, B,
        /// C] with C gives 2, the third button. A series not in the list gives -1, so no button is
        /// highlighted. The content is then rebuilt, filtered to this series.
        /// </summary>
        private void SelectWeaponSeries(WeaponSeries series)
        {
            selectedWeaponSeries = series;
            // This has to use the same filter, Distinct and OrderBy as PopulateWeaponSeriesNav, or
            // the index would point at the wrong button.
            var allSeries = WeaponDataProvider.GetCatalogEntries()
                .Where(IsWeaponAvailable)
                .Select(w => w.WeaponSeries)
                .Distinct()
                .OrderBy(s => s)
                .ToList();

            var idx = allSeries.IndexOf(series);
            HighlightSeriesButton(idx);

            ClearContent();
            PopulateWeapons();
        }

        /// <summary>
        /// Like SelectWeaponSeries: the filter and ordering must match PopulateCardSeriesNav so the
        /// index lines up with the card series buttons.
        /// </summary>
        private void SelectCardSeries(ItemSeries series)
        {
            selectedCardSeries = series;
            var allSeries = CardDataProvider.GetSelectableCards()
                .Where(c => c != null && IsCardAvailable(c))
                .Select(c => c.ItemSeries)
                .Distinct()
                .OrderBy(s => s)
                .ToList();

            var idx = allSeries.IndexOf(series);
            HighlightSeriesButton(idx);

            ClearContent();
            PopulateCards();
        }

        /// <summary>
        /// Creates one button per entry of AvailableEntityTypes, labelled through the parallel
        /// labels array, then reapplies the current spawn type so its entities are listed.
        /// </summary>
        private void PopulateEntityTypeNav()
        {
            var trainingConfig = ConfigInitSingleton<TrainingConfig>.Current;
            var table = ConfigInitSingleton<TextConfig>.Current.TrainingTable;
            string[] labels = { trainingConfig.EnemyKey, trainingConfig.FriendlyKey, trainingConfig.SummonKey };
            for (var i = 0; i < AvailableEntityTypes.Length; i++)
            {
                var type = AvailableEntityTypes[i];
                var btn = CreateSeriesButton(
                    table.GetText(labels[i]),
                    () => SelectEntityType(type));
                if (btn) seriesButtons.Add(btn);
                if (type == currentSpawnType)
                    HighlightSeriesButton(i);
            }

            SelectEntityType(currentSpawnType);
        }

        /// <summary>
        /// Array.IndexOf returns -1 for a type not in AvailableEntityTypes, which clears every
        /// highlight. The stored type is read later by SpawnEnemy when an entity is clicked.
        /// </summary>
        private void SelectEntityType(EntityType type)
        {
            currentSpawnType = type;
            HighlightSeriesButton(Array.IndexOf(AvailableEntityTypes, type));
            ClearContent();
            PopulateEnemies();
        }

        /// <summary>
        /// NPC names keep their first-appearance order from KeepsakeInfos, unsorted, with empty
        /// names dropped. The remembered NPC is reselected if still present, otherwise the first
        /// one.
        /// </summary>
        private void PopulateKeepsakeNpcNav()
        {
            var dialogueConfig = ConfigInitSingleton<DialogueConfig>.Current;
            var text = ConfigInitSingleton<TextConfig>.Current;
            if (dialogueConfig == null) return;

            var npcs = dialogueConfig.KeepsakeInfos
                .Select(k => k.NPCName)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .ToList();

            foreach (var npc in npcs)
            {
                var displayName = text.NPCName.GetText(npc);
                var btn = CreateSeriesButton(displayName, () => SelectKeepsakeNpc(npc));
                if (btn) seriesButtons.Add(btn);
            }

            if (!string.IsNullOrEmpty(selectedKeepsakeNpc) && npcs.Contains(selectedKeepsakeNpc))
                SelectKeepsakeNpc(selectedKeepsakeNpc);
            else if (npcs.Count > 0)
                SelectKeepsakeNpc(npcs[0]);
        }

        /// <summary>
        /// Recomputes the same ordered, deduplicated name list as PopulateKeepsakeNpcNav so that
        /// the index matches the button position.
        /// </summary>
        private void SelectKeepsakeNpc(string npcName)
        {
            selectedKeepsakeNpc = npcName;
            var npcOrder = ConfigInitSingleton<DialogueConfig>.Current.KeepsakeInfos
                .Select(k => k.NPCName)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .ToList();

            var idx = npcOrder.IndexOf(npcName);
            HighlightSeriesButton(idx);

            ClearContent();
            PopulateKeepsakes();
        }

        /// <summary>
        /// Returns null without creating anything when the secondary root or the prefab is missing.
        /// Callers then skip adding to seriesButtons. The clone is activated, so the prefab's own
        /// active state does not matter, and it starts with no highlight.
        /// </summary>
        private Button CreateSeriesButton(string label, UnityEngine.Events.UnityAction onClick)
        {
            if (!seriesContentRoot || !itemButtonPrefab) return null;
            var btn = Instantiate(itemButtonPrefab, seriesContentRoot);
            LocalizedUIFontManager.ApplyTo(btn.gameObject);
            btn.gameObject.SetActive(true);
            SetButtonText(btn, label);
            btn.onClick.AddListener(onClick);
            SetButtonHighlight(btn, false);
            return btn;
        }

        /// <summary>
        /// Sets the highlight on the button at the given index and removes it from all others;
        /// destroyed entries are skipped.
        /// </summary>
        private void HighlightSeriesButton(int index)
        {
            selectedSeriesIndex = index;
            for (var i = 0; i < seriesButtons.Count; i++)
            {
                var btn = seriesButtons[i];
                if (!btn) continue;
                SetButtonHighlight(btn, i == index);
            }
        }

        /// <summary>
        /// Works only on buttons with a direct child named "Highlight" that has an Image.
        /// Unselected buttons get a fully transparent colour instead of a disabled image.
        /// </summary>
        private void SetButtonHighlight(Button btn, bool highlight)
        {
            var highlightImage = btn.transform.Find("Highlight");
            if (!highlightImage) return;
            var img = highlightImage.GetComponent<Image>();
            if (img) img.color = highlight ? SeriesSelectedColor : Color.clear;
        }

        /// <summary>
        /// Destroy runs at the end of the frame, but the list is cleared straight away so new
        /// buttons can be added in the same frame.
        /// </summary>
        private void ClearSeriesButtons()
        {
            foreach (var btn in seriesButtons)
                if (btn) Destroy(btn.gameObject);
            seriesButtons.Clear();
        }

        #endregion

        #endregion
        
        /// <summary>
        /// Like ClearSeriesButtons, but for the content area.
        /// </summary>
        private void ClearContent()
        {
            foreach (var btn in spawnedButtons)
                if (btn) Destroy(btn.gameObject);
            spawnedButtons.Clear();
        }

        #region Content Population

        /// <summary>
        /// Lists available weapons in the selected series, or in every series when none is
        /// selected, ordered by rarity. OrderBy is stable, so weapons of equal rarity keep catalog
        /// order.
        /// </summary>
        private void PopulateWeapons()
        {
            var text = ConfigInitSingleton<TextConfig>.Current;
            var weapons = WeaponDataProvider.GetCatalogEntries()
                .Where(IsWeaponAvailable)
                .Where(w => !selectedWeaponSeries.HasValue || w.WeaponSeries == selectedWeaponSeries.Value)
                .OrderBy(w => w.Rarity);

            foreach (var weapon in weapons)
            {
                var btn = CreateItemButton(text.WeaponNameTable.GetText(weapon.ID), () =>
                {
                    // Loading is asynchronous and not awaited, so the click returns at once and
                    // the weapon is applied when the load finishes.
                    ApplyWeaponAsync(weapon.ID).Forget();
                });
                // Tints the button with the rarity colour, with alpha fixed at 0.8 by
                // SetButtonColor.
                SetButtonColor(btn, text.GetRarityColor(weapon.Rarity));
            }
        }

        /// <summary>
        /// If the load gives nothing, or a destroyed asset, no weapon is applied.
        /// </summary>
        private async Cysharp.Threading.Tasks.UniTaskVoid ApplyWeaponAsync(string weaponId)
        {
            var dataSO = await WeaponDataProvider.LoadWeaponAsync(weaponId);
            if (dataSO) TrainingService.ApplyWeapon(dataSO);
        }

        private void PopulateCards()
        {
            var text = ConfigInitSingleton<TextConfig>.Current;
            var cards = CardDataProvider.GetSelectableCards()
                .Where(c => c != null && IsCardAvailable(c))
                .Where(c => !selectedCardSeries.HasValue || c.ItemSeries == selectedCardSeries.Value)
                .OrderBy(c => c.Rarity);

            foreach (var card in cards)
            {
                // A name registered at runtime takes priority; the CardName table is the fallback.
                var name = RuntimeContentTextRegistry.TryGetName(RuntimeContentTextKind.Card, card.ID, out var runtimeName)
                    ? runtimeName
                    : text.CardName.GetText(card.ID);
                var btn = CreateItemButton(name, () => TrainingService.AddCard(card));
                SetButtonColor(btn, text.GetRarityColor(card.Rarity));
            }
        }

        /// <summary>
        /// Does nothing when the relic config or its data is missing. Relics must be both available
        /// and currently applicable, and are ordered by rarity, then ID.
        /// </summary>
        private void PopulateRelics()
        {
            var text = ConfigInitSingleton<TextConfig>.Current;
            var relics = POBAssets.RelicConfig?.RelicData?.Values;
            if (relics == null) return;

            foreach (var relic in relics
                .Where(TrainingService.IsRelicAvailable)
                .Where(TrainingService.CanApplyRelic)
                .OrderBy(r => r.Rarity)
                .ThenBy(r => r.ID))
            {
                var selectedRelic = relic;
                var btn = CreateItemButton(text.RelicName.GetText(selectedRelic.ID), () =>
                {
                    // After applying a relic the list is rebuilt, so relics that no longer pass
                    // CanApplyRelic drop out.
                    TrainingService.ApplyRelic(selectedRelic);
                    ClearContent();
                    PopulateRelics();
                });
                SetButtonColor(btn, text.GetRarityColor(selectedRelic.Rarity));
            }
        }

        /// <summary>
        /// Reads enemy entries from NPCManager.dialogueConfig and skips null entries and those
        /// whose progress check fails. These buttons get no rarity tint.
        /// </summary>
        private void PopulateEnemies()
        {
            var text = ConfigInitSingleton<TextConfig>.Current;
            foreach (var enemy in NPCManager.dialogueConfig.EnemyInfos.Where(e => e != null && IsEnemyAvailable(e)))
                CreateItemButton(text.NPCName.GetText(enemy.GetName()), () => SpawnEnemy(enemy));
        }

        /// <summary>
        /// Does nothing without a dialogue config or a selected NPC. Groups are resolved with
        /// relationship and talent-stack lookups, then filtered to the selected NPC and to groups
        /// that can be equipped.
        /// </summary>
        private void PopulateKeepsakes()
        {
            var dialogueConfig = ConfigInitSingleton<DialogueConfig>.Current;
            if (dialogueConfig == null || string.IsNullOrEmpty(selectedKeepsakeNpc)) return;

            var groups = KeepsakeGroupResolver.ResolveAll(
                dialogueConfig,
                GetNpcRelationship,
                GetTalentStackCount);
                
            foreach (var group in groups.Where(group => group.Actor == selectedKeepsakeNpc))
            {
                if (!group.CanEquip) continue;
                var keepsake = group.CurrentKeepsake;
                var displayName = ConfigInitSingleton<TextConfig>.Current.KeepsakeName.GetText(keepsake.ID);
                // Example: a keepsake with required relationship 3 is shown as its name followed
                // by " (3)".
                var entry = $"{displayName} ({keepsake.RequiredRelationship})";
                CreateItemButton(entry, () => TrainingService.EquipKeepsakeGroup(group));
            }
        }

        /// <summary>
        /// Returns 0 for a blank name, a missing NPCManager or relationship table, or an NPC with
        /// no entry.
        /// </summary>
        private static int GetNpcRelationship(string npcName)
        {
            if (string.IsNullOrWhiteSpace(npcName)) return 0;
            return MonoSingleton<NPCManager>.Instance?.NPCRelationship
                ?.GetValueOrDefault(npcName, 0) ?? 0;
        }

        /// <summary>
        /// Returns the stacks of the first live talent whose ID matches. It returns 0 for a blank
        /// ID, missing player inventory data, or no match.
        /// </summary>
        private static int GetTalentStackCount(string talentId)
        {
            if (string.IsNullOrWhiteSpace(talentId)) return 0;
            var statuses = PersistentSingleton<Player>.Instance?.Inventory?.TalentInventory?.CurrentTalentStatus;
            if (statuses == null) return 0;
                
            foreach (var (talent, status) in statuses)
            {
                if (!talent || talent.ID != talentId) continue;
                return status.Stacks;
            }
            return 0;
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// The button is parented under contentRoot and added to spawnedButtons, so the next
        /// ClearContent destroys it.
        /// </summary>
        private Button CreateItemButton(string label, UnityEngine.Events.UnityAction onClick)
        {
            var btn = Instantiate(itemButtonPrefab, contentRoot);
            LocalizedUIFontManager.ApplyTo(btn.gameObject);
            btn.gameObject.SetActive(true);
            var text = btn.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            if (text) text.text = label;
            btn.onClick.AddListener(onClick);
            spawnedButtons.Add(btn);
            return btn;
        }

        /// <summary>
        /// Color is a struct, so forcing alpha to 0.8 only changes this copy; the caller's colour
        /// stays as it was.
        /// </summary>
        private void SetButtonColor(Button btn, Color color)
        {
            var image = btn.GetComponent<Image>();
            if (image)
            {
                color.a = 0.8f;
                image.color = color;
            }
        }

        /// <summary>
        /// A weapon counts as available only when it is not null, its ID is in the collected set
        /// and it passes the unlock check.
        /// </summary>
        private bool IsWeaponAvailable(WeaponCatalogEntry weapon) =>
            weapon != null && SaveUtilities.CollectedWeaponIDs.Contains(weapon.ID) &&
            WeaponUnlockState.IsUnlocked(weapon);

        private bool IsCardAvailable(CardDataSO card) => TrainingService.IsCardUnlocked(card);

        private bool IsEnemyAvailable(NpcInfo enemy) => GameProgressManager.CheckProgress(enemy.ProgressInfo);

        /// <summary>
        /// Does nothing when the info or its entity name is missing. Spawns one entity, of the type
        /// currently selected in the entity-type row.
        /// </summary>
        private void SpawnEnemy(NpcInfo info)
        {
            if (info == null) return;
            var entityName = info.GetEntityName();
            if (string.IsNullOrEmpty(entityName)) return;

            // Uses TrainingConfig's random spawn position when the config exists. Otherwise it
            // offsets the player horizontally: a player at x = 5 gives a spawn x anywhere from 3
            // to 7.
            var spawnPoint = ConfigInitSingleton<TrainingConfig>.Current != null
                ? ConfigInitSingleton<TrainingConfig>.Current.GetRandomSpawnPosition()
                : PersistentSingleton<Player>.Instance.transform.position + new Vector3(UnityEngine.Random.Range(-2f, 2f), 0f, 0f);

            TrainingService.SpawnEnemiesAtPositions(
                entityName,
                new[] { spawnPoint },
                currentSpawnType);
        }

        #endregion

        /// <summary>
        /// None is the default value, so a fresh overlay counts as having no tab open.
        /// </summary>
        private enum TabType
        {
            None,
            Weapons,
            Cards,
            Relics,
            Enemies,
            Keepsakes
        }
    }
}
