/*
 * Offers one relic as a pickup. The relic is either pinned through ConfigureFixedRelic or
 * ConfigureDroppedRelic, or drawn by rarity from the offerable relics. A static count per relic
 * ID, shared by all instances, reserves each resolved relic so that other active pickups skip it
 * when drawing. The reservation is released on disable or moved when the resolved relic changes.
 * On interaction the pickup upgrades an owned copy, grants a new relic, or, when the inventory is
 * full, opens a replacement panel.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using PixelCrushers;
using UnityEngine;
using TelnoLio.UI;

namespace DALROVO.Item
{
    public class RelicPickup : POBPickup
    {
        /// <summary>
        /// UI table key shown for two seconds when the relic inventory is full.
        /// </summary>
        public const string InventoryFullKey = "RelicPickup_InventoryFull";

        protected override bool IsPhysicalItemPickup => true;
        protected override bool UsesPickupOutline => false;
        /// <summary>
        /// Purchase happens inside HandleInteract, where TryPurchase runs only after the upgrade or
        /// add checks pass.
        /// </summary>
        protected override InteractionPurchaseTiming PurchaseTiming => InteractionPurchaseTiming.DeferredHandleInteract;
        protected override bool PrecheckPurchaseWhenDeferred => true;

        /// <summary>
        /// Live reservation counts per relic ID across all instances. A key is removed when its
        /// count would drop to zero, so any present key has a count above zero.
        /// </summary>
        private static readonly Dictionary<string, int> activeRelicReservations = new();

        /// <summary>
        /// Relic set through the configure methods; when present, it is used instead of a random
        /// draw.
        /// </summary>
        private RelicDataSO configuredRelic;
        private RelicDataSO resolvedRelic;
        private bool hasCollected;
        /// <summary>
        /// Set by ConfigureFixedRelic and passed to CanOfferFixedOption; cleared on enable and on
        /// disable.
        /// </summary>
        private bool debugBypassUnlock;
        /// <summary>
        /// ID this instance currently holds in the reservation table, or null when it holds none.
        /// </summary>
        private string reservedRelicId;
        private Sprite defaultPickupSprite;
        private bool hasCachedDefaultPickupSprite;

        public RelicDataSO ResolvedRelic => resolvedRelic;

        protected override void OnEnable()
        {
            base.OnEnable();
            CacheDefaultPickupSprite();
            hasCollected = false;
            debugBypassUnlock = false;
            resolvedRelic = null;
            // Resets to the cached default sprite before resolving, because OnDisable does not
            // clear an icon set for a previous relic.
            SetPickupSprite(defaultPickupSprite);
            // Resolves early for the preview, using the player's core when a player exists. If
            // nothing resolves, particles use the preview rarity instead.
            if (ResolveRelic(GetOfferCore(), false))
                ApplyResolvedRelicPreview();
            else
                SpawnLootParticle(GetPreviewRarity());
        }

        protected override void OnDisable()
        {
            UnregisterActiveRelicReservation();
            base.OnDisable();
            resolvedRelic = null;
            configuredRelic = null;
            debugBypassUnlock = false;
        }

        /// <summary>
        /// Pins this pickup to the given relic and sets the unlock bypass flag. A null relic
        /// releases any reservation and keeps the current sprite. Particles spawn here only while
        /// the object is active and enabled.
        /// </summary>
        public void ConfigureFixedRelic(RelicDataSO relic)
        {
            configuredRelic = relic;
            debugBypassUnlock = true;
            resolvedRelic = relic;
            RegisterActiveRelicReservation(relic);

            if (!relic)
                return;

            if (relic.Icon)
                SetPickupSprite(relic.Icon);

            if (isActiveAndEnabled)
                SpawnLootParticle(relic.Rarity);
        }

        /// <summary>
        /// Same as a fixed relic, but with the base price set to an empty resource dictionary. The
        /// second registration returns early because the ID is already held.
        /// </summary>
        public void ConfigureDroppedRelic(RelicDataSO relic)
        {
            ConfigureFixedRelic(relic);
            SetBasePrice(new Dictionary<ResourceType, int>());
            RegisterActiveRelicReservation(relic);
        }

        /// <summary>
        /// Steps run in order: resolve, refresh the preview, try upgrading an owned copy, check the
        /// relic could be added ignoring the limit, then either route a full inventory to the
        /// replacement panel or grant directly. If the panel cannot open, the full-inventory prompt
        /// is shown instead.
        /// </summary>
        public override void HandleInteract(Core core)
        {
            if (hasCollected)
                return;

            if (!ResolveRelic(core, true))
                return;

            ApplyResolvedRelicPreview();
            if (TryHandleResolvedUpgrade(core))
                return;
            if (!RelicUnlockEvaluator.CanAddRelicIgnoringLimit(core, resolvedRelic))
                return;
            if (IsRelicInventoryFull(core))
            {
                if (!DispatchInteract(core))
                    ShowInventoryFullPrompt();
                return;
            }

            TryGrantResolvedRelic(core);
        }

        public void MarkCollected()
        {
            hasCollected = true;
        }

        public override void EnableInteraction()
        {
            base.EnableInteraction();
            ShowResolvedRelicDescription();
        }

        public override void DisableInteraction()
        {
            base.DisableInteraction();
            HidePickupDescription();
        }

        private bool DispatchInteract(Core core)
        {
            // Passes MarkCollected as a callback, so the replacement flow decides when this pickup
            // counts as collected.
            return GameplaySelectionPanelRouter.TryOpenRelicReplacement(new RelicReplacementRequest(core, this, resolvedRelic, transform.position, MarkCollected));
        }

        /// <summary>
        /// Returns true whenever an upgrade path exists, even if payment or the upgrade fails, so
        /// HandleInteract stops instead of trying to grant. False means no upgrade applies.
        /// </summary>
        private bool TryHandleResolvedUpgrade(Core core)
        {
            var inventory = GetRelicInventory(core);
            if (inventory == null || !inventory.CanUpgradeRelic(resolvedRelic))
                return false;

            if (!TryPurchase(this, core))
                return true;

            if (!inventory.TryUpgradeRelic(resolvedRelic))
                return true;

            MarkCollected();
            Disable();
            return true;
        }

        /// <summary>
        /// Checks eligibility, then payment, then the add. Only a full inventory shows a prompt;
        /// other refusals are silent.
        /// </summary>
        private bool TryGrantResolvedRelic(Core core)
        {
            var inventory = GetRelicInventory(core);
            if (inventory == null || !inventory.CanAddRelic(resolvedRelic))
            {
                if (inventory?.IsFull == true)
                    ShowInventoryFullPrompt();
                return false;
            }

            if (!TryPurchase(this, core))
                return false;

            if (!inventory.TryAddRelic(resolvedRelic))
                return false;

            MarkCollected();
            Disable();
            return true;
        }

        private static bool IsRelicInventoryFull(Core core)
        {
            return GetRelicInventory(core)?.IsFull == true;
        }

        /// <summary>
        /// Returns null when the core is missing or has no PlayerInventory component.
        /// </summary>
        private static RelicInventory GetRelicInventory(Core core)
        {
            PlayerInventory inventory = null;
            if (core)
                core.TryGetCoreComponent(out inventory);
            return inventory?.RelicInventory;
        }

        private static void ShowInventoryFullPrompt()
        {
            POBAlert.ShowUITable(InventoryFullKey, 2f);
        }

        private bool ResolveRelic(Core core, bool logWarning)
        {
            // Reuses an already resolved relic. Re-registering does nothing when this instance
            // already holds that ID.
            if (resolvedRelic)
            {
                RegisterActiveRelicReservation(resolvedRelic);
                return true;
            }

            // A configured relic must still pass the fixed-offer check; without one, a random
            // relic is drawn from the candidate pool.
            resolvedRelic = configuredRelic
                ? ResolveConfiguredRelic(core)
                : SelectRarityOption(BuildCandidatePool(core));

            if (resolvedRelic)
                RegisterActiveRelicReservation(resolvedRelic);

            if (!resolvedRelic && logWarning)
                Debug.LogWarning($"[RelicPickup] No relic available for pickup: {name}", this);
            return resolvedRelic;
        }

        private Core GetOfferCore()
        {
            // Prefers the player's core and falls back to the owner core.
            return Player.Instance ? Player.Instance.Core : OwnerCore;
        }

        private RelicDataSO ResolveConfiguredRelic(Core core)
        {
            if (!configuredRelic)
                return null;
            if (!RelicUnlockEvaluator.CanOfferFixedOption(core, configuredRelic, debugBypassUnlock))
                return null;
            return configuredRelic;
        }

        private static RelicDataSO SelectRarityOption(List<RelicDataSO> candidates)
        {
            if (candidates == null || candidates.Count == 0)
                return null;

            // Selects by rarity using the selector config's default rarity chances when that
            // config exists, or null otherwise. Every candidate gets a weight of 1, and the draw
            // uses the extra reward RNG.
            return RandomHelper.SelectRandom(
                ConfigInitSingleton<SelectorConfig>.Current
                    ? ConfigInitSingleton<SelectorConfig>.Current.DefaultRarityChance
                    : null,
                candidates,
                relic => relic.Rarity,
                _ => 1f,
                RngUtility.ExtraRewardRng);
        }

        private static List<RelicDataSO> BuildCandidatePool(Core core)
        {
            // Returns an empty list when no relic config or relic data is loaded.
            var relicData = POBAssets.RelicConfig?.RelicData?.Values;
            if (relicData == null || relicData.Count == 0)
                return new List<RelicDataSO>();

            var candidates = new List<RelicDataSO>();
            foreach (var relic in relicData)
            {
                // Skips relics reserved by another active pickup, so two live pickups do not offer
                // the same relic.
                if (RelicUnlockEvaluator.CanOfferAsPickupTarget(core, relic) && !IsRelicReservedByActivePickup(relic))
                    candidates.Add(relic);
            }

            return candidates;
        }

        /// <summary>
        /// Keeps a single reservation per instance. A missing relic or empty ID drops it, and the
        /// same ID keeps it. A new ID releases the old one and increments the new count; for
        /// example, two pickups holding one ID give it a count of 2.
        /// </summary>
        private void RegisterActiveRelicReservation(RelicDataSO relic)
        {
            if (!relic || string.IsNullOrEmpty(relic.ID))
            {
                UnregisterActiveRelicReservation();
                return;
            }

            if (reservedRelicId == relic.ID)
                return;

            UnregisterActiveRelicReservation();
            reservedRelicId = relic.ID;
            activeRelicReservations.TryGetValue(reservedRelicId, out var count);
            activeRelicReservations[reservedRelicId] = count + 1;
        }

        private void UnregisterActiveRelicReservation()
        {
            if (string.IsNullOrEmpty(reservedRelicId))
                return;

            if (activeRelicReservations.TryGetValue(reservedRelicId, out var count))
            {
                // A count of 1 or less removes the key, so the table never holds zero counts.
                if (count <= 1)
                    activeRelicReservations.Remove(reservedRelicId);
                else
                    activeRelicReservations[reservedRelicId] = count - 1;
            }

            reservedRelicId = null;
        }

        private static bool IsRelicReservedByActivePickup(RelicDataSO relic)
        {
            return relic && !string.IsNullOrEmpty(relic.ID) &&
                   activeRelicReservations.TryGetValue(relic.ID, out var count) &&
                   count > 0;
        }

        private void CacheDefaultPickupSprite()
        {
            // Captures the sprite only on the first enable, so later enables restore the original
            // art rather than a relic icon.
            if (hasCachedDefaultPickupSprite)
                return;

            defaultPickupSprite = graphics ? graphics.sprite : null;
            hasCachedDefaultPickupSprite = true;
        }

        private void ApplyResolvedRelicPreview()
        {
            if (!resolvedRelic)
                return;

            if (resolvedRelic.Icon)
                SetPickupSprite(resolvedRelic.Icon);

            SpawnLootParticle(resolvedRelic.Rarity);
        }

        private void ShowResolvedRelicDescription()
        {
            if (!resolvedRelic)
            {
                HidePickupDescription();
                return;
            }

            // Highlights term names in the relic text before showing it as the pickup description.
            ShowPickupDescription(
                LocalizationUtilities.ParseAndHighlightTermNamesOnly(resolvedRelic.GetRelicText(1)));
        }

        private ItemRarity GetPreviewRarity()
        {
            if (resolvedRelic)
                return resolvedRelic.Rarity;

            if (configuredRelic)
                return configuredRelic.Rarity;

            // Falls back to rarity IV when no relic is resolved or configured.
            return ItemRarity.IV;
        }
    }
}
