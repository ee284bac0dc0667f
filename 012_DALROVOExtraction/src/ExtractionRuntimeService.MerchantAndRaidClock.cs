/*
 * Runs the merchant trades, the crafting recipe views and the active raid's clock, extraction
 * points, hazard and container queries. Almost every method first checks
 * ExtractionFeatureSwitch.Enabled and that store, config or itemCatalog are present. Read-only
 * queries work from a loaded profile or snapshot. Changes open a mutation with
 * TryBeginProfileMutation, edit the mutable profile and persist it with TryCommitProfile.
 * Purchases and sales build operation and receipt IDs from the profile revision, then either run a
 * wallet transaction (TryX, then Complete on success) or take the local stash path. The raid clock
 * keeps its fractional elapsed time in activeRaidElapsedSeconds and writes it to the profile only
 * when the whole-second part changes, which lastPersistedActiveRaidElapsedSecond tracks.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DALROVO.Runtime;
using TelnoLio.UI;
using DALROVO.Activity;
using UnityEngine;
using UnityEngine.UI;
using TelnoLio.Activity;
using TMPro;
using System.Globalization;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using UnityEngine.AddressableAssets;
using System.Linq.Expressions;
using TelnoLio.Activity.Unity;

using TelnoLio.Formula;
using Debug = UnityEngine.Debug;

namespace DALROVO.Extraction
{
    public partial class ExtractionRuntimeService
    {
        /// <summary>
        /// Quotes what selling an item instance would yield. When merchantWalletTransactions exists
        /// it gives the whole answer. Otherwise the quote is half of definition value times stack
        /// quantity, truncated. A zero quote counts as failure, so a value-1 single item (0.5
        /// truncates to 0) returns false.
        /// </summary>
        public bool TryGetSellQuote(string itemInstanceId, out int proceedsQuantity)
        {
            // Set before any early return, so every false result reports 0.
            proceedsQuantity = 0;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || itemCatalog == null)
            {
                return false;
            }

            // The wallet path takes precedence; the profile-based formula below runs only when no
            // wallet transaction service is set.
            if (merchantWalletTransactions != null)
            {
                return merchantWalletTransactions.TryGetSellQuote(itemInstanceId, out proceedsQuantity);
            }

            ExtractionProfileSaveData profile = store.LoadProfile();
            if (profile == null)
            {
                return false;
            }

            ExtractionItemInstance item;
            if (!profile.Items.TryGet(itemInstanceId, out item))
            {
                return false;
            }

            ExtractionItemDefinition definition;
            if (!itemCatalog.TryGetItemDefinition(item.DefinitionId, out definition))
            {
                return false;
            }

            // Example: Value 7, Quantity 3 gives 7 * 3 * 0.5 = 10.5, which the cast truncates to
            // 10.
            proceedsQuantity = (int)(definition.Value * item.Quantity * 0.5f);
            return proceedsQuantity > 0;
        }

        /// <summary>
        /// Buys a merchant offer into the stash and returns the receipt ID as the new item's
        /// instance ID. The free-slot search runs before any payment, so a full stash fails the
        /// call before anything is spent or changed.
        /// </summary>
        public bool TryPurchaseMerchantOfferAutoPlace(string offerId, out string purchasedItemInstanceId)
        {
            purchasedItemInstanceId = null;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null || itemCatalog == null)
            {
                return false;
            }
            
            ExtractionMerchantOfferDefinition offer;
            if (!TryGetMerchantOffer(offerId, out offer))
            {
                return false;
            }

            ExtractionItemDefinition itemDef;
            if (!itemCatalog.TryGetItemDefinition(offer.ItemDefinitionId, out itemDef))
            {
                return false;
            }

            ExtractionProfileLoadResult loaded = store.Load();
            ExtractionProfileSaveData profile = loaded?.Profile;
            if (profile == null)
            {
                return false;
            }
            profile.EnsureInitialized();

            int x;
            int y;
            bool rotated;
            // Looks for room of the item's width and height, trying a rotated fit when CanRotate
            // allows. Only the local purchase branch below uses x, y and rotated. The wallet
            // branch only needs this check to pass.
            if (!profile.Stash.TryFindFreeSlotWithRotation(itemDef.Width, itemDef.Height, itemDef.CanRotate, out x, out y, out rotated))
            {
                return false;
            }

            // Deterministic IDs — same offerId on a given profile revision produces
            // the same operation and receipt.
            string operationId = ExtractionOperationId.Create("merchant.purchase", loaded.Revision, offerId);
            // The receipt ID is derived from the operation ID with an "item-instance" suffix, and
            // it becomes purchasedItemInstanceId on success.
            string receiptId = ExtractionReceiptId.Create(operationId, "item-instance");

            // Offers paid in the shared blood sample currency go through the wallet service. A
            // failed TryPurchase returns before Complete is called, and without wallet
            // transactions such offers cannot be bought at all.
            if (offer.UsesSharedBloodSample)
            {
                if (merchantWalletTransactions == null)
                {
                    return false;
                }

                ExtractionMerchantWalletTransactionResult walletResult = merchantWalletTransactions.TryPurchase(operationId, offerId, receiptId);
                if (!walletResult.IsSuccess)
                {
                    return false;
                }

                merchantWalletTransactions.Complete(walletResult);
            }
            else
            {
                // Other offers are paid from the stash and placed in the stash at the slot found
                // above, under the precomputed receipt ID.
                if (!TryPurchaseMerchantOffer(offerId, new List<ExtractionInventoryContainerType> { ExtractionInventoryContainerType.Stash }, ExtractionInventoryContainerType.Stash, receiptId, x, y, rotated))
                {
                    return false;
                }
            }

            // Raised only after one of the two payment paths has succeeded. It reports the offer's
            // price quantity.
            ExtractionEvents.TriggerGameplayAction("merchant", "purchased", offer.ItemDefinitionId, offer.PriceQuantity);
            purchasedItemInstanceId = receiptId;
            return true;
        }

        /// <summary>
        /// Reads the "BloodSample" balance from the shared wallet. It returns false with a 0
        /// balance when the feature is off, no wallet is set or the query fails.
        /// </summary>
        public bool TryGetBloodSampleBalance(out int balance)
        {
            balance = 0;
            if (!ExtractionFeatureSwitch.Enabled || sharedWallet == null)
            {
                return false;
            }

            SharedMetaWalletBalance walletBalance;
            if (!sharedWallet.TryQuery("BloodSample", out walletBalance))
            {
                return false;
            }

            balance = walletBalance.Balance;
            return true;
        }

        /// <summary>
        /// Reports the current paid refresh price from the profile's merchant state and the
        /// rotation config. A computed cost of 0 returns false, so callers cannot tell a free
        /// refresh from a failed lookup.
        /// </summary>
        public bool TryGetPaidMerchantRefreshCost(out int quantity)
        {
            quantity = 0;
            if (!ExtractionFeatureSwitch.Enabled || store == null || config == null)
            {
                return false;
            }

            ExtractionProfileSaveData profile = store.LoadProfile();
            if (profile == null)
            {
                return false;
            }

            quantity = ExtractionMerchantRotationService.GetPaidRefreshCost(profile.Merchant, config.MerchantRotation);
            return quantity > 0;
        }

        /// <summary>
        /// Sells an item for blood sample currency through the wallet service. The quote is taken
        /// first and becomes both the amount passed to TrySell and the amount reported back as
        /// credited. A failed quote ends the call before the profile is loaded.
        /// </summary>
        public bool TrySellItemForBloodSample(string itemInstanceId, out int creditedQuantity)
        {
            creditedQuantity = 0;
            int quotedQuantity;
            if (!ExtractionFeatureSwitch.Enabled || merchantWalletTransactions == null || !merchantWalletTransactions.TryGetSellQuote(itemInstanceId, out quotedQuantity))
            {
                return false;
            }

            ExtractionProfileLoadResult loaded = store.Load();
            if (loaded?.Profile == null)
            {
                return false;
            }

            ExtractionItemInstance item;
            // The definition ID is only used for the sold event. If the instance is not in the
            // profile it stays empty, and the wallet TrySell still decides whether the sale goes
            // through.
            string definitionId = loaded.Profile.Items.TryGet(itemInstanceId, out item)
                ? item.DefinitionId
                : string.Empty;

            // The operation is keyed on the profile revision and the item instance, so repeating
            // the sale of the same item at the same revision yields the same operation ID.
            string operationId = ExtractionOperationId.Create("merchant.sell", loaded.Revision, itemInstanceId);
            ExtractionMerchantWalletTransactionResult result = merchantWalletTransactions.TrySell(operationId, itemInstanceId, quotedQuantity);
            if (!result.IsSuccess)
            {
                return false;
            }

            merchantWalletTransactions.Complete(result);
            creditedQuantity = quotedQuantity;
            ExtractionEvents.TriggerItemSold(quotedQuantity, definitionId);
            return true;
        }

        /// <summary>
        /// Charges for a merchant refresh with the given seed. The cost is computed before the
        /// transaction so it can be reported, and it is reset to 0 if the transaction fails.
        /// </summary>
        public bool TryPaidRefreshMerchant(int seed, out int chargedQuantity)
        {
            chargedQuantity = 0;
            if (!ExtractionFeatureSwitch.Enabled || merchantWalletTransactions == null)
            {
                return false;
            }

            ExtractionProfileLoadResult loaded = store.Load();
            if (loaded?.Profile == null)
            {
                return false;
            }

            chargedQuantity = ExtractionMerchantRotationService.GetPaidRefreshCost(loaded.Profile.Merchant, config.MerchantRotation);
            // The operation ID combines the revision, the current rotation ID and the seed.
            // Formatting the seed with the invariant culture keeps the ID text the same under any
            // locale.
            string operationId = ExtractionOperationId.Create(
                "merchant.paid-refresh",
                loaded.Revision,
                loaded.Profile.Merchant.RotationId,
                seed.ToString(CultureInfo.InvariantCulture));
            // Only the operation ID and seed go to the wallet. The charged amount reported back is
            // this method's own computation, not part of the transaction result.
            ExtractionMerchantWalletTransactionResult result = merchantWalletTransactions.TryPaidRefresh(operationId, seed);
            if (!result.IsSuccess)
            {
                chargedQuantity = 0;
                return false;
            }

            merchantWalletTransactions.Complete(result);
            ExtractionEvents.TriggerGameplayAction("merchant", "paid-refresh", string.Empty, chargedQuantity);
            return true;
        }
        /// <summary>
        /// Sells a stash item and places the proceeds item, of the given definition, into the
        /// stash. Space is searched using the proceeds item's size, so the sale is refused before
        /// anything changes when no slot fits it.
        /// </summary>
        public bool TrySellItemAutoPlace(string itemInstanceId, string proceedsItemDefinitionId, out string proceedsInstanceId)
        {
            proceedsInstanceId = null;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || itemCatalog == null)
            {
                return false;
            }

            ExtractionItemDefinition proceedsDef;
            if (!itemCatalog.TryGetItemDefinition(proceedsItemDefinitionId, out proceedsDef))
            {
                return false;
            }

            ExtractionProfileLoadResult loaded = store.Load();
            ExtractionProfileSaveData profile = loaded?.Profile;
            if (profile == null)
            {
                return false;
            }
            profile.EnsureInitialized();

            int x; int y; bool rotated;
            if (!profile.Stash.TryFindFreeSlotWithRotation(proceedsDef.Width, proceedsDef.Height, proceedsDef.CanRotate, out x, out y, out rotated))
            {
                return false;
            }

            // Deterministic IDs — same item + same proceeds def on a given profile
            // revision produces the same operation and receipt.
            string operationId = ExtractionOperationId.Create("merchant.sale", loaded.Revision, itemInstanceId, proceedsItemDefinitionId);
            // The proceeds instance ID is derived from the operation ID. It is copied to the out
            // parameter only after TrySellItem succeeds, so a failed sale leaves it null.
            string proceedsInstanceId_ = ExtractionReceiptId.Create(operationId, "proceeds-instance");

            if (!TrySellItem(itemInstanceId, new List<ExtractionInventoryContainerType> { ExtractionInventoryContainerType.Stash }, proceedsItemDefinitionId, ExtractionInventoryContainerType.Stash, proceedsInstanceId_, x, y, rotated))
            {
                return false;
            }

            proceedsInstanceId = proceedsInstanceId_;
            return true;
        }
        
        /// <summary>
        /// Checks the gates, then hands the profile, the recipe definitions, the catalog and meta
        /// progress to ExtractionCraftingRecipeService to fill results.
        /// </summary>
        public bool TryGetAvailableCraftingRecipes(IExtractionMetaProgressProvider metaProgress, List<ExtractionCraftingRecipeDefinition> results)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null || itemCatalog == null)
            {
                return false;
            }

            return ExtractionCraftingRecipeService.TryGetAvailableRecipes(
                store.LoadProfile(),
                config.CraftingRecipeDefinitions,
                itemCatalog,
                metaProgress,
                results);
        }

        /// <summary>
        /// Builds one view per usable recipe, including ones the player cannot craft yet, with
        /// three flags: facility/level met, blueprint locked, ingredients available. results is
        /// cleared first, so every false return except a null list leaves it empty.
        /// </summary>
        public bool TryGetAllCraftingRecipeViews(IExtractionMetaProgressProvider metaProgress, List<ExtractionCraftingRecipeView> results)
        {
            if (results == null)
            {
                return false;
            }

            results.Clear();
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null || itemCatalog == null)
            {
                return false;
            }

            ExtractionProfileSaveData profile = store.LoadProfile();
            if (profile == null)
            {
                return false;
            }

            profile.EnsureInitialized();

            // When no crafting bench level is found, facilityAvailable is false, and that alone
            // makes every recipe's level flag false whatever craftingLevel holds.
            bool facilityAvailable = TryGetFacilityLevel(ExtractionFacilityType.CraftingBench, out int craftingLevel);
            List<ExtractionInventoryContainerType> supplementTypes = new List<ExtractionInventoryContainerType>
            {
                ExtractionInventoryContainerType.Stash
            };

            // Null or invalid recipes, and recipes whose output definition is unknown to the
            // catalog, are skipped without a view.
            foreach (ExtractionCraftingRecipeDefinition recipe in config.CraftingRecipeDefinitions)
            {
                ExtractionItemDefinition outputDefinition;
                if (recipe == null ||
                    !recipe.IsValid ||
                    !itemCatalog.TryGetItemDefinition(recipe.OutputItemDefinitionId, out outputDefinition))
                {
                    continue;
                }

                List<ExtractionCraftingIngredientView> ingredients = new List<ExtractionCraftingIngredientView>(recipe.Ingredients.Count);
                bool ingredientsResolved = true;
                bool ingredientsAvailable = true;
                // outputDefinition is reused as a throwaway out variable here; only whether each
                // ingredient resolves matters. One unknown ingredient drops the whole recipe. A
                // shortage only clears ingredientsAvailable and the loop keeps going, so every
                // ingredient still gets a view with its owned count.
                foreach (ExtractionCraftingIngredient ingredient in recipe.Ingredients)
                {
                    if (!itemCatalog.TryGetItemDefinition(ingredient.ItemDefinitionId, out outputDefinition))
                    {
                        ingredientsResolved = false;
                        break;
                    }

                    // Counts only what is held in the stash, the one container type in
                    // supplementTypes. Example: needs 3, stash holds 1, so the view is (id, 3, 1)
                    // and ingredientsAvailable becomes false.
                    int availableQuantity = ExtractionItemCostService.GetAvailableQuantity(profile, ingredient.ItemDefinitionId, supplementTypes);
                    if (availableQuantity < ingredient.Quantity)
                    {
                        ingredientsAvailable = false;
                    }

                    ingredients.Add(new ExtractionCraftingIngredientView(
                        ingredient.ItemDefinitionId,
                        ingredient.Quantity,
                        availableQuantity));
                }

                if (!ingredientsResolved)
                {
                    continue;
                }

                // A null or empty RequiredBlueprintId means the recipe is never blueprint-locked.
                bool requiresBlueprint = !string.IsNullOrEmpty(recipe.RequiredBlueprintId);
                bool blueprintLocked = requiresBlueprint && !IsBlueprintUnlocked(recipe.RequiredBlueprintId);
                results.Add(new ExtractionCraftingRecipeView(
                    recipe.RecipeId,
                    recipe.OutputItemDefinitionId,
                    recipe.OutputQuantity,
                    ingredients,
                    facilityAvailable && craftingLevel >= recipe.RequiredCraftingLevel,
                    blueprintLocked,
                    ingredientsAvailable));
            }

            // True only when at least one recipe produced a view.
            return results.Count > 0;
        }

        /// <summary>
        /// Spawn point IDs and corpse region IDs come from the same helper. The flag picks the
        /// list: true here for spawn points.
        /// </summary>
        public bool TryGetActiveRaidSpawnPointIds(List<string> results)
        {
            return TryGetActiveRaidMapIdList(results, true);
        }

        public bool TryGetActiveRaidCorpseRegionIds(List<string> results)
        {
            return TryGetActiveRaidMapIdList(results, false);
        }

        /// <summary>
        /// Passes the seed to the config's per-map selection for the active raid's map.
        /// </summary>
        public bool TrySelectActiveRaidCorpseRegionId(int seed, out string regionId)
        {
            regionId = null;
            string mapId;
            if (!TryGetActiveRaidMapId(out mapId))
            {
                return false;
            }

            return config.TrySelectMapCorpseRegionId(mapId, seed, out regionId);
        }

        /// <summary>
        /// Lists every extraction point on the active raid's map with no availability filtering.
        /// results is cleared first.
        /// </summary>
        public bool TryGetActiveRaidExtractionPoints(List<ExtractionPointDefinition> results)
        {
            if (results == null)
            {
                return false;
            }

            results.Clear();
            string mapId;
            if (!TryGetActiveRaidMapId(out mapId))
            {
                return false;
            }

            return config.TryGetMapExtractionPoints(mapId, results);
        }

        /// <summary>
        /// Keeps only points the pressure service allows at the given time. Unlike the usable
        /// variant below, it does not check point requirements or mode availability. Candidates go
        /// into a separate list, so results receives only points that pass.
        /// </summary>
        public bool TryGetActiveRaidOpenExtractionPoints(long currentUnixSeconds, bool hasEmergencyOverride, List<ExtractionPointDefinition> results)
        {
            if (results == null)
            {
                return false;
            }

            results.Clear();
            ExtractionRaidSession raid;
            if (!TryGetActiveRaid(out raid))
            {
                return false;
            }

            List<ExtractionPointDefinition> definitions = new List<ExtractionPointDefinition>();
            if (!config.TryGetMapExtractionPoints(raid.MapId, definitions))
            {
                return false;
            }

            foreach (ExtractionPointDefinition point in definitions)
            {
                if (ExtractionRaidPressureService.CanStartExtraction(raid, point, currentUnixSeconds, hasEmergencyOverride))
                {
                    results.Add(point);
                }
            }

            return results.Count > 0;
        }

        /// <summary>
        /// Keeps points that pass three checks in order: the profile meets the point's
        /// requirements, the point's mode is available now, and raid pressure allows starting. The
        /// profile is loaded directly because the requirements check needs it as well as the raid.
        /// </summary>
        public bool TryGetActiveRaidUsableExtractionPoints(long currentUnixSeconds, bool hasEmergencyOverride, List<ExtractionPointDefinition> results)
        {
            if (results == null)
            {
                return false;
            }

            results.Clear();
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            ExtractionProfileSaveData profile = store.LoadProfile();
            ExtractionRaidSession raid = profile?.ActiveRaid;
            if (raid == null)
            {
                return false;
            }

            List<ExtractionPointDefinition> definitions = new List<ExtractionPointDefinition>();
            if (!config.TryGetMapExtractionPoints(raid.MapId, definitions))
            {
                return false;
            }

            foreach (ExtractionPointDefinition point in definitions)
            {
                if (!SatisfiesExtractionPointRequirements(profile, raid, point, hasEmergencyOverride) ||
                    !IsExtractionPointModeAvailable(raid, point, currentUnixSeconds, hasEmergencyOverride) ||
                    !ExtractionRaidPressureService.CanStartExtraction(raid, point, currentUnixSeconds, hasEmergencyOverride))
                {
                    continue;
                }

                results.Add(point);
            }

            return results.Count > 0;
        }

        /// <summary>
        /// The remaining time is computed from the raid snapshot against the caller's clock value,
        /// not the internal raid clock.
        /// </summary>
        public bool TryGetActiveRaidRemainingSeconds(long currentUnixSeconds, out int remainingSeconds)
        {
            remainingSeconds = 0;
            ExtractionRaidSession raid;
            if (!TryGetActiveRaidSnapshot(out raid))
            {
                return false;
            }

            remainingSeconds = ExtractionRaidPressureService.GetRemainingSeconds(raid, currentUnixSeconds);
            return true;
        }

        /// <summary>
        /// Produces hazard state only for maps that exist and have HazardEnabled. Otherwise it
        /// returns false with a default state.
        /// </summary>
        public bool TryGetActiveRaidHazardState(long currentUnixSeconds, out ExtractionRisingHazardState state)
        {
            state = default(ExtractionRisingHazardState);
            ExtractionRaidSession raid;
            if (!TryGetActiveRaidSnapshot(out raid))
            {
                return false;
            }

            ExtractionMapDefinition map;
            if (!config.TryGetMap(raid.MapId, out map) ||
                map == null ||
                !map.HazardEnabled)
            {
                return false;
            }

            long elapsedSeconds = ExtractionRaidPressureService.GetElapsedSeconds(raid, currentUnixSeconds);
            // Clamps elapsed time to fit an int. An elapsed value of 3,000,000,000 seconds becomes
            // 2,147,483,647.
            int elapsedSecondsInt = elapsedSeconds > int.MaxValue ? int.MaxValue : (int)elapsedSeconds;
            state = new ExtractionRisingHazardState(
                elapsedSecondsInt,
                raid.DurationSeconds,
                map.HazardStartY,
                map.HazardRiseRate,
                map.HazardDamagePerSecond);
            return true;
        }

        /// <summary>
        /// The return value says whether the check could run; shouldFail holds the answer. Hazard
        /// maps add HazardTimeoutGraceSeconds as grace, other maps add 0.
        /// </summary>
        public bool TryShouldFailActiveRaidForTimeout(long currentUnixSeconds, out bool shouldFail)
        {
            shouldFail = false;
            ExtractionRaidSession raid;
            if (!TryGetActiveRaid(out raid))
            {
                return false;
            }

            shouldFail = ExtractionRaidPressureService.ShouldFailForTimeout(
                raid,
                currentUnixSeconds,
                ResolveHazardTimeoutGraceSeconds(raid.MapId));
            return true;
        }

        /// <summary>
        /// Looks up the point on the active raid's map and returns its configured channel time.
        /// </summary>
        public bool TryGetActiveRaidExtractionPointChannelSeconds(string pointId, out int channelSeconds)
        {
            channelSeconds = 0;
            ExtractionRaidSession raid;
            if (!TryGetActiveRaid(out raid))
            {
                return false;
            }

            ExtractionPointDefinition point;
            if (!config.TryGetExtractionPoint(pointId, raid.MapId, out point))
            {
                return false;
            }

            channelSeconds = point.ChannelSeconds;
            return true;
        }

        /// <summary>
        /// The empty-ID check short-circuits before any raid lookup. On any false result, point
        /// stays null.
        /// </summary>
        public bool TryGetActiveRaidExtractionPointDefinition(string pointId, out ExtractionPointDefinition point)
        {
            point = null;
            ExtractionRaidSession raid;
            return !string.IsNullOrEmpty(pointId) &&
                TryGetActiveRaid(out raid) &&
                config.TryGetExtractionPoint(pointId, raid.MapId, out point);
        }

        /// <summary>
        /// Applies to a single point the same three checks, in the same order, as
        /// TryGetActiveRaidUsableExtractionPoints.
        /// </summary>
        public bool TryCanStartExtractionAtPoint(string pointId, long currentUnixSeconds, bool hasEmergencyOverride)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            ExtractionProfileSaveData profile = store.LoadProfile();
            ExtractionRaidSession raid = profile?.ActiveRaid;
            if (raid == null)
            {
                return false;
            }

            ExtractionPointDefinition point;
            if (!config.TryGetExtractionPoint(pointId, raid.MapId, out point))
            {
                return false;
            }

            return SatisfiesExtractionPointRequirements(profile, raid, point, hasEmergencyOverride) &&
                IsExtractionPointModeAvailable(raid, point, currentUnixSeconds, hasEmergencyOverride) &&
                ExtractionRaidPressureService.CanStartExtraction(raid, point, currentUnixSeconds, hasEmergencyOverride);
        }

        /// <summary>
        /// Readies an extraction point for use. The mutation is opened before the raid and point
        /// are checked, and any false return below exits without calling TryCommitProfile.
        /// </summary>
        public bool TryPrepareExtractionPoint(string pointId, long currentUnixSeconds)
        {
            ExtractionProfileMutation mutation;
            ExtractionProfileSaveData profile;
            if (!ExtractionFeatureSwitch.Enabled ||
                store == null ||
                config == null ||
                string.IsNullOrEmpty(pointId) ||
                !TryBeginProfileMutation(out mutation, out profile))
            {
                return false;
            }

            ExtractionRaidSession raid = profile?.ActiveRaid;
            ExtractionPointDefinition point;
            if (raid == null || !config.TryGetExtractionPoint(pointId, raid.MapId, out point) || point == null)
            {
                return false;
            }

            // Points in any mode other than Unlock need no preparation and succeed without a
            // commit.
            if (point.Mode != ExtractionPointMode.Unlock)
            {
                return true;
            }

            // A point that is already unlocked is not paid for again. The result is just whether
            // its window is open at this time.
            if (raid.HasExtractionPointOpened(pointId))
            {
                return ExtractionRaidMechanicsService.IsExtractionPointWindowOpen(raid, point, currentUnixSeconds);
            }

            // Consumes the required number of raid items of the required rarity, then opens the
            // point. If consumption succeeds but opening fails, the method still returns before
            // any commit.
            if (!TryConsumeRaidItemsByRarity(profile, point.RequiredItemQuantity, point.RequiredItemRarity) ||
                !ExtractionRaidMechanicsService.TryOpenExtractionPoint(raid, point, currentUnixSeconds))
            {
                return false;
            }

            SaveActiveRaidRuntimeState(profile, profile.ActiveRaidInventory);
            if (!TryCommitProfile(mutation))
            {
                return false;
            }

            // The in-memory inventory is replaced only after the commit succeeds, so it matches
            // what was persisted.
            CurrentInventory = profile.ActiveRaidInventory;
            return true;
        }

        /// <summary>
        /// The raid's current time is its start time plus the internal elapsed clock, truncated.
        /// Example: start 1000 with 12.7 s elapsed gives 1012. It is 0 when there is no store or no
        /// active raid.
        /// </summary>
        public long CurrentRaidUnixSeconds
        {
            get
            {
                if (store == null)
                {
                    return 0L;
                }

                ExtractionProfileSaveData profile = LoadProfileSnapshot();
                ExtractionRaidSession raid = profile?.ActiveRaid;
                if (raid == null)
                {
                    return 0L;
                }

                return raid.StartedAtUnixSeconds + (long)activeRaidElapsedSeconds;
            }
        }

        /// <summary>
        /// Adds frame time to the raid clock. Fractions build up in memory, and the profile is
        /// written only when the whole-second part changes.
        /// </summary>
        public void AdvanceRaidClock(float deltaSeconds)
        {
            if (deltaSeconds <= 0f ||
                store == null)
            {
                return;
            }

            ExtractionProfileLoadResult loaded;
            ExtractionProfileSaveData profile;
            // These checks run on a snapshot first, so no mutation is opened when the profile
            // cannot be committed or has no active raid.
            if (!TryLoadProfileSnapshot(out loaded, out profile) ||
                loaded == null ||
                !loaded.CanCommit ||
                profile?.ActiveRaid == null)
            {
                return;
            }

            float nextElapsedSeconds = activeRaidElapsedSeconds + deltaSeconds;
            int nextPersistedSecond = (int)nextElapsedSeconds;
            // Example: 4.6 elapsed, last persisted 4, delta 0.3 gives 4.9, which still truncates
            // to 4, so only memory changes. A delta of 0.5 gives 5.1, which truncates to 5, so the
            // write below happens.
            if (nextPersistedSecond == lastPersistedActiveRaidElapsedSecond)
            {
                activeRaidElapsedSeconds = nextElapsedSeconds;
                return;
            }

            ExtractionProfileMutation mutation;
            ExtractionProfileSaveData mutableProfile;
            if (!TryBeginProfileMutation(out mutation, out mutableProfile) ||
                mutableProfile?.ActiveRaid == null)
            {
                return;
            }

            mutableProfile.ActiveRaidElapsedSeconds = nextElapsedSeconds;
            // The current in-memory raid inventory is written along with the clock.
            mutableProfile.ActiveRaidInventory = CurrentInventory;
            if (!TryCommitProfile(mutation))
            {
                return;
            }

            // Both clock fields change only after a successful commit. If the commit fails they
            // keep their earlier values.
            activeRaidElapsedSeconds = nextElapsedSeconds;
            lastPersistedActiveRaidElapsedSecond = nextPersistedSecond;
        }

        /// <summary>
        /// Fails the active raid on timeout, judged by the internal raid clock rather than wall
        /// time. It returns true only when a failure was due and TryFailRaid succeeded.
        /// </summary>
        public bool TryFailActiveRaidForTimeout(string snapshotIdPrefix)
        {
            long currentUnixSeconds = CurrentRaidUnixSeconds;
            bool shouldFail;
            if (!TryShouldFailActiveRaidForTimeout(currentUnixSeconds, out shouldFail) ||
                !shouldFail)
            {
                return false;
            }

            string raidId;
            if (!TryGetActiveRaidId(out raidId))
            {
                return false;
            }

            // The snapshot ID is built from the raid ID and the caller's prefix.
            string effectiveSnapshotIdPrefix = ExtractionRaidOperationIds.CreateFailureSnapshotId(
                raidId,
                snapshotIdPrefix);

            ExtractionLostRunSnapshot lostRun;
            return TryFailRaid(effectiveSnapshotIdPrefix, out lostRun);
        }

        /// <summary>
        /// Advances the raid clock, then either evaluates phase rules or checks for timeout. In
        /// this method, raids with a rule snapshot only ever get rule evaluation and never fail on
        /// timeout. Other raids are failed once ShouldFailForTimeout holds.
        /// </summary>
        internal bool TryAdvanceClockAndFailForTimeout(float deltaSeconds, string snapshotIdPrefix)
        {
            if (!ExtractionFeatureSwitch.Enabled ||
                store == null)
            {
                return false;
            }

            ExtractionProfileLoadResult loaded;
            ExtractionProfileSaveData profile;
            if (!TryLoadProfileSnapshot(out loaded, out profile) ||
                loaded == null ||
                !loaded.CanCommit)
            {
                return false;
            }

            ExtractionRaidSession raid = profile?.ActiveRaid;
            if (raid == null)
            {
                return false;
            }

            // Same whole-second persistence as AdvanceRaidClock, except that a failed mutation or
            // commit returns false here. The in-memory clock still advances when no write is
            // needed.
            if (deltaSeconds > 0f)
            {
                float nextElapsedSeconds = activeRaidElapsedSeconds + deltaSeconds;
                int nextPersistedSecond = (int)nextElapsedSeconds;
                if (nextPersistedSecond != lastPersistedActiveRaidElapsedSecond)
                {
                    ExtractionProfileMutation mutation;
                    ExtractionProfileSaveData mutableProfile;
                    if (!TryBeginProfileMutation(out mutation, out mutableProfile) ||
                        mutableProfile?.ActiveRaid == null)
                    {
                        return false;
                    }

                    mutableProfile.ActiveRaidElapsedSeconds = nextElapsedSeconds;
                    mutableProfile.ActiveRaidInventory = CurrentInventory;
                    if (!TryCommitProfile(mutation))
                    {
                        return false;
                    }

                    lastPersistedActiveRaidElapsedSecond = nextPersistedSecond;
                }

                activeRaidElapsedSeconds = nextElapsedSeconds;
            }

            if (config == null)
            {
                return false;
            }

            // The start time comes from the snapshot raid loaded at the top, combined with the
            // clock as just advanced.
            long currentUnixSeconds = raid.StartedAtUnixSeconds + (long)activeRaidElapsedSeconds;
            if (raid.RuleSnapshot != null)
            {
                // Rules are evaluated at most once per raid second. The second is recorded only
                // when evaluation completed, so an evaluation that stopped early is retried on the
                // next call within the same second.
                if (lastEvaluatedRaidRuleUnixSecond != currentUnixSeconds)
                {
                    bool evaluationCompleted;
                    TryApplyActiveRaidPhaseRules(currentUnixSeconds, out evaluationCompleted);
                    if (evaluationCompleted)
                    {
                        lastEvaluatedRaidRuleUnixSecond = currentUnixSeconds;
                    }
                }

                return false;
            }

            // Grace comes from the map's hazard setting, the same way
            // TryShouldFailActiveRaidForTimeout gets it.
            int versionedHazardGraceSeconds = ResolveHazardTimeoutGraceSeconds(raid.MapId);
            if (!ExtractionRaidPressureService.ShouldFailForTimeout(raid, currentUnixSeconds, versionedHazardGraceSeconds))
            {
                return false;
            }

            string effectiveSnapshotIdPrefix = ExtractionRaidOperationIds.CreateFailureSnapshotId(
                raid.RaidId,
                snapshotIdPrefix);
            ExtractionLostRunSnapshot lostRun;
            return TryFailRaid(effectiveSnapshotIdPrefix, out lostRun);
        }

        /// <summary>
        /// Applies phase rules that are due at the given time. Due rules are found on a read-only
        /// snapshot first, so no mutation is opened when nothing is due. They are then looked up
        /// again on the mutable profile, and only that second list is applied. evaluationCompleted
        /// is true when nothing was due, when nothing applied, or after a successful commit. It
        /// stays false when an effect fails or the commit fails, so the caller retries.
        /// </summary>
        private bool TryApplyActiveRaidPhaseRules(long currentUnixSeconds, out bool evaluationCompleted)
        {
            evaluationCompleted = false;
            List<ExtractionRaidPhaseRuleDefinition> dueRules = new List<ExtractionRaidPhaseRuleDefinition>();
            ExtractionProfileLoadResult snapshot;
            ExtractionProfileSaveData snapshotProfile;
            if (!TryLoadProfileSnapshot(out snapshot, out snapshotProfile) ||
                snapshot == null ||
                !snapshot.CanCommit)
            {
                return false;
            }

            ExtractionRaidSession snapshotRaid = snapshotProfile?.ActiveRaid;
            if (snapshotRaid?.RuleSnapshot == null)
            {
                return false;
            }

            if (!ExtractionRaidMechanicsService.TryGetDuePhaseRules(snapshotRaid, currentUnixSeconds, dueRules))
            {
                evaluationCompleted = true;
                return false;
            }

            ExtractionProfileMutation mutation;
            ExtractionProfileSaveData profile;
            if (!TryBeginProfileMutation(out mutation, out profile))
            {
                return false;
            }

            ExtractionRaidSession raid = profile?.ActiveRaid;
            if (raid?.RuleSnapshot == null)
            {
                return false;
            }

            // Cleared so the snapshot's rules are not mixed into the list taken from the mutable
            // raid.
            dueRules.Clear();
            if (!ExtractionRaidMechanicsService.TryGetDuePhaseRules(raid, currentUnixSeconds, dueRules))
            {
                evaluationCompleted = true;
                return false;
            }

            List<ExtractionRaidEffectDefinition> appliedEffects = new List<ExtractionRaidEffectDefinition>();
            ExtractionRaidEffectDefinition effect = default(ExtractionRaidEffectDefinition);
            foreach (ExtractionRaidPhaseRuleDefinition rule in dueRules)
            {
                // If any due rule's effect is missing or cannot be written, the whole pass returns
                // before commit, even if earlier rules in the loop already changed the mutable
                // raid.
                if (!ExtractionRaidMechanicsService.TryGetSnapshotEffect(raid, rule.EffectId, out effect) ||
                    !TryApplyPersistentRaidEffect(raid, effect, currentUnixSeconds))
                {
                    return false;
                }

                // Only rules that TryCommitPhaseRule accepts have their effects passed on to the
                // runtime bridge below.
                if (ExtractionRaidMechanicsService.TryCommitPhaseRule(raid, rule))
                {
                    appliedEffects.Add(effect);
                }
            }

            if (appliedEffects.Count == 0)
            {
                evaluationCompleted = true;
                return false;
            }

            // The in-memory raid inventory is saved together with the rule changes.
            profile.ActiveRaidInventory = CurrentInventory;
            if (!TryCommitProfile(mutation))
            {
                return false;
            }

            evaluationCompleted = true;
            // Runtime effects are triggered only after the rule changes are persisted, in the
            // order the rules were applied.
            foreach (ExtractionRaidEffectDefinition appliedEffect in appliedEffects)
            {
                ExtractionRaidRuleEffectRuntimeBridge.TryApply(this, appliedEffect);
            }

            return true;
        }

        /// <summary>
        /// Writes an effect's persistent part onto the raid's content. Amount is rounded with
        /// Math.Round's default banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
        /// Reinforcement, Environment and Loot effects change nothing here and return true. Unknown
        /// effect types return false.
        /// </summary>
        private bool TryApplyPersistentRaidEffect(ExtractionRaidSession raid, ExtractionRaidEffectDefinition effect, long currentUnixSeconds)
        {
            if (raid == null || effect == null)
            {
                return false;
            }

            raid.EnsureInitialized();
            int amount = (int)Math.Round(effect.Amount);
            switch (effect.EffectType)
            {
                case ExtractionRaidEffectType.Reinforcement:
                case ExtractionRaidEffectType.Environment:
                case ExtractionRaidEffectType.Loot:
                    return true;
                case ExtractionRaidEffectType.Time:
                    // Time and Difficulty effects need a positive rounded amount. They add to
                    // deadline extension seconds and threat level delta respectively.
                    if (amount <= 0)
                    {
                        return false;
                    }

                    raid.Content.DeadlineExtensionSeconds += amount;
                    return true;
                case ExtractionRaidEffectType.Difficulty:
                    if (amount <= 0)
                    {
                        return false;
                    }

                    raid.Content.ThreatLevelDelta += amount;
                    return true;
                case ExtractionRaidEffectType.Access:
                    ExtractionPointDefinition point;
                    if (amount <= 0 || !config.TryGetExtractionPoint(effect.TargetId, raid.MapId, out point))
                    {
                        return false;
                    }

                    // The new open time starts from the point's configured OpenAtElapsedSeconds,
                    // not any earlier effective value, and is clamped at 0. Example: 120 with
                    // amount 30 gives 90, and a second 30 gives 90 again; an amount of 200 gives
                    // 0.
                    int adjustedOpenSecond = Math.Max(0, point.OpenAtElapsedSeconds - amount);
                    ExtractionPointRuntimeState pointRuntimeState;
                    // Updates the point's existing runtime state if it has one. Otherwise it adds
                    // a new state with the adjusted open time.
                    if (raid.TryGetExtractionPointRuntimeState(point.PointId, out pointRuntimeState))
                    {
                        pointRuntimeState.EffectiveOpenAtElapsedSeconds = adjustedOpenSecond;
                    }
                    else
                    {
                        raid.Content.ExtractionPointStates.Add(new ExtractionPointRuntimeState(point.PointId, adjustedOpenSecond, -1));
                    }
                    return true;
                case ExtractionRaidEffectType.Alert:
                    // Alert effects set a raid flag named by the effect's target ID.
                    raid.MarkRaidFlag(effect.TargetId);
                    return true;
                case ExtractionRaidEffectType.Reward:
                    // Reward effects unlock the target bonus container group once. An ID already
                    // in the list is not added twice.
                    if (!raid.Content.UnlockedBonusContainerGroupIds.Contains(effect.TargetId))
                    {
                        raid.Content.UnlockedBonusContainerGroupIds.Add(effect.TargetId);
                    }
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Timeout grace is HazardTimeoutGraceSeconds for a known map with hazard enabled, and 0
        /// otherwise, including when config is missing.
        /// </summary>
        private int ResolveHazardTimeoutGraceSeconds(string mapId)
        {
            if (config == null)
            {
                return 0;
            }

            ExtractionMapDefinition map;
            if (!config.TryGetMap(mapId, out map) ||
                map == null ||
                !map.HazardEnabled)
            {
                return 0;
            }

            return HazardTimeoutGraceSeconds;
        }

        /// <summary>
        /// Lists the active raid map's loot tables. results is cleared first.
        /// </summary>
        public bool TryGetActiveRaidLootTables(List<ExtractionLootTableDefinition> results)
        {
            if (results == null)
            {
                return false;
            }

            results.Clear();
            string mapId;
            if (!TryGetActiveRaidMapId(out mapId))
            {
                return false;
            }

            return config.TryGetMapLootTables(mapId, results);
        }

        /// <summary>
        /// Reports whether a container in the active raid's loot manifest is active. It returns
        /// false when the manifest or container cannot be found, rather than reporting inactive.
        /// </summary>
        public bool TryGetActiveRaidContainerSpawnState(string containerId, out bool active)
        {
            active = false;
            if (!ExtractionFeatureSwitch.Enabled ||
                store == null ||
                string.IsNullOrEmpty(containerId))
            {
                return false;
            }

            ExtractionProfileSaveData profile = LoadProfileSnapshot();
            ExtractionRaidLootManifest manifest = profile?.ActiveRaid?.Content?.LootManifest;
            ExtractionRaidContainerManifest container;
            if (manifest == null || !manifest.TryGetContainer(containerId, out container) || container == null)
            {
                return false;
            }

            active = container.Active;
            return true;
        }

        /// <summary>
        /// Summarizes a container's search for display: entry counts by state, overall progress,
        /// and whether it can be inspected now. Null entries are not counted.
        /// </summary>
        public bool TryGetRaidContainerSearchView(string containerId, out ExtractionContainerSearchView view)
        {
            view = null;
            ExtractionProfileSaveData profile;
            if (!ExtractionFeatureSwitch.Enabled ||
                store == null ||
                config == null ||
                string.IsNullOrEmpty(containerId))
            {
                return false;
            }

            profile = store.LoadProfile();
            ExtractionRaidLootManifest manifest = profile?.ActiveRaid?.Content?.LootManifest;
            ExtractionRaidContainerManifest container;
            if (manifest == null || !manifest.TryGetContainer(containerId, out container) || container == null)
            {
                return false;
            }

            int entryCount = 0;
            int hiddenEntries = 0;
            int extractableEntries = 0;
            int acquiredEntries = 0;
            ExtractionContainerLootEntry currentEntry = null;
            if (container.Entries != null)
            {
                foreach (ExtractionContainerLootEntry entry in container.Entries)
                {
                    if (entry == null)
                    {
                        continue;
                    }

                    entryCount++;
                    switch (entry.State)
                    {
                        case ExtractionContainerLootEntryState.Hidden:
                            hiddenEntries++;
                            // The current entry is the hidden entry whose RevealOrder matches the
                            // search state's CurrentRevealOrder. It drives the progress value
                            // below.
                            if (container.SearchState != null && entry.RevealOrder == container.SearchState.CurrentRevealOrder)
                            {
                                currentEntry = entry;
                            }
                            break;
                        case ExtractionContainerLootEntryState.Extractable:
                            extractableEntries++;
                            break;
                        case ExtractionContainerLootEntryState.Acquired:
                            acquiredEntries++;
                            break;
                    }
                }
            }

            // Progress is 1 when the search is completed. Otherwise it stays 0 unless there is a
            // current entry and a reveal time can be computed.
            bool completed = container.SearchState != null && container.SearchState.Completed;
            float progress = completed ? 1f : 0f;
            if (!completed && currentEntry != null && container.SearchState != null)
            {
                ExtractionLootProfileDefinition profile2 = null;
                // The manifest's loot profile is found by a linear scan, taking the first ID
                // match.
                foreach (ExtractionLootProfileDefinition candidate in config.LootProfiles)
                {
                    if (candidate?.LootProfileId == manifest.LootProfileId)
                    {
                        profile2 = candidate;
                        break;
                    }
                }

                // The character's search speed defaults to 1 and is clamped to the range 0.25 to
                // 4. A faster search shortens the required time.
                float multiplier = Math.Max(0.25f, Math.Min(4f, profile?.Character?.SearchSpeedMultiplier ?? 1f));
                // Required time is the rarity's base reveal seconds times the container's
                // multiplier, divided by search speed, with a floor of 0.25. Example: base 8,
                // container 1.5, speed 2 gives 6 s, so 3 s elapsed shows 0.5 progress.
                float requiredSeconds = profile2?.RevealTimes?.BaseRevealSeconds == null
                    ? 0f
                    : Math.Max(0.25f, profile2.RevealTimes.BaseRevealSeconds.Get(currentEntry.Rarity) * container.SearchTimeMultiplier / multiplier);
                if (requiredSeconds > 0f)
                {
                    progress = Math.Max(0f, Math.Min(1f, container.SearchState.CurrentEntryElapsedSeconds / requiredSeconds));
                }
            }

            // Inspection needs this container to be the manifest's active search, a search state
            // that exists and is not paused, and a search not yet completed. A null SearchState
            // makes the Paused comparison false.
            bool inspectAvailable = manifest.ActiveSearchContainerId == containerId
                && container.SearchState?.Paused == false
                && !completed;
            view = new ExtractionContainerSearchView(
                containerId,
                container.Opened,
                inspectAvailable,
                completed,
                entryCount,
                hiddenEntries,
                extractableEntries,
                acquiredEntries,
                progress);
            return true;
        }
    }
}
