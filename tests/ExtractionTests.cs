/*
 * These tests drive the extraction runtime through whole player journeys. Entering the base seeds
 * and saves a starter profile, a raid moves the packed loadout into raid grids, and an extract, a
 * death or a console command settles or clears it. Crafting, the merchant and the BloodSample
 * wallet pay from the stash. Most tests start from EnterBase, which resets the engine loop and the
 * static runtime context, turns the feature switch on and points the game data path at a new
 * temporary folder; others reset Ctx to a demo config instead. Gate records each room it is asked
 * for and switches the route through ExtractionRouteRuntime's private steps. Dispose turns the
 * shared static state off again after every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DALROVO.Extraction;
using UnityEngine;
using Xunit;
using Box = DALROVO.Extraction.ExtractionInventoryContainerType;
using Ctx = DALROVO.Extraction.ExtractionRuntimeContext;
using Slot = DALROVO.Extraction.ExtractionEquipmentSlotType;

namespace Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and calls Dispose after it, which keeps the static
    /// context, the switch and the quest adapter from carrying over between tests.
    /// </summary>
    public class ExtractionTests : IDisposable
    {
        /// <summary>
        /// These are instance ids the starter profile seeds; tests look these items up by id in
        /// grids and in the ownership ledger. The spear starts equipped in the weapon-primary slot,
        /// since unequipping that slot at the base puts the spear in the stash.
        /// </summary>
        private const string Spear = "starter-relief-weapon-instance-v1", Scrap = "starter-profile-scrap", Medkit = "starter-profile-medkit", Card = "starter-profile-equipped-card";

        /// <summary>Enters rooms the way the scene manager does: it switches the extraction route.</summary>
        private sealed class Gate : IExtractionRoomGateway
        {
            /// <summary>
            /// Room names in the order they were asked for, recorded even when the route switch
            /// refuses; tests read the single or the last one.
            /// </summary>
            public readonly List<string> Rooms = new List<string>();
            public bool TryEnterExtractionBase(ExtractionRoomRoute route) => Enter(route, "TryEnterExtractionBase");
            public bool TryEnterExtractionRaid(ExtractionRoomRoute route) => Enter(route, "TryEnterExtractionRaid");

            private bool Enter(ExtractionRoomRoute route, string step)
            {
                Rooms.Add(route.RoomName);
                // Calls the private static, parameterless ExtractionRouteRuntime method that
                // shares the interface method's name and returns its result as the gateway's
                // answer; the route itself only supplies the recorded room name.
                return (bool)typeof(ExtractionRouteRuntime).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
        }

        /// <summary>
        /// Restores the main route and the switch, and lets go of the quest adapter a raid's end
        /// subscribed (a later boot empties the hub but not the adapter's flag).
        /// </summary>
        public void Dispose()
        {
            Ctx.ClearForTests();
            ExtractionFeatureSwitch.SetEnabled(false);
            // The adapter type is found by name in the assembly that holds Player, and its static
            // Dispose is invoked with a null target.
            typeof(DALROVO.Player).Assembly.GetType("DALROVO.POBObjectiveQuestAdapter").GetMethod("Dispose").Invoke(null, null);
        }

        private static ExtractionRuntimeService EnterBase(Gate gate)
        {
            // Order matters: the loop and context are cleared before the switch is turned on, and
            // the switch must be on before base entry, since with it off the facade refuses to
            // enter the base.
            EngineLoop.Reset();
            Ctx.ClearForTests();
            ExtractionFeatureSwitch.SetEnabled(true);
            // Each call makes a fresh, empty temporary folder the game data path, so a profile
            // saved by an earlier test is not found and the starter profile is seeded again.
            Environment.SetEnvironmentVariable("GAME_DATA_PATH", Directory.CreateTempSubdirectory().FullName);
            Assert.True(ExtractionFacadeProvider.CreateEnabledFacade(gate, "ExtractionBaseRoom").TryEnterExtractionBase());
            // The base entry leaves the live service on the context, and the helper returns that
            // service.
            return Ctx.Service;
        }

        /// <summary>
        /// Single throws unless the ledger holds exactly one entry for the id, so a missing or
        /// duplicated ownership entry fails the calling test.
        /// </summary>
        private static ExtractionOwnershipEntry Owner(ExtractionRuntimeService service, string id) =>
            service.Profile.Ownership.Entries.Single(e => e.ItemInstanceId == id);

        /// <summary>
        /// Only whether a placement exists matters here; its position is discarded.
        /// </summary>
        private static bool InGrid(ExtractionItemGrid grid, string id) => grid.TryGetPlacement(id, out _);

        /// <summary>Packs scrap to carry and the medkit to the secure container; starts the starter raid.</summary>
        private static ExtractionRaidSession StartRaid(ExtractionRuntimeService service, Gate gate)
        {
            Assert.True(service.TryMoveBaseStoredItem(Scrap, Box.Carry, out _));
            Assert.True(service.TryMoveBaseStoredItem(Medkit, Box.SecureContainer, out _));
            // The start time 1000 becomes part of the raid id (starter-map-1000), and the gate is
            // asked for the raid room.
            Assert.True(service.TryStartRaidForMapAndEnter("starter-map", gate, 1000, out var session));
            return session;
        }

        [Fact]
        public void EnteringTheBaseSeedsTheStarterProfileOnceAndHandsTheRoomToTheGateway()
        {
            var gate = new Gate();
            var service = EnterBase(gate);
            // Single also checks that exactly one room was entered; the tuple compares the room
            // name and the route state in one assertion.
            Assert.Equal(("ExtractionBaseRoom", ExtractionRouteState.ExtractionBase), (gate.Rooms.Single(), ExtractionRouteRuntime.Current));
            Assert.True(ExtractionFacadeProvider.GetFacade().TryGetBaseStatus(out var status));
            // The starter seed is 12 stash items, one item held for recovery and no raid.
            Assert.Equal((12, 1, false), (status.StashItemCount, status.RecoveryHoldingItemCount, status.HasActiveRaid));

            // The profile is on disk: a later start loads it and seeds nothing again.
            Assert.True(service.TryMoveBaseStoredItem(Scrap, Box.Carry, out _));
            // Clearing the context without calling EnterBase keeps the same game data path, so
            // this is a later start that finds the saved profile.
            Ctx.ClearForTests();
            ExtractionFeatureSwitch.SetEnabled(true);
            Assert.True(Ctx.InitializeForPlayer());
            var profile = Ctx.Service.Profile;
            // The ledger has 14 entries: the 12 stash items, the one recovery item and the
            // equipped spear. The scrap is still in the carry grid, so the earlier move was saved
            // and no second seed ran.
            Assert.True(profile.Items.Entries.Count == 14 && InGrid(profile.CarryGrid, Scrap));

            ExtractionFeatureSwitch.SetEnabled(false);
            // With the switch off, the facade refuses base entry even though a profile exists.
            Assert.False(ExtractionFacadeProvider.GetFacade().TryEnterExtractionBase());
        }

        [Fact]
        public void ARaidTakesTheLoadoutAlongAndAnExtractBringsItAllHome()
        {
            var gate = new Gate();
            var service = EnterBase(gate);
            // Equipping the card in card-1 before the raid gives the base two equipment slots, the
            // spear's and the card's; op-card is this transaction's operation id.
            Assert.True(service.TryEquipItem(Card, "card-1", Slot.Card, "op-card", out _, out _));
            var session = StartRaid(service, gate);
            // The raid id is the map id joined to the start time, and the gate's last room is the
            // raid room.
            Assert.Equal(("starter-map-1000", "ExtractionRaidRoom"), (session.RaidId, gate.Rooms.Last()));
            var profile = service.Profile;
            Assert.True(InGrid(profile.ActiveRaidInventory.RaidBackpack, Scrap) && InGrid(profile.ActiveRaidInventory.SecureContainer, Medkit));
            Assert.False(InGrid(profile.CarryGrid, Scrap) || InGrid(profile.SecureContainer, Medkit));
            // Starting the raid moves both equipped items from the base slots (now 0) into the
            // raid's equipment (2), and the card's ownership entry is relabelled raid-equipment.
            Assert.Equal((0, 2), (profile.Equipment.Slots.Count, profile.ActiveRaidInventory.Equipment.Slots.Count));
            Assert.Equal("raid-equipment", Owner(service, Card).LocationSubtype);
            // A second start for the same map fails while this raid is active.
            Assert.False(service.TryStartRaidForMapAndEnter("starter-map", gate, 1001, out _));

            // With the channel started at 1010, finishing at 1012 is refused and finishing at 1015
            // is accepted, so the required channel time is more than two and at most five units.
            Assert.True(service.TryCanStartExtractionAtPoint("starter-exit", 1010, false));
            Assert.False(service.TryCompleteExtractionChannel("starter-exit", 1010, 1012, false));
            Assert.True(service.TryCompleteExtractionChannel("starter-exit", 1010, 1015, false));
            profile = service.Profile;
            // A successful extract ends the raid and sends both the carried scrap and the secured
            // medkit to the stash, not back to the grids they were packed from.
            Assert.True(profile.ActiveRaid == null && InGrid(profile.Stash, Scrap) && InGrid(profile.Stash, Medkit));
            // The equipment returns to the base slots, and the spear's ledger entry goes back to
            // the base-equipment container and subtype.
            Assert.Equal(2, profile.Equipment.Slots.Count);
            Assert.Equal((Box.BaseEquipment, "base-equipment"), (Owner(service, Spear).Container, Owner(service, Spear).LocationSubtype));
            // The last raid's settlement report records success.
            Assert.True(service.TryGetLastRaidSettlementReport(out var report) && report.Success);
        }

        [Fact]
        public void ARaidFailureLeavesTheBackpackOnACorpseAndTheSecureContainerKeepsItsItems()
        {
            var gate = new Gate();
            var service = EnterBase(gate);
            var cloth = "starter-profile-cloth";
            // The cloth is packed to carry so it enters the raid backpack; mid-raid it is moved
            // into the raid secure container.
            Assert.True(service.TryMoveBaseStoredItem(cloth, Box.Carry, out _));
            StartRaid(service, gate);
            Assert.True(service.TryMoveRaidCarriedItem(cloth, Box.RaidSecureContainer, out _));
            // Failing the raid returns what was lost; only backpack items count, so the scrap
            // alone is listed.
            Assert.True(service.TryFailRaid("death-1", out var lost));
            var profile = service.Profile;
            Assert.Equal(new[] { Scrap }, lost.LostItemInstanceIds);
            // The scrap is now owned by the corpse loot container and recorded for recovery. The
            // cloth, moved into the secure container during the raid, lands in the base secure
            // container next to the medkit.
            Assert.Equal((Box.CorpseLoot, Box.SecureContainer), (Owner(service, Scrap).Container, Owner(service, cloth).Container));
            Assert.Contains(profile.Recovery.Entries, e => e.ItemInstanceId == Scrap);
            Assert.True(InGrid(profile.SecureContainer, Medkit) && InGrid(profile.SecureContainer, cloth) && !InGrid(profile.CarryGrid, Scrap));
            // The failure is reported as unsuccessful and ends the raid.
            Assert.True(service.TryGetLastRaidSettlementReport(out var report) && !report.Success && profile.ActiveRaid == null);

            // On the hardcore tier the secure container protects nothing.
            Assert.True(gate.TryEnterExtractionBase(ExtractionRoomRoute.CreateBaseRoute("ExtractionBaseRoom")));
            Assert.True(service.TrySetCorpseLossTier(ExtractionCorpseLossTier.Hardcore));
            Assert.True(service.TryStartRaidForMapAndEnter("starter-map", gate, 2000, out _));
            // On Hardcore the medkit, still in the secure container, goes into the raid with it
            // and is among the lost items.
            Assert.True(service.TryFailRaid("death-2", out lost));
            Assert.True(lost.LostItemInstanceIds.Contains(Medkit) && !InGrid(service.Profile.SecureContainer, Medkit));
        }

        [Fact]
        public void UnequipPutsTheItemInTheStashOrRaidBackpackAndEquipChecksTheSlot()
        {
            var gate = new Gate();
            var service = EnterBase(gate);
            // At the base an unequipped weapon goes to the stash; op-0 is the operation id.
            Assert.True(service.TryUnequipItem("weapon-primary", "op-0", out _, out _));
            Assert.True(InGrid(service.Profile.Stash, Spear) && Owner(service, Spear).Container == Box.Stash);
            // Re-equipping takes the spear back out of the stash.
            Assert.True(service.TryEquipItem(Spear, "weapon-primary", Slot.PrimaryWeapon, "op-00", out _, out _));
            Assert.False(InGrid(service.Profile.Stash, Spear));
            StartRaid(service, gate);
            // In a raid the same unequip puts the spear in the raid backpack and reports
            // Committed.
            Assert.True(service.TryUnequipItem("weapon-primary", "op-1", out var weapon, out var result));
            Assert.Equal((Spear, ExtractionEquipmentTransactionResult.Committed, Box.RaidBackpack), (weapon, result, Owner(service, Spear).Container));
            Assert.True(InGrid(service.Profile.ActiveRaidInventory.RaidBackpack, Spear));
            // Repeating op-1 does not unequip twice: it succeeds with Replay, the result recorded
            // for that operation id.
            Assert.True(service.TryUnequipItem("weapon-primary", "op-1", out _, out result));
            Assert.Equal(ExtractionEquipmentTransactionResult.Replay, result);
            // A new operation on the now-empty slot fails.
            Assert.False(service.TryUnequipItem("weapon-primary", "op-2", out _, out _));

            // The spear is refused in a Card slot, because the slot type must suit the item.
            Assert.False(service.TryEquipItem(Spear, "card-1", Slot.Card, "op-3", out _, out _));
            Assert.True(service.TryEquipItem(Spear, "weapon-primary", Slot.PrimaryWeapon, "op-4", out _, out _));
            // Re-equipped during the raid, the spear's entry carries the raid-equipment subtype
            // and the slot id.
            Assert.Equal(("raid-equipment", "weapon-primary"), (Owner(service, Spear).LocationSubtype, Owner(service, Spear).LocationId));
            Assert.False(InGrid(service.Profile.ActiveRaidInventory.RaidBackpack, Spear));

            // The re-equipped spear still counts as raid equipment at settlement.
            Assert.True(service.TryCompleteExtractionChannel("starter-exit", 1010, 1015, false));
            // After the extract the base holds exactly one equipment slot, the spear's, since no
            // card was equipped in this test.
            Assert.Equal(Spear, service.Profile.Equipment.Slots.Single().ItemInstanceId);
        }

        /// <summary>The demo raid lends its map's starter weapon to the player and takes it back at the raid's end.</summary>
        [Fact]
        public void AReclaimTakesTheLentStarterWeaponBackAndPutsNoneInTheRaidBackpack()
        {
            EngineLoop.Reset();
            Ctx.ClearForTests();
            // The demo config replaces the starter one, and the raid here starts on its demo-map.
            Ctx.ResetToDemo();
            ExtractionFeatureSwitch.SetEnabled(true);
            var service = Ctx.Service;
            // The service's private config field is read by reflection to register W_LENT as an
            // item definition and to make it demo-map's starter weapon.
            var config = (ExtractionPlayableConfig)typeof(ExtractionRuntimeService).GetField("config", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            config.ItemDefinitions.Add(new ExtractionItemDefinition("W_LENT", 1, 2, true, 1));
            Assert.True(config.TryGetMap("demo-map", out var map));
            map.StarterWeaponDefinitionId = "W_LENT";
            // W_LENT is also registered as a runtime weapon; the returned handle is disposed in
            // finally.
            var weapons = DALROVO.WeaponDataProvider.RegisterRuntimeWeapons("lent", new[] { WeaponShopTests.Weapon("W_LENT") });
            var root = new GameObject("Player");
            // The root stays inactive while Core, Stats and PlayerInventory are added, so they all
            // wake together when it is activated.
            root.SetActive(false);
            var body = new GameObject("Core");
            body.transform.SetParent(root.transform);
            new GameObject("Sprite").AddComponent<SpriteRenderer>().transform.SetParent(body.transform);
            var core = body.AddComponent<DALROVO.CoreSystem.Core>();
            // Stats gets a fresh StatsData as its baseData before it wakes.
            EntityTests.Set(body.AddComponent<DALROVO.CoreSystem.Stats>(), ("baseData", ScriptableObject.CreateInstance<DALROVO.CoreSystem.StatsSystem.StatsData>()));
            var held = body.AddComponent<DALROVO.CoreSystem.PlayerInventory>();
            root.SetActive(true);
            var bridge = typeof(ExtractionWeaponLoadoutBridge);
            // The bridge's private static resolver is pointed at this core, so granting and
            // reclaiming act on this test's inventory; ClearForTests undoes it in finally.
            bridge.GetField("ResolveCoreForTests", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, (Func<DALROVO.CoreSystem.Core>)(() => core));
            try
            {
                Assert.True(service.TryStartUnlockedRaid("demo-map", "demo-raid", 1, 1000, out _));
                // Granting the starter weapon fills the primary slot with W_LENT.
                Assert.True(ExtractionWeaponLoadoutBridge.TryGrantRaidStarterWeapon(service));
                Assert.Equal("W_LENT", held.WeaponInventory.CurrentStatus[DALROVO.WeaponType.Primary].WeaponId);
                ExtractionWeaponLoadoutBridge.TryReclaimGrantedWeapon();
                // Reclaiming empties the primary slot, and the profile never gains a W_LENT item,
                // so nothing is left for the raid backpack.
                Assert.False(held.WeaponInventory.CurrentStatus.ContainsKey(DALROVO.WeaponType.Primary));
                Assert.DoesNotContain(service.Profile.Items.Entries, i => i.DefinitionId == "W_LENT");
            }
            finally
            {
                bridge.GetMethod("ClearForTests", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                weapons.Dispose();
            }
        }

        [Fact]
        public void ItemsMoveOnlyFromWhereTheLedgerHasThemAndOnlyWhereThereIsRoom()
        {
            var gate = new Gate();
            var service = EnterBase(gate);
            // The 2x2 secure container takes four small items and no fifth; the panels show it
            // under their names for it at the base and in the raid.
            var small = new[] { "cloth", "chemicals", "herbal-extract", "bandage", "medkit" }.Select(s => "starter-profile-" + s).ToArray();
            // The four named small items fill the 2x2 grid one cell each; the fifth, the medkit,
            // finds no room and its move fails.
            Assert.Equal(new[] { true, true, true, true, false }, small.Select(id => service.TryMoveBaseStoredItem(id, Box.BaseSecureContainer, out _)));
            Assert.True(service.TryGetItemGridView(Box.BaseSecureContainer, out var view) && view.Placements.Count == 4);

            // The raid starts without packing, so the scrap is still in the stash.
            Assert.True(service.TryStartRaidForMapAndEnter("starter-map", gate, 1000, out _));
            // The same four placements appear under the raid's name for the container.
            Assert.True(service.TryGetItemGridView(Box.RaidSecureContainer, out view) && view.Placements.Count == 4);
            // Base storage moves are refused while a raid is active.
            Assert.False(service.TryMoveBaseStoredItem(Scrap, Box.Carry, out _));
            Assert.True(service.TryUnequipItem("weapon-primary", "op-1", out _, out _));
            // The unequipped spear lands in the raid backpack but cannot go into the full raid
            // secure container.
            Assert.False(service.TryMoveRaidCarriedItem(Spear, Box.RaidSecureContainer, out _));
            // An item in the raid secure container can move out to the backpack, and it leaves the
            // container.
            Assert.True(service.TryMoveRaidCarriedItem(small[0], Box.RaidBackpack, out _));
            Assert.True(InGrid(service.Profile.ActiveRaidInventory.RaidBackpack, small[0]) && !InGrid(service.Profile.ActiveRaidInventory.SecureContainer, small[0]));
        }

        [Fact]
        public void ARearrangeSwapsWithTheOneItemUnderTheFootprintAsThePreviewSays()
        {
            var service = EnterBase(new Gate());
            var bandage = "starter-profile-bandage";   // 1x1 at (0, 1), beside the 1x2 medkit at (1, 1)
            // Moving the bandage to (0, 2) first puts it under the medkit's lower cell when the
            // medkit is previewed at (0, 1).
            Assert.True(service.TryRearrangeStashItem(bandage, 0, 2, false));
            // At (0, 1) the medkit's top cell is empty and its lower one holds the bandage.
            Assert.True(service.TryPreviewStashPlacement(Medkit, 0, 1, false, out var canPlace) && canPlace);
            Assert.True(service.TryRearrangeStashItem(Medkit, 0, 1, false));
            // With one item under the footprint the rearrange swaps them: the medkit takes (0, 1)
            // and (0, 2), and the bandage moves to the medkit's old origin (1, 1).
            Assert.True(service.Profile.Stash.TryGetPlacement(bandage, out var swapped) && (swapped.X, swapped.Y) == (1, 1));
        }

        [Fact]
        public void TheShippedAuthoringConfigBuildsThePlayableConfig()
        {
            // The shipped config is read from the test output folder at the bundle's relative
            // path.
            var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, DALROVOExtractionConfigBundle.ShippedRelativePath));
            // On failure the adapter's issue text becomes the assertion message.
            Assert.True(ExtractionAuthoringConfigAdapter.TryCreateConfig(json, out var config, out var issue), issue);
            Assert.True(config.TryGetMap("starter-map", out _) && config.TryGetItemDefinition("starter-relief-spear", out _));
            // A document with no maps is refused: the config comes back null and an issue is
            // reported.
            Assert.False(ExtractionAuthoringConfigAdapter.TryCreateConfig("{\"maps\": []}", out config, out issue));
            Assert.True(config == null && issue != null);
        }

        [Fact]
        public void AScenePointSnapshotKeepsTheConsumeFlagOfARequiredItemExit()
        {
            var config = Ctx.CreateStarterConfig();
            var snapshot = new ExtractionScenePointSnapshot();
            snapshot.ExtractionPoints.Add(new ExtractionPointDefinition("key-exit", "starter-map", 3, true, 0, false, false)
                { Mode = ExtractionPointMode.RequiredItem, RequiredItemDefinitionId = "starter-scrap", RequiredItemQuantity = 1, ConsumeRequiredItemOnExtraction = true });
            Assert.True(snapshot.TryApplyTo(config, out var issue), issue);
            // After applying, the config holds exactly one extraction point, and it keeps the
            // consume flag set in the initializer.
            Assert.True(config.ExtractionPoints.Single().ConsumeRequiredItemOnExtraction);
        }

        [Fact]
        public void TheRisingHazardClimbsWithTheRaidClock()
        {
            var gate = new Gate();
            // EnterBase sets up the route and the data folder; the service is then reinitialized
            // with the edited config and no profile store argument.
            EnterBase(gate);
            var config = Ctx.CreateStarterConfig();
            config.TryGetMap("starter-map", out var map);
            (map.HazardEnabled, map.HazardStartY, map.HazardRiseRate, map.HazardDamagePerSecond) = (true, -4f, 0.5f, 1f);
            Assert.True(Ctx.InitializeForPlayer(null, config));
            // The hazard exists before the raid starts.
            var hazard = new GameObject("Hazard").AddComponent<ExtractionRisingHazard>();
            Assert.True(Ctx.Service.TryStartRaidForMapAndEnter("starter-map", gate, 1000, out _));
            // After 10 seconds the height is the start of -4 plus a rise of 0.5 times 10, which
            // gives 1. The hazard's transform y follows that height after one tick.
            Ctx.Service.AdvanceRaidClock(10f);
            EngineLoop.Tick();
            Assert.Equal((1f, 1f), (hazard.CurrentHeight, hazard.transform.position.y));
        }

        [Fact]
        public void CraftingAndTheMerchantPayFromTheStash()
        {
            EngineLoop.Reset();
            Ctx.ClearForTests();
            Ctx.ResetToEconomyDemo();
            ExtractionFeatureSwitch.SetEnabled(true);
            var service = Ctx.Service;
            // Sums the quantity over all stacks of a definition.
            int Count(string definition) => service.Profile.Items.Entries.Where(i => i.DefinitionId == definition).Sum(i => i.Quantity);
            var bag = new List<Box> { Box.MainBag };
            Assert.True(service.TryCraftRecipeAutoPlace("medkit-recipe", bag, Box.MainBag, out var medkit));
            // The crafted medkit is placed in the stash, and scrap and cloth drop to 3 and 2.
            Assert.True(InGrid(service.Profile.Stash, medkit) && (Count("scrap"), Count("cloth")) == (3, 2));
            Assert.True(service.TryPurchaseMerchantOfferAutoPlace("ammo-offer", out _));
            // The ammo offer spends every token and yields 5 ammo, so a second purchase fails.
            Assert.Equal((0, 5), (Count("token"), Count("ammo")));
            Assert.False(service.TryPurchaseMerchantOfferAutoPlace("ammo-offer", out _));
            Assert.True(service.TryCraftRecipeAutoPlace("medkit-recipe", bag, Box.MainBag, out _));
            Assert.False(service.TryCraftRecipeAutoPlace("medkit-recipe", bag, Box.MainBag, out _));
            // A second medkit leaves 1 scrap and 1 cloth, so each craft takes 2 scrap and 1 cloth;
            // the third craft, with only 1 scrap left, is refused.
            Assert.Equal((1, 1), (Count("scrap"), Count("cloth")));
        }

        /// <summary>The BloodSample wallet is kept in the save slot, so this runs on a fresh data folder.</summary>
        [Fact]
        public void TheShippedBaseSellsCraftsAndGrowsTheStarterWeaponFromItsStores() => SaveTests.InFreshDataFolder(_ =>
        {
            var service = EnterBase(new Gate());
            int Count(string definition) => service.Profile.Items.Entries.Where(i => i.DefinitionId == definition).Sum(i => i.Quantity);
            int Balance() => service.TryGetBloodSampleBalance(out var balance) ? balance : -1;
            Assert.True(service.TryGetFacilityLevel(ExtractionFacilityType.MerchantHall, out var merchant) && merchant > 0);
            // 10 BloodSample are credited straight to the wallet, outside the service.
            Assert.True(new ExtractionBloodSampleWallet().TryCredit(new SharedMetaWalletTransactionRequest("fund", "BloodSample", 10, "fund")).IsApplied);
            Assert.True(service.TryPurchaseMerchantOfferAutoPlace("bandage-offer", out _));
            Assert.False(service.TryPurchaseMerchantOfferAutoPlace("bandage-offer", out _));
            // One bandage offer costs 6: the balance goes from 10 to 4, which is too little for a
            // second, and the bandage stock goes to 3.
            Assert.Equal((4, 3), (Balance(), Count("starter-bandage")));
            var views = new List<ExtractionCraftingRecipeView>();
            // With the no-op meta provider, every recipe view still meets its crafting level.
            Assert.True(service.TryGetAllCraftingRecipeViews(new ExtractionNoOpMetaProgressProvider(), views) && views.All(v => v.MeetsCraftingLevel));
            Assert.True(service.TryCraftRecipeAutoPlace("bandage-recipe", new List<Box> { Box.MainBag }, Box.MainBag, out _));
            // After crafting, 2 cloth remain and the bandages rise to 4.
            Assert.Equal((2, 4), (Count("starter-cloth"), Count("starter-bandage")));
            // The ancient relic sells for 60 BloodSample.
            Assert.True(service.TrySellItemForBloodSample("starter-profile-ancient-relic", out var sold) && sold == 60);
            // After enhancing, 2 scrap remain and the spear is at level 1; the result's text
            // serves as the failure message.
            Assert.True(service.TryEnhanceWeapon(Spear, "grow-1", out var grown), grown.ToString());
            Assert.Equal((2, 1), (Count("starter-scrap"), service.Profile.Items.Entries.Single(i => i.InstanceId == Spear).EnhancementLevel));
        });

        [Fact]
        public void MetaRewardsCreditOnlyScrapToThePlayer()
        {
            EngineLoop.Reset();
            var root = new GameObject("Player");
            root.SetActive(false);
            // The root is tagged Player and kept inactive until both Core and Player have been
            // added.
            root.tag = "Player";
            var core = new GameObject("Core");
            core.transform.SetParent(root.transform);
            new GameObject("Sprite").AddComponent<SpriteRenderer>().transform.SetParent(core.transform);
            core.AddComponent<DALROVO.CoreSystem.Core>();
            var player = root.AddComponent<DALROVO.Player>();
            root.SetActive(true);
            var credited = new List<string>();
            // Each credit event records its entries as "Type=amount".
            Action<Dictionary<ResourceType, int>> credit = d => credited.AddRange(d.Select(kv => $"{kv.Key}={kv.Value}"));
            DALROVO.IncreaseResourceEvent.Register(player.Core, credit);
            var applier = new ExtractionMetaRewardEventApplier();
            bool Apply(params (string id, int quantity)[] grants) =>
                applier.TryApplyRewards(grants.Select(g => new ExtractionRewardGrant(g.id, g.quantity)).ToList(), out _);
            try
            {
                // The two Scrap grants are credited as a single entry of 8.
                Assert.True(Apply(("Scrap", 5), ("Scrap", 3)));
                // A batch with any non-Scrap grant is refused whole, so its 5 scrap are not
                // credited; a zero quantity is refused too.
                Assert.False(Apply(("Scrap", 5), ("Coin", 3)));
                Assert.False(Apply(("Gold", 1)));
                Assert.False(Apply(("Scrap", 0)));
                // Only the first batch reached the player.
                Assert.Equal(new[] { "Scrap=8" }, credited);
            }
            finally
            {
                // Unregistering in finally keeps the handler from outliving the test.
                DALROVO.IncreaseResourceEvent.Unregister(player.Core, credit);
            }
        }

        [Fact]
        public void TheConsoleCommandGrantsReportsAndClearsThePlayerProfile()
        {
            EngineLoop.Reset();
            // The console command table is built so that Execute can find the commands.
            QFSW.QC.QuantumConsoleProcessor.GenerateCommandTable();
            Ctx.ClearForTests();
            ExtractionFeatureSwitch.SetEnabled(false);
            string Run(string line)
            {
                // Run captures what a command writes to Console.Out and restores the previous
                // writer even if the command throws.
                var (output, previous) = (new StringWriter(), Console.Out);
                Console.SetOut(output);
                try { Start.Program.Execute(line); } finally { Console.SetOut(previous); }
                return output.ToString().Trim();
            }

            // With the switch off and the context cleared, the command reports that the runtime
            // isn't initialized.
            Assert.Equal("Extraction is not initialized. Run pob-extraction first.", Run("pob-extraction give"));
            ExtractionFeatureSwitch.SetEnabled(true);
            // An in-memory store keeps this profile off disk; it starts from the starter seed.
            Assert.True(Ctx.InitializeForPlayer(new ExtractionInMemoryProfileStore()));
            // The \w+ part matches whatever container name the grant reports, and the three scrap
            // form one stack.
            Assert.Matches(@"^Granted starter-scrap x3 to Extraction \w+ \(1 stack\(s\)\)\.$", Run("pob-extraction give starter-scrap 3"));
            Assert.StartsWith("Item id 'nope' is not registered", Run("pob-extraction give nope"));
            // Quantities outside 1 to 999 are refused.
            Assert.Equal("Grant quantity must be between 1 and 999.", Run("pob-extraction give starter-scrap 0"));
            Assert.Contains("stash=12 secure=0 recovery=1 activeRaid=none", Run("pob-extraction status"));
            // The count of 15 is the 14 seeded ledger items plus the granted scrap stack.
            Assert.Equal("Cleared 15 Extraction item(s) from the player profile.", Run("pob-extraction clear"));
        }
    }
}
