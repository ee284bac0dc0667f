/*
 * Sells a relic upgrade through a selection panel. Enabling or re-enabling interaction refreshes a
 * preview relic that sets the displayed base price and loot particle. Interacting opens the panel
 * with two callbacks bound to the interacting core: one quotes the final price for an owned relic,
 * and one commits the upgrade. A commit sets the base price from the owned relic's rarity, charges
 * through `TryPurchase`, and then upgrades the inventory. If the inventory upgrade fails after
 * payment, the resources and any lost health are given back.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;
using Toast = TelnoLio.UI.Toast;
using UnityEngine;

namespace DALROVO.Item
{
    public class RelicUpgradePickup : POBPickup
    {
        public const string NoUpgradeableRelicKey = "RelicUpgrade_NoTarget";

        private RelicDataSO previewRelic;

        protected override bool IsPhysicalItemPickup => true;
        protected override bool ShowsPriceOnPickup => false;
        protected override InteractionPurchaseTiming PurchaseTiming =>
            InteractionPurchaseTiming.UntilPanelClosed;

        protected override void OnEnable()
        {
            // The preview is cleared before refreshing. Otherwise a re-enabled pickup whose
            // upgrade target is unchanged would hit the same-relic early return in
            // `RefreshPreview`, and the price and particle would not be set again.
            previewRelic = null;
            base.OnEnable();
            RefreshPreview();
        }

        public override void EnableInteraction()
        {
            RefreshPreview();
            base.EnableInteraction();
        }

        public override void HandleInteract(Core core)
        {
            RelicInventory inventory = GetRelicInventory(core);
            // With no inventory or no relics at all, only an info toast is shown and no panel
            // opens. Other cases with nothing to upgrade are caught later, per relic, in
            // `TryCommitUpgrade`.
            if (inventory == null || inventory.Relics.Count == 0)
            {
                POBAlert.ShowUITable(
                    NoUpgradeableRelicKey,
                    severity: Toast.ToastSeverity.Info);
                return;
            }

            // The lambdas capture `core`, so the panel can quote and commit for any owned relic it
            // offers without knowing about the pickup.
            bool opened = GameplaySelectionPanelRouter.TryOpenRelicUpgrade(
                new RelicUpgradeRequest(
                    core,
                    ownedRelic => GetFinalUpgradePrice(core, ownedRelic),
                    ownedRelic => TryCommitUpgrade(core, ownedRelic)));

            if (!opened)
            {
                Debug.LogWarning(
                    "[RelicUpgradePickup] Relic upgrade panel is unavailable.",
                    this);
            }
        }

        private void ApplyConfiguredPrice(RelicDataSO ownedRelic)
        {
            if (!ownedRelic)
            {
                return;
            }

            SetBasePrice(GetBaseUpgradePrice(ownedRelic));
        }

        /// <summary>
        /// Returns a new empty dictionary for a missing relic or a missing `RelicConfig`, so
        /// callers never receive null. The price is keyed on the rarity of the relic being upgraded
        /// from.
        /// </summary>
        private Dictionary<ResourceType, int> GetBaseUpgradePrice(RelicDataSO ownedRelic)
        {
            if (!ownedRelic)
            {
                return new Dictionary<ResourceType, int>();
            }

            RelicConfig config = POBAssets.RelicConfig;
            if (config)
            {
                return config.GetUpgradePrice(ownedRelic.Rarity);
            }

            Debug.LogError("[RelicUpgradePickup] RelicConfig is missing.", this);
            return new Dictionary<ResourceType, int>();
        }

        /// <summary>
        /// The panel's price quote takes the rarity-based base price and applies the core's price
        /// modifiers (refresh and endless-wave increases). Without a core, the unmodified base
        /// price is returned.
        /// </summary>
        private IReadOnlyDictionary<ResourceType, int> GetFinalUpgradePrice(
            Core core,
            RelicDataSO ownedRelic)
        {
            Dictionary<ResourceType, int> price = GetBaseUpgradePrice(ownedRelic);
            if (!core)
            {
                return price;
            }

            return core.CalculatePrice(
                price,
                UsesRefreshPriceCalculation,
                UseEndlessWavePriceIncrease);
        }

        /// <summary>
        /// Every precondition is checked before any payment. These are a live core, an owned relic
        /// with an `UpgradeTo` target, an inventory, and `CanUpgradeRelic` on that target. Any miss
        /// shows the same info toast and returns false.
        /// </summary>
        private bool TryCommitUpgrade(Core core, RelicDataSO ownedRelic)
        {
            RelicDataSO upgradedRelic = ownedRelic
                ? ownedRelic.UpgradeTo
                : null;
            RelicInventory inventory = GetRelicInventory(core);
            if (!core ||
                !ownedRelic ||
                !upgradedRelic ||
                inventory == null ||
                !inventory.CanUpgradeRelic(upgradedRelic))
            {
                POBAlert.ShowUITable(
                    NoUpgradeableRelicKey,
                    severity: Toast.ToastSeverity.Info);
                return false;
            }

            // The base price has to be set from this specific owned relic before `TryPurchase`.
            // The pickup's price may still reflect whichever relic the preview last chose.
            ApplyConfiguredPrice(ownedRelic);
            Stats stats = core.GetCoreComponent<Stats>();
            // Health is recorded before the purchase, so any health the purchase removes can be
            // restored if the upgrade later fails.
            float healthBeforePurchase = stats.Health.CurrentValue;
            if (!TryPurchase(this, core))
            {
                return false;
            }

            // The charged price is copied into a new dictionary before the upgrade attempt. The
            // refund then uses exactly what was paid.
            Dictionary<ResourceType, int> paidResource = GetCurrentPrice().ToDictionary(
                pair => pair.Key,
                pair => pair.Value);
            bool upgraded = inventory.TryUpgradeRelic(upgradedRelic);
            if (upgraded)
            {
                // After a successful upgrade, the preview moves on to the next available target,
                // which may change the displayed price.
                RefreshPreview();
                return true;
            }

            // Refunds the payment by raising the resource-increase event with the copied price.
            // Health is refunded only by the positive difference. For example, 100 before and 80
            // after restores 20.
            SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>
                .Trigger(core, paidResource);
            float refundedHealth = healthBeforePurchase - stats.Health.CurrentValue;
            if (refundedHealth > 0f)
            {
                stats.IncreaseCurrent(StatType.Health, refundedHealth);
            }

            Debug.LogError(
                "[RelicUpgradePickup] Upgrade failed after purchase; payment was refunded.",
                this);
            return false;
        }

        /// <summary>
        /// The preview picks the first available upgrade target for the player's core. Only when
        /// there is none and no preview exists yet does it fall back to the first configured relic
        /// that has an icon.
        /// </summary>
        private void RefreshPreview()
        {
            RelicDataSO relic = RelicUpgradeUtility
                .GetAvailableUpgradeTargets(Player.Instance ? Player.Instance.Core : null)
                .FirstOrDefault();

            if (!relic && !previewRelic)
            {
                RelicConfig config = POBAssets.RelicConfig;
                relic = config?.RelicData
                    ?.Values
                    .FirstOrDefault(candidate => candidate && candidate.Icon);
            }

            if (!relic || relic == previewRelic)
            {
                return;
            }

            // The price comes from the relic it upgrades from, when one exists. This matches
            // `GetBaseUpgradePrice`, which prices by the owned relic's rarity.
            ApplyConfiguredPrice(relic.UpgradeFrom ? relic.UpgradeFrom : relic);
            previewRelic = relic;
            SpawnLootParticlePublic(relic.Rarity);
        }

        /// <summary>
        /// Returns null when the core is missing or has no `PlayerInventory` component.
        /// </summary>
        private static RelicInventory GetRelicInventory(Core core)
        {
            PlayerInventory inventory = null;
            if (core)
            {
                core.TryGetCoreComponent(out inventory);
            }

            return inventory?.RelicInventory;
        }
    }
}
