using System.Collections.Generic;
using System.Linq;
using DALROVO;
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
        // The prompt and price canvases every pickup builds from the pickup config.
        private static void Configs()
        {
            var price = new GameObject("Price").AddComponent<Canvas>();
            new GameObject("Text").AddComponent<TextMeshProUGUI>().transform.SetParent(price.transform);
            var prompt = new GameObject("Prompt").AddComponent<CanvasGroup>();
            var image = new GameObject("Hold").AddComponent<Image>();
            image.transform.SetParent(prompt.transform);
            new GameObject("Icon").transform.SetParent(image.transform);
            new GameObject("Bar").AddComponent<Image>().transform.SetParent(image.transform);
            var layout = new GameObject("Layout");
            layout.transform.SetParent(prompt.transform);
            new GameObject("Des").AddComponent<TextMeshProUGUI>().transform.SetParent(layout.transform);
            var pickups = Set(Set(ScriptableObject.CreateInstance<PickupConfig>(), "PriceCanvas", price), "ProgressUI", prompt);
            pickups.InitializeCurrent();
            Set(ScriptableObject.CreateInstance<POBPrefabConfig>(), "TextPopup", new GameObject("Popup").AddComponent<DamageNumbersPro.DamageNumberMesh>()).InitializeCurrent();
            ScriptableObject.CreateInstance<TextConfig>().InitializeCurrent();
        }

        private static Core Buyer()
        {
            var root = new GameObject("Buyer");
            root.SetActive(false);
            root.AddComponent<SpriteRenderer>();
            var core = new GameObject("Core");
            core.transform.SetParent(root.transform);
            new GameObject("Sprite").AddComponent<SpriteRenderer>().transform.SetParent(core.transform);
            var c = core.AddComponent<Core>();
            var data = ScriptableObject.CreateInstance<DALROVO.CoreSystem.StatsSystem.StatsData>();
            data.BaseStats[StatType.Health] = 100f;
            data.BaseStats[StatType.PurchaseVectorPercent] = data.BaseStats[StatType.ResourceVectorPercent] = 1f;
            typeof(Stats).GetField("baseData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(core.AddComponent<Stats>(), data);
            core.AddComponent<PlayerInventory>();
            root.SetActive(true);
            return c;
        }

        private static GachaItem Prize(GameObject item, int quantity, float weight) =>
            Set(Set(Set(Set(new GachaItem(), "Item", item), "Quantity", quantity), "Weight", weight), "IsPrize", true);

        [Fact]
        public void AGachaRollDrawsByWeightFromWhatIsLeftAndShutsWhenThePrizesRunOut()
        {
            EngineLoop.Reset();
            Configs();
            RngUtility.InitScopedRng("gacha", 1, "Room");
            new GameObject("Assets").AddComponent<DALROVO.AssetsSystem.AssetsManager>();
            var buyer = Buyer();
            var big = new GameObject("Big");
            var small = new GameObject("Small");
            var machine = new GameObject("Gacha");
            machine.SetActive(false);
            var gacha = machine.AddComponent<GachaPickup>();
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            typeof(GachaPickup).GetField("gachaItems", flags).SetValue(gacha, new List<GachaItem> { Prize(big, 2, 1000f), Prize(small, 1, 0.001f) });
            typeof(POBPickup).GetField("basePrice", flags).SetValue(gacha, new Dictionary<ResourceType, int> { [ResourceType.Coin] = 5 });
            machine.SetActive(true);
            EngineLoop.Tick();

            var coins = buyer.GetCoreComponent<PlayerInventory>().ResourceInventory.CurrentResources;
            coins[ResourceType.Coin] = 10;
            var drawn = new List<string>();
            try
            {
                // Four paid rolls: the heavy prize until its two are gone, then the light one, then nothing is left.
                for (var roll = 0; roll < 4; roll++)
                {
                    Assert.Equal(roll < 3, machine.GetComponent<BoxCollider2D>().enabled);
                    var before = Object.FindObjectsOfType<Transform>().Select(t => t.name).ToList();
                    gacha.HandleInteract(buyer);
                    EngineLoop.Run(0.1f);
                    drawn.AddRange(Object.FindObjectsOfType<Transform>().Select(t => t.name).Where(name => !before.Remove(name)));
                }
                Assert.Equal(new[] { "Big(Clone)", "Big(Clone)", "Small(Clone)" }, drawn);
            }
            finally
            {
                foreach (var config in new[] { typeof(ConfigInitSingleton<PickupConfig>), typeof(ConfigInitSingleton<POBPrefabConfig>), typeof(ConfigInitSingleton<TextConfig>) })
                    config.GetProperty("Current").SetValue(null, null);
            }
        }

        [Fact]
        public void ShopRobberyGoldInAnEndlessRunPaysHalfOfTheCoinsSpentSinceTheLastRobbery()
        {
            System.Environment.SetEnvironmentVariable("GAME_DATA_PATH", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tworld-" + System.Guid.NewGuid().ToString("N")));
            EngineLoop.Reset();
            Configs();
            new GameObject("Assets").AddComponent<DALROVO.AssetsSystem.AssetsManager>();
            new GameObject("Progress").AddComponent<GameProgressManager>();
            var buyer = Buyer();
            EngineLoop.Tick();
            POBSceneManager.CurrentRunMode = GameRunMode.Endless;
            var coins = buyer.GetCoreComponent<PlayerInventory>().ResourceInventory.CurrentResources;
            void Spend(int amount) => BaseEvent<OnPlayerResourceDecreaseEvent, Dictionary<ResourceType, int>>.Trigger(new Dictionary<ResourceType, int> { [ResourceType.Coin] = amount });
            void Rob()
            {
                var gold = new GameObject("Gold");
                gold.SetActive(false);
                typeof(GoldPickup).GetField("useRoundResource", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(gold.AddComponent<GoldPickup>(), true);
                gold.SetActive(true);
                gold.GetComponent<GoldPickup>().HandleInteract(buyer);
            }
            try
            {
                GameProgressManager.ResetRoundProgressForNewRun();
                Spend(120);
                Rob();
                Assert.Equal(60, coins[ResourceType.Coin]);
                Rob();
                Assert.Equal(60, coins[ResourceType.Coin]);
                Spend(40);
                Rob();
                Assert.Equal(80, coins[ResourceType.Coin]);
            }
            finally
            {
                POBSceneManager.CurrentRunMode = GameRunMode.None;
                foreach (var config in new[] { typeof(ConfigInitSingleton<PickupConfig>), typeof(ConfigInitSingleton<POBPrefabConfig>), typeof(ConfigInitSingleton<TextConfig>) })
                    config.GetProperty("Current").SetValue(null, null);
            }
        }

        [Fact]
        public void AnEffectGoesBackToItsPoolAfterItsTimeAndTheNextSpawnReusesIt()
        {
            EngineLoop.Reset();
            new GameObject("Assets").AddComponent<DALROVO.AssetsSystem.AssetsManager>();
            EngineLoop.Tick();
            var prefab = new GameObject("Spark");
            prefab.SetActive(false);
            prefab.AddComponent<DALROVO.AssetsSystem.ReturnObjectToPoolAfterTime>();

            var spark = DALROVO.AssetsSystem.AssetsManager.Spawn(prefab, Vector3.zero, PoolType.Generic);
            Assert.True(spark.activeSelf);
            EngineLoop.Run(0.9f);
            Assert.True(spark.activeSelf);
            EngineLoop.Run(0.2f);
            Assert.False(spark.activeSelf);
            Assert.Same(spark, DALROVO.AssetsSystem.AssetsManager.Spawn(prefab, Vector3.one, PoolType.Generic));
            Assert.True(spark.activeSelf);
            EngineLoop.Run(1.1f);
            Assert.False(spark.activeSelf);
        }
    }
}
