/*
 * A panel that shows at most two weapon entries: either an offered pickup beside the player's
 * current weapon of the same type, or the primary and secondary weapons for modding.
 * Initialisation builds the entries and registers two request handlers with
 * GameplaySelectionPanelRouter, and destruction unregisters them. Each handler fills the entries
 * and moves focus. Choices arrive through the static WeaponSelectorInfoUI.OnWeaponChoice event,
 * which is subscribed only between OnEnter and OnExit. Choosing the pickup entry runs a two-step
 * purchase: a first purchase call, then adding and checking the weapon, then a committing call
 * that rolls the inventory back if it fails.
 */
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DALROVO.CoreSystem;

namespace DALROVO.UI
{
    public class WeaponSelectorPanel : BasePanel
    {
        [SerializeField] private WeaponSelectorInfoUI weaponInfoPrefab;
        [SerializeField] private Transform layout;

        private DALROVO.WeaponPickup currentPickup;
        private DALROVO.CoreSystem.Core targetCore;
        private System.Func<bool> offeredCommitCallback;
        private readonly List<WeaponSelectorInfoUI> weaponInfoUIList = new List<WeaponSelectorInfoUI>();

        protected override async UniTask OnInitAsync()
        {
            // Exactly two entries are created. The handlers index them directly, with 0 for the
            // pickup or primary weapon and 1 for the same-type or secondary weapon, so the list
            // must never hold fewer than two.
            for (int i = 0; i < 2; i++)
            {
                var infoComponent = Instantiate(weaponInfoPrefab, layout);
                infoComponent.gameObject.SetActive(false);
                weaponInfoUIList.Add(infoComponent);
            }

            // The handlers are registered before the base initialisation runs, and OnDestroy
            // removes these same method references.
            GameplaySelectionPanelRouter.RegisterWeaponSelectionHandler(HandleWeaponSelectionRequest);
            GameplaySelectionPanelRouter.RegisterWeaponModSelectionHandler(HandleWeaponModSelectionRequest);

            await base.OnInitAsync();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            GameplaySelectionPanelRouter.UnregisterWeaponSelectionHandler(HandleWeaponSelectionRequest);
            GameplaySelectionPanelRouter.UnregisterWeaponModSelectionHandler(HandleWeaponModSelectionRequest);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // The static event reaches every instance, so it is only subscribed while the panel is
            // entered, and OnExit removes it.
            WeaponSelectorInfoUI.OnWeaponChoice += HandleSelected;
        }
        public override void OnResume()
        {
            base.OnResume();
            // Only visible entries are refreshed, because hidden entries may still hold data from
            // an earlier request.
            foreach (var info in weaponInfoUIList)
            {
                if (info.gameObject.activeSelf)
                {
                    info.Refresh();
                }
            }
        }

        public override void OnExit()
        {
            base.OnExit();
            WeaponSelectorInfoUI.OnWeaponChoice -= HandleSelected;
            HideWeaponEntries();
            // The callback is cleared so that a later request that has no commit cannot invoke an
            // old one.
            offeredCommitCallback = null;
        }

        private bool HandleWeaponSelectionRequest(DALROVO.WeaponSelectionRequest request)
        {
            var core = request.Core;
            var pickup = request.Pickup;
            var offeredStatus = request.OfferedStatus;
            // The method returns false without opening the panel when the core, the offered status
            // or its weapon data is missing.
            if (!core || offeredStatus == null || !offeredStatus.WeaponData)
            {
                Debug.LogWarning($"no data for {(pickup ? pickup.name : "weapon pickup")}");
                return false;
            }

            OpenCurrentPanel();
            // Entries from any earlier request are hidden before this request fills them.
            HideWeaponEntries();

            targetCore = core;
            currentPickup = pickup;
            offeredCommitCallback = request.HasOfferedCommit ? request.TryCommitOffered : null;
            var currentWeaponMap = core.GetCoreComponent<DALROVO.CoreSystem.PlayerInventory>().WeaponInventory.CurrentStatus;
            weaponInfoUIList[0].SetWeaponInfo(offeredStatus, "Pickup");

            var currentWeaponType = offeredStatus.WeaponData.WeaponType;
            // The comparison entry is only filled when the player holds a weapon with data in the
            // same slot type. For example, a Secondary offer while holding only a Primary leaves
            // entry 1 hidden.
            if (currentWeaponMap.TryGetValue(currentWeaponType, out var currentStatus) && currentStatus != null && currentStatus.WeaponData)
            {
                weaponInfoUIList[1].SetWeaponInfo(currentStatus, currentWeaponType.ToString());
            }

            SelectFirstActiveEntryOrExit();

            return true;
        }

        private bool HandleWeaponModSelectionRequest(DALROVO.CoreSystem.Core core)
        {
            targetCore = core;
            // Clearing the pickup and the callback means HandleSelected only closes the panel in
            // mod mode.
            currentPickup = null;
            offeredCommitCallback = null;
            var currentWeaponMap = core.GetCoreComponent<DALROVO.CoreSystem.PlayerInventory>().WeaponInventory.CurrentStatus;
            // With an empty inventory the method shows a warning for 2 seconds and returns false,
            // and the panel is not opened.
            if (currentWeaponMap.Count == 0)
            {
                POBAlert.WarningUITable("NoWeapons", 2f);
                return false;
            }

            OpenCurrentPanel();
            HideWeaponEntries();

            if (currentWeaponMap.TryGetValue(DALROVO.WeaponType.Primary, out var mainStatus) && mainStatus.WeaponData)
            {
                weaponInfoUIList[0].SetModInfo(mainStatus, core);
            }

            if (currentWeaponMap.TryGetValue(DALROVO.WeaponType.Secondary, out var extraStatus) && extraStatus.WeaponData)
            {
                weaponInfoUIList[1].SetModInfo(extraStatus, core);
            }

            SelectFirstActiveEntryOrExit();

            return true;
        }

        private void HandleSelected(WeaponSelectorInfoUI info)
        {
            // With a pickup, only entry 0 buys and equips. Entry 1, and any choice in mod mode,
            // falls through to the close at the end.
            if (currentPickup)
            {
                if (weaponInfoUIList.IndexOf(info) == 0)
                {
                    if (IsWeaponEquipBlocked(info))
                    {
                        MonoSingleton<PanelManager>.Instance.ClosePanel();
                        return;
                    }

                    // The chosen status is cloned. The old status in the same slot is also cloned
                    // before anything changes, so it can be restored on rollback, or ejected or
                    // handed back afterwards.
                    var requestedStatus = info.CurrentStatus.Clone();
                    var inventory = targetCore.GetCoreComponent<DALROVO.CoreSystem.PlayerInventory>().WeaponInventory;
                    inventory.CurrentStatus.TryGetValue(requestedStatus.WeaponData.WeaponType, out var oldStatus);
                    var oldRestoreStatus = oldStatus?.Clone();

                    // The first purchase call passes false. If it fails, nothing has changed yet
                    // and the panel stays open.
                    if (!currentPickup.TryPurchaseForSelection(targetCore, false))
                        return;

                    // The weapon is added through the event with a further clone, so the inventory
                    // does not share requestedStatus.
                    SubjectEvent<AddWeaponEvent, DALROVO.CoreSystem.Core, DALROVO.CoreSystem.WeaponStatus>.Trigger(targetCore, requestedStatus.Clone());

                    // If the slot does not now hold a weapon with the requested ID, the method
                    // stops before the committing purchase.
                    if (!IsSelectedWeaponEquipped(requestedStatus))
                        return;

                    // The second purchase call passes true. If it fails, the inventory is put back
                    // to its state before the add.
                    if (!currentPickup.TryPurchaseForSelection(targetCore, true))
                    {
                        RollbackSelectedWeapon(inventory, requestedStatus, oldRestoreStatus);
                        return;
                    }

                    // A shop pickup is disabled and any replaced weapon is spawned at the core. A
                    // world pickup receives the replaced weapon at its own position, or is
                    // disabled if the slot was empty.
                    if (currentPickup.ShopWeapon)
                    {
                        currentPickup.Disable();
                        if (oldRestoreStatus != null && oldRestoreStatus.WeaponData)
                        {
                            DALROVO.WeaponPickup.SpawnEjectedWeapon(oldRestoreStatus, targetCore.transform.position, false);
                        }
                    }
                    else if (oldRestoreStatus != null && oldRestoreStatus.WeaponData)
                    {
                        currentPickup.HandleRemoveWeapon(oldRestoreStatus, currentPickup.transform.position);
                    }
                    else
                    {
                        currentPickup.Disable();
                    }
                }
            }
            else if (offeredCommitCallback != null && weaponInfoUIList.IndexOf(info) == 0)
            {
                if (IsWeaponEquipBlocked(info))
                {
                    MonoSingleton<PanelManager>.Instance.ClosePanel();
                    return;
                }

                // The callback's result is ignored, and the panel closes either way.
                offeredCommitCallback.Invoke();
                MonoSingleton<PanelManager>.Instance.ClosePanel();
                return;
            }

            // This close is reached after a successful pickup equip, after choosing any entry
            // other than 0, and in mod mode.
            MonoSingleton<PanelManager>.Instance.ClosePanel();
        }

        private bool IsWeaponEquipBlocked(WeaponSelectorInfoUI info)
        {
            return WeaponEquipPolicy.IsBlocked(targetCore, info?.CurrentStatus);
        }

        private void RollbackSelectedWeapon(
            DALROVO.CoreSystem.WeaponInventory inventory,
            DALROVO.CoreSystem.WeaponStatus selectedStatus,
            DALROVO.CoreSystem.WeaponStatus rollbackStatus)
        {
            // Nothing is undone when the selection itself has no weapon data.
            if (inventory == null || selectedStatus == null || !selectedStatus.WeaponData)
                return;

            // A previous weapon is restored into its slot. Otherwise the newly added weapon's slot
            // type is removed, which empties the slot it had filled.
            if (rollbackStatus != null && rollbackStatus.WeaponData)
            {
                inventory.RestoreWeapon(rollbackStatus);
                return;
            }

            inventory.TryRemoveWeapon(selectedStatus.WeaponData.WeaponType);
        }

        private void HideWeaponEntries()
        {
            foreach (var info in weaponInfoUIList)
            {
                // The Unity null check skips entries that have already been destroyed.
                if (info)
                {
                    info.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Focus goes to the select button of the first visible entry, checked in list order. If no
        /// entry's button is visible, focus goes to the inherited exitButton.
        /// </summary>
        private void SelectFirstActiveEntryOrExit()
        {
            foreach (var info in weaponInfoUIList)
            {
                if (!info || !info.gameObject.activeInHierarchy)
                    continue;

                var selectButton = info.SelectButton;
                if (selectButton && selectButton.gameObject.activeInHierarchy)
                {
                    base.SetSelected(selectButton.gameObject);
                    return;
                }
            }

            if (exitButton)
            {
                base.SetSelected(exitButton.gameObject);
            }
        }

        private bool IsSelectedWeaponEquipped(DALROVO.CoreSystem.WeaponStatus selectedStatus)
        {
            if (!targetCore || selectedStatus == null || !selectedStatus.WeaponData)
                return false;

            var inventory = targetCore.GetCoreComponent<DALROVO.CoreSystem.PlayerInventory>()?.WeaponInventory;
            if (inventory?.CurrentStatus == null)
                return false;

            // Weapons are matched by their data ID, using an ordinal comparison. A missing slot or
            // a slot without data counts as not equipped.
            if (inventory.CurrentStatus.TryGetValue(selectedStatus.WeaponData.WeaponType, out var currentStatus))
            {
                return currentStatus?.WeaponData
                    && string.Equals(currentStatus.WeaponData.ID, selectedStatus.WeaponData.ID, StringComparison.Ordinal);
            }

            return false;
        }
    }
}
