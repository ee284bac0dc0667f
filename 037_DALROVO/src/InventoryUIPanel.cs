/*
 * Shows the player's inventory in a UI panel: class, stats, weapons, buffs, cards grouped by
 * series with synergy values, relics and equipped keepsakes. Data comes from an
 * IInventoryDataProvider that is swapped in on each OnEnter, either one set beforehand (such as a
 * score snapshot, which is read-only) or a live provider. InitFromProvider builds every section
 * from that provider, and global card and relic events then update the live view incrementally
 * until OnExit pools everything and drops the provider. Card elements, series containers and
 * synergy elements are kept in dictionaries keyed by series, so adding, removing, sorting and
 * clearing all go through the same lookups.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cysharp.Threading.Tasks;
using DALROVO.AssetsSystem;
using PixelCrushers.DialogueSystem;
using DALROVO.CoreSystem;
using DALROVO.Item;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using EquippedKeepsakeDisplaySnapshot = DALROVO.CoreSystem.KeepsakeInventory.EquippedKeepsakeDisplaySnapshot;
using EquippedKeepsakeDisplayEntry = DALROVO.CoreSystem.KeepsakeInventory.EquippedKeepsakeDisplayEntry;

namespace DALROVO
{
[UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime")]
public partial class InventoryUIPanel : BasePanel, IScoreInventorySnapshotReceiver
{
    [SerializeField] private InventoryCardElement cardTemplate;
    [SerializeField] private InventorySynergyElement synergyTemplate;
    [SerializeField] private RectTransform seriesPrefab;
    [SerializeField] private RectTransform cardsLayout;
    [SerializeField] private InventoryBuffElement buffElement;
    [SerializeField] private Transform buffsLayout;
    [SerializeField] private InventoryRelicElement relicElement;
    [SerializeField] private RectTransform relicsLayout;
    [SerializeField] private RelicPickup relicDropTemplate;
    [SerializeField] private InventoryWeaponUI[] weaponSlots;

    [SerializeField] private GameObject classButton;
    [SerializeField] private GameObject statsButton;
    [SerializeField] private GameObject keepsakeButton;
    [SerializeField] private Image keepsakeIcon;
    [SerializeField] private InventoryKeepsakeCarousel keepsakeCarousel;
    [SerializeField] private TextMeshProUGUI keepsakeEquippedCountText;

    /// <summary>
    /// Series listed here are placed first in the cards layout, in this order, ahead of all other
    /// series.
    /// </summary>
    [SerializeField] private List<ItemSeries> fixedSeriesOrder = new List<ItemSeries>
    {
        ItemSeries.Sky,
        ItemSeries.Blue
    };

    /// <summary>
    /// Provider used while the panel is open; it is null outside OnEnter and OnExit, and every read
    /// of it here is guarded or happens during InitFromProvider.
    /// </summary>
    private IInventoryDataProvider _provider;
    /// <summary>
    /// Provider set between openings; it is moved into _provider on the next OnEnter and then
    /// cleared.
    /// </summary>
    private IInventoryDataProvider _pendingProvider;
    /// <summary>
    /// Stops the missing weapon slot warning from being logged on every opening.
    /// </summary>
    private bool _warnedMissingWeaponSlots;
    /// <summary>
    /// Guards the KeepsakeSnapshotChanged subscription so the handler is attached at most once and
    /// detached only when it was attached.
    /// </summary>
    private bool isSubscribedToKeepsakeProviderChanges;
    /// <summary>
    /// Holds the stats text built in InitFromProvider, which HandleSelectStats shows later when the
    /// stats button is selected.
    /// </summary>
    private readonly StringBuilder sb = new StringBuilder();
    private TextMeshProUGUI classID, statsID;
    /// <summary>
    /// True while the keepsake description is meant to be shown, so carousel changes and snapshot
    /// refreshes can update it in place.
    /// </summary>
    private bool keepsakeDescriptionVisible;

    /// <summary>
    /// Card elements by primary series, then by card asset; a card owns a single element whose
    /// count is raised with MultiplyCard.
    /// </summary>
    private readonly Dictionary<ItemSeries, Dictionary<CardDataSO, InventoryCardElement>> cards = new();
    private readonly List<InventoryBuffElement> buffElements = new List<InventoryBuffElement>();
    /// <summary>
    /// One container per series under cardsLayout; a series' card elements and its synergy element
    /// are spawned inside it.
    /// </summary>
    private readonly Dictionary<ItemSeries, RectTransform> cardsContainers = new();
    private readonly Dictionary<ItemSeries, InventorySynergyElement> synergyElements = new();
    private readonly List<InventoryRelicSnapshot> relicSnapshots = new();
    private readonly List<InventoryRelicElement> relicElements = new();
    /// <summary>
    /// Click handler added to each relic button, kept so it can be removed before the button is
    /// rebound or cleared.
    /// </summary>
    private readonly Dictionary<Button, UnityAction> relicDiscardHandlers = new();

    public void SetProvider(IInventoryDataProvider provider)
    {
        // Only stored here; the provider takes effect at the next OnEnter, not on the open panel.
        _pendingProvider = provider;
    }

    public void SetScoreInventorySnapshot(MatchHistoryRecord snapshot)
    {
        // A match history record is wrapped in a ScoreInventoryProvider, so the panel shows that
        // record.
        SetProvider(new ScoreInventoryProvider(snapshot));
    }

    public bool HasPendingProviderForTest => _pendingProvider != null;

    public IInventoryDataProvider ActiveProviderForTest => _provider;

    public void ConsumePendingProviderForTest()
    {
        // Detach from the old provider first, because unsubscribing reads _provider and would miss
        // it once replaced.
        UnsubscribeKeepsakeProviderChanges();
        if (_pendingProvider != null)
        {
            _provider = _pendingProvider;
        }
        else
        {
            // With nothing pending, the panel falls back to a new live provider, so each opening
            // without SetProvider shows the current player.
            _provider = new LiveInventoryProvider();
        }
        // Clearing the pending slot means a snapshot is shown once; the following opening reverts
        // to live data.
        _pendingProvider = null;
    }

    /// <summary>
    /// Without a provider the panel counts as live, so event handlers that arrive before OnEnter
    /// are not blocked by this check.
    /// </summary>
    private bool IsReadOnly => _provider?.IsReadOnly ?? false;
    private static PlayerClassType classType => PersistentSingleton<Player>.Instance.CurrentClassType;
    private static ClassTier classTier => PersistentSingleton<Player>.Instance.CurrentClassTier;
    private static SelectorConfig selectorConfig => POBAssets.SelectorConfig;
    public IReadOnlyList<InventoryRelicSnapshot> RelicSnapshotsForTest => relicSnapshots;
    public IReadOnlyList<InventoryRelicElement> RelicElementsForTest => relicElements;

    protected override UniTask OnInitAsync()
    {
        // Cached label components; InitFromProvider writes the class and stats button texts
        // through them.
        classID = classButton.GetComponentInChildren<TextMeshProUGUI>();
        statsID = statsButton.GetComponentInChildren<TextMeshProUGUI>();

        // Card and relic events drive the live view incrementally; each handler returns early when
        // the provider is read-only.
        BaseEvent<AddPlayerCardEvent, CardDataSO>.Register(HandleAddCard);
        BaseEvent<RemovePlayerCardEvent, CardDataSO>.Register(HandleRemoveCard);
        BaseEvent<AddPlayerRelicEvent, RelicDataSO>.Register(HandleRelicChanged);
        BaseEvent<RemovePlayerRelicEvent, RelicDataSO>.Register(HandleRelicChanged);
        
        classButton.AddEventTrigger(EventTriggerType.Select, HandleClassInfo);
        // Deselecting the class or stats button hides only the selection description.
        classButton.AddEventTrigger(EventTriggerType.Deselect, static () => DescriptionText.HideSelection());
        statsButton.AddEventTrigger(EventTriggerType.Select, HandleSelectStats);
        statsButton.AddEventTrigger(EventTriggerType.Deselect, static () => DescriptionText.HideSelection());
        keepsakeButton.AddEventTrigger(EventTriggerType.Select, HandleKeepsake);
        keepsakeButton.AddEventTrigger(EventTriggerType.Deselect, HandleKeepsakeDeselected);
        if (keepsakeCarousel)
        {
            // Carousel events only matter while the keepsake description is visible; both handlers
            // check keepsakeDescriptionVisible.
            keepsakeCarousel.CurrentChanged += HandleKeepsakeCarouselCurrentChanged;
            keepsakeCarousel.Empty += HandleKeepsakeCarouselEmpty;
        }

        return base.OnInitAsync();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Done after base.OnDestroy so a panel destroyed while open still releases its provider
        // subscription before the global events are unregistered.
        UnsubscribeKeepsakeProviderChanges();
        BaseEvent<AddPlayerCardEvent, CardDataSO>.Unregister(HandleAddCard);
        BaseEvent<RemovePlayerCardEvent, CardDataSO>.Unregister(HandleRemoveCard);
        BaseEvent<AddPlayerRelicEvent, RelicDataSO>.Unregister(HandleRelicChanged);
        BaseEvent<RemovePlayerRelicEvent, RelicDataSO>.Unregister(HandleRelicChanged);
        if (keepsakeCarousel)
        {
            keepsakeCarousel.CurrentChanged -= HandleKeepsakeCarouselCurrentChanged;
            keepsakeCarousel.Empty -= HandleKeepsakeCarouselEmpty;
        }
    }

    public override void OnEnter()
    {
        // Order matters: the provider must be chosen before subscribing to it, and all sections
        // must be built before base.OnEnter runs.
        ConsumePendingProviderForTest();
        SubscribeKeepsakeProviderChanges();
        InitFromProvider();
        base.OnEnter();
        
        // 强制刷新布局
        Canvas.ForceUpdateCanvases();
        // Rebuilding the cards layout right after the forced canvas update lets containers spawned
        // during InitFromProvider get correct sizes on the first frame.
        cardsLayout.UpdateLayout();
    }

    public override void OnExit()
    {
        base.OnExit();
        // Reset so a later snapshot refresh does not reopen the keepsake description after the
        // panel is closed.
        keepsakeDescriptionVisible = false;
        DescriptionText.Hide();
        // Must run before _provider is set to null below, since unsubscribing needs the provider
        // reference.
        UnsubscribeKeepsakeProviderChanges();
        // 清理buff
        foreach (var t in buffElements)
        {
            // Clear the stored selection when it points at a buff element about to be pooled, so
            // no pooled object stays referenced.
            if(lastSelected == t.gameObject)
            {
                lastSelected = null;
            }
            AssetsManager.ReturnObjectToPool(t.gameObject);
        }
        buffElements.Clear();
        
        ClearAllCardUI();
        ClearRelicUI();
        // Dropping the provider here means the next OnEnter always picks a provider again.
        _provider = null;
    }

    private void InitFromProvider()
    {
        if (_provider == null)
        {
            return;
        }

        string currentClassType = _provider.GetClassType();
        int currentClassTier = _provider.GetClassTier();
        if (!string.IsNullOrEmpty(currentClassType))
        {
            // Class label is the localized class name followed by the formatted tier in brackets,
            // for example "Name[tier]"; an empty class type leaves the label blank.
            classID.text = $"{LocalizationUtilities.GetText(textConfig.ClassTable, currentClassType)}[{FormatClassTierForDisplay(currentClassTier)}]";
        }
        else
        {
            classID.text = "";
        }

        sb.Clear();
        // Stats text is stored in sb rather than shown now; it is displayed when the stats button
        // is selected.
        sb.Append(_provider.GetStatsText());

        // The stats button label is a localized NPC name and does not depend on the provider.
        statsID.text = LocalizationUtilities.GetText(textConfig.NPCName, "Yue");
        
        RefreshKeepsakeDisplayFromProvider();

        // Fills weaponSlots from the hierarchy when the serialized array is empty or holds a null.
        ResolveWeaponSlotsIfNeeded();
        if (weaponSlots != null && weaponSlots.Length > 0)
        {
            IReadOnlyList<WeaponDisplayData> weaponSnapshots = _provider.GetWeapons();
            // Weapons are mapped by type, so when two share a type the later one in the list wins.
            Dictionary<WeaponType, WeaponDisplayData> weaponMap = new Dictionary<WeaponType, WeaponDisplayData>();
            foreach (WeaponDisplayData weapon in weaponSnapshots)
            {
                weaponMap[weapon.Type] = weapon;
            }
            // Slots can only be interacted with when showing live data.
            bool interactable = !_provider.IsReadOnly;
            foreach (var weaponSlot in weaponSlots)
            {
                if (weaponSlot == null)
                {
                    continue;
                }
                // A slot whose type has no weapon gets null, so each slot is initialised even when
                // it is empty.
                WeaponDisplayData? snapshot = weaponMap.TryGetValue(weaponSlot.SlotType, out WeaponDisplayData data) ? data : (WeaponDisplayData?)null;
                weaponSlot.Init(snapshot, interactable);
            }
        }
        else if (!_warnedMissingWeaponSlots)
        {
            Debug.LogWarning("[InventoryUIPanel] No InventoryWeaponUI slots found. Weapon display skipped.");
            _warnedMissingWeaponSlots = true;
        }
        
        // 局内buff信息
        if (IsReadOnly)
        {
            // Read-only buffs come from the provider snapshot; an element whose InitReadOnly
            // returns false is pooled again and not tracked.
            foreach (BuffDisplayData buff in _provider.GetActiveBuffs())
            {
                InventoryBuffElement info = AssetsManager.Spawn(buffElement, buffsLayout);
                if (!info.InitReadOnly(buff.BuffData, buff.Stacks))
                {
                    AssetsManager.ReturnObjectToPool(info.gameObject);
                    continue;
                }

                buffElements.Add(info);
            }
        }
        else
        {
            // Live buffs are read straight from the player's BuffReceiver, which holds a
            // dictionary of buffs per outer key; entries TryCreateLiveEntry rejects get no
            // element.
            var buffReceiver = PersistentSingleton<Player>.Instance.Core.GetCoreComponent<BuffReceiver>();
            foreach (var item_type in buffReceiver.Buffs)
            {
                foreach (var item in item_type.Value.Values)
                {
                    if (!BuffDisplayPresenter.TryCreateLiveEntry(item, out BuffDisplayEntry entry))
                    {
                        continue;
                    }

                    InventoryBuffElement info = AssetsManager.Spawn(buffElement, buffsLayout);
                    info.Init(entry);
                    buffElements.Add(info);
                }
            }
        }

        // Cards and relics are filled last; both clear their previous UI first, so entering again
        // does not duplicate elements.
        PopulateCardsFromProvider();
        PopulateRelicsFromProvider();
    }

    private void HandleSelectStats()
    {
        // Match info exists only for some providers; when present it is shown as extra text next
        // to the stats.
        string extra = _provider?.GetMatchInfoText();
        if (!string.IsNullOrEmpty(extra))
        {
            DescriptionText.ShowWithExtra(statsButton.transform as RectTransform, sb.ToString(), extra);
            return;
        }
        DescriptionText.Show(statsButton.transform as RectTransform, sb.ToString());
    }

    private void HandleClassInfo()
    {
        if (IsReadOnly)
        {
            // In read-only mode the class comes from the provider as a string and an int; nothing
            // is shown unless the string parses to a PlayerClassType and the int is a defined
            // ClassTier.
            string providerClassType = _provider?.GetClassType() ?? string.Empty;
            int providerClassTier = _provider?.GetClassTier() ?? 0;
            if (System.Enum.TryParse(providerClassType, out PlayerClassType providerType) &&
                System.Enum.IsDefined(typeof(ClassTier), providerClassTier))
            {
                DescriptionText.Show(classButton.transform as RectTransform,
                    LocalizationUtilities.GetClassText(providerType, (ClassTier)providerClassTier));
            }
            return;
        }
        // Live mode reads class and tier from the player singleton instead of the provider.
        DescriptionText.Show(classButton.transform as RectTransform, LocalizationUtilities.GetClassText(classType, classTier));
    }

    private void HandleKeepsake()
    {
        // Set before picking an item so later carousel changes and snapshot refreshes keep the
        // description up to date.
        keepsakeDescriptionVisible = true;
        // The carousel's current item takes priority; the provider's first keepsake with data is
        // used only when the carousel gives nothing.
        if (keepsakeCarousel && keepsakeCarousel.TryGetCurrent(out InventoryKeepsakeDisplayData carouselItem))
        {
            ShowKeepsakeDescription(carouselItem);
            return;
        }

        InventoryKeepsakeDisplayData? firstItem = _provider?
            .GetKeepsakes()?
            .FirstOrDefault(item => item.Data != null);
        if (firstItem.HasValue)
        {
            ShowKeepsakeDescription(firstItem.Value);
            return;
        }

        DescriptionText.Hide();
    }

    private void SubscribeKeepsakeProviderChanges()
    {
        // No-op without a provider or when already subscribed, so repeated calls never add the
        // handler twice.
        if (_provider == null || isSubscribedToKeepsakeProviderChanges)
        {
            return;
        }

        _provider.KeepsakeSnapshotChanged += HandleKeepsakeSnapshotChanged;
        isSubscribedToKeepsakeProviderChanges = true;
    }

    private void UnsubscribeKeepsakeProviderChanges()
    {
        if (_provider is null || !isSubscribedToKeepsakeProviderChanges)
        {
            return;
        }

        _provider.KeepsakeSnapshotChanged -= HandleKeepsakeSnapshotChanged;
        isSubscribedToKeepsakeProviderChanges = false;
    }

    private void HandleKeepsakeSnapshotChanged()
    {
        // Snapshot changes rebuild the whole keepsake display, which also refreshes a visible
        // description.
        RefreshKeepsakeDisplayFromProvider();
    }

    private void RefreshKeepsakeDisplayFromProvider()
    {
        // With no provider, an empty snapshot is used, so the carousel or icon is cleared instead
        // of keeping stale items.
        IReadOnlyList<InventoryKeepsakeDisplayData> items = BuildKeepsakeDisplayItems(
            _provider?.GetKeepsakeSnapshot()
                ?? new EquippedKeepsakeDisplaySnapshot(System.Array.Empty<EquippedKeepsakeDisplayEntry>(), 0, 0, false, string.Empty));
        if (keepsakeCarousel)
        {
            // The carousel, when assigned, replaces the single icon; the icon is used only without
            // a carousel.
            keepsakeCarousel.SetItems(items);
        }
        else if (keepsakeIcon)
        {
            // Icon comes from the first keepsake with data, or from the provider's own keepsake
            // icon; the image is disabled when neither gives a sprite.
            InventoryKeepsakeDisplayData firstItem = items.FirstOrDefault(item => item.Data != null);
            Sprite icon = firstItem.Data
                ? firstItem.Data.Icon
                : _provider?.GetKeepsakeIcon();
            keepsakeIcon.sprite = icon;
            keepsakeIcon.enabled = icon != null;
        }

        // The equipped count label is always hidden on refresh, whatever the snapshot holds.
        HideKeepsakeEquippedCountText();

        if (keepsakeDescriptionVisible)
        {
            // Re-runs the selection logic so the shown description follows the new snapshot.
            HandleKeepsake();
        }
    }

    private static IReadOnlyList<InventoryKeepsakeDisplayData> BuildKeepsakeDisplayItems(EquippedKeepsakeDisplaySnapshot snapshot)
    {
        // Entries without data are dropped and a null entry array counts as empty; the other
        // fields are copied one to one into display items.
        return (snapshot.Entries ?? System.Array.Empty<EquippedKeepsakeDisplayEntry>())
            .Where(entry => entry.Data != null)
            .Select(entry => new InventoryKeepsakeDisplayData
            {
                Data = entry.Data,
                Id = entry.Id,
                Actor = entry.Actor,
                GroupKey = entry.GroupKey,
                IsCurrent = entry.IsCurrent
            })
            .ToList();
    }

    private void HideKeepsakeEquippedCountText()
    {
        if (!keepsakeEquippedCountText)
        {
            return;
        }

        keepsakeEquippedCountText.text = string.Empty;
        keepsakeEquippedCountText.gameObject.SetActive(false);
    }

    private void HandleKeepsakeDeselected()
    {
        // The flag is cleared only when HideSelection returns true; otherwise the description
        // stays marked as visible.
        if (DescriptionText.HideSelection())
        {
            keepsakeDescriptionVisible = false;
        }
    }

    private void HandleKeepsakeCarouselCurrentChanged(InventoryKeepsakeDisplayData item)
    {
        if (keepsakeDescriptionVisible)
        {
            ShowKeepsakeDescription(item);
        }
    }

    private void HandleKeepsakeCarouselEmpty()
    {
        if (keepsakeDescriptionVisible)
        {
            DescriptionText.Hide();
        }
    }

    private void ShowKeepsakeDescription(InventoryKeepsakeDisplayData item)
    {
        // A keepsake without data or with an empty description hides the panel rather than showing
        // empty text.
        string description = item.Data ? item.Data.GetKeepsakeDes() : string.Empty;
        if (!string.IsNullOrEmpty(description))
        {
            DescriptionText.Show(keepsakeButton.transform as RectTransform, description);
        }
        else
        {
            DescriptionText.Hide();
        }
    }

    private void HandleAddCard(CardDataSO card)
    {
        // Snapshot views ignore live card events so the shown record is not changed.
        if (IsReadOnly)
        {
            return;
        }

        if (card == null) return;

        // Containers are made for the primary series and each distinct extra series, so extra
        // series get a container and synergy element even though the card element lives only under
        // its primary series.
        RectTransform seriesContainer = EnsureSeriesUI(card.ItemSeries);
        if (card.ExtraSeries != null)
        {
            foreach (ItemSeries extraSeries in card.ExtraSeries)
            {
                if (extraSeries != card.ItemSeries)
                {
                    EnsureSeriesUI(extraSeries);
                }
            }
        }

        if (!cards.TryGetValue(card.ItemSeries, out var container))
        {
            container = new Dictionary<CardDataSO, InventoryCardElement>();
            cards[card.ItemSeries] = container;
        }

        // A card already shown gets its count raised instead of a second element; block info is
        // refreshed in both branches because the block state can change between adds.
        if (container.TryGetValue(card, out var cardUI))
        {
            cardUI.MultiplyCard();
            ApplyLiveCardAbilityBlockInfo(cardUI, card);
        }
        else
        {
            cardUI = AssetsManager.Spawn(cardTemplate, seriesContainer);
            cardUI.SetInformation(card);
            ApplyLiveCardAbilityBlockInfo(cardUI, card);
            container[card] = cardUI;
        }

        // The element is moved to its rarity position, whether it was just spawned or already
        // present.
        int insertIndex = FindInsertIndexForCard(card, seriesContainer);
        cardUI.transform.SetSiblingIndex(insertIndex);
        // Updates synergy for the primary and extra series, which may also remove a series that no
        // longer has cards or synergy.
        RefreshSeriesSynergy(card);
    }

    private void HandleRemoveCard(CardDataSO card)
    {
        if (IsReadOnly)
        {
            return;
        }

        if (card == null) return;

        ItemSeries series = card.ItemSeries;
        // Cards are looked up only under their primary series, matching where HandleAddCard stores
        // them; unknown cards are ignored.
        if (!cards.TryGetValue(series, out var container) ||
            !container.TryGetValue(card, out var cardUI)) return;

        // The element is pooled and its entry removed; RemoveSeriesUI then drops the series UI
        // when no cards or live synergy remain.
        AssetsManager.ReturnObjectToPool(cardUI.gameObject);
        container.Remove(card);
        RefreshSeriesSynergy(card);
        RemoveSeriesUI(series);
    }

    private void ResolveWeaponSlotsIfNeeded()
    {
        // A non-empty serialized array with no null entries is kept as is.
        if (weaponSlots is { Length: > 0 } && weaponSlots.All(slot => slot != null))
        {
            return;
        }

        // Inactive children are included so hidden slots are still found, and sorting by hierarchy
        // path keeps their on-screen order.
        weaponSlots = GetComponentsInChildren<InventoryWeaponUI>(true)
            .OrderBy(GetTransformOrderKey)
            .ToArray();
    }

    private static string GetTransformOrderKey(InventoryWeaponUI slot)
    {
        if (slot == null)
        {
            return string.Empty;
        }

        // Preserve Inspector/hierarchy order even when soft copies currently have equal sibling indices.
        Stack<int> indices = new Stack<int>();
        // Walking up to the root and pushing onto a stack puts the root index first when the stack
        // is enumerated.
        for (Transform current = slot.transform; current != null; current = current.parent)
        {
            indices.Push(current.GetSiblingIndex());
        }

        // Each index is padded to four digits so string order matches hierarchy order; for
        // example, indices 0, 2 and 11 from root to slot give "0000.0002.0011", which sorts before
        // "0000.0002.0012".
        return string.Join(".", indices
            .Select(i => i.ToString("D4")));
    }

    private static string FormatClassTierForDisplay(int tier)
    {
        return MatchHistoryTextBuilder.FormatClassTierForDisplay(tier);
    }

    private void PopulateCardsFromProvider()
    {
        // All card UI is rebuilt from scratch, so the provider's series list fully replaces what
        // was shown before.
        ClearAllCardUI();
        foreach (CardSeriesDisplayData series in _provider.GetCardsBySeries())
        {
            RectTransform seriesContainer = EnsureSeriesUI(series.Series);
            if (!cards.TryGetValue(series.Series, out var container))
            {
                container = new Dictionary<CardDataSO, InventoryCardElement>();
                cards[series.Series] = container;
            }

            foreach (CardDisplayItem cardSnapshot in OrderCardsForDisplay(series.Cards))
            {
                if (cardSnapshot.Data == null) continue;
                InventoryCardElement cardUI = AssetsManager.Spawn(cardTemplate, seriesContainer);
                cardUI.SetInformation(cardSnapshot.Data, cardSnapshot.AbilityBlocked, cardSnapshot.AbilityBlockSourceTextResolver);
                // The first copy comes from the spawn itself, so MultiplyCard runs Count minus one
                // times; a count of 3 calls it twice.
                for (int i = 1; i < cardSnapshot.Count; ++i)
                {
                    cardUI.MultiplyCard();
                }

                container[cardSnapshot.Data] = cardUI;
            }

            if (synergyElements.TryGetValue(series.Series, out var synergyElement))
            {
                // Synergy is shown with no decimals, so 2.6 becomes "3"; series without a synergy
                // element skip this.
                synergyElement.UpdateUI(string.Format("{0:F0}", series.CurrentSynergy));
            }
        }
        // Sorting runs once after all series exist, since child counts decide the order of series
        // outside fixedSeriesOrder.
        SortSeriesContainersByChildCount();
    }

    private void PopulateRelicsFromProvider()
    {
        ClearRelicUI();
        relicSnapshots.Clear();

        if (_provider == null)
        {
            return;
        }

        foreach (InventoryRelicSnapshot snapshot in _provider.GetRelics())
        {
            // Relics with no data or a count of zero or less are skipped and not kept in
            // relicSnapshots.
            if (snapshot.Data == null || snapshot.Count <= 0)
            {
                continue;
            }

            relicSnapshots.Add(snapshot);
            InventoryRelicElement relic = CreateRelicElement();
            relic.Init(snapshot);
            BindRelicDiscard(relic, snapshot.Data);
            relicElements.Add(relic);
        }
    }

    private void HandleRelicChanged(RelicDataSO relic)
    {
        if (IsReadOnly || _provider == null)
        {
            return;
        }

        // Relics are rebuilt completely from the provider on any add or remove, whichever relic
        // the event names.
        PopulateRelicsFromProvider();
        if (relicsLayout)
        {
            relicsLayout.UpdateLayout();
        }
    }

    private InventoryRelicElement CreateRelicElement()
    {
        if (relicElement)
        {
            // With a template the element is pooled; otherwise a basic one is built here, and
            // ClearRelicUI destroys those instead of pooling them.
            return AssetsManager.Spawn(relicElement, ResolveRelicsLayout());
        }

        GameObject go = new GameObject("InventoryRelic", typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(ResolveRelicsLayout(), false);
        // The fallback button is 48 by 48; the icon below is inset 6 on every side, leaving a 36
        // by 36 icon area.
        go.GetComponent<RectTransform>().sizeDelta = new Vector2(48f, 48f);
        POBButtonSelector selector = go.GetOrAddComponent<POBButtonSelector>();
        InventoryRelicElement runtimeRelicElement = go.AddComponent<InventoryRelicElement>();

        GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
        iconGo.transform.SetParent(go.transform, false);
        RectTransform iconRect = iconGo.GetComponent<RectTransform>();
        iconRect.anchorMin = Vector2.zero;
        iconRect.anchorMax = Vector2.one;
        iconRect.offsetMin = new Vector2(6f, 6f);
        iconRect.offsetMax = new Vector2(-6f, -6f);

        Image icon = iconGo.GetComponent<Image>();
        // The icon does not block raycasts, so clicks reach the button underneath.
        icon.raycastTarget = false;
        icon.preserveAspect = true;
        runtimeRelicElement.Bind(icon, null, null);
        return runtimeRelicElement;
    }

    private void BindRelicDiscard(InventoryRelicElement info, RelicDataSO relic)
    {
        // Snapshot views never get a discard action or overlay.
        if (IsReadOnly)
        {
            return;
        }

        if (!info || !relic)
        {
            return;
        }

        Button button = info.GetComponent<Button>();
        if (!button)
        {
            return;
        }

        info.SetDiscardOverlayEnabled(true);

        // Pooled relic elements can return with the same Button, so any handler recorded earlier
        // is removed before a new one is added.
        if (relicDiscardHandlers.TryGetValue(button, out UnityAction previousHandler))
        {
            button.onClick.RemoveListener(previousHandler);
        }

        // The handler captures the relic asset, so a click discards that relic whatever the
        // element shows later.
        UnityAction handler = () => HandleRelicDiscard(relic);
        relicDiscardHandlers[button] = handler;
        button.onClick.AddListener(handler);
    }

    private void ClearRelicDiscardHandlers()
    {
        // Destroyed buttons are skipped; the dictionary is still cleared afterwards.
        foreach (KeyValuePair<Button, UnityAction> pair in relicDiscardHandlers)
        {
            if (pair.Key)
            {
                pair.Key.onClick.RemoveListener(pair.Value);
            }
        }

        relicDiscardHandlers.Clear();
    }

    private void HandleRelicDiscard(RelicDataSO relicToDiscard)
    {
        if (IsReadOnly)
        {
            return;
        }

        if (!relicToDiscard || !PersistentSingleton<Player>.Instance || !PersistentSingleton<Player>.Instance.Core)
        {
            return;
        }

        // Discard only goes ahead when the player's relic inventory holds at least one of this
        // relic.
        RelicInventory inventory = PersistentSingleton<Player>.Instance.Inventory?.RelicInventory;
        if (inventory == null || inventory.GetRelicCount(relicToDiscard) <= 0)
        {
            return;
        }
        if (!CanDropDiscardedRelicPickup(relicToDiscard))
        {
            return;
        }

        // The pickup is spawned at the player's root position before the relic leaves the
        // inventory.
        Vector3 dropPosition = PersistentSingleton<Player>.Instance.Core.Root.transform.position;
        if (!TryCreateDiscardedRelicPickup(relicToDiscard, dropPosition, out GameObject droppedRelicPickup))
        {
            return;
        }

        // If removal fails, the spawned pickup is pooled again, so a failed discard leaves neither
        // a pickup nor a changed inventory.
        if (!inventory.TryRemoveRelic(relicToDiscard, RelicMutationReason.Discard))
        {
            AssetsManager.ReturnObjectToPool(droppedRelicPickup, false);
            return;
        }
    }

    private bool CanDropDiscardedRelicPickup(RelicDataSO relicToDiscard)
    {
        if (!relicDropTemplate || !relicToDiscard)
        {
            Debug.LogWarning("[InventoryUIPanel] Missing relic drop template or discarded relic.");
            return false;
        }

        return true;
    }

    private bool TryCreateDiscardedRelicPickup(RelicDataSO relicToDiscard, Vector3 dropPosition, out GameObject droppedRelicPickup)
    {
        // The pickup component is searched for in children, including inactive ones, since it may
        // not sit on the spawned root.
        droppedRelicPickup = AssetsManager.Spawn(relicDropTemplate.gameObject, dropPosition, PoolType.Item, false);
        RelicPickup droppedPickupComponent = droppedRelicPickup ? droppedRelicPickup.GetComponentInChildren<RelicPickup>(true) : null;
        if (!droppedPickupComponent)
        {
            Debug.LogWarning("[InventoryUIPanel] Failed to drop discarded relic pickup.");
            if (droppedRelicPickup)
            {
                AssetsManager.ReturnObjectToPool(droppedRelicPickup, false);
            }
            droppedRelicPickup = null;
            return false;
        }

        droppedPickupComponent.ConfigureDroppedRelic(relicToDiscard);
        return true;
    }

    private Transform ResolveRelicsLayout()
    {
        if (relicsLayout)
        {
            return relicsLayout;
        }

        GameObject layoutRoot = new GameObject("RelicsLayout", typeof(RectTransform), typeof(VerticalLayoutGroup));
        // A fallback layout is made as a sibling of cardsLayout, or under the panel when that is
        // unset, and stored in relicsLayout so later calls reuse it.
        Transform parent = cardsLayout ? cardsLayout.parent : transform;
        layoutRoot.transform.SetParent(parent, false);
        relicsLayout = layoutRoot.GetComponent<RectTransform>();
        return relicsLayout;
    }

    private void ClearRelicUI()
    {
        ClearRelicDiscardHandlers();
        foreach (InventoryRelicElement relic in relicElements)
        {
            if (relic && relic.gameObject)
            {
                // Elements are pooled only when a template exists; runtime-built ones are
                // destroyed, with DestroyImmediate used outside play mode.
                if (relicElement)
                {
                    AssetsManager.ReturnObjectToPool(relic.gameObject);
                }
                else if (Application.isPlaying)
                {
                    Object.Destroy(relic.gameObject);
                }
                else
                {
                    Object.DestroyImmediate(relic.gameObject);
                }
            }
        }

        relicElements.Clear();
        relicSnapshots.Clear();
    }

    private static IEnumerable<CardDisplayItem> OrderCardsForDisplay(IEnumerable<CardDisplayItem> cardItems)
    {
        // A null card list counts as empty.
        if (cardItems is null)
        {
            return Enumerable.Empty<CardDisplayItem>();
        }

        // Items with data come before items without (false sorts before true), then by rarity
        // ascending; III is only the sort key for items without data.
        return cardItems
            .OrderBy(item => item.Data == null)
            .ThenBy(item => item.Data != null ? item.Data.Rarity : ItemRarity.III);
    }

    private static void ApplyLiveCardAbilityBlockInfo(InventoryCardElement cardUI, CardDataSO card)
    {
        if (!cardUI || !card)
        {
            return;
        }

        // A card is marked blocked only when the live card inventory reports it blocked; in any
        // other case the block display is cleared.
        if (TryGetLiveCardAbilityBlockInfo(card, out CardAbilityBlockDisplayInfo blockInfo))
        {
            cardUI.SetAbilityBlockInfo(true, blockInfo.SourceTextResolver);
            return;
        }

        cardUI.SetAbilityBlockInfo(false, blockSourceTextResolver: null);
    }

    private static bool TryGetLiveCardAbilityBlockInfo(CardDataSO card, out CardAbilityBlockDisplayInfo blockInfo)
    {
        // Any missing link from the player to its card inventory counts as not blocked.
        CardInventory inventory = PersistentSingleton<Player>.Instance?.Inventory?.CardInventory;
        if (inventory != null &&
            inventory.TryGetCardAbilityBlockInfo(card, out blockInfo) &&
            blockInfo.IsBlocked)
        {
            return true;
        }

        blockInfo = default;
        return false;
    }

    private void ClearAllCardUI()
    {
        // Card elements are pooled before the containers that hold them, then the synergy
        // elements, and each dictionary is cleared after its objects are returned.
        foreach (var seriesCards in cards.Values)
        {
            foreach (var card in seriesCards.Values)
            {
                if (card && card.gameObject)
                {
                    AssetsManager.ReturnObjectToPool(card.gameObject);
                }
            }
        }

        cards.Clear();

        foreach (RectTransform seriesContainer in cardsContainers.Values)
        {
            if (seriesContainer && seriesContainer.gameObject)
            {
                AssetsManager.ReturnObjectToPool(seriesContainer.gameObject, false);
            }
        }

        cardsContainers.Clear();

        foreach (InventorySynergyElement element in synergyElements.Values)
        {
            if (element && element.gameObject)
            {
                AssetsManager.ReturnObjectToPool(element.gameObject);
            }
        }

        synergyElements.Clear();
    }

    private int FindInsertIndexForCard(CardDataSO card, Transform seriesContainer)
    {
        int index = 0;
        foreach (Transform child in seriesContainer)
        {
            if (child.TryGetComponent<InventoryCardElement>(out var cardElement))
            {
                if (cardElement.Data == card)
                {
                    continue;
                }
                if (cardElement.Data.Rarity > card.Rarity)
                {
                    return index;
                }
            }

            ++index;
        }

        // When no card has a higher rarity, the index is the child count and the card goes last.
        return index;
    }

    private RectTransform EnsureSeriesUI(ItemSeries series)
    {
        if (!cardsContainers.TryGetValue(series, out var container))
        {
            container = AssetsManager.Spawn(seriesPrefab, cardsLayout);

            cardsContainers[series] = container;
        }

        if (!synergyElements.ContainsKey(series))
        {
            // Synergy elements exist only for series CardConfig says to show, and are spawned
            // inside the series container.
            if (CardConfig.Current.ShowSynergy(series))
            {
                InventorySynergyElement element = AssetsManager.Spawn(synergyTemplate, container);
                element.Init(series);
                synergyElements[series] = element;
            }
        }

        return container;
    }

    private void RefreshSeriesSynergy(CardDataSO card)
    {
        UpdateSeriesSynergy(card.ItemSeries);
        if (card.ExtraSeries == null)
        {
            return;
        }

        foreach (ItemSeries extraSeries in card.ExtraSeries)
        {
            if (extraSeries != card.ItemSeries)
            {
                UpdateSeriesSynergy(extraSeries);
            }
        }

        SortSeriesContainersByChildCount();
    }

    /// <summary>
    /// Series in fixedSeriesOrder come first in that order; the rest follow by child count, largest first.
    /// </summary>
    private void SortSeriesContainersByChildCount()
    {
        // For example, with fixedSeriesOrder Sky, Blue and containers Red with 5 children, Sky
        // with 2, Green with 3 and Blue with 1, the keys are Sky 0, Blue 1, Red 2 and Green 2,
        // giving Sky, Blue, Red, Green. Child counts include the synergy element. Calling
        // SetAsLastSibling in this order leaves the containers in that order at the end of
        // cardsLayout.
        foreach (RectTransform container in cardsContainers
                     .OrderBy(pair => fixedSeriesOrder.Contains(pair.Key) ? fixedSeriesOrder.IndexOf(pair.Key) : fixedSeriesOrder.Count)
                     .ThenByDescending(pair => pair.Value.childCount)
                     .Select(pair => pair.Value))
        {
            container.SetAsLastSibling();
        }
    }

    private void UpdateSeriesSynergy(ItemSeries series)
    {
        // A series removed for having no cards and no synergy needs no label update.
        if (RemoveSeriesUI(series))
        {
            return;
        }

        if (!synergyElements.TryGetValue(series, out var synergyElement))
        {
            return;
        }

        // The value comes from LocalizationUtilities for the series; null shows as empty text.
        string synergy = LocalizationUtilities.GetSynergyValue(series);
        synergyElement.UpdateUI(synergy ?? "");
    }

    private bool RemoveSeriesUI(ItemSeries s)
    {
        // In live mode a series is kept while the player's card status shows synergy above zero,
        // even with no card elements; read-only mode skips this check.
        if (!IsReadOnly && PersistentSingleton<Player>.Instance.Inventory.CardInventory.CardStatus.TryGetValue(s, out CardStatus st) && st.CurrentSynergy > 0f)
        {
            return false;
        }

        // A series that still holds card elements is kept.
        if (cards.TryGetValue(s, out var container) && container.Count > 0)
        {
            return false;
        }

        if (cardsContainers.TryGetValue(s, out var seriesContainer))
        {
            AssetsManager.ReturnObjectToPool(seriesContainer.gameObject, false);
        }

        // Removal is done even when some parts are missing, so the dictionaries never keep partial
        // entries; returning true tells callers the series UI is gone.
        cardsContainers.Remove(s);
        if (synergyElements.TryGetValue(s, out var synergyElement))
        {
            AssetsManager.ReturnObjectToPool(synergyElement.gameObject);
        }

        synergyElements.Remove(s);
        cards.Remove(s);
        return true;
    }
}
}
