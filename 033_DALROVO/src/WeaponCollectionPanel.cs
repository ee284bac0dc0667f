/*
 * Builds and keeps up the weapon collection panel. On enable it waits for the weapon catalog and
 * the icon preload, then creates one row per weapon series with sorted cards inside it, applies
 * collected and banned state, and reveals the content. The cards are built only once; later
 * enables only requeue icons that are still missing. Every async icon load is checked against a
 * shared generation counter, so results from a disabled or superseded pass are dropped. Bans apply
 * to whole series, are capped by a slot limit, refresh only that series' cards and fire a
 * status-changed event, while the player's core is bound separately so that picked-up weapons are
 * saved to the collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO.CoreSystem;
using DALROVO.Item;
using DALROVO.POBUtilities;
using TMPro;
using TelnoLio.UI.Toast;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    //武器收集图鉴面板，负责动态生成武器列表并同步解锁与禁用状态
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class WeaponCollectionPanel : MonoSingleton<WeaponCollectionPanel>, ICollectionStatusProvider, ICollectionBanStatusProvider, ICollectionLocalizationRefreshTarget
    {
        [SerializeField] private WeaponCollectionElement weaponPrefab;

        /// <summary>
        /// Cards keyed by weapon ID. A non-empty map tells GenerateAsync that the build already
        /// happened, so it skips rebuilding.
        /// </summary>
        private readonly Dictionary<string, WeaponCollectionElement> weaponElements = new();
        [SerializeField] private TextMeshProUGUI banAmount;
        [SerializeField] private Transform seriesLayoutParent;
        [SerializeField] private Transform seriesGroupPrefab;
        [SerializeField] private POBButtonSelector banAmountButton;
        /// <summary>
        /// The core whose AddWeaponEvent currently carries the save handler, kept so that exact
        /// subscription can be removed before rebinding or on destroy.
        /// </summary>
        private Core registeredPlayerCore;
        
        private HashSet<WeaponSeries> bannedWeaponSeries => SaveUtilities.BannedWeaponSeries;
        private HashSet<string> collectedWeaponData => SaveUtilities.CollectedWeaponIDs;

        private static WeaponConfig weaponConfig =>
            ConfigInitSingleton<WeaponConfig>.Current;

        private static TextConfig textConfig => ConfigInitSingleton<TextConfig>.Current;

        private static PickupConfig pickupConfig => ConfigInitSingleton<PickupConfig>.Current;

        /// <summary>
        /// Catalog-dependent work (generation, ban normalization, the collection total) returns
        /// early or falls back until both the config and its catalog exist.
        /// </summary>
        private static bool IsCatalogReady =>
            weaponConfig && weaponConfig.WeaponCatalog != null;

        private bool generating;
        /// <summary>
        /// Raised by each generation pass and on disable. An icon load captures the value when it
        /// is queued and discards its result if the value has changed; a load tagged 3 that
        /// finishes after a disable has raised the counter to 4 is ignored.
        /// </summary>
        private int generationVersion;

        public override UniTask InitAsync()
        {
            // Unregistering first keeps repeated init from adding the handler twice, and the
            // direct BindPlayer call below covers a player that was ready before this
            // subscription.
            BaseEvent<PlayerRuntimeReadyEvent, Player>.Unregister(BindPlayer);
            BaseEvent<PlayerRuntimeReadyEvent, Player>.Register(BindPlayer);
            WeaponUnlockState.ReloadForCurrentSlot();
            BindPlayer(PersistentSingleton<Player>.Instance);
            return UniTask.CompletedTask;
        }

        private void OnDestroy()
        {
            // Drops both the ready-event handler and the per-core save subscription so neither
            // outlives the panel.
            BaseEvent<PlayerRuntimeReadyEvent, Player>.Unregister(BindPlayer);
            UnbindPlayerCore();
        }

        public void BindPlayer(Player player)
        {
            // A null player, a player without a core, or the core that is already bound all return
            // early, so repeated ready events never double-subscribe the save handler.
            var core = player ? player.Core : null;
            if (!core || registeredPlayerCore == core) return;

            UnbindPlayerCore();
            registeredPlayerCore = core;
            SubjectEvent<AddWeaponEvent, Core, WeaponStatus>.Register(
                registeredPlayerCore,
                SaveUtilities.SaveWeaponCollection);
        }

        private void UnbindPlayerCore()
        {
            // Nothing to remove when no core is bound, which makes this safe to call from both
            // BindPlayer and OnDestroy.
            if (!registeredPlayerCore) return;

            SubjectEvent<AddWeaponEvent, Core, WeaponStatus>.Unregister(
                registeredPlayerCore,
                SaveUtilities.SaveWeaponCollection);
            registeredPlayerCore = null;
        }

        private async UniTask GenerateAsync()
        {
            // Cards already exist on every call after the first; that branch only bumps the
            // generation so older pending loads are superseded, then requeues cards still lacking
            // an icon.
            if (!IsCatalogReady) return;

            // 已生成过就不再反复清空重建，直接返回
            // 避免休息室添加/解除 ban 时的那次重排把已经出现的卡片一个一个抹掉
            if (weaponElements.Count > 0)
            {
                var generation = ++generationVersion;
                QueueMissingIconLoadsForExistingElements(generation);
                return;
            }
            // Checked after the count test, so this flag only blocks a second full build while no
            // card exists yet; a reentrant call made once cards exist takes the requeue branch
            // above.
            if (generating) return;

            generating = true;
            // Captured locally so every load queued in this loop carries the same tag, even if the
            // shared counter moves on during a yield.
            var currentGeneration = ++generationVersion;
            try
            {
                // 整组卡片都会在最后一次 Yield 之后才最终实例化
                // 这期间全局 PreLayout / LayoutRebuilder 会每一帧反复重算整张树
                // 会把已经出现的卡片再次刷符合
                // 因而我们先把容器透明，待生成完成后再露出
                var seriesLayoutCanvasGroup = GetSeriesLayoutCanvasGroup();
                if (seriesLayoutCanvasGroup) seriesLayoutCanvasGroup.alpha = 0f;

                // 1：数量排序（降序）
                // 2：相同数量的武器，按照品质排序（升序）
                // 3：相同数量相同品质的武器，按照 ID 排序（字母升序）
                // 4：排完序后，从最大的开始生成，每排序完成一个武器系列，就去执行 Instantiate 流程，避免 OrderBy 多次操作集合的问题
                var groupedResult = WeaponDataProvider.GetCatalogEntries()
                    .GroupBy(entry => entry.WeaponSeries)
                    .OrderByDescending(group => group.Count());

                var counter = 0; // 计数器
                // Counting runs across all series, so the yield is global: with series of 10 and 8
                // cards, the first yield comes after the fifth card of the second series.
                foreach (var group in groupedResult)
                {
                    // Each series gets its own instance of the row template under the layout
                    // parent.
                    var horizontalGroup = Instantiate(seriesGroupPrefab, seriesLayoutParent);

                    // 在相同的武器系列里继续排序，优先级按照：品质-ID
                    var sortedGroup = group
                        .OrderBy(w => w.Rarity)
                        .ThenBy(w => w.ID);

                    // 排序之后再开始生成武器卡片
                    foreach (var weapon in sortedGroup)
                    {
                        var obj = Instantiate(weaponPrefab, horizontalGroup);
                        // On a cache miss the icon stays null and the card is bound without an
                        // image; the async load below fills it in later.
                        CollectionIconProvider.TryGetCachedIcon(weapon.IconAddress, out var icon);
                        obj.BindStatic(weapon, icon);

                        obj.RefreshRuntime(IsWeaponCollected(weapon), IsWeaponBanned(weapon));
                        // The indexer keeps only the last card for a repeated ID, and that card is
                        // the one later refreshes reach.
                        weaponElements[weapon.ID] = obj;

                        if (!icon && weapon.HasIconAddress)
                        {
                            // 后台异步加载
                            QueueIconLoad(weapon, obj, currentGeneration);
                        }

                        // 分帧处理：每生成 15 个图标，让出一帧
                        if (++counter % 15 == 0)
                        {
                            await UniTask.Yield(PlayerLoopTiming.Update);
                        }
                    }

                    // Shows the container as soon as the first series with any cards is finished,
                    // so rows appear while the remaining series are still being built.
                    if (counter > 0 && seriesLayoutCanvasGroup && seriesLayoutCanvasGroup.alpha < 1f)
                    {
                        seriesLayoutCanvasGroup.alpha = 1f;
                    }
                }

                // Deactivates the object used as the row template once all rows have been created
                // from it.
                seriesGroupPrefab.gameObject.SetActive(false);
                if (seriesLayoutCanvasGroup) seriesLayoutCanvasGroup.alpha = 1f;
                // 生成结束再补一轮缺图，确保运行期间新增静态登记的武器头像也能补上
                if (isActiveAndEnabled)
                {
                    // Uses the live counter rather than currentGeneration, so if a disable and
                    // enable bumped it mid-build, these requeued loads still count as current.
                    QueueMissingIconLoadsForExistingElements(generationVersion);
                }
            }
            finally
            {
                // Cleared even when the build throws or is abandoned, so a later enable can still
                // start a build while no card exists.
                generating = false;
            }
        }

        private void OnEnable()
        {
            // Content starts transparent and non-interactive, and only the end of
            // GenerateAndRefreshAsync reveals it; that async chain is started here and not
            // awaited.
            SetCollectionContentVisible(false);

            // Each subscription here has a matching removal in OnDisable, which keeps repeated
            // enables from stacking handlers.
            if (banAmountButton) banAmountButton.OnSelected += HandleBanAmount;
            if (banAmountButton) banAmountButton.OnDeselected += HandleHideDescription;
            TalentInventory.OnTalentChange += HandleTalentChange;
            _ = GenerateAndRefreshAsync();
        }

        private void OnDisable()
        {
            if (banAmountButton) banAmountButton.OnSelected -= HandleBanAmount;
            if (banAmountButton) banAmountButton.OnDeselected -= HandleHideDescription;
            TalentInventory.OnTalentChange -= HandleTalentChange;
            // 关闭时取消还没跑完的旧生成任务，避免慢速加载把卡片又重刷一遍
            generationVersion++;
            // 关闭面板前保存禁用状态
            SaveUtilities.SaveWeaponBan();
        }

        // 天赋变动后地图词条数量变了 禁用上限跟着变 重新同步禁用状态与显示
        private void HandleTalentChange(Core core, Dictionary<TalentDataSO, Talent.TalentStatus> data)
        {
            // Only reapplies state to existing cards and the ban label; no cards are rebuilt.
            RefreshRuntimeElements();
        }

        private void HandleBanAmount()
        {
            if (!banAmountButton) return;
            // The text is passed as a lambda that looks up the localized help entry, rather than
            // as a fixed string, and the position is offset to the left of the button.
            var rectTransform = (RectTransform)banAmountButton.transform;
            DescriptionText.ShowRefreshable(
                (RectTransform)banAmountButton.transform,
                () => LocalizationUtilities.GetText(textConfig.UIHelpInfoTable, "BanAmount"),
                CollectionStatusUtility.LeftTooltipOffset(rectTransform, 24f), 400f, 24f);
        }

        private void HandleHideDescription()
        {
            DescriptionText.HideSelection();
        }

        private async UniTaskVoid GenerateAndRefreshAsync()
        {
            await POBAssets.EnsureWeaponCatalogReadyAsync();
            // After each await the panel may have been destroyed or disabled; stopping here keeps
            // a stale run from building or revealing cards.
            if (!this || !isActiveAndEnabled) return;

            WeaponUnlockState.EnsureReady();
            // Runs before any card is built or refreshed, so initial card colors and the label
            // already reflect the cleaned ban list.
            NormalizeBanListForVisibility();

            await WeaponCatalogIconPreloader.EnsurePreloadedAsync();
            if (!this || !isActiveAndEnabled) return;

            await GenerateAsync();
            if (!this || !isActiveAndEnabled) return;

            RefreshRuntimeElements();
            SetCollectionContentVisible(true);
        }

        private CanvasGroup GetSeriesLayoutCanvasGroup()
        {
            if (!seriesLayoutParent) return null;
            // Adds a CanvasGroup on first use so a single alpha value can hide or show the whole
            // series tree.
            return seriesLayoutParent.gameObject.GetOrAddComponent<CanvasGroup>();
        }

        private void SetCollectionContentVisible(bool visible)
        {
            var cg = GetSeriesLayoutCanvasGroup();
            if (!cg) return;
            // Interactable and raycast blocking follow alpha, so hidden cards cannot be clicked.
            cg.alpha = visible ? 1f : 0f;
            cg.interactable = visible;
            cg.blocksRaycasts = visible;
        }

        //面板显示时归一化已登记禁用列表
        //从而避免出现武器被卸载后禁用列表颜色不同步的问题
        private void NormalizeBanListForVisibility()
        {
            if (!IsCatalogReady) return;

            // Removals are collected first because removing from a HashSet while enumerating it
            // throws.
            var removeSeries = new List<WeaponSeries>();
            foreach (var series in bannedWeaponSeries)
            {
                // A series stays banned only if at least one catalog weapon of that series is in
                // the collected set; the catalog is rescanned once per banned series.
                var hasCollectedWeapon = WeaponDataProvider.GetCatalogEntries()
                    .Any(entry => entry.WeaponSeries == series && IsWeaponCollected(entry));

                if (!hasCollectedWeapon) removeSeries.Add(series);
            }

            foreach (var series in removeSeries)
            {
                bannedWeaponSeries.Remove(series);
            }

            // Saves only when something was actually removed.
            if (removeSeries.Count > 0)
            {
                SaveUtilities.SaveWeaponBan();
            }
        }

        /// <summary>
        /// Reads ban state through CollectionBanAccess, not from bannedWeaponSeries directly.
        /// </summary>
        private bool IsWeaponBanned(WeaponCatalogEntry entry) =>
            entry != null && CollectionBanAccess.IsPlayerWeaponBanned(entry.WeaponSeries);

        private bool IsWeaponCollected(WeaponCatalogEntry entry) =>
            entry != null && collectedWeaponData.Contains(entry.ID);

        //尝试禁用武器（注意：修了一个问题：禁用武器时可以不需要解锁）
        public void TryBanOrUnbanWeapon(WeaponCatalogEntry entry)
        {
            // Toggles the ban for the entry's whole series, and no collected check is made. A new
            // ban is refused with the max message when the set already holds the limit, so with a
            // limit of 3 and 3 banned series nothing changes; an existing ban goes through
            // TryUnbanWeapon.
            if (entry == null) return;
            if (!CollectionBanAccess.CanModifyWeaponBan()) return;

            var series = entry.WeaponSeries;
            if (!bannedWeaponSeries.Contains(series))
            {
                var banLimit = CollectionBanAccess.GetWeaponBanSlotLimit(pickupConfig.WeaponMaxBan);
                // The limit is compared with the raw size of the set, while the label and
                // GetBanStatus use the effective count from CollectionBanAccess.
                if (bannedWeaponSeries.Count >= banLimit)
                {
                    LocalizationUtilities.BanMax();
                    return;
                }

                bannedWeaponSeries.Add(series);
                RefreshSeries(series);
                // Fired after the series cards and label are refreshed, so listeners reading
                // status see the new counts.
                BaseEvent<CollectionStatusChanged>.Trigger();
                LocalizationUtilities.BanUnban(entry.ID, entry.WeaponSeries, true);
            }
            else
            {
                TryUnbanWeapon(entry);
            }
        }

        //仅尝试解禁武器
        public void TryUnbanWeapon(WeaponCatalogEntry entry)
        {
            if (entry == null) return;
            if (!CollectionBanAccess.CanModifyWeaponBan()) return;

            var series = entry.WeaponSeries;
            // Remove returns false when the series was not banned; in that case nothing is
            // refreshed, triggered or announced.
            if (!bannedWeaponSeries.Remove(series)) return;

            RefreshSeries(series);
            BaseEvent<CollectionStatusChanged>.Trigger();
            LocalizationUtilities.BanUnban(entry.ID, entry.WeaponSeries, false);
        }

        //只刷新单个武器的解锁与禁用状态
        private void RefreshElement(WeaponCatalogEntry entry)
        {
            // IDs with no card, for example before generation, are skipped silently.
            if (entry != null && weaponElements.TryGetValue(entry.ID, out var element))
            {
                // 一次性刷新 快速解 不重复逐条订阅
                element.RefreshRuntime(IsWeaponCollected(entry), IsWeaponBanned(entry));
            }
        }

        //只刷新同一武器系列里的武器状态
        //禁用整个系列时只需要刷新当前系列，不应遍历整个武器图鉴
        private void RefreshSeries(WeaponSeries series)
        {
            // Walks every card and refreshes only those whose catalog entry belongs to the series;
            // IDs no longer found in the catalog are skipped.
            foreach (var (id, element) in weaponElements)
            {
                if (!WeaponDataProvider.TryGetEntry(id, out var entry)) continue;
                if (entry.WeaponSeries != series) continue;

                element.RefreshRuntime(IsWeaponCollected(entry), IsWeaponBanned(entry));
            }

            UpdateText();
        }

        //刷新已生成武器条目的运行时状态
        //应对静态武器数据不会自动刷新持久化状态
        private void RefreshRuntimeElements()
        {
            // Maps each card's ID back to its current catalog entry, because the card state comes
            // from the save sets and not from the entry itself.
            foreach (var (id, _) in weaponElements)
            {
                if (!WeaponDataProvider.TryGetEntry(id, out var entry)) continue;
                RefreshElement(entry);
            }

            UpdateText();
        }

        private void QueueMissingIconLoadsForExistingElements(int generation)
        {
            // Iterates a snapshot array of the map rather than the dictionary itself.
            foreach (var (id, element) in weaponElements.ToArray())
            {
                // Skips destroyed cards and cards that already show an icon; cache hits are
                // applied at once, and only misses start a load.
                if (!element || element.HasLoadedIcon) continue;
                if (!WeaponDataProvider.TryGetEntry(id, out var entry)) continue;
                if (!entry.HasIconAddress) continue;

                if (CollectionIconProvider.TryGetCachedIcon(entry.IconAddress, out var icon))
                {
                    element.SetIcon(entry.ID, icon);
                    continue;
                }

                QueueIconLoad(entry, element, generation);
            }
        }

        private void QueueIconLoad(WeaponCatalogEntry entry, WeaponCollectionElement element, int generation)
        {
            // Guards the fire-and-forget load against a null entry, a destroyed card or an entry
            // without an icon address.
            if (entry == null || !element || !entry.HasIconAddress) return;
            _ = LoadIconForElementAsync(entry, element, generation);
        }

        private async UniTaskVoid LoadIconForElementAsync(WeaponCatalogEntry entry, WeaponCollectionElement element,
            int generation)
        {
            var icon = await CollectionIconProvider.LoadIconAsync(entry.IconAddress);
            // Drops the result if a newer generation started, the panel was destroyed or disabled,
            // or the card itself was destroyed while the load ran.
            if (generation != generationVersion || !this || !isActiveAndEnabled || !element) return;
            element.SetIcon(entry.ID, icon);
        }

        public void RefreshLocalization()
        {
            // Reapplies runtime state to every card and rewrites the ban label.
            RefreshRuntimeElements();
        }

        private void UpdateText()
        {
            // The label shows the effective banned count over the slot limit, the same pair
            // GetBanStatus returns.
            if (banAmount)
                banAmount.text = CollectionStatusUtility.FormatCount(
                    CollectionBanAccess.GetEffectivePlayerBannedWeaponCount(),
                    CollectionBanAccess.GetWeaponBanSlotLimit(pickupConfig.WeaponMaxBan));
        }

        /// <summary>
        /// Collected is the size of the saved ID set, which can include IDs that are not in the
        /// catalog; the total comes from GetWeaponCollectionTotalCount.
        /// </summary>
        public CollectionStatusInfo GetCollectionStatus() => new(collectedWeaponData.Count,
            GetWeaponCollectionTotalCount());

        public CollectionStatusInfo GetBanStatus() => new(
            CollectionBanAccess.GetEffectivePlayerBannedWeaponCount(),
            CollectionBanAccess.GetWeaponBanSlotLimit(pickupConfig.WeaponMaxBan));

        /// <summary>
        /// Static passthroughs to WeaponUnlockState, so callers can query unlock state without a
        /// panel instance.
        /// </summary>
        public static List<Weapons.WeaponDataSO> UnlockedWeaponData => WeaponUnlockState.UnlockedWeaponData;

        public static bool IsUnlocked(string weaponId) => WeaponUnlockState.IsUnlocked(weaponId);

        public static bool IsUnlocked(Weapons.WeaponDataSO data) => WeaponUnlockState.IsUnlocked(data);

        public static bool IsCollectedForCollection(Weapons.WeaponDataSO data)
        {
            // Ignores unlock state: a picked-up weapon counts here even when it is locked, unlike
            // IsCollectedAndUnlocked.
            if (!data) return false;

            // 静态登记表已不认新图鉴的武器 ID 时直接报未拾取
            // 这样 Boss缺失 与卡片面板显示到灰底
            return SaveUtilities.CollectedWeaponIDs != null && SaveUtilities.CollectedWeaponIDs.Contains(data.ID);
        }

        public static bool IsCollectedAndUnlocked(Weapons.WeaponDataSO data)
        {
            if (!data) return false;
            if (!IsUnlocked(data)) return false;

            // 解锁但未实际拾取的武器也不在收集列表中
            // 收集数量与地图密钥门槛都应以真实拾取为准
            return SaveUtilities.CollectedWeaponIDs != null && SaveUtilities.CollectedWeaponIDs.Contains(data.ID);
        }

        private int GetWeaponCollectionTotalCount()
        {
            // Before the catalog is ready the total falls back to the collected count, so the pair
            // reads n of n instead of against a missing total.
            if (!IsCatalogReady) return collectedWeaponData.Count;

            return weaponConfig.WeaponCatalog.Count;
        }

        public static void UnlockWeapons(Weapons.WeaponDataSO[] weapons)
        {
            // Only weapons that WeaponUnlockState reports as newly unlocked produce output; when
            // there are none, no alert is shown.
            if (weapons == null || weapons.Length == 0) return;

            var unlocked = WeaponUnlockState.UnlockWeapons(weapons);
            if (unlocked.Count == 0) return;

            var description = string.Empty;

            foreach (var weapon in unlocked)
            {
                // Each weapon adds one line, the localized Unlocked label followed by its colored
                // name, and all the lines are shown together in a single alert.
                description +=
                    $"{LocalizationUtilities.GetText(textConfig.UIContent, "Unlocked")}: {StringUtilities.StringColor(textConfig.WeaponNameTable, weapon.ID, textConfig.IDColor)}\n";
            }

            POBAlert.Show(description);
        }
    }
}
