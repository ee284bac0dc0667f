/*
 * Shows the player's primary and secondary weapons in two reused entries and lets the player
 * reroll one of them for a resource price. The panel opens through the selection router or the
 * static Open, which configures the target core and an optional completion callback before OnEnter
 * rebuilds the entries. A reroll runs asynchronously: it creates a rerolled status, re-checks that
 * the panel, entry and inventory still match the request, charges the price, adds the new weapon,
 * and refunds if the inventory does not end up holding it. A version counter and a cancellation
 * source are reset on enter, exit and destroy, so stale requests drop out.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DALROVO.CoreSystem;
using UnityEngine;
using PlayerInventory = DALROVO.CoreSystem.PlayerInventory;

namespace DALROVO.UI
{
    public class WeaponRerollPanel : BasePanel
    {
        /// <summary>
        /// The pool is filled once in OnInitAsync; afterwards entries are only toggled and rebound.
        /// </summary>
        readonly List<WeaponSelectorInfoUI> weaponInfoUIList = new();
        [SerializeField] WeaponSelectorInfoUI weaponInfoPrefab;
        [SerializeField] Transform layout;
        Core targetCore;
        Action onRerollCompleted;
        bool isRerolling;
        /// <summary>
        /// Every cancel and every new request increments this; an async reroll clears isRerolling
        /// and re-enables its entry only if its captured version still equals it.
        /// </summary>
        int rerollRequestVersion;
        CancellationTokenSource rerollCts;

        protected override UniTask OnInitAsync()
        {
            // One entry per weapon type bound in RefreshEntries; BindWeapon stops once the pool is
            // used up.
            for (int i = 0; i < 2; i++)
            {
                var ui = Instantiate(weaponInfoPrefab, layout, false);
                ui.gameObject.SetActive(false);
                weaponInfoUIList.Add(ui);
            }

            GameplaySelectionPanelRouter.RegisterWeaponRerollHandler(HandleWeaponRerollRequest);
            return base.OnInitAsync();
        }

        protected override void OnDestroy()
        {
            CancelRerollRequests();
            base.OnDestroy();
            GameplaySelectionPanelRouter.UnregisterWeaponRerollHandler(HandleWeaponRerollRequest);
        }

        bool HandleWeaponRerollRequest(WeaponRerollRequest request)
        {
            return Open(request.Core, request.OnRerollCompleted);
        }

        public void Configure(Core core, Action onRerollCompleted = null)
        {
            targetCore = core;
            this.onRerollCompleted = onRerollCompleted;
        }

        /// <summary>
        /// Returns false without opening for a null or destroyed core; otherwise returns the panel
        /// manager's result, with Configure run in its setup callback.
        /// </summary>
        public static bool Open(Core core, Action onRerollCompleted = null)
        {
            if (!core)
                return false;

            return PanelManager.Instance.OpenRegisteredPanel<WeaponRerollPanel>(POBPanelKey.WeaponRerollPanel, panel =>
            {
                panel.Configure(core, onRerollCompleted);
            });
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // A fresh cancellation scope is made before binding, so a reroll from an earlier
            // opening cannot finish into this one.
            ResetRerollRequestScope();
            RefreshEntries();
        }

        public override void OnExit()
        {
            base.OnExit();

            foreach (var ui in weaponInfoUIList)
                ui.gameObject.SetActive(false);

            // Cancelling bumps the version, so an in-flight reroll's finally block leaves
            // isRerolling alone; it is therefore reset here directly.
            CancelRerollRequests();
            isRerolling = false;
            onRerollCompleted = null;
        }

        void RefreshEntries()
        {
            lastSelected = null;

            foreach (var ui in weaponInfoUIList)
                ui.gameObject.SetActive(false);

            // Falls back to the persistent player's core when none was configured; with neither,
            // the panel closes itself.
            targetCore = targetCore ? targetCore : PersistentSingleton<Player>.Instance ? PersistentSingleton<Player>.Instance.Core : null;

            if (!targetCore)
            {
                PanelManager.Instance.ClosePanel(PanelKey);
                return;
            }

            var weaponInventory = targetCore.GetCoreComponent<PlayerInventory>().WeaponInventory;
            var currentWeapons = weaponInventory.CurrentStatus;
            weaponInventory.RequestWeaponDataRecovery(WeaponType.Primary);
            weaponInventory.RequestWeaponDataRecovery(WeaponType.Secondary);

            // There are two empty checks: an empty dictionary here, and below, a dictionary whose
            // primary and secondary entries are all missing or lack weapon data, which leaves
            // index at 0.
            if (currentWeapons.Count == 0)
            {
                POBAlert.WarningUITable("NoWeapons");
                PanelManager.Instance.ClosePanel(PanelKey);
                return;
            }

            int index = 0;
            BindWeapon(WeaponType.Primary, currentWeapons, ref index);
            BindWeapon(WeaponType.Secondary, currentWeapons, ref index);

            if (index == 0)
            {
                POBAlert.WarningUITable("NoWeapons");
                PanelManager.Instance.ClosePanel(PanelKey);
                return;
            }

            // lastSelected, set by BindWeapon, is the first bound entry's button, so focus lands
            // there.
            if (lastSelected)
                SetSelected(lastSelected);
        }

        /// <summary>
        /// Binds the status for one type to the next free entry and advances index; a missing, null
        /// or data-less status leaves index unchanged. With only a secondary weapon, it goes into
        /// entry 0 and index ends at 1.
        /// </summary>
        void BindWeapon(WeaponType weaponType, IReadOnlyDictionary<WeaponType, WeaponStatus> weapons, ref int index)
        {
            if (index >= weaponInfoUIList.Count)
                return;
            if (!weapons.TryGetValue(weaponType, out var currentStatus) || currentStatus == null || !currentStatus.WeaponData)
                return;

            var ui = weaponInfoUIList[index++];
            ui.SetRerollInfo(currentStatus, targetCore, weaponType.ToString(), HandleRerollSelected);

            if (!lastSelected && ui.SelectButton)
                lastSelected = ui.SelectButton.gameObject;
        }

        void ResetRerollRequestScope()
        {
            CancelRerollRequests();
            rerollCts = new CancellationTokenSource();
        }

        void CancelRerollRequests()
        {
            rerollRequestVersion++;
            // Cancel runs before Dispose so awaiting rerolls see cancellation; nulling lets
            // HandleRerollSelected create a new source when needed.
            rerollCts?.Cancel();
            rerollCts?.Dispose();
            rerollCts = null;
        }

        void HandleRerollSelected(WeaponSelectorInfoUI info)
        {
            // A request arriving while another runs is finished at once with a null result, not
            // queued.
            if (isRerolling)
            {
                info?.CompleteRerollRequest(null);
                return;
            }

            // Both the displayed status and the status it was bound from need weapon data, because
            // the async path reads both.
            if (info == null || info.CurrentStatus == null || !info.CurrentStatus.WeaponData || info.BoundStatusSource == null || !info.BoundStatusSource.WeaponData)
            {
                info?.CancelRerollHold();
                return;
            }

            if (IsWeaponEquipBlocked(info))
            {
                POBAlert.WarningUITable("WeaponEquipDisabled");
                info.CancelRerollHold();
                return;
            }

            // Set synchronously before the async work, so a repeated press reaches the busy guard
            // above.
            isRerolling = true;
            info.SetRerollReady(false);
            // Recreates the source if a cancel left it null.
            rerollCts ??= new CancellationTokenSource();
            int requestVersion = ++rerollRequestVersion;
            var token = rerollCts.Token;
            HandleRerollSelectedAsync(info, requestVersion, token).Forget();
        }

        async UniTask HandleRerollSelectedAsync(WeaponSelectorInfoUI info, int requestVersion, CancellationToken token)
        {
            // Records whether a branch already resolved the entry's hold, so finally cancels it
            // only when none did.
            bool requestCompleted = false;
            // The callback and core are captured now because Configure or OnExit may replace them
            // during the await.
            var completed = onRerollCompleted;
            var requestedCore = targetCore;
            WeaponInventory inventory = null;
            WeaponStatus rerolledStatus = null;
            Dictionary<ResourceType, int> chargedPrice = null;
            WeaponType requestedWeaponType = default;

            try
            {
                var requestedUiStatus = info.CurrentStatus;
                var requestedSource = info.BoundStatusSource;
                requestedWeaponType = requestedSource.WeaponData.WeaponType;
                string requestedWeaponId = requestedSource.WeaponId;
                inventory = requestedCore.GetCoreComponent<PlayerInventory>().WeaponInventory;
                rerolledStatus = await WeaponUtility.TryCreateRerolledStatusAsync(requestedUiStatus, requestedCore, token);

                // Everything read before the await is compared again, since the panel, entry or
                // inventory may have changed while the reroll was being created.
                if (!IsRerollRequestCurrent(info, requestVersion, requestedCore, requestedUiStatus, requestedSource, requestedWeaponType, requestedWeaponId, inventory))
                {
                    info?.CancelRerollHold();
                    requestCompleted = true;
                    return;
                }

                if (rerolledStatus == null || !rerolledStatus.WeaponData)
                {
                    info.CancelRerollHold();
                    requestCompleted = true;
                    POBAlert.WarningUITable("NoWeapons");
                    RefreshEntries();
                    return;
                }

                if (IsWeaponEquipBlocked(info))
                {
                    POBAlert.WarningUITable("WeaponEquipDisabled");
                    info.CancelRerollHold();
                    requestCompleted = true;
                    return;
                }

                // The price is charged only after all checks pass; a false or missing result from
                // the decrease event means nothing was charged, so nothing is refunded.
                var result = ConfigInitSingleton<WeaponConfig>.Current.FinalReAffixesPrice(requestedCore);
                if (!SubjectFuncEvent<DecreaseResourceEvent, Core, Dictionary<ResourceType, int>, bool>.Trigger(requestedCore, result).GetValueOrDefault())
                {
                    info.CancelRerollHold();
                    requestCompleted = true;
                    return;
                }

                chargedPrice = result;
                // The inventory receives rerolledStatus.Clone(), so success is judged below by
                // matching WeaponId rather than by reference.
                SubjectEvent<AddWeaponEvent, Core, WeaponStatus>.Trigger(requestedCore, rerolledStatus.Clone());

                // If the slot does not now hold a weapon with the rerolled WeaponId, the charge is
                // refunded and chargedPrice cleared so the catch block cannot refund a second
                // time.
                if (!inventory.CurrentStatus.TryGetValue(requestedWeaponType, out var committedInventoryStatus)
                    || committedInventoryStatus == null
                    || !string.Equals(committedInventoryStatus.WeaponId, rerolledStatus.WeaponId, StringComparison.Ordinal))
                {
                    SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(requestedCore, result);
                    chargedPrice = null;
                    info.CancelRerollHold();
                    requestCompleted = true;
                    POBAlert.WarningUITable("NoWeapons");
                    Debug.LogWarning($"[{nameof(WeaponRerollPanel)}] Reroll commit failed for type={requestedWeaponType}, weaponId={rerolledStatus.WeaponId}");
                    return;
                }

                // The entry is refreshed with the inventory's committed instance, not the local
                // rerolled one.
                info.RefreshRerollStatus(committedInventoryStatus);
                info.CompleteRerollRequest(committedInventoryStatus);
                requestCompleted = true;
                completed?.Invoke();
            }
            catch (OperationCanceledException)
            {
                requestCompleted = true;
                if (info) info.CancelRerollHold();
            }
            catch (Exception e)
            {
                // On an unexpected exception the price is refunded only if it was charged and the
                // inventory does not already hold the rerolled weapon, so a commit that landed
                // before the throw keeps its cost.
                bool inventoryCommitted = inventory != null
                    && rerolledStatus != null
                    && inventory.CurrentStatus.TryGetValue(requestedWeaponType, out var badStatus)
                    && badStatus != null
                    && string.Equals(badStatus.WeaponId, rerolledStatus.WeaponId, StringComparison.Ordinal);

                if (chargedPrice != null && requestedCore && !inventoryCommitted)
                    SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(requestedCore, chargedPrice);
                Debug.LogException(e, this);
            }
            finally
            {
                if (!requestCompleted && info)
                    info.CancelRerollHold();

                // Only the newest request releases the busy flag; a superseded request leaves it
                // to whichever call bumped the version.
                if (requestVersion == rerollRequestVersion)
                {
                    isRerolling = false;
                    if (info && info.isActiveAndEnabled)
                        info.SetRerollReady(true);
                }
            }
        }

        bool IsRerollRequestCurrent(
            WeaponSelectorInfoUI info,
            int requestVersion,
            Core requestedCore,
            WeaponStatus requestedUiStatus,
            WeaponStatus requestedSource,
            WeaponType requestedWeaponType,
            string requestedWeaponId,
            WeaponInventory inventory)
        {
            // The !this check catches a destroyed panel, since Unity objects compare equal to null
            // after destruction.
            if (!this || !isActiveAndEnabled || requestVersion != rerollRequestVersion)
                return false;
            if (!requestedCore || targetCore != requestedCore || info == null || !info.isActiveAndEnabled)
                return false;
            if (info.CurrentStatus != requestedUiStatus || info.BoundStatusSource != requestedSource)
                return false;
            // The slot must still hold the exact source instance the entry was bound to, and its
            // WeaponId must match the id captured before the await.
            if (inventory == null || !inventory.CurrentStatus.TryGetValue(requestedWeaponType, out var committedSource)
                || committedSource != requestedSource || !committedSource.WeaponData)
                return false;

            return string.Equals(committedSource.WeaponId, requestedWeaponId, StringComparison.Ordinal);
        }

        bool IsWeaponEquipBlocked(WeaponSelectorInfoUI info)
        {
            return WeaponEquipPolicy.IsBlocked(targetCore, info?.CurrentStatus);
        }
    }
}
