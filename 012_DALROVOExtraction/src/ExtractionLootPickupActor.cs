/*
 * Puts a loot item into the world and moves it into the player's inventory on interaction, through
 * the runtime service and a shared catalog pickup adapter. The item data comes either from the
 * inspector or from Configure with runtime loot data. During an active raid, the authored instance
 * id is scoped to the raid id. The actor hides itself when that item is already known to the
 * service, so an item already taken does not reappear when the object is re-enabled. A successful
 * pickup disables the object when deactivateOnPickup is set.
 */
using System;
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class ExtractionLootPickupActor : POBPickup
    {
        /// <summary>
        /// Authored item id. During a raid, TryPickup sends a raid-scoped form of it to the service
        /// rather than this value.
        /// </summary>
        [SerializeField] private string itemInstanceId = "loot-1";
        [SerializeField] private string definitionId = "medkit";
        [SerializeField] private int quantity = 1;
        [SerializeField] private bool deactivateOnPickup = true;
        [SerializeField] private string sourceKind;
        [SerializeField] private string sourceId;
        [SerializeField] private ExtractionPickupTarget target = ExtractionPickupTarget.SelfInventory;
        /// <summary>
        /// x, y and rotated give a fixed placement that TryPickup uses only when autoFindFreeSlot
        /// is off.
        /// </summary>
        [SerializeField] private int x;
        [SerializeField] private int y;
        [SerializeField] private bool rotated;
        [SerializeField] private bool canEnterSecureContainer;
        [SerializeField] private bool autoFindFreeSlot;

        /// <summary>
        /// One adapter instance is shared by every loot actor and passed with each pickup request.
        /// </summary>
        private static readonly ExtractionCatalogPickupAdapter PickupAdapter = new ExtractionCatalogPickupAdapter();

        protected override InteractionPurchaseTiming PurchaseTiming => InteractionPurchaseTiming.LogicalExtractionAction;

        protected override void OnEnable()
        {
            base.OnEnable();
            // Checked after base.OnEnable, so an item already registered in the active raid is
            // switched straight back off and its visual is never refreshed.
            if (!ResolveShouldPresent())
            {
                gameObject.SetActive(false);
                return;
            }

            RefreshVisual();
        }

        public override void HandleInteract(Core core)
        {
            TryPickup();
        }

        /// <summary>
        /// Overwrites the authored data from a runtime loot entry. It always targets the player's
        /// own inventory with automatic slot finding, then shows or hides the object by the same
        /// rule as OnEnable.
        /// </summary>
        public void Configure(
            ExtractionLootPickup pickup,
            string sourceKind,
            string sourceId)
        {
            itemInstanceId = pickup.Item.InstanceId;
            definitionId = pickup.Item.DefinitionId;
            quantity = pickup.Item.Quantity;
            canEnterSecureContainer = pickup.CanEnterSecureContainer;
            this.sourceKind = sourceKind;
            this.sourceId = sourceId;
            target = ExtractionPickupTarget.SelfInventory;
            autoFindFreeSlot = true;

            var shouldPresent = ResolveShouldPresent();
            gameObject.SetActive(shouldPresent);
            if (!shouldPresent)
            {
                return;
            }

            // If the activation above ran OnEnable, that call drew the untinted visual first; this
            // call replaces it with the rarity tint.
            RefreshVisual(pickup.Definition.Rarity);
        }

        public bool TryPickup()
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (!ExtractionRuntimeContext.TryGetService(out var service))
            {
                return false;
            }

            var instanceId = itemInstanceId;
            // Outside a raid, the authored id is used as is. Inside a raid, an item whose authored
            // id already sits in a raid container is refused rather than picked up a second time.
            if (service.TryGetActiveRaidId(out var raidId))
            {
                if (IsRegisteredInActiveRaid(service, itemInstanceId))
                {
                    return false;
                }

                instanceId = BuildRaidScopedItemInstanceId(itemInstanceId, raidId);
            }

            var pickupX = x;
            var pickupY = y;
            var pickupRotated = rotated;
            // The free slot is searched for in the raid backpack grid using the definition's
            // catalog size. The position and rotation found replace the authored ones. A missing
            // grid, an unknown definition or a full grid fails the pickup.
            if (autoFindFreeSlot)
            {
                var grid = service.CurrentInventory?.RaidBackpack;
                if (grid == null)
                {
                    return false;
                }

                if (!service.TryGetItemDefinition(definitionId, out var definition) || definition == null)
                {
                    return false;
                }

                if (!grid.TryFindFreeSlotWithRotation(
                        definition.Width,
                        definition.Height,
                        definition.CanRotate,
                        out pickupX,
                        out pickupY,
                        out pickupRotated))
                {
                    return false;
                }
            }

            var request = new ExtractionPickupAdapterRequest(
                instanceId,
                definitionId,
                quantity,
                canEnterSecureContainer,
                sourceKind,
                sourceId);
            var ok = service.TryPickupAdaptedItem(
                request,
                PickupAdapter,
                target,
                pickupX,
                pickupY,
                pickupRotated);
            // On failure the object stays active, so the player can interact again.
            if (ok && deactivateOnPickup)
            {
                gameObject.SetActive(false);
            }

            return ok;
        }

        /// <summary>
        /// Returns the id unchanged when either part is null or empty, or when it already ends in
        /// '-' plus the raid id, so calling it twice is harmless. For example, 'loot-1' with raid
        /// 'r2' is passed to BuildLootInstanceId, while an id already ending in '-r2' comes back as
        /// is.
        /// </summary>
        internal static string BuildRaidScopedItemInstanceId(string authoredInstanceId, string raidId)
        {
            if (string.IsNullOrEmpty(authoredInstanceId) || string.IsNullOrEmpty(raidId))
            {
                return authoredInstanceId;
            }

            var raidSuffix = "-" + raidId;
            return authoredInstanceId.EndsWith(raidSuffix, StringComparison.Ordinal)
                ? authoredInstanceId
                : ExtractionRoomLootBridge.BuildLootInstanceId(authoredInstanceId, raidId);
        }

        internal bool ResolvePresentationForTests()
        {
            return ResolveShouldPresent();
        }

        private bool ResolveShouldPresent()
        {
            return !ShouldHideAlreadyRegisteredRaidPickup();
        }

        /// <summary>
        /// Hides when the raid-scoped id has an action view in any container, or when the authored
        /// id is registered in a raid container. With the feature off, no service, or no active
        /// raid, it never hides.
        /// </summary>
        private bool ShouldHideAlreadyRegisteredRaidPickup()
        {
            if (!ExtractionFeatureSwitch.Enabled
                || !ExtractionRuntimeContext.TryGetService(out var service)
                || !service.TryGetActiveRaidId(out var raidId))
            {
                return false;
            }

            var scopedItemInstanceId = BuildRaidScopedItemInstanceId(itemInstanceId, raidId);
            return service.TryGetItemActionView(scopedItemInstanceId, out _)
                || IsRegisteredInActiveRaid(service, itemInstanceId);
        }

        /// <summary>
        /// Only raid-side containers count: the raid backpack, loot, both loan containers, and
        /// equipment slots whose subtype is 'raid-equipment'. An id with no action view counts as
        /// not registered.
        /// </summary>
        private static bool IsRegisteredInActiveRaid(
            ExtractionRuntimeService service,
            string candidateItemInstanceId)
        {
            if (!service.TryGetItemActionView(candidateItemInstanceId, out var existing))
            {
                return false;
            }

            return existing.Container == ExtractionInventoryContainerType.RaidBackpack
                   || existing.Container == ExtractionInventoryContainerType.Loot
                   || existing.Container == ExtractionInventoryContainerType.CoreLoans
                   || existing.Container == ExtractionInventoryContainerType.CoreLocalLoans
                   || (existing.Container == ExtractionInventoryContainerType.EquipmentSlot
                       && existing.LocationSubtype == "raid-equipment");
        }

        /// <summary>
        /// A null rarity, as passed from OnEnable, leaves the tint white. A missing service or
        /// catalog icon falls back to the default sprite.
        /// </summary>
        private void RefreshVisual(ExtractionItemRarity? rarity = null)
        {
            Sprite sprite = null;
            if (ExtractionRuntimeContext.TryGetService(out var service))
            {
                ExtractionItemIconResolver.TryResolve(service, definitionId, out sprite);
            }

            if (sprite == null)
            {
                sprite = ExtractionItemIconResolver.ResolveFallbackSprite();
            }

            SetPickupSprite(sprite);
            graphics.color = rarity.HasValue ? GetRarityColor(rarity.Value) : Color.white;
            ShowPickupDescription(ExtractionItemNameResolver.Resolve(definitionId));
        }

        /// <summary>
        /// Any rarity not listed here gets white.
        /// </summary>
        private static Color GetRarityColor(ExtractionItemRarity rarity)
        {
            switch (rarity)
            {
                case ExtractionItemRarity.White: return new Color(0.78f, 0.78f, 0.78f);
                case ExtractionItemRarity.Green: return new Color(0.30f, 0.85f, 0.30f);
                case ExtractionItemRarity.Blue: return new Color(0.25f, 0.55f, 1.00f);
                case ExtractionItemRarity.Purple: return new Color(0.65f, 0.30f, 0.95f);
                case ExtractionItemRarity.Orange: return new Color(1.00f, 0.65f, 0.15f);
                case ExtractionItemRarity.Red: return new Color(0.95f, 0.15f, 0.25f);
                default: return Color.white;
            }
        }
    }
}
