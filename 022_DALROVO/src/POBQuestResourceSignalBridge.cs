/*
 * Converts player resource, inventory and run-progress events into quest and objective signals.
 * The resource bridge keeps the last known total for each resource type, seeded from the player's
 * inventory on Initialize and on BindPlayer. Change events report a new total, and the stored
 * baseline turns them into positive gains. Decrease events already carry the spent amounts and are
 * forwarded as they are. The run bridge captures one context per event and emits the same event
 * name under several target ids through the hub.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;

namespace DALROVO
{
    internal static class POBQuestResourceSignalBridge
    {
        /// <summary>
        /// Last seen total for each resource type; empty until it is seeded or until the first
        /// change event for a type arrives.
        /// </summary>
        private static readonly Dictionary<ResourceType, int> LastResourceValues = new Dictionary<ResourceType, int>();
        private static bool initialized;

        public static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            SeedPlayerResourceSnapshot();
            // Seeding comes before registration, so the first change event already has a baseline
            // to compare with.
            BaseEvent<OnPlayerResourceChangeEvent, (ResourceType type, int amount)>.Register(HandlePlayerResourceChanged);
            BaseEvent<OnPlayerResourceDecreaseEvent, Dictionary<ResourceType, int>>.Register(HandlePlayerResourceDecreased);
            BaseEvent<AddPlayerCardEvent, CardDataSO>.Register(HandlePlayerCardAdded);
            BaseEvent<AddPlayerRelicEvent, RelicDataSO>.Register(HandlePlayerRelicAdded);
        }

        public static void Dispose()
        {
            if (!initialized)
            {
                return;
            }

            initialized = false;
            BaseEvent<OnPlayerResourceChangeEvent, (ResourceType type, int amount)>.Unregister(HandlePlayerResourceChanged);
            BaseEvent<OnPlayerResourceDecreaseEvent, Dictionary<ResourceType, int>>.Unregister(HandlePlayerResourceDecreased);
            BaseEvent<AddPlayerCardEvent, CardDataSO>.Unregister(HandlePlayerCardAdded);
            BaseEvent<AddPlayerRelicEvent, RelicDataSO>.Unregister(HandlePlayerRelicAdded);
            // With the baselines cleared, a later Initialize reseeds from scratch.
            LastResourceValues.Clear();
        }

        public static void BindPlayer(Player player)
        {
            if (!initialized)
            {
                return;
            }

            SeedPlayerResourceSnapshot(player);
        }

        private static void SeedPlayerResourceSnapshot()
        {
            SeedPlayerResourceSnapshot(PersistentSingleton<Player>.Instance);
        }

        private static void SeedPlayerResourceSnapshot(Player player)
        {
            // Cleared first so totals from a previous player don't carry over; if the inventory is
            // missing, the dictionary stays empty.
            LastResourceValues.Clear();
            ResourceInventory inventory = player?.Inventory?.ResourceInventory;
            if (inventory?.CurrentResources == null)
            {
                return;
            }

            // Every enum value gets an entry, defaulting to 0 when the inventory lacks it, so each
            // type has a baseline.
            foreach (ResourceType type in Enum.GetValues(typeof(ResourceType)))
            {
                LastResourceValues[type] = inventory.CurrentResources.GetValueOrDefault(type, 0);
            }
        }

        private static void HandlePlayerResourceChanged((ResourceType type, int amount) data)
        {
            // With no baseline, the first report only records the total and counts no gain.
            if (!LastResourceValues.TryGetValue(data.type, out int previousValue))
            {
                LastResourceValues[data.type] = data.amount;
                return;
            }

            LastResourceValues[data.type] = data.amount;
            // Example: a stored 50 and a reported 80 give a gain of 30. A reported 40 stores 40
            // and emits nothing.
            int delta = data.amount - previousValue;
            if (delta <= 0)
            {
                return;
            }

            POBQuestSignalBridge.TryEmitAutomatic(
                "POB.Quest.ResourceGained",
                data.type.ToString(),
                delta);
        }

        private static void HandlePlayerResourceDecreased(Dictionary<ResourceType, int> resources)
        {
            if (resources == null)
            {
                return;
            }

            // Emits one ResourceSpent signal for each entry, with that entry's amount.
            foreach (KeyValuePair<ResourceType, int> pair in resources)
            {
                POBQuestSignalBridge.TryEmitAutomatic("POB.Quest.ResourceSpent", pair.Key.ToString(), pair.Value);
            }
        }

        private static void HandlePlayerCardAdded(CardDataSO card)
        {
            // Cards and relics both emit ItemObtained keyed by the item ID, so the event name
            // doesn't tell them apart.
            if (card == null || string.IsNullOrWhiteSpace(((POBItemDataSO)card).ID))
            {
                return;
            }

            POBQuestSignalBridge.TryEmitAutomatic("Quest.ItemObtained", ((POBItemDataSO)card).ID);
        }

        private static void HandlePlayerRelicAdded(RelicDataSO relic)
        {
            if (relic == null || string.IsNullOrWhiteSpace(((POBItemDataSO)relic).ID))
            {
                return;
            }

            POBQuestSignalBridge.TryEmitAutomatic("Quest.ItemObtained", ((POBItemDataSO)relic).ID);
        }
    }

    internal static class POBQuestRunSignalBridge
    {
        private static bool initialized;

        public static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            BaseEvent<EndlessCycleCompletedEvent, int>.Register(HandleEndlessCycleCompleted);
            BattleManager.OnFinishBattle += HandleBattleFinished;
            BaseEvent<RunCompletionEvent>.Register(HandleRunFinished);
        }

        public static void Dispose()
        {
            if (!initialized)
            {
                return;
            }

            initialized = false;
            BaseEvent<EndlessCycleCompletedEvent, int>.Unregister(HandleEndlessCycleCompleted);
            BattleManager.OnFinishBattle -= HandleBattleFinished;
            BaseEvent<RunCompletionEvent>.Unregister(HandleRunFinished);
        }

        private static void HandleEndlessCycleCompleted(int completedCycleIndex)
        {
            // The cycle index is zero-based, so completing index 0 reports layer "1".
            int completedEndlessLayer = completedCycleIndex + 1;
            POBObjectiveSignalContext context = POBObjectiveSignalContext.Capture();
            EmitVariants(
                "POB.Quest.EndlessLayerReached",
                context,
                completedEndlessLayer.ToString(),
                "Any");
        }

        private static void HandleBattleFinished()
        {
            // One snapshot serves every signal from this battle, so all variants report the same
            // room and level.
            POBObjectiveSignalContext context = POBObjectiveSignalContext.Capture();
            EmitVariants(
                "POB.Quest.RoomCleared",
                context,
                POBSceneManager.CurrentRoomName,
                POBSceneManager.CurrentRoomType.ToString(),
                POBSceneManager.CurrentLevel.ToString(),
                "Any");
            // Survival is reported with the same targets as clearing, so every finished battle
            // counts toward both.
            EmitVariants(
                "Quest.SurviveCompleted",
                context,
                POBSceneManager.CurrentRoomName,
                POBSceneManager.CurrentRoomType.ToString(),
                POBSceneManager.CurrentLevel.ToString(),
                "Any");

            // Challenge rooms also report ChallengeCleared, by room name and by Any.
            if (POBSceneManager.CurrentRoomType == RoomType.Challenge)
            {
                EmitVariants(
                    "POB.Quest.ChallengeCleared",
                    context,
                    POBSceneManager.CurrentRoomName,
                    "Any");
            }
        }

        private static void HandleRunFinished()
        {
            POBObjectiveSignalContext context = POBObjectiveSignalContext.Capture();
            EmitVariants(
                "POB.Quest.RunCleared",
                context,
                POBSceneManager.CurrentRunMode.ToString(),
                DifficultyPanel.CurrentDifficultyType.ToString(),
                POBSceneManager.CurrentLevel.ToString(),
                "Any");

            // An endless run also counts as a cleared challenge, keyed by the mode name instead of
            // a room.
            if (POBSceneManager.CurrentRunMode == GameRunMode.Endless)
            {
                EmitVariants(
                    "POB.Quest.ChallengeCleared",
                    context,
                    GameRunMode.Endless.ToString(),
                    "Any");
            }
        }

        private static void EmitVariants(string eventName, POBObjectiveSignalContext context, params string[] targetIds)
        {
            if (targetIds == null)
            {
                return;
            }

            foreach (string targetId in targetIds)
            {
                // Each target gets amount 1 and Emit's default of ignoring training, so none of
                // these signals are emitted during training.
                POBObjectiveSignalHub.Emit(eventName, targetId, context: context);
            }
        }
    }
}
