/*
 * Runs the training-room tools: unlock checks for weapons, cards, keepsakes and relics, giving and
 * clearing loadout items, spawning and resetting enemies and dummies, and healing or removing the
 * player. Most public actions first call EnsureContext, which only passes while the training room
 * is active and a player exists. The first passing call snapshots the player's loadout into
 * context, and ResetTraining later restores that snapshot through RestoreLoadout. Dummies spawned
 * here are kept in trainingDummySpawns so ResetDummies can despawn and respawn them at their
 * original positions and levels. dummyResetVersion and isResettingDummies let a newer reset or
 * ClearContext cancel an asynchronous reset that is still running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO.AssetsSystem;
using DALROVO.BuffSystem;
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO
{
    public static class TrainingService
    {
        /// <summary>
        /// True only in play mode while the current room is the training room; EnsureContext and
        /// the dummy reset loop both depend on it.
        /// </summary>
        public static bool IsTrainingActive =>
            Application.isPlaying && POBSceneManager.CurrentRoomType == RoomType.TrainingRoom;

        /// <summary>
        /// Loadout snapshot taken lazily by EnsureContext. It stays null outside training, and it
        /// is only replaced after ClearContext or a failed EnsureContext has set it back to null.
        /// </summary>
        private static TrainingContext context;
        /// <summary>
        /// Spawns counted toward TrainingConfig.AutoClearBodiesThreshold. It only advances while
        /// that threshold is positive and goes back to 0 each time the dead-body pool is cleared.
        /// </summary>
        private static int spawnCount;
        /// <summary>
        /// Everything needed to respawn one dummy. Core points at the live instance, is replaced
        /// after each reset and becomes null if a respawn fails.
        /// </summary>
        private sealed class TrainingDummySpawnRecord
        {
            public string EntityName;
            public Vector3 Position;
            public EntityType EntityType;
            public int Level;
            public Core Core;
        }

        private static readonly List<TrainingDummySpawnRecord> trainingDummySpawns = new();
        /// <summary>
        /// Set while ResetDummiesAsync runs, so ResetDummies ignores calls that overlap it.
        /// </summary>
        private static bool isResettingDummies;
        /// <summary>
        /// Incremented for every new reset and by ClearContext. A running reset compares its own
        /// number against it and stops if the number no longer matches.
        /// </summary>
        private static int dummyResetVersion;

        /// <summary>
        /// Forgets the snapshot and the dummy records. Incrementing the version makes any reset
        /// still awaiting a spawn discard its entity and stop.
        /// </summary>
        public static void ClearContext()
        {
            context = null;
            spawnCount = 0;
            trainingDummySpawns.Clear();
            isResettingDummies = false;
            dummyResetVersion++;
        }

        [Obsolete("Use WeaponUnlockState.IsUnlocked — 该方法仅为兼容保留")]
        public static bool IsWeaponUnlocked(WeaponDataSO data)
        {
            return WeaponUnlockState.IsUnlocked(data);
        }

        /// <summary>
        /// Negative, Drunkenness and Cocktail series cards and every CatBarItem count as unlocked
        /// without a save check. Other cards must appear in the saved collected IDs, and a null
        /// card is never unlocked.
        /// </summary>
        public static bool IsCardUnlocked(CardDataSO data)
        {
            if (!data) return false;
            switch (data.ItemSeries)
            {
                case ItemSeries.Negative:
                case ItemSeries.Drunkenness:
                case ItemSeries.Cocktail:
                    return true;
            }
            if (data is CatBarItem) return true;
            return SaveUtilities.CollectedCardIDs.Contains(data.ID);
        }

        public static bool IsKeepsakeUnlocked(KeepsakeDataSO keepsake, string npcName)
        {
            if (keepsake == null || string.IsNullOrEmpty(npcName)) return false;
            // An NPC with no relationship entry counts as 0. A keepsake that requires 0 is
            // therefore unlocked even for an NPC the player has not met.
            int relationship = NPCManager.Instance.NPCRelationship.GetValueOrDefault(npcName, 0);
            return keepsake.RequiredRelationship <= relationship;
        }

        public static bool IsRelicAvailable(RelicDataSO relic)
        {
            // All five conditions must hold: the relic is non-null, not console-only, collected in
            // the save, the relic system is unlocked and this relic is unlocked.
            return relic && !relic.ConsoleOnly && SaveUtilities.CollectedRelicIDs.Contains(relic.ID)
                   && RelicUnlockEvaluator.IsSystemUnlocked() && RelicUnlockEvaluator.IsRelicUnlocked(relic);
        }

        public static bool CanApplyRelic(RelicDataSO relic)
        {
            if (!IsRelicAvailable(relic)) return false;
            if (!TryGetPlayerRelicInventory(out _, out RelicInventory relicInventory)) return false;
            // Succeeds if the relic can be upgraded or newly added. ApplyRelic tries the same two
            // options with upgrade first.
            return relicInventory.CanUpgradeRelic(relic) || relicInventory.CanAddRelic(relic);
        }

        public static void ApplyWeapon(WeaponDataSO data)
        {
            if (!EnsureContext() || !data) return;
            // A fresh WeaponStatus is built from the data and handed to the player's core through
            // AddWeaponEvent; the alert then shows the weapon name colored with its rarity image.
            WeaponStatus status = new();
            status.SetData(data);
            SubjectEvent<AddWeaponEvent, Core, WeaponStatus>.Trigger(Player.Instance.Core, status);
            TextConfig text = ConfigInitSingleton<TextConfig>.Current;
            LocalizationUtilities.ShowAlert(
                StringUtilities.StringColor(
                    text.WeaponNameTable,
                    data.ID,
                    text.RarityImages[data.Rarity]),
                2f);
        }

        public static void AddCard(CardDataSO data)
        {
            if (!EnsureContext() || !data) return;
            SubjectEvent<AddCardEvent, Core, CardMutationContext>.Trigger(Player.Instance.Core, data);
            TextConfig text = ConfigInitSingleton<TextConfig>.Current;
            LocalizationUtilities.ShowAlert(
                StringUtilities.StringColor(text.CardName, data.ID, text.RarityImages[data.Rarity]),
                2f);
        }

        public static void RemoveCard(CardDataSO data)
        {
            if (!EnsureContext() || !data) return;
            SubjectEvent<RemoveCardEvent, Core, CardMutationContext>.Trigger(Player.Instance.Core, data);
        }

        /// <summary>
        /// Removes every card the player holds by raising RemoveCardEvent once per card.
        /// </summary>
        public static void ClearCards()
        {
            if (!EnsureContext()) return;
            Core core = Player.Instance.Core;
            // Collected into a separate list first, because each RemoveCardEvent can change
            // CardStatus while the loop is still walking it.
            List<CardDataSO> cards = Player.Instance.Inventory.CardInventory.CardStatus.Values
                .SelectMany(status => status.CardsData.ToList())
                .ToList();
            foreach (CardDataSO card in cards)
            {
                SubjectEvent<RemoveCardEvent, Core, CardMutationContext>.Trigger(core, card);
            }
        }

        public static void ApplyRelic(RelicDataSO relic)
        {
            if (!EnsureContext() || !relic) return;
            if (!IsRelicAvailable(relic))
            {
                POBAlert.ShowUITable("Training_RelicLockedOrUnaddable");
                return;
            }
            if (!TryGetPlayerRelicInventory(out Core core, out RelicInventory relicInventory)) return;
            // An upgrade is preferred whenever possible, so a relic the player already owns is
            // levelled instead of added a second time.
            bool applied = relicInventory.CanUpgradeRelic(relic)
                ? relicInventory.TryUpgradeRelic(relic)
                : relicInventory.TryAddRelic(relic);
            if (!applied)
            {
                POBAlert.ShowUITable("Training_RelicFullOrUnaddable");
                return;
            }

            TextConfig text = ConfigInitSingleton<TextConfig>.Current;
            LocalizationUtilities.ShowAlert(
                StringUtilities.StringColor(text.RelicName, relic.ID, text.RarityImages[relic.Rarity]),
                2f);
        }

        public static void ClearRelics()
        {
            if (!EnsureContext()) return;
            if (!TryGetPlayerRelicInventory(out Core core, out RelicInventory relicInventory)) return;
            // ToList takes a snapshot so each removal event can shrink Relics without breaking the
            // loop.
            foreach (RelicDataSO relic in relicInventory.Relics.ToList())
            {
                SubjectEvent<RemoveRelicEvent, Core, RelicMutationContext>.Trigger(core, relic);
            }
        }

        public static void ClearBuffs()
        {
            if (!EnsureContext()) return;
            var buffReceiver = Player.Instance.Core.GetCoreComponent<BuffReceiver>();
            if (buffReceiver != null)
            {
                // Passes every BuffCategoryType value, so no category of buff stays on the player.
                var allTypes = Enum.GetValues(typeof(BuffCategoryType)).Cast<BuffCategoryType>();
                buffReceiver.ClearBuffCategories(allTypes);
            }
        }

        public static void ClearEnemies()
        {
            if (!EnsureContext()) return;
            // Iterates over a copy of ActiveCores, because killing a core can remove it from the
            // live collection. The player and destroyed cores are skipped.
            foreach (Core core in CoreManager.ActiveCores.ToList())
            {
                if (!core || core.IsPlayer) continue;
                Death death = core.GetCoreComponent<Death>();
                if (death != null) death.DieWithOutDeathEvent();
            }
        }

        /// <summary>
        /// Unlike most actions here this does not call EnsureContext, so it also empties the
        /// dead-body pool outside training.
        /// </summary>
        public static void ClearDeadBodies()
        {
            AssetsManager.ClearPool(PoolType.DeadBody);
        }

        /// <summary>
        /// Spawns one entity per position, one at a time, awaiting each spawn before starting the
        /// next. A null or empty position list spawns a single entity at the player's position, and
        /// spawns that return no entity are skipped.
        /// </summary>
        public static async UniTaskVoid SpawnEnemiesAtPositions(string entityName, IList<Vector3> positions, EntityType? entityTypeOverride = null, int level = 1)
        {
            if (!EnsureContext()) return;
            if (string.IsNullOrEmpty(entityName)) return;

            // Spawned entities are grouped under the BattleManager if one exists, otherwise under
            // the player.
            Transform group = BattleManager.Instance
                ? BattleManager.Instance.transform
                : Player.Instance.transform;
            IList<Vector3> targetPositions = positions is null || positions.Count <= 0
                ? new List<Vector3> { Player.Instance.transform.position }
                : positions;

            foreach (Vector3 pos in targetPositions)
            {
                DALROVO.FSMSystem.EntityBase entity = await EntityUtility.SpawnFromEntityNameAsync(entityName, pos);
                if (!entity) continue;

                // The override wins, then the entity data's default type, then Enemy. This lets a
                // normally hostile entity be spawned as a Dummy, or the reverse.
                EntityType entityType = entityTypeOverride ??
                                        (entity.entityData ? entity.entityData.DefaultType : EntityType.Enemy);
                entity.SetEntityType(entityType, group);
                ApplyLevel(entity.Core, level);
                if (IsTrainingDummy(entity.Core))
                {
                    // Only dummies are recorded for ResetDummies. The stored level is at least 1,
                    // so a level 0 request is later reapplied as level 1, which ApplyLevel treats
                    // as no buff.
                    trainingDummySpawns.Add(new TrainingDummySpawnRecord
                    {
                        EntityName = entityName,
                        Position = pos,
                        EntityType = entityType,
                        Level = Mathf.Max(1, level),
                        Core = entity.Core
                    });
                }

                // With a threshold of 3, the third spawn clears the dead-body pool and the count
                // restarts at 0. A missing config or a threshold of 0 turns this off.
                int threshold = ConfigInitSingleton<TrainingConfig>.Current?.AutoClearBodiesThreshold ?? 0;
                if (threshold > 0)
                {
                    spawnCount++;
                    if (spawnCount >= threshold)
                    {
                        ClearDeadBodies();
                        spawnCount = 0;
                    }
                }
            }
        }

        public static void ResetDummies()
        {
            if (!EnsureContext() || isResettingDummies) return;
            isResettingDummies = true;
            // The version is raised before the task starts, so the task's number is the current
            // one until another reset or ClearContext runs.
            ResetDummiesAsync(++dummyResetVersion).Forget();
        }

        /// <summary>
        /// Works in three phases: despawn tracked dummies, respawn them from their records in
        /// order, then reset in place any dummies that were not spawned by this service. It runs
        /// without being awaited, so the finally block is what releases the isResettingDummies
        /// guard.
        /// </summary>
        private static async UniTask ResetDummiesAsync(int resetVersion)
        {
            try
            {
                // Works on a copy of the records so that spawns started during the await do not
                // change the set being reset. The Core fields are still written back to the shared
                // record objects.
                List<TrainingDummySpawnRecord> records = trainingDummySpawns.ToList();
                var trackedCores = new HashSet<Core>(records.Where(record => record.Core).Select(record => record.Core));
                // Preplaced dummies are active dummy cores that no record tracks. They are
                // collected before despawning so that respawned cores cannot be mistaken for them.
                var preplacedDummies = CoreManager.ActiveCores
                    .Where(core => IsTrainingDummy(core) && !trackedCores.Contains(core)).ToList();
                var oldRoots = new HashSet<GameObject>();
                foreach (TrainingDummySpawnRecord record in records)
                {
                    Core previous = record.Core;
                    GameObject root = previous ? previous.Root : null;
                    // oldRoots stops the same root from being pooled twice when two records share
                    // it. Inactive roots are left alone because they are already gone.
                    if (root && root.activeInHierarchy && oldRoots.Add(root))
                    {
                        // Health is refilled before pooling, so an instance later reused from the
                        // pool does not start damaged.
                        PrepareCoreForReset(previous);
                        AssetsManager.ReturnObjectToPool(root, notify: false);
                    }
                }

                Transform group = BattleManager.Instance
                    ? BattleManager.Instance.transform
                    : Player.Instance.transform;

                foreach (TrainingDummySpawnRecord record in records)
                {
                    DALROVO.FSMSystem.EntityBase entity =
                        await EntityUtility.SpawnFromEntityNameAsync(record.EntityName, record.Position);
                    // A reset that has been superseded, or that finishes after leaving training,
                    // pools the entity it just spawned and stops. Records not yet reached keep
                    // their previous Core references.
                    if (resetVersion != dummyResetVersion || !IsTrainingActive)
                    {
                        if (entity) AssetsManager.ReturnObjectToPool(entity.gameObject, notify: false);
                        return;
                    }
                    if (!entity)
                    {
                        record.Core = null;
                        continue;
                    }

                    // Registration is turned off in SetEntityType and done explicitly with
                    // recordHostileSpawn false, and the spawn point and type are set first so the
                    // core is registered with them.
                    entity.SetEntityType(record.EntityType, group, addActiveEntity: false);
                    Core core = entity.Core;
                    core.RegisteredSpawnPoint = group;
                    core.RegisteredEntityType = record.EntityType;
                    CoreManager.AddActiveEntity(core, recordHostileSpawn: false);
                    ApplyLevel(core, record.Level);
                    record.Core = core;
                }
                foreach (Core core in preplacedDummies) ResetPreplacedDummy(core);
                // Damage statistics are only cleared when at least one dummy was actually reset.
                if ((records.Count > 0 || preplacedDummies.Count > 0) && DamageCounter.Instance)
                    DamageCounter.Instance.ResetTrainingStats();
            }
            finally
            {
                // Only the newest reset clears the guard; an older reset that was superseded must
                // not unlock while the newer one is still running.
                if (resetVersion == dummyResetVersion) isResettingDummies = false;
            }
        }

        /// <summary>
        /// Resets a dummy that was already in the scene without pooling it: refill health, cycle
        /// its root off and on, then restore its entity type and spawn point.
        /// </summary>
        private static void ResetPreplacedDummy(Core core)
        {
            if (!core || !core.Root || !core.Root.activeInHierarchy) return;
            GameObject root = core.Root;
            // Type, spawn point and registration state are read before the deactivate and
            // reactivate cycle, because that cycle runs the components' disable and enable
            // callbacks.
            EntityType entityType = core.EntityType;
            Transform spawnPoint = core.SpawnPoint;
            bool wasRegistered = core.RegisteredSpawnPoint != null;

            PrepareCoreForReset(core);
            root.SetActive(false);
            root.SetActive(true);
            core.SetEntityType(entityType, spawnPoint, addActiveEntity: false);
            // Only a dummy that had a registered spawn point before the reset is registered again,
            // and only while that spawn point still exists.
            if (wasRegistered && spawnPoint)
            {
                core.RegisteredSpawnPoint = spawnPoint;
                core.RegisteredEntityType = entityType;
                CoreManager.AddActiveEntity(core, recordHostileSpawn: false);
            }
        }

        private static void PrepareCoreForReset(Core core)
        {
            var stats = core.GetCoreComponent<Stats>();
            if (stats != null) stats.Health.SetCurrent(stats.Health.MaxValue);
        }

        /// <summary>
        /// A core counts as a dummy if its current type is Dummy or its entity data defaults to
        /// Dummy. This also catches a dummy whose type has since been overridden.
        /// </summary>
        internal static bool IsTrainingDummy(Core core)
        {
            return core &&
                   (core.EntityType == EntityType.Dummy ||
                    (core.EntityData && core.EntityData.DefaultType == EntityType.Dummy));
        }

        /// <summary>
        /// Order matters: the loadout is restored first, then enemies are cleared, then the player
        /// is healed. Healing last means health is filled after the restored weapons, cards and
        /// relics have been added.
        /// </summary>
        public static void ResetTraining()
        {
            if (!EnsureContext()) return;
            RestoreLoadout();
            ClearEnemies();
            Heal();
        }

        public static void Heal()
        {
            if (!EnsureContext()) return;
            Player.Instance.Heal(true);
        }

        /// <summary>
        /// Kills the player through DieWithOutDeathEvent, which is the same call ClearEnemies uses
        /// on enemies.
        /// </summary>
        public static void LeaveTraining()
        {
            if (!EnsureContext()) return;
            Death playerDeath = Player.Instance.Core.GetCoreComponent<Death>();
            if (playerDeath != null) playerDeath.DieWithOutDeathEvent();
        }

        public static void OpenWeaponModPanel()
        {
            if (!EnsureContext()) return;
            WeaponModPickup.TriggerModPanel(Player.Instance.Core);
        }

        public static void AddCoins()
        {
            if (!EnsureContext()) return;
            // Grants 99999 coins and 99999 forge tokens in one IncreaseResourceEvent.
            SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(
                Player.Instance.Core,
                new Dictionary<ResourceType, int>
                {
                    { ResourceType.Coin, 99999 },
                    { ResourceType.ForgeToken, 99999 }
                });
        }

        /// <summary>
        /// Toggles the active state of the damage counter's GameObject; it does not check the
        /// training room.
        /// </summary>
        public static void ToggleDpsPanel()
        {
            if (DamageCounter.Instance)
            {
                DamageCounter.Instance.gameObject.SetActive(!DamageCounter.Instance.gameObject.activeSelf);
            }
        }

        public static void EquipKeepsake(KeepsakeDataSO keepsake)
        {
            if (!EnsureContext() || keepsake == null) return;
            var player = Player.Instance;
            if (player == null || player.Core == null) return;
            var ki = player.Inventory?.KeepsakeInventory;
            // Equip returning false stops the method before the alert, so nothing is announced
            // when equipping fails.
            if (ki == null || !ki.Equip(keepsake)) return;
            var text = ConfigInitSingleton<TextConfig>.Current;
            DALROVO.POBUtilities.LocalizationUtilities.ShowAlert(
                DALROVO.POBUtilities.LocalizationUtilities.GetText(text.KeepsakeName, keepsake.ID), 2f);
        }

        public static void EquipKeepsakeGroup(ResolvedKeepsakeGroup group)
        {
            if (!EnsureContext() || !group.CanEquip) return;
            var player = Player.Instance;
            if (player == null || player.Core == null) return;
            var ki = player.Inventory?.KeepsakeInventory;
            // Same flow as EquipKeepsake, but the alert names the group's CurrentKeepsake.
            if (ki == null || !ki.EquipGroup(group)) return;
            var text = ConfigInitSingleton<TextConfig>.Current;
            DALROVO.POBUtilities.LocalizationUtilities.ShowAlert(
                DALROVO.POBUtilities.LocalizationUtilities.GetText(text.KeepsakeName, group.CurrentKeepsake.ID), 2f);
        }

        /// <summary>
        /// Gate for every training action. Leaving training drops the snapshot, so the next room
        /// visit captures a new one on the first successful call.
        /// </summary>
        private static bool EnsureContext()
        {
            if (!IsTrainingActive || Player.Instance == null)
            {
                context = null;
                return false;
            }

            context ??= TrainingContext.Capture(Player.Instance.Core);
            return context != null;
        }

        /// <summary>
        /// Rebuilds the loadout from the snapshot: remove current cards and relics, remove all
        /// weapons, then add the original weapons, cards and relics in that order. Without a
        /// snapshot or a PlayerInventory it does nothing.
        /// </summary>
        private static void RestoreLoadout()
        {
            if (context == null) return;
            Core core = Player.Instance.Core;
            PlayerInventory playerInventory = core.GetCoreComponent<PlayerInventory>();
            if (playerInventory == null) return;

            // Null entries are filtered out and the list is copied before removal events begin to
            // change the inventory.
            foreach (CardDataSO card in playerInventory.CardInventory.CardStatus.Values
                         .SelectMany(status => status.CardsData)
                         .Where(card => card != null)
                         .ToList())
            {
                SubjectEvent<RemoveCardEvent, Core, CardMutationContext>.Trigger(core, card);
            }

            foreach (RelicDataSO relic in playerInventory.RelicInventory.Relics
                         .Where(relic => relic != null)
                         .ToList())
            {
                // Relic removals and re-adds use the Restore reason, while ClearRelics passes only
                // the relic.
                SubjectEvent<RemoveRelicEvent, Core, RelicMutationContext>.Trigger(
                    core,
                    new RelicMutationContext(relic, RelicMutationReason.Restore));
            }

            SubjectEvent<RemoveAllWeaponEvent, Core>.Trigger(core);

            foreach (WeaponStatus weapon in context.OriginalWeapons.Values)
            {
                // Each restore adds weapon.Clone() instead of the stored WeaponStatus object.
                SubjectEvent<AddWeaponEvent, Core, WeaponStatus>.Trigger(core, weapon.Clone());
            }

            foreach (CardDataSO card in context.OriginalCards)
            {
                SubjectEvent<AddCardEvent, Core, CardMutationContext>.Trigger(core, card);
            }

            foreach (RelicDataSO relic in context.OriginalRelics)
            {
                SubjectEvent<AddRelicEvent, Core, RelicMutationContext>.Trigger(
                    core,
                    new RelicMutationContext(relic, RelicMutationReason.Restore));
            }
        }

        /// <summary>
        /// Returns false when there is no player, no core, no PlayerInventory or no relic
        /// inventory. The out values can then be null.
        /// </summary>
        private static bool TryGetPlayerRelicInventory(out Core core, out RelicInventory relicInventory)
        {
            core = Player.Instance ? Player.Instance.Core : null;
            var playerInventory = core ? core.GetCoreComponent<PlayerInventory>() : null;
            relicInventory = playerInventory?.RelicInventory;
            return core && relicInventory != null;
        }

        private static void ApplyLevel(Core core, int level)
        {
            // Levels of 1 or less add nothing. For level 5, a LevelAttributeUP entry with 5 stacks
            // is sent through BuffEvent with the source "TrainingLevel" and the core as both
            // target and source.
            if (!core || level <= 1) return;
            BuffAbleInfo levelInfo = default;
            levelInfo.SetStacks(level);
            var overrideData = new Dictionary<BuffType, BuffAbleInfo>
            {
                { BuffType.LevelAttributeUP, levelInfo }
            };
            SubjectEvent<BuffEvent, Core, (string, Core, Dictionary<BuffType, BuffAbleInfo>)>.Trigger(
                core,
                ("TrainingLevel", core, overrideData));
        }
    }
}
