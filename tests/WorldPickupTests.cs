/*
 * Exercises the shop pickups and the effect pool against a scene built from bare GameObjects,
 * driven by EngineLoop ticks and timed runs. InRoom prepares a shared world: a fresh data path, a
 * reset loop, the pickup, prefab, text and effects configs, the assets and effect managers, and a
 * buyer with stats and an inventory. It passes the buyer's Core and its live resource dictionary
 * to each test, then clears the run mode and four config singletons. Each test writes private
 * fields on a pickup while its object is inactive, activates it, interacts through the buyer, and
 * checks coins, spawned clones and the pickup's collider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DALROVO;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Item;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Tests.WorldBlueprintTests;

namespace Tests
{
    public class WorldPickupTests
    {
        /// <summary>
        /// Sets a non-public instance field declared on T by reflection. The type argument picks
        /// the class searched, so Field&lt;POBPickup&gt;(pickup, ...) reaches a private field
        /// declared on the base class; GetField on the derived type would not return it with these
        /// flags. A misspelled name fails on the null FieldInfo.
        /// </summary>
        private static void Field<T>(T target, string name, object value) =>
            typeof(T).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        // The price canvas and the prompt (hold bar, description) that the pickup config gives each pickup.
        internal static void PickupCanvases()
        {
            var price = new GameObject("Price").AddComponent<Canvas>();
            new GameObject("Text").AddComponent<TextMeshProUGUI>().transform.SetParent(price.transform);
            // The prompt is a CanvasGroup. Its Hold image carries an Icon and a Bar image, and the
            // Des text sits under a separate Layout child.
            var prompt = new GameObject("Prompt").AddComponent<CanvasGroup>();
            var image = new GameObject("Hold").AddComponent<Image>();
            image.transform.SetParent(prompt.transform);
            new GameObject("Icon").transform.SetParent(image.transform);
            new GameObject("Bar").AddComponent<Image>().transform.SetParent(image.transform);
            var layout = new GameObject("Layout");
            layout.transform.SetParent(prompt.transform);
            new GameObject("Des").AddComponent<TextMeshProUGUI>().transform.SetParent(layout.transform);
            // Set returns its target, which lets the two field writes chain before
            // InitializeCurrent makes this instance the current PickupConfig.
            Set(Set(ScriptableObject.CreateInstance<PickupConfig>(), "PriceCanvas", price), "ProgressUI", prompt).InitializeCurrent();
        }

        // A room with the pool manager, the configs pickups build their price and prompt canvases from, the effects a
        // refused purchase plays, and a buyer.
        private static void InRoom(Action<Core, Dictionary<ResourceType, int>> test)
        {
            // A new GUID-named folder under the temp path gives every room its own game data
            // location, so nothing one test saves is found by the next.
            Environment.SetEnvironmentVariable("GAME_DATA_PATH", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tworld-" + Guid.NewGuid().ToString("N")));
            EngineLoop.Reset();
            PickupCanvases();
            Set(ScriptableObject.CreateInstance<POBPrefabConfig>(), "TextPopup", new GameObject("Popup").AddComponent<DamageNumbersPro.DamageNumberMesh>()).InitializeCurrent();
            ScriptableObject.CreateInstance<TextConfig>().InitializeCurrent();
            new GameObject("Assets").AddComponent<AssetsManager>();
            ScriptableObject.CreateInstance<EffectsConfig>().InitializeCurrent();
            var effects = new GameObject("Effects");
            // Wires the effect manager's private purchaseDeniedFB to a feedback player on the same
            // object.
            Field(effects.AddComponent<EffectManager>(), "purchaseDeniedFB", effects.AddComponent<MoreMountains.Feedbacks.MMF_Player>());

            // The buyer root stays inactive while its parts are added. Core, Stats and
            // PlayerInventory therefore all exist, and Stats already holds its base data, by the
            // time the root is activated.
            var root = new GameObject("Buyer");
            root.SetActive(false);
            var body = new GameObject("Core");
            body.transform.SetParent(root.transform);
            new GameObject("Sprite").AddComponent<SpriteRenderer>().transform.SetParent(body.transform);
            var core = body.AddComponent<Core>();
            var data = ScriptableObject.CreateInstance<DALROVO.CoreSystem.StatsSystem.StatsData>();
            data.BaseStats[StatType.Health] = 100f;
            data.BaseStats[StatType.PurchaseVectorPercent] = data.BaseStats[StatType.ResourceVectorPercent] = 1f;
            Field(body.AddComponent<Stats>(), "baseData", data);
            body.AddComponent<PlayerInventory>();
            root.SetActive(true);
            EngineLoop.Tick();
            try
            {
                // The dictionary passed is the inventory's own CurrentResources, so a test funds
                // the buyer by writing to it and sees every charge or payout there.
                test(core, core.GetCoreComponent<PlayerInventory>().ResourceInventory.CurrentResources);
            }
            finally
            {
                // Runs even when the test fails: the run mode returns to None and each listed
                // config singleton's static Current is set to null.
                POBSceneManager.CurrentRunMode = GameRunMode.None;
                foreach (var config in new[] { typeof(ConfigInitSingleton<PickupConfig>), typeof(ConfigInitSingleton<POBPrefabConfig>), typeof(ConfigInitSingleton<TextConfig>), typeof(ConfigInitSingleton<EffectsConfig>) })
                    config.GetProperty("Current").SetValue(null, null);
            }
        }

        /// <summary>
        /// Each prize's Item is a fresh GameObject named after the prize, so spawned copies appear
        /// as that name plus "(Clone)", which is what the gacha test matches on.
        /// </summary>
        private static GachaItem Prize(string name, int quantity, float weight) =>
            Set(Set(Set(Set(new GachaItem(), "Item", new GameObject(name)), "Quantity", quantity), "Weight", weight), "IsPrize", true);

        [Fact]
        public void AGachaRollDrawsByWeightFromWhatIsLeftAndShutsWhenThePrizesRunOut() => InRoom((buyer, coins) =>
        {
            // A fixed seed for the "gacha" stream keeps the weighted draws the same on every run.
            RngUtility.InitScopedRng("gacha", 1, "Room");
            var machine = new GameObject("Gacha");
            machine.SetActive(false);
            var gacha = machine.AddComponent<GachaPickup>();
            // Weights of 1000 against 0.001 make the heavy prize the draw while any of it is left;
            // there are three prizes in all, and 20 coins at 5 pay for four presses.
            Field(gacha, "gachaItems", new List<GachaItem> { Prize("Big", 2, 1000f), Prize("Small", 1, 0.001f) });
            Field<POBPickup>(gacha, "basePrice", new Dictionary<ResourceType, int> { [ResourceType.Coin] = 5 });
            machine.SetActive(true);
            coins[ResourceType.Coin] = 20;

            // Four paid rolls: the heavy prize until its two are gone, then the light one, then nothing is left.
            var drawn = new List<string>();
            for (var roll = 0; roll < 4; roll++)
            {
                // The collider is on for the first three presses and off before the fourth, once
                // the three prizes are spent.
                Assert.Equal(roll < 3, machine.GetComponent<BoxCollider2D>().enabled);
                // Names present before the press form a snapshot, and each name found afterwards
                // removes one matching entry. Only names with no match left, such as a second
                // "Big(Clone)", count as newly spawned.
                var before = UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.name).ToList();
                gacha.HandleInteract(buyer);
                EngineLoop.Run(0.1f);
                drawn.AddRange(UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.name).Where(name => !before.Remove(name)));
            }
            // The fourth press yields nothing, so three names are drawn in all.
            Assert.Equal(new[] { "Big(Clone)", "Big(Clone)", "Small(Clone)" }, drawn);
        });

        [Fact]
        public void EachPaidGachaPressRollsOnceAndAPressWhileRollingOrWithoutTheCoinsChargesNothing() => InRoom((buyer, coins) =>
        {
            var machine = new GameObject("Gacha");
            machine.SetActive(false);
            var gacha = machine.AddComponent<GachaPickup>();
            Field(gacha, "gachaItems", new List<GachaItem> { Prize("Prize", 3, 1f) });
            Field<POBPickup>(gacha, "basePrice", new Dictionary<ResourceType, int> { [ResourceType.Coin] = 7 });
            machine.SetActive(true);
            coins[ResourceType.Coin] = 16;

            // Two presses at a time, the second while the first one rolls: 16 coins pay for two rolls at 7.
            var prizes = new List<int>();
            // Coins expected after each pair of presses: 16 − 7 = 9, then 9 − 7 = 2, then 2 stays
            // because it is below the price of 7.
            foreach (var left in new[] { 9, 2, 2 })
            {
                gacha.TryTriggerInteraction(buyer);
                gacha.TryTriggerInteraction(buyer);
                Assert.Equal(left, coins[ResourceType.Coin]);
                EngineLoop.Run(0.1f);
                // Counts every prize clone present, so the list is cumulative: 1, then 2, and
                // still 2 after the unpaid pair.
                prizes.Add(UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == "Prize(Clone)"));
            }
            Assert.Equal(new[] { 1, 2, 2 }, prizes);
        });

        [Fact]
        public void AHeldSelectorBuysOncePerGapAndStopsBuyingOnReleaseEvenAfterTwoPresses() => InRoom((buyer, coins) =>
        {
            var item = new GameObject("Selector");
            item.SetActive(false);
            new GameObject("Sprite").AddComponent<SpriteRenderer>().transform.SetParent(item.transform);
            var selector = item.AddComponent<SelectorPickup>();
            selector.enableHold = true;
            Field<POBPickup>(selector, "basePrice", new Dictionary<ResourceType, int> { [ResourceType.Coin] = 5 });
            item.SetActive(true);
            coins[ResourceType.Coin] = 100;

            // A second press before the release: one loop buys every 0.1 s, and the release ends it.
            selector.HandleInteract(buyer, true);
            selector.HandleInteract(buyer, true);
            EngineLoop.Run(0.25f);
            selector.HandleInteract(buyer, false);
            // 100 − 90 = 10 coins is two purchases at 5 during the 0.25 s held.
            Assert.Equal(90, coins[ResourceType.Coin]);
            // Half a second after the release the balance is unchanged, so no purchase runs once
            // the hold ends.
            EngineLoop.Run(0.5f);
            Assert.Equal(90, coins[ResourceType.Coin]);
        });

        [Fact]
        public void ShopRobberyGoldInAnEndlessRunPaysHalfOfTheCoinsSpentSinceTheLastRobbery() => InRoom((buyer, coins) =>
        {
            // The progress manager is created and ticked before the endless run mode is set and
            // round progress is reset for the new run.
            new GameObject("Progress").AddComponent<GameProgressManager>();
            EngineLoop.Tick();
            POBSceneManager.CurrentRunMode = GameRunMode.Endless;
            GameProgressManager.ResetRoundProgressForNewRun();
            // Spend only raises the resource-decrease event and never touches the buyer's coins,
            // so every change in the balance comes from a robbery.
            void Spend(int amount) => BaseEvent<OnPlayerResourceDecreaseEvent, Dictionary<ResourceType, int>>.Trigger(new Dictionary<ResourceType, int> { [ResourceType.Coin] = amount });
            void Rob()
            {
                var gold = new GameObject("Gold");
                gold.SetActive(false);
                Field(gold.AddComponent<GoldPickup>(), "useRoundResource", true);
                gold.SetActive(true);
                gold.GetComponent<GoldPickup>().HandleInteract(buyer);
            }

            Spend(120);
            Rob();
            // Half of the 120 spent: 60.
            Assert.Equal(60, coins[ResourceType.Coin]);
            Rob();
            // Nothing was spent since the last robbery, so the second one pays 0.
            Assert.Equal(60, coins[ResourceType.Coin]);
            Spend(40);
            Rob();
            // Another 40 spent pays 20, taking 60 to 80.
            Assert.Equal(80, coins[ResourceType.Coin]);
        });

        [Fact]
        public void ARemoveCardsPickupChargesNothingForAnEmptySeriesAndTakesEveryCardOfAHeldOne() => InRoom((buyer, coins) =>
        {
            var configs = new[] { typeof(ConfigInitSingleton<CoreCompConfig>), typeof(ConfigInitSingleton<SelectorConfig>), typeof(ConfigInitSingleton<CardConfig>) };
            // Keeps whatever Current each config had, so the finally block puts those back rather
            // than clearing them.
            var before = configs.Select(config => config.GetProperty("Current").GetValue(null)).ToArray();
            ScriptableObject.CreateInstance<CoreCompConfig>().InitializeCurrent();
            ScriptableObject.CreateInstance<SelectorConfig>().InitializeCurrent();
            ScriptableObject.CreateInstance<CardConfig>().InitializeCurrent();
            var cards = buyer.GetCoreComponent<PlayerInventory>().CardInventory;
            var (a, b) = (Set(ScriptableObject.CreateInstance<CardDataSO>(), "ItemSeries", ItemSeries.Stats), Set(ScriptableObject.CreateInstance<CardDataSO>(), "ItemSeries", ItemSeries.Stats));
            var machine = new GameObject("Remove");
            machine.SetActive(false);
            var pickup = machine.AddComponent<RemoveCardsPickup>();
            Field(pickup, "RemoveSeries", new List<ItemSeries> { ItemSeries.Stats });
            Field<POBPickup>(pickup, "basePrice", new Dictionary<ResourceType, int> { [ResourceType.Coin] = 5 });
            machine.SetActive(true);
            coins[ResourceType.Coin] = 10;
            try
            {
                // A series whose last card is gone holds nothing to remove: no charge, the pickup stays.
                SubjectEvent<AddCardEvent, Core, CardMutationContext>.Trigger(buyer, a);
                SubjectEvent<RemoveCardEvent, Core, CardMutationContext>.Trigger(buyer, a);
                pickup.HandleInteract(buyer);
                // No coins taken, and the collider is still enabled.
                Assert.Equal((10, true), (coins[ResourceType.Coin], machine.GetComponent<BoxCollider2D>().enabled));

                SubjectEvent<AddCardEvent, Core, CardMutationContext>.Trigger(buyer, a);
                SubjectEvent<AddCardEvent, Core, CardMutationContext>.Trigger(buyer, b);
                pickup.HandleInteract(buyer);
                // With two Stats cards held, one press charges 5 and leaves the Stats series with
                // no cards.
                Assert.Equal((5, 0), (coins[ResourceType.Coin], cards.CardStatus[ItemSeries.Stats].CardsData.Count));
            }
            finally
            {
                for (var i = 0; i < configs.Length; i++)
                    configs[i].GetProperty("Current").SetValue(null, before[i]);
            }
        });

        [Fact]
        public void AnEffectGoesBackToItsPoolAfterItsTimeAndTheNextSpawnReusesIt()
        {
            EngineLoop.Reset();
            new GameObject("Assets").AddComponent<AssetsManager>();
            EngineLoop.Tick();
            var prefab = new GameObject("Spark");
            prefab.SetActive(false);
            prefab.AddComponent<ReturnObjectToPoolAfterTime>();

            var spark = AssetsManager.Spawn(prefab, Vector3.zero, PoolType.Generic);
            EngineLoop.Run(0.9f);
            // At 0.9 s the spark is still out; by 1.1 s it has gone back, so its time ends between
            // the two.
            Assert.True(spark.activeSelf);
            EngineLoop.Run(0.2f);
            Assert.False(spark.activeSelf);
            // The next spawn gets the same instance back from the pool, active again.
            Assert.Same(spark, AssetsManager.Spawn(prefab, Vector3.one, PoolType.Generic));
            Assert.True(spark.activeSelf);
            EngineLoop.Run(1.1f);
            // After another 1.1 s it returns again, so the timer starts over on each reuse.
            Assert.False(spark.activeSelf);
        }
    }
}
