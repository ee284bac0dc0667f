/*
 * Turns a world pickup into a weapon: on enable it resolves a status (a fixed weapon by id, a
 * random roll, or an assigned ejected status), shows its sprite, particle and refund price, and
 * only then runs the base enable. Interaction equips the weapon directly or opens a selection
 * panel when a purchase is due or the type is already held. loadVersion invalidates stale loads
 * and statusVersion invalidates recoveries aimed at a replaced status. Statuses holding only an id
 * get their data through one shared lazy load per id, and leaving a room can return ejected
 * weapons to the inventory or refund them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Sirenix.OdinInspector;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using DALROVO.CoreSystem;
using DALROVO.Item;
using DALROVO.POBUtilities;
using DALROVO.Weapons;
using Sirenix.Serialization;
using UnityEngine;
using Random = UnityEngine.Random;

#nullable enable
namespace DALROVO
{
    public class WeaponPickup : POBPickup, IWeaponDataHolder
    {
        /// <summary>
        /// Assigned from status.Clone() on eject, drop and SetCurrentStatus, and from a freshly
        /// resolved status during loads.
        /// </summary>
        [field: SerializeField] public WeaponStatus CurrentStatus { get; private set; } = new WeaponStatus();
        // none static weapon only
        [SerializeField] private WeaponType[] randomType;
        [SerializeField] private ItemRarity[] randomRarity;
        [SerializeField, SearchableString(nameof(GetWeaponIdOptions))]
        private string fixedWeaponId;
        /// <summary>
        /// Affix count added to fixed-id weapons at load, and the default count for
        /// ApplyRandomAffixes.
        /// </summary>
        [SerializeField] private int fixedAffixesCount;
        [SerializeField] private bool useConfigPrice; // 不使用弹药价格
        /// <summary>
        /// When set, loads keep the already assigned status and only recover missing data by id
        /// instead of resolving a fixed or random weapon.
        /// </summary>
        [SerializeField] private bool ejectWeapon; // 给Ejected的WeaponPickup使用静态武器
        
        /// <summary>
        /// Set in Awake from whether fixedWeaponId is non-blank; chooses fixed-id loading over
        /// random rolls.
        /// </summary>
        private bool staticWeapon;
        /// <summary>
        /// Cancellation for the running enable-time load; null when no load is running, which the
        /// random-roll helpers wait for.
        /// </summary>
        private CancellationTokenSource? loadCts;
        /// <summary>
        /// Incremented per reload and cancel; a load compares its captured value to drop results
        /// after it was superseded.
        /// </summary>
        private int loadVersion;
        /// <summary>
        /// Incremented whenever CurrentStatus is replaced or the pickup disables; recoveries
        /// compare their captured value before binding data.
        /// </summary>
        private int statusVersion;
        /// <summary>
        /// True only for ejected weapons spawned with restore requested; room exit then tries to
        /// put them back into the inventory first.
        /// </summary>
        private bool restoreToInventoryOnExit;
        /// <summary>
        /// Status being loaded but not yet committed; reported through HoldsWeaponData alongside
        /// CurrentStatus.
        /// </summary>
        private WeaponStatus? pendingStatus;
        /// <summary>
        /// Shared lazy data load for recoveryWeaponId, so concurrent interact, restore and
        /// presentation recoveries for one id await a single load.
        /// </summary>
        private AsyncLazy<WeaponDataSO>? recoveryTask;
        private string? recoveryWeaponId;
        /// <summary>
        /// Each flag stops repeated interact or room-exit calls from starting a second recovery
        /// while one is running.
        /// </summary>
        private bool interactRecoveryPending;
        private bool restoreRecoveryPending;
        /// <summary>
        /// Set by a committed purchase and cleared on enable, so RequiresPurchase stays false after
        /// buying until the next enable.
        /// </summary>
        private bool purchaseFulfilled;

        protected override bool IsPhysicalItemPickup => true;

        protected WeaponType[] RandomWeaponTypes => randomType;
        [field: SerializeField]
        public bool ShopWeapon { get; private set; }
        private static WeaponConfig weaponConfig => ConfigInitSingleton<WeaponConfig>.Current;

        protected override InteractionPurchaseTiming PurchaseTiming =>
            InteractionPurchaseTiming.PurchaseAfterInteract;

        /// <summary>
        /// Shop weapons skip the deferred precheck; other pickups are prechecked only when they
        /// still cost something.
        /// </summary>
        protected override bool PrecheckPurchaseWhenDeferred => !ShopWeapon && RequiresPurchase;

        /// <summary>
        /// Shop weapons need a purchase until one is fulfilled; other pickups only when HasAnyCost
        /// reports a cost.
        /// </summary>
        private bool RequiresPurchase => !purchaseFulfilled && (ShopWeapon || HasAnyCost());

        /// <summary>
        /// Editor validation also keeps CurrentStatus non-null and fills fixedWeaponId from it, as
        /// OnAfterDeserialize does.
        /// </summary>
        private void OnValidate()
        {
            CurrentStatus ??= new WeaponStatus();
            MigrateFixedWeaponIdFromLegacyStatus();
        }
        protected override void Awake()
        {
            // A blank or whitespace id means a random weapon; this must be known before any load
            // starts.
            staticWeapon = !string.IsNullOrWhiteSpace(fixedWeaponId);
            base.Awake();
        }
        protected override void OnEnable()
        {
            // base.OnEnable is deferred to LoadAndEnableAsync, which runs it only after the status
            // load finishes.
            purchaseFulfilled = false;
            WeaponDataHolderRegistry.Register(this);
            ReloadWeaponStatus();
        }

        protected void ReloadWeaponStatus()
        {
            // Cancels any earlier load and turns the interact trigger off until the new load
            // finishes.
            CancelLoad();
            SetInteractTrigger(false);
            // 按需级联点击复用设计，动态武器需要重新计算，静态武器不需要
            if (!staticWeapon && !ejectWeapon || CurrentStatus == null || !CurrentStatus.WeaponData)
            {
                // Reached for dynamic non-ejected pickups, or whenever the current status lacks
                // data; static or ejected pickups with data keep their sprite during the reload.
                ResetUnresolvedPresentation();
            }
            loadCts = new CancellationTokenSource();
            // The captured version lets the load detect a later reload or disable.
            var version = ++loadVersion;
            LoadAndEnableAsync(version, loadCts.Token).Forget();
        }
        protected override void OnDisable()
        {
            // Invalidates any recovery still in flight so it cannot bind data after the pickup is
            // disabled.
            statusVersion++;
            interactRecoveryPending = false;
            restoreRecoveryPending = false;
            // Dropping the cached recovery makes the next enable start a fresh data load.
            recoveryTask = null;
            recoveryWeaponId = null;
            CancelLoad();
            // Cleared so a later reuse of this object does not inherit restore-on-exit behaviour.
            restoreToInventoryOnExit = false;
            WeaponDataHolderRegistry.Unregister(this);
            base.OnDisable();
        }
        private async UniTaskVoid LoadAndEnableAsync(int version, CancellationToken token)
        {
            try
            {
                // Once the status load finishes, a blank id disables the pickup, a known id
                // without data still enables it so interaction can retry recovery, and resolved
                // data enables it normally.
                await GetWeaponDataAsync(version, token);
                if (!IsLoadCurrent(version, token))
                {
                    return;
                }
                if (!CurrentStatus.WeaponData)
                {
                    if (string.IsNullOrWhiteSpace(CurrentStatus.WeaponId))
                    {
                        Disable();
                    }
                    else
                    {
                        base.OnEnable();
                    }
                    return;
                }
                // enable interaction when have data, regardless what scene or state current in.
                base.OnEnable();
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Only the load that still owns loadCts disposes it; CancelLoad already disposed
                // superseded ones and bumped the version.
                if (version == loadVersion)
                {
                    loadCts?.Dispose();
                    loadCts = null;
                }
            }
        }

        private void CancelLoad()
        {
            // Bumping the version first makes any awaiting load fail IsLoadCurrent even if it
            // ignores the token.
            loadVersion++;
            loadCts?.Cancel();
            loadCts?.Dispose();
            loadCts = null;
            // Clears any half-loaded status so HoldsWeaponData no longer reports it.
            SetPendingStatus(null);
        }

        /// <summary>
        /// The bare this check uses Unity's destroyed-object test, so loads also stop for a
        /// destroyed pickup.
        /// </summary>
        protected bool IsLoadCurrent(int version, CancellationToken token) =>
            !token.IsCancellationRequested && version == loadVersion && this && isActiveAndEnabled;

        public override void EnableInteraction()
        {
            base.EnableInteraction();
            // Refreshes the refundable label each time interaction turns on.
            UpdateRefundUI();
        }

        protected override void HandleExitRoomWithCore(Core core)
        {
            // Restore is tried first; when it returns false, such as when the player already holds
            // that weapon type, the refund path runs instead.
            if (restoreToInventoryOnExit && TryRestoreEjectedWeaponToInventory(core))
            {
                return;
            }

            if (RefundAble) HandleRefund(core);
        }

        private void UpdateRefundUI()
        {
            if (!RefundAble) return;
            // Label is the localized Refundable text with the formatted refund price on a second
            // line.
            var text = LocalizationUtilities.GetText(textConfig.UIContent, "Refundable");
            var price = StringUtilities.ResourceString(refundPrice);
            interactiveText.text = text + "\n" + price;
        }

        // --- 掉落逻辑 ---

        public static WeaponPickup? SpawnEjectedWeapon(
            WeaponStatus status,
            Vector3 position,
            bool restoreToInventoryOnExit = false)
        {
            // Returns null when the status has no id, the config or its eject prefab is missing,
            // or the spawn fails.
            if (status == null || string.IsNullOrWhiteSpace(status.WeaponId))
            {
                return null;
            }

            var config = ConfigInitSingleton<WeaponConfig>.Current;
            if (!config || !config.EjectWeapon)
            {
                return null;
            }

            var pickup = AssetsSystem.AssetsManager.Spawn<WeaponPickup>(config.EjectWeapon, position, Quaternion.identity, PoolType.Item, false);
            if (!pickup)
            {
                return null;
            }
            // Status and position are applied before SetActive(true), so the enable-time load
            // starts from the ejected status.
            pickup.PrepareEjectedWeapon(status, position, restoreToInventoryOnExit);
            pickup.gameObject.SetActive(true);
            return pickup;
        }

        private void PrepareEjectedWeapon(
            WeaponStatus status,
            Vector3 position,
            bool restoreToInventoryOnExit)
        {
            // statusVersion is bumped so recoveries aimed at the previous status are discarded.
            CurrentStatus = status.Clone();
            statusVersion++;
            WeaponDataHolderRegistry.NotifyChanged();
            transform.position = position;
            this.restoreToInventoryOnExit = restoreToInventoryOnExit;
        }

        private bool TryRestoreEjectedWeaponToInventory(Core core)
        {
            // Returning true means the exit was handled (restored, failed, or waiting on
            // recovery), which stops the refund in HandleExitRoomWithCore.
            if (!core || CurrentStatus == null)
            {
                return false;
            }

            var inventory = core.GetCoreComponent<PlayerInventory>()?.WeaponInventory;
            if (inventory == null)
            {
                return false;
            }

            if (!CurrentStatus.WeaponData)
            {
                // A blank id cannot be recovered, so the failure is reported and the exit is
                // treated as handled, with no refund.
                if (string.IsNullOrWhiteSpace(CurrentStatus.WeaponId))
                {
                    WeaponDataRecoveryDiagnostics.ReportFailure(CurrentStatus.WeaponId, "WeaponPickup.restore");
                    return true;
                }
                // Data is missing but the id is known: recovery starts once and later retries the
                // restore or falls back to a refund itself.
                if (!restoreRecoveryPending)
                {
                    restoreRecoveryPending = true;
                    RecoverAndRestoreAsync(core, CurrentStatus, statusVersion).Forget();
                }
                return true;
            }

            var weaponType = CurrentStatus.WeaponData.WeaponType;
            // Example: if the inventory already has a weapon of this type, nothing is restored and
            // false lets the caller refund instead.
            if (inventory.CurrentStatus.ContainsKey(weaponType))
            {
                return false;
            }

            // The inventory receives a clone, and the pickup disables itself afterwards.
            inventory.RestoreWeapon(CurrentStatus.Clone());
            Disable();
            return true;
        }

        // --- 交互逻辑 ---

        public override void HandleInteract(Core core)
        {
            // Blank ids report a failure and do nothing; a known id without data starts one
            // recovery that completes the interaction once data is bound.
            if (CurrentStatus == null)
            {
                return;
            }

            if (!CurrentStatus.WeaponData)
            {
                if (string.IsNullOrWhiteSpace(CurrentStatus.WeaponId))
                {
                    WeaponDataRecoveryDiagnostics.ReportFailure(CurrentStatus.WeaponId, "WeaponPickup.interact");
                    return;
                }
                if (!interactRecoveryPending)
                {
                    interactRecoveryPending = true;
                    RecoverAndInteractAsync(core, CurrentStatus, statusVersion).Forget();
                }
                return;
            }

            HandleResolvedInteract(core);
        }

        private void HandleResolvedInteract(Core core)
        {
            // WeaponEquipPolicy can block equipping outright, before any panel or purchase.
            if (IsWeaponEquipBlocked(core))
            {
                return;
            }

            var wType = CurrentStatus.WeaponData.WeaponType;
            var currentWeapons = core.GetCoreComponent<PlayerInventory>().WeaponInventory.CurrentStatus;

            // 判断是否需要进入操作选择面板：
            var requiresPanel = RequiresPurchase || currentWeapons.ContainsKey(wType);

            // Example: a free pickup of a type the player already holds still opens the panel, as
            // does any pickup still needing purchase, while a free pickup of a new type is
            // equipped at once.
            if (requiresPanel)
            {
                // 进入选择面板 (替换、扔掉、取消)
                GameplaySelectionPanelRouter.TryOpenWeaponSelection(new WeaponSelectionRequest(core, this));
            }
            else
            {
                // 仓库里没这把武器、不涉及购买 -> 直接自动装备
                SubjectEvent<AddWeaponEvent, Core, WeaponStatus>.Trigger(core, CurrentStatus.Clone());
                // The weapon is handed over as a clone, then the pickup disables itself.
                Disable();
            }
        }

        public override void HandleInteractHold(Core core)
        {
            if (restoreToInventoryOnExit)
            {
                // Death-dropped weapons must be used immediately; they do not become
                // a different exchangeable weapon pickup on a longer hold.
                return;
            }
            base.HandleInteractHold(core);
        }

        private bool IsWeaponEquipBlocked(Core core) => WeaponEquipPolicy.IsBlocked(core, CurrentStatus);

        public bool TryPurchaseForSelection(Core core, bool commit)
        {
            // Free or already bought pickups pass without purchasing.
            if (!RequiresPurchase)
            {
                // 道具购买可能需要弹出UI
                return true;
            }
            if (!TryPurchase(this, core, commit))
            {
                return false;
            }
            // Only a committed, successful purchase marks the pickup as bought and hides the price
            // canvas.
            if (commit)
            {
                purchaseFulfilled = true;
                if (priceCanvas)
                {
                    priceCanvas.gameObject.SetActive(false);
                }
            }    
            return true;
        }

        /// <summary>
        /// Turns this pickup into the weapon the player dropped: clones it, ejects toward pos and
        /// refreshes visuals and refund; null does nothing.
        /// </summary>
        public void HandleRemoveWeapon(WeaponStatus weaponToRemove, Vector2 pos)
        {
            if (weaponToRemove == null)
            {
                return;
            }
            // A dropped weapon refunds normally rather than returning to the inventory on exit.
            restoreToInventoryOnExit = false;
            CurrentStatus = weaponToRemove.Clone();
            statusVersion++;
            WeaponDataHolderRegistry.NotifyChanged();
            // Without data the pickup is still ejected, with blank visuals, while recovery fills
            // them in later if the pickup is active.
            if (!CurrentStatus.WeaponData)
            {
                ResetUnresolvedPresentation();
                RecoverPresentationAsync(CurrentStatus, statusVersion, "drop").Forget();
                EjectPickup(pos);
                return;
            }
            InitGraphic(CurrentStatus.WeaponData.PickupSprite);
            SpawnLootParticle(CurrentStatus.WeaponData.Rarity);

            EjectPickup(pos);
            SetRefundPrice();
            UpdateRefundUI();
        }

        // --- 状态处理逻辑 ---

        private async UniTask GetWeaponDataAsync(int version, CancellationToken token)
        {
            // 1. 武器数据
            var resolvedStatus = CurrentStatus;
            // Non-ejected pickups resolve a new status and disable when none results; ejected ones
            // keep CurrentStatus and only recover missing data. Either way the result is committed
            // with a version bump, visuals, refund price and, for shop weapons with
            // useConfigPrice, a rarity-based base price.
            if (!ejectWeapon)
            {
                resolvedStatus = await ResolveWeaponStatusAsync(version, token);
                if (!IsLoadCurrent(version, token))
                {
                    return;
                }
                // Published as pending before commit so HoldsWeaponData already reports its data.
                SetPendingStatus(resolvedStatus);

                if (resolvedStatus == null || !resolvedStatus.WeaponData)
                {
                    Disable();
                    return;
                }
            }
            else
            {
                // On a failed or discarded recovery the status is left unresolved, and
                // LoadAndEnableAsync decides by its id.
                if (!resolvedStatus.WeaponData)
                {
                    var weaponId = resolvedStatus.WeaponId;
                    var recoveredData = await GetOrCreateRecoveryDataAsync(weaponId, "enable")
                        .AttachExternalCancellation(token);
                    if (!IsLoadCurrent(version, token))
                    {
                        return;
                    }
                    // resolvedStatus is CurrentStatus here, so the reference and version checks
                    // pass unless the status changed during the await.
                    if (!TryBindRecoveredStatus(resolvedStatus, statusVersion, recoveredData, "enable"))
                    {
                        return;
                    }
                    SetPendingStatus(resolvedStatus);
                }
            }
            // 动态武器和静态武器都需要
            CurrentStatus = resolvedStatus;
            // Bumped even when an ejected status is kept as is, which discards any recovery still
            // aimed at it.
            statusVersion++;
            SetPendingStatus(null);
            WeaponDataHolderRegistry.NotifyChanged();
            InitGraphic(CurrentStatus.WeaponData.PickupSprite);
            SpawnLootParticle(CurrentStatus.WeaponData.Rarity);
            // 计算刷新价格
            SetRefundPrice();

            // 2. 价格
            if (ShopWeapon && useConfigPrice)
            {
                // A rarity missing from the price table leaves basePrice unchanged.
                if (weaponConfig.WeaponPrice.TryGetValue(CurrentStatus.WeaponData.Rarity, out var resourcePrice))
                {
                    basePrice = resourcePrice;
                }
            }
        }

        /// <summary>
        /// Each await is followed by IsLoadCurrent so a superseded or cancelled load returns null
        /// without touching state.
        /// </summary>
        protected virtual async UniTask<WeaponStatus?> ResolveWeaponStatusAsync(int version, CancellationToken token)
        {
                WeaponStatus? resolvedStatus;
            // Fixed mode builds a new status from the catalogued data; random mode rolls a fresh
            // status from randomType and randomRarity.
            if (staticWeapon)
            {
                if (string.IsNullOrWhiteSpace(fixedWeaponId))
                {
                    Debug.LogWarning($"[WeaponPickup] Fixed weapon pickup has no weapon id: {name}", this);
                    return null;
                }
                var fixedWeapon = await WeaponDataProvider.LoadWeaponAsync(fixedWeaponId)
                    .AttachExternalCancellation(token);
                if (!IsLoadCurrent(version, token))
                {
                    return null;
                }
                if (!fixedWeapon)
                {
                    Debug.LogWarning($"[WeaponPickup] Fixed weapon id is not registered in WeaponCatalog: {fixedWeaponId}", this);
                    return null;
                }
                resolvedStatus = new WeaponStatus();
                resolvedStatus.SetData(fixedWeapon!);
            }
            else
            {
                resolvedStatus = await WeaponUtility.GetRandomStatusAsync(new WeaponStatus(),
                    randomType, randomRarity)
                    .AttachExternalCancellation(token);
                if (!IsLoadCurrent(version, token))
                {
                    return null;
                }
            }

            // Null or data-less results are reported to the caller as null.
            if (resolvedStatus == null || !resolvedStatus.WeaponData)
            {
                return null;
            }

            SetPendingStatus(resolvedStatus);
            // 获取随机强化值
            resolvedStatus.ResetEnhancement();
            // Enhancement starts from zero, then adds a level drawn from the rarity's range;
            // rarities without a range, or draws of zero or less, stay unenhanced.
            var enhancement = weaponConfig.RandomEnhancementLevel;
            if (enhancement.TryGetValue(resolvedStatus.WeaponData.Rarity, out var rng))
            {
                var level = rng.GetRandom(RngUtility.EnhancementRng);
                if (level > 0)
                {
                    resolvedStatus.AddEnhancementLevel(level);
                }
            }
            // 静态武器需要随机词条
            if (staticWeapon)
            {
                // Affixes are added only to fixed-id weapons, after the series' affix pool is
                // ready; random rolls get none here.
                await WeaponModDataProvider.EnsureAffixPoolReadyAsync(resolvedStatus.WeaponData.WeaponSeries)
                    .AttachExternalCancellation(token);
                if (!IsLoadCurrent(version, token))
                {
                    return null;
                }
                resolvedStatus.AddAffixes(fixedAffixesCount);
            }
            return resolvedStatus;
        }

        /// <summary>
        /// Fills a blank fixedWeaponId from the serialized status's weapon ID; a pickup configured
        /// that way then loads as a fixed weapon.
        /// </summary>
        private void MigrateFixedWeaponIdFromLegacyStatus()
        {
            if (!string.IsNullOrWhiteSpace(fixedWeaponId))
            {
                return;
            }

            var weaponData = CurrentStatus?.WeaponData;
            if (!weaponData || string.IsNullOrWhiteSpace(weaponData.ID))
            {
                return;
            }

            fixedWeaponId = weaponData.ID;
        }

        protected override void OnAfterDeserialize()
        {
            base.OnAfterDeserialize();
            // A deserialized pickup may carry a null status; it is replaced before the ID fill-in.
            CurrentStatus ??= new WeaponStatus();
            MigrateFixedWeaponIdFromLegacyStatus();
        }

        /// <summary>
        /// Data's own refund resources win over the rarity table, which wins over an empty refund;
        /// each is copied into a new dictionary so the talent additions leave the source untouched.
        /// Example: a rarity entry of 10 of a resource plus one affix worth 5 of it gives 15.
        /// </summary>
        private void SetRefundPrice()
        {
            // WeaponStatus依赖武器数据、配置文件，武器数据比配置文件更加重要
            if (CurrentStatus.WeaponData.UseRefundPrice)
            {
                refundPrice = new Dictionary<ResourceType, int>(CurrentStatus.WeaponData.RefundResources);
            }
            else if (weaponConfig.WeaponRefundPrice.TryGetValue(CurrentStatus.WeaponData.Rarity, out var refund))
            {
                refundPrice = new Dictionary<ResourceType, int>(refund);
            }
            else
            {
                refundPrice = new Dictionary<ResourceType, int>();
            }

            AddAffixRefundTo(refundPrice);
            AddEnhancementRefundTo(refundPrice);
        }

        private void AddAffixRefundTo(IDictionary<ResourceType, int> target)
        {
            // Affix refunds apply only while the player has the affix refund talent.
            if (!Player.Instance.Inventory.TalentInventory.ContainTalent(ConfigInitSingleton<TalentConfig>.Current.AffixesRefundTalent))
            {
                return;
            }

            var affixes = CurrentStatus.RuntimeRandomAffixes;
            if (target == null || affixes == null || affixes.Count == 0)
            {
                return;
            }

            if (weaponConfig.AffixesRefundPrice == null)
            {
                return;
            }

            foreach (var affix in affixes)
            {
                // Missing affixes, or those whose rarity has no price entry, add nothing.
                if (!affix || !weaponConfig.AffixesRefundPrice.TryGetValue(affix.Data.Rarity, out var prices))
                {
                    continue;
                }

                // Each resource in the entry is summed into an existing amount or added as new.
                foreach (var kvp in prices)
                {
                    if (target.TryGetValue(kvp.Key, out var current))
                    {
                        target[kvp.Key] = current + kvp.Value;
                    }
                    else
                    {
                        target.Add(kvp.Key, kvp.Value);
                    }
                }
            }
        }

        private void AddEnhancementRefundTo(IDictionary<ResourceType, int> target)
        {
            // Enhancement refunds need the enhancement refund talent and a level above zero.
            if (!Player.Instance.Inventory.TalentInventory.ContainTalent(ConfigInitSingleton<TalentConfig>.Current.EnhanceRefundTalent))
            {
                return;
            }

            if (target == null || CurrentStatus.EnhancementLevel <= 0)
            {
                return;
            }

            if (weaponConfig.EnhancementRefundPrice == null || weaponConfig.EnhancementRefundPrice.Count == 0)
            {
                return;
            }

            foreach (var kvp in weaponConfig.EnhancementRefundPrice)
            {
                // Example: a config entry of 3 at enhancement level 4 adds 12 of that resource.
                var refundValue = kvp.Value * CurrentStatus.EnhancementLevel;
                if (target.TryGetValue(kvp.Key, out var current))
                {
                    target[kvp.Key] = current + refundValue;
                }
                else
                {
                    target.Add(kvp.Key, refundValue);
                }
            }
        }


        // --- 接口与配置方法 ---

        public void SetPickupConfig(
            WeaponType[]? types = null,
            ItemRarity[]? rarities = null,
            bool? shopWeapon = null,
            bool? configPrice = null,
            int? affixesCount = null,
            bool? eject = null)
        {
            // Each null or missing argument leaves its field unchanged; nothing reloads, so the
            // values take effect on the next load or random roll.
            if (types != null) randomType = types;
            if (rarities != null) randomRarity = rarities;
            if (shopWeapon.HasValue) ShopWeapon = shopWeapon.Value;
            if (configPrice.HasValue) useConfigPrice = configPrice.Value;
            if (affixesCount.HasValue) fixedAffixesCount = affixesCount.Value;
            if (eject.HasValue) ejectWeapon = eject.Value;
        }

        public void ApplyRandomWeaponStatus() => ApplyRandomWeaponStatusAsync().Forget();

        private async UniTaskVoid ApplyRandomWeaponStatusAsync()
        {
            // Waits for any running load to finish first, so the load cannot replace the rolled
            // result afterwards.
            await UniTask.WaitWhile(() => loadCts != null);
            // SetCurrentStatus ignores a result with no id, leaving the current weapon in place.
            var status =await WeaponUtility.GetRandomStatusAsync(CurrentStatus, randomType, randomRarity);
            SetCurrentStatus(status);
        }

        public void ApplyRandomWeaponStatusAndAffixes(int? count = null) =>
            ApplyRandomWeaponStatusAndAffixesAsync(count).Forget();

        private async UniTaskVoid ApplyRandomWeaponStatusAndAffixesAsync(int? count)
        {
            // Affixes are added only after the rolled status is bound, so ApplyRandomAffixes sees
            // its data; a roll without an id leaves the old status to receive them.
            await UniTask.WaitWhile(() => loadCts != null);
            var status = await WeaponUtility.GetRandomStatusAsync(CurrentStatus, randomType, randomRarity);
            SetCurrentStatus(status);
            ApplyRandomAffixes(count);
        }

        public void ApplyRandomAffixes(int? count = null)
        {
            if (!CurrentStatus.WeaponData)
            {
                return;
            }
            // Adds to CurrentStatus in place; without a count, fixedAffixesCount is used.
            CurrentStatus.AddAffixes(count ?? fixedAffixesCount);
        }

        public void SetCurrentStatus(WeaponStatus? status)
        {
            // Null or id-less statuses are ignored.
            if (status == null || string.IsNullOrWhiteSpace(status.WeaponId))
            {
                return;
            }
            // Assigned weapons refund on exit instead of returning to the inventory.
            restoreToInventoryOnExit = false;
            CurrentStatus = status.Clone();
            statusVersion++;
            WeaponDataHolderRegistry.NotifyChanged();
            if (!CurrentStatus.WeaponData)
            {
                ResetUnresolvedPresentation();
                // Recovery only starts while active, since binding is discarded for disabled
                // pickups anyway.
                if (isActiveAndEnabled)
                {
                    RecoverPresentationAsync(CurrentStatus, statusVersion, "set-status").Forget();
                }
                return;
            }
            InitGraphic(CurrentStatus.WeaponData.PickupSprite);
            SpawnLootParticle(CurrentStatus.WeaponData.Rarity);
            SetRefundPrice();
            UpdateRefundUI();
        }

        /// <summary>
        /// Recovers data for the status captured at interaction, binds it, refreshes visuals and
        /// then finishes the interaction unless the core is gone.
        /// </summary>
        private async UniTask RecoverAndInteractAsync(
            Core targetCore,
            WeaponStatus expectedStatus,
            int expectedStatusVersion)
        {
            try
            {
                var weaponId = expectedStatus.WeaponId;
                var recoveredData = await GetOrCreateRecoveryDataAsync(weaponId, "interact");
                if (!TryBindRecoveredStatus(expectedStatus, expectedStatusVersion, recoveredData, "interact"))
                {
                    return;
                }
                RefreshRecoveredPresentation();
                if (!targetCore)
                {
                    return;
                }
                HandleResolvedInteract(targetCore);
            }
            finally
            {
                // The pending flag is cleared only if the status is unchanged; OnDisable also
                // clears it.
                if (expectedStatusVersion == statusVersion)
                {
                    interactRecoveryPending = false;
                }
            }
        }

        /// <summary>
        /// Same recovery as interaction, then retries the restore and falls back to a refund,
        /// mirroring HandleExitRoomWithCore.
        /// </summary>
        private async UniTask RecoverAndRestoreAsync(
            Core targetCore,
            WeaponStatus expectedStatus,
            int expectedStatusVersion)
        {
            try
            {
                var weaponId = expectedStatus.WeaponId;
                var recoveredData = await GetOrCreateRecoveryDataAsync(weaponId, "restore");
                if (!TryBindRecoveredStatus(expectedStatus, expectedStatusVersion, recoveredData, "restore"))
                {
                    return;
                }
                RefreshRecoveredPresentation();
                if (!targetCore)
                {
                    return;
                }
                if (TryRestoreEjectedWeaponToInventory(targetCore))
                {
                    return;
                }
                if (RefundAble)
                {
                    HandleRefund(targetCore);
                }
            }
            finally
            {
                if (expectedStatusVersion == statusVersion)
                {
                    restoreRecoveryPending = false;
                }
            }
        }

        /// <summary>
        /// Recovery used only to fill in visuals and refund after a status without data is
        /// assigned.
        /// </summary>
        private async UniTask RecoverPresentationAsync(
            WeaponStatus expectedStatus,
            int expectedStatusVersion,
            string operation)
        {
            var weaponId = expectedStatus.WeaponId;
            var recoveredData = await GetOrCreateRecoveryDataAsync(weaponId, operation);
            if (TryBindRecoveredStatus(expectedStatus, expectedStatusVersion, recoveredData, operation))
            {
                RefreshRecoveredPresentation();
            }
        }

        private bool TryBindRecoveredStatus(
            WeaponStatus? expectedStatus,
            int expectedStatusVersion,
            WeaponDataSO? recoveredData,
            string operation)
        {
            var requestedWeaponId = expectedStatus?.WeaponId;
            var holder = $"WeaponPickup.{operation}";
            // Results are discarded when the pickup is destroyed or inactive, the status was
            // replaced or re-versioned, or its id changed during the load.
            var discarded = !this
                || !isActiveAndEnabled
                || expectedStatusVersion != statusVersion
                || expectedStatus == null
                || !ReferenceEquals(CurrentStatus, expectedStatus)
                || !string.Equals(CurrentStatus.WeaponId, requestedWeaponId, StringComparison.Ordinal);
            if (discarded)
            {
                WeaponDataRecoveryDiagnostics.LogDiscarded(requestedWeaponId, holder);
                return false;
            }
            // When data is already present, as when another recovery bound the same status first,
            // success is reported without rebinding.
            if (expectedStatus!.WeaponData)
            {
                return string.Equals(expectedStatus.WeaponId, requestedWeaponId, StringComparison.Ordinal);
            }
            if (!recoveredData)
            {
                return false;
            }
            // Data for a different id is rejected and reported, not bound.
            if (!string.Equals(recoveredData!.ID, requestedWeaponId, StringComparison.Ordinal))
            {
                WeaponDataRecoveryDiagnostics.ReportFailure(requestedWeaponId, $"{holder}.id-mismatch");
                return false;
            }
            // Data is written into the status object itself, which is CurrentStatus after the
            // checks above, so the pickup gains it too.
            expectedStatus.SetData(recoveredData);
            WeaponDataHolderRegistry.NotifyChanged();
            return true;
        }

        private async UniTask<WeaponDataSO?> GetOrCreateRecoveryDataAsync(string weaponId, string operation)
        {
            var holder = $"WeaponPickup.{operation}";
            // Blank ids fail immediately with a report.
            if (string.IsNullOrWhiteSpace(weaponId))
            {
                WeaponDataRecoveryDiagnostics.ReportFailure(weaponId, holder);
                return null;
            }
            // A new lazy load is made only for a different id or after the previous one was
            // cleared; same-id callers share one.
            if (recoveryTask == null || !string.Equals(recoveryWeaponId, weaponId, StringComparison.Ordinal))
            {
                recoveryWeaponId = weaponId;
                recoveryTask = new AsyncLazy<WeaponDataSO>(() => WeaponDataRecovery.LoadAsync(weaponId, holder));
                // Scheduled right away so the cached load is dropped after it completes, letting a
                // later call retry.
                ClearRecoveryTaskWhenCompleteAsync(recoveryTask, weaponId).Forget();
            }
            return await recoveryTask;
        }

        private async UniTask ClearRecoveryTaskWhenCompleteAsync(
            AsyncLazy<WeaponDataSO> expectedTask,
            string weaponId)
        {
            await expectedTask;

            // Waiting until the end of the frame lets other recoveries in the same frame still
            // reuse the finished load.
            await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);

            // Clears only if the cache still holds this load for this id, not a newer one.
            if (ReferenceEquals(recoveryTask, expectedTask)
                && string.Equals(recoveryWeaponId, weaponId, StringComparison.Ordinal))
            {
                recoveryTask = null;
                recoveryWeaponId = null;
            }
        }

        /// <summary>
        /// Does nothing while data is still missing.
        /// </summary>
        private void RefreshRecoveredPresentation()
        {
            if (!CurrentStatus.WeaponData)
            {
                return;
            }
            InitGraphic(CurrentStatus.WeaponData.PickupSprite);
            SpawnLootParticle(CurrentStatus.WeaponData.Rarity);
            SetRefundPrice();
            UpdateRefundUI();
        }

        /// <summary>
        /// Blank visuals for a status whose data isn't loaded: no sprite, no particle, empty refund
        /// and empty label.
        /// </summary>
        private void ResetUnresolvedPresentation()
        {
            InitGraphic(null);
            ReturnParticle();
            refundPrice = new Dictionary<ResourceType, int>();
            if (interactiveText)
            {
                interactiveText.text = string.Empty;
            }
        }

        /// <summary>
        /// Counts both committed and pending data, so data still being loaded is reported as held.
        /// </summary>
        bool IWeaponDataHolder.HoldsWeaponData(WeaponDataSO candidate)
            => ReferenceEquals(CurrentStatus?.WeaponData, candidate)
                || ReferenceEquals(pendingStatus?.WeaponData, candidate);

        private void SetPendingStatus(WeaponStatus? status)
        {
            // Repeated sets of the same reference skip the registry notification.
            if (ReferenceEquals(pendingStatus, status))
            {
                return;
            }
            pendingStatus = status;
            WeaponDataHolderRegistry.NotifyChanged();
        }

        /// <summary>
        /// Supplies the inspector dropdown for fixedWeaponId.
        /// </summary>
        private static IEnumerable<ValueDropdownItem<string>> GetWeaponIdOptions()
            => WeaponIdSelection.GetWeaponIdDropdownOptions();
    }

    public static class WeaponPickupModExtensions
    {
        /// <summary>
        /// Only overwrites the config when any argument is given, then rolls a new weapon and
        /// affixes after any running load; a null count falls back to fixedAffixesCount.
        /// </summary>
        public static void ForceRandomWeapon(
            this WeaponPickup pickup,
            WeaponType[]? types = null,
            ItemRarity[]? rarities = null,
            int? affixCount = null)
        {
            if (types != null || rarities != null || affixCount != null)
                pickup.SetPickupConfig(
                    types: types,
                    rarities: rarities,
                    affixesCount: affixCount);

            pickup.ApplyRandomWeaponStatusAndAffixes(affixCount);
        }

        public static void ForceSingleWeapon(
            this WeaponPickup pickup,
            WeaponType type,
            ItemRarity rarity,
            int? affixCount = null)
        {
            // Narrows the roll to one type and one rarity.
            pickup.ForceRandomWeapon(new[] { type }, new[] { rarity }, affixCount);
        }
    }
}
