/*
 * Keeps the game's player-level data: input rebinding overrides in global storage, and weapon,
 * card and relic collections, ban sets and cat bar stock and menu through the permanent-key and
 * slot helpers. It also runs startup save recovery and backups. The load methods replace the
 * shared static sets and dictionaries, repairing or migrating stored data and writing it back only
 * when it changed. The collection and ban save methods return early while training is active. At
 * startup, CheckAndRestoreSaveData resumes pending slot deletions, migrates the legacy save,
 * selects the last used slot and recovers pending transactions. It then checks for corruption and
 * restores from a backup or quarantines the file, and every file check separates a sharing
 * conflict (defer) from missing data.
 */
using PixelCrushers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Image = UnityEngine.UI.Image;

namespace DALROVO
{
    public static partial class SaveUtilities
    {
        #region Rebinding

        /// <summary>
        /// Reads rebinding JSON for the action from the global store, not the slot file, under the
        /// rebind prefix plus the action name. Any exception is caught and logged, so one bad entry
        /// does not stop the other actions from loading.
        /// </summary>
        public static void LoadBindingOverrides(InputAction action)
        {
            try
            {
                string key = rebind + action.name;
                string rebindings = ES3Compat.LoadGlobal(key, string.Empty);

                // An empty string is the default for an absent key, so actions that were never
                // rebound keep their bindings untouched.
                if (!string.IsNullOrEmpty(rebindings))
                {
                    action.LoadBindingOverridesFromJson(rebindings);
                }
            }
            catch(System.Exception e)
            {
                Debug.LogError($"[Save] Failed to load binding overrides for {action.name}: {e.Message}. Using default bindings.");
            }
        }

        /// <summary>
        /// Writes under the same key LoadBindingOverrides reads. There is no try/catch here, so
        /// storage errors reach the caller.
        /// </summary>
        public static void SaveBindingOverrides(InputAction action)
        {
            string key = rebind + action.name;
            string data = action.SaveBindingOverridesAsJson();
            ES3Compat.SaveGlobal(key, data);
        }

        #endregion

        #region Unlock & Collection

        /// <summary>
        /// Key names for permanent collection and ban data. The two ban keys are the legacy ones,
        /// which LoadMigratedBanSet reads only when the V2 key is absent.
        /// </summary>
        public static string UnlockWeaponKey => "UnlockWeapon";
        public static string CollectionWeaponKey => "CollectionWeapon";
        public static string TastedDrinkKey => "TastedCatBarDrinks";
        public static string CollectionCardKey => "CollectionCard";
        public static string CollectionRelicKey => "CollectionRelic";
        public static string CardBanKey => "CardBan";
        public static string WeaponBanKey => "WeaponBan";

        /// <summary>
        /// The current in-memory set is the fallback when nothing is stored.
        /// PreserveUnknownContentIds returns the same instance it receives, so
        /// LoadValidatedCollection never writes back for weapons.
        /// </summary>
        public static void LoadWeaponCollection()
        {
            CollectedWeaponIDs = LoadValidatedCollection(
                CollectionWeaponKey,
                CollectedWeaponIDs,
                PreserveUnknownContentIds,
                value => AddPermKey(CollectionWeaponKey, value));
        }

        /// <summary>
        /// Counts only IDs that WorkshopSessionIntegrity does not report as runtime content, so the
        /// achievement sync sees official weapons only. A null set gives 0.
        /// </summary>
        public static int GetOfficialCollectedWeaponCount()
        {
            return CollectedWeaponIDs?.Count(id => !WorkshopSessionIntegrity.IsRuntimeContentId(id)) ?? 0;
        }
        /// <summary>
        /// HashSet.Add returns false for an ID already collected, so a duplicate causes no write
        /// and no achievement sync. The sync passes the absolute official count, not an increment.
        /// </summary>
        public static void SaveWeaponCollection(DALROVO.CoreSystem.WeaponStatus status)
        {
            if (TrainingService.IsTrainingActive) return;
            if (!CollectedWeaponIDs.Add(status.WeaponData.ID))
                return;

            AddPermKey(CollectionWeaponKey, CollectedWeaponIDs);
            POBAchievements.SyncWeaponCollectionCount(GetOfficialCollectedWeaponCount());
        }

        /// <summary>
        /// Uses the same path as the weapon load: the current set is the fallback, and the identity
        /// validator means nothing is written back.
        /// </summary>
        public static void LoadCardCollection()
        {
            CollectedCardIDs = LoadValidatedCollection(
                CollectionCardKey,
                CollectedCardIDs,
                PreserveUnknownContentIds,
                value => AddPermKey(CollectionCardKey, value));
        }

        /// <summary>
        /// Storage yielding null becomes an empty set. The write-back runs only when the validator
        /// returned a different instance with different content. For example, {a,b} validated to
        /// {a} is saved, while the same instance or an equal copy causes no write.
        /// </summary>
        private static HashSet<string> LoadValidatedCollection(
            string key,
            HashSet<string> fallback,
            System.Func<HashSet<string>, HashSet<string>> validator,
            System.Action<HashSet<string>> persist)
        {
            var loaded = LoadPermKey(key, fallback) ?? new HashSet<string>();
            var valid = validator?.Invoke(loaded) ?? loaded;
            if (loaded != valid && !loaded.SetEquals(valid))
                persist?.Invoke(valid);

            return valid;
        }

        /// <summary>
        /// Identity validator. The null guard only matters for direct null input, because
        /// LoadValidatedCollection never passes null.
        /// </summary>
        private static HashSet<string> PreserveUnknownContentIds(HashSet<string> ids)
        {
            return ids ?? new HashSet<string>();
        }

        /// <summary>
        /// The ID is added before the provider check, so an already-collected card returns without
        /// a lookup. An ID unknown to CardDataProvider is removed again, leaving the set and
        /// storage as they were. Each new card adds 1 to the counter, unlike the weapon count sync.
        /// </summary>
        public static void SaveCardCollection(CardDataSO card)
        {
            if (TrainingService.IsTrainingActive) return;
            if (!CollectedCardIDs.Add(card.ID))
                return;

            if (!CardDataProvider.Contains(card.ID))
            {
                CollectedCardIDs.Remove(card.ID);
                return;
            }

            AddPermKey(CollectionCardKey, CollectedCardIDs);
            POBAchievements.AddCounter("Collection.Card", 1);
        }

        /// <summary>
        /// Unlike the weapon and card loads, the fallback here is a new empty set rather than the
        /// current one. When the relic config or its data is not available, every loaded ID is kept
        /// without validation.
        /// </summary>
        public static void LoadRelicCollection()
        {
            CollectedRelicIDs = LoadPermKey(CollectionRelicKey, new HashSet<string>());
            var before = CollectedRelicIDs.Count;
            var validRelics = DALROVO.POBAssets.RelicConfig?.RelicData;
            if (validRelics == null) return;
            var removed = 0;
            // Iterates over a ToList copy because removing from a HashSet while enumerating it
            // throws.
            foreach (var id in CollectedRelicIDs.ToList())
            {
                if (!validRelics.ContainsKey(id))
                {
                    Debug.LogWarning($"[Save] 移除无效遗物ID: {id}");
                    CollectedRelicIDs.Remove(id);
                    removed++;
                }
            }
            // Writes back only when something was dropped. For example, 5 loaded with 2 unknown
            // logs 5, 2 and 3 remaining, then saves the 3.
            if (removed > 0)
            {
                Debug.LogWarning($"[Save] LoadRelicCollection: 加载{before}个, 移除{removed}个无效ID, 剩余{CollectedRelicIDs.Count}个");
                AddPermKey(CollectionRelicKey, CollectedRelicIDs);
            }
        }

        /// <summary>
        /// Unity's bool conversion rejects a null or destroyed relic. When the relic config is
        /// missing, a new ID is accepted unchecked. When the config is present and lacks the ID,
        /// the add is undone and nothing is saved.
        /// </summary>
        public static void SaveRelicCollection(RelicDataSO relic)
        {
            if (TrainingService.IsTrainingActive) return;
            if (!relic || !CollectedRelicIDs.Add(relic.ID))
                return;
            var validRelics = DALROVO.POBAssets.RelicConfig?.RelicData;
            if (validRelics != null && !validRelics.ContainsKey(relic.ID))
            {
                CollectedRelicIDs.Remove(relic.ID);
                return;
            }

            AddPermKey(CollectionRelicKey, CollectedRelicIDs);
            POBAchievements.AddCounter("Collection.Relic", 1);
        }
        #endregion

        #region LimitBan

        /// <summary>
        /// Stores enum members by name so the V2 ban keys hold strings that ToEnumSet parses back.
        /// </summary>
        private static HashSet<string> ToStringSet<T>(HashSet<T> enumSet) where T : System.Enum
        {
            return enumSet.Select(e => e.ToString()).ToHashSet();
        }

        /// <summary>
        /// Names that fail to parse are logged and dropped, so one unknown entry does not fail the
        /// whole ban load.
        /// </summary>
        private static HashSet<T> ToEnumSet<T>(HashSet<string> stringSet) where T : struct, System.Enum
        {
            HashSet<T> result = new();
            foreach (var str in stringSet)
            {
                if (System.Enum.TryParse<T>(str, out var value))
                    result.Add(value);
                else
                    Debug.LogWarning($"[Save] Skipped unknown enum: {str}");
            }
            return result;
        }
        /// <summary>
        /// Extension that keys by enum name. ToDictionary throws if two keys produce the same
        /// string.
        /// </summary>
        public static Dictionary<string, V> ToStringKeyDict<K, V>(this Dictionary<K, V> enumDict) where K : System.Enum
        {
            return enumDict.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value);
        }

        /// <summary>
        /// Assigns through the indexer, so if two strings parse to the same key the later one wins.
        /// Keys that fail to parse are logged and skipped.
        /// </summary>
        public static Dictionary<K, V> ToEnumKeyDict<K, V>(this Dictionary<string, V> stringDict) where K : struct, System.Enum
        {
            Dictionary<K, V> result = new();
            foreach (var kv in stringDict)
            {
                if (System.Enum.TryParse<K>(kv.Key, out var key))
                    result[key] = kv.Value;
                else
                    Debug.LogWarning($"[Save] Skipped unknown enum key: {kv.Key}");
            }
            return result;
        }

        /// <summary>
        /// Reads the V2 string-based key and migrates the legacy enum-typed key when V2 is absent.
        /// The current set is the fallback.
        /// </summary>
        public static void LoadWeaponBan()
        {
            BannedWeaponSeries = LoadMigratedBanSet<WeaponSeries>(
                WeaponBanKeyV2,
                WeaponBanKey,
                BannedWeaponSeries,
                () => ES3Compat.Load(WeaponBanKey, new HashSet<WeaponSeries>(), SlotSettings),
                value => AddPermKey(WeaponBanKeyV2, ToStringSet(value)),
                "WeaponBan");
        }

        /// <summary>
        /// Writes only the V2 key. The legacy key is left to LoadMigratedBanSet to remove.
        /// </summary>
        public static void SaveWeaponBan()
        {
            if (TrainingService.IsTrainingActive) return;
            AddPermKey(WeaponBanKeyV2, ToStringSet(BannedWeaponSeries));
        }

        public static void LoadCardBan()
        {
            BannedCardSeries = LoadMigratedBanSet<ItemSeries>(
                CardBanKeyV2,
                CardBanKey,
                BannedCardSeries,
                () => ES3Compat.Load(CardBanKey, new HashSet<ItemSeries>(), SlotSettings),
                value => AddPermKey(CardBanKeyV2, ToStringSet(value)),
                "CardBan");
        }

        /// <summary>
        /// An existing V2 key always wins, and legacy data is ignored. If reading V2 throws, the
        /// fallback is returned with no migration attempt. If neither key exists, the fallback is
        /// returned. A null fallback becomes an empty set on every such path.
        /// </summary>
        private static HashSet<TEnum> LoadMigratedBanSet<TEnum>(
            string versionedKey,
            string legacyKey,
            HashSet<TEnum> fallback,
            System.Func<HashSet<TEnum>> loadLegacy,
            System.Action<HashSet<TEnum>> persist,
            string logName) where TEnum : struct, System.Enum
        {
            var result = fallback;
            try
            {
                if (ES3.KeyExists(versionedKey, SlotSettings))
                    return ToEnumSet<TEnum>(ES3Compat.Load(versionedKey, new HashSet<string>(), SlotSettings));
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Save] Failed to load {logName} V2: {e.Message}");
                return result ?? new HashSet<TEnum>();
            }

            try
            {
                if (!ES3.KeyExists(legacyKey, SlotSettings))
                    return result ?? new HashSet<TEnum>();

                // Legacy-only case: the set is written as V2, the legacy key is removed, and a
                // flush is attempted.
                var legacy = loadLegacy() ?? new HashSet<TEnum>();
                // Result is replaced before persisting, so if persist or a later step throws, the
                // catch returns the legacy set that was read rather than the fallback.
                result = legacy;
                persist(legacy);
                // Removed only after the V2 write was queued. If both keys survive an interrupted
                // flush, the next load still takes the V2 branch.
                RemoveSaveKey(legacyKey, true);
                // A deferred flush only logs. The migrated set is returned and used in memory
                // either way.
                if (!TryFlushDirtyOnly())
                    Debug.LogWarning($"[Save] {logName} migration transaction deferred.");
                return legacy;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Save] Failed to migrate {logName}: {e.Message}");
                return result ?? new HashSet<TEnum>();
            }
        }

        /// <summary>
        /// Writes only the V2 card ban key, like SaveWeaponBan.
        /// </summary>
        public static void SaveCardBan()
        {
            if (TrainingService.IsTrainingActive) return;
            AddPermKey(CardBanKeyV2, ToStringSet(BannedCardSeries));
        }

        /// <summary>
        /// Defaults to false when the key is absent.
        /// </summary>
        public static void LoadNegativeEffectCardBan()
        {
            DisableNegativeEffectCards = LoadPermKey(NegativeEffectCardBanKey, false);
        }

        public static void SaveNegativeEffectCardBan()
        {
            if (TrainingService.IsTrainingActive) return;
            AddPermKey(NegativeEffectCardBanKey, DisableNegativeEffectCards);
        }

        #endregion

        #region CatBar

        /// <summary>
        /// Read-only view for callers. Changes go through the methods below, which write to the
        /// backing dictionary.
        /// </summary>
        public static IReadOnlyDictionary<string, int> CatBarStock => catBarStock;
        /// <summary>
        /// Adds to an existing entry or creates one, with no clamping, so a negative amount can
        /// leave stock below zero. Nothing is saved here.
        /// </summary>
        public static void ChangeCatBarStock(string id, int amount)
        {
            if (CatBarStock.ContainsKey(id))
            {
                catBarStock[id] += amount;
                return;
            }

            catBarStock[id] = amount;
        }

        /// <summary>
        /// Overwrites the entry whatever its value, without saving.
        /// </summary>
        public static void SetCatBarStock(string id, int amount)
        {
            catBarStock[id] = amount;
        }

        /// <summary>
        /// Merges by item asset name and clamps each result at 0. For example, stock 3 plus -5
        /// gives 0, and a new item with -2 starts at 0. Two items sharing a name add into one
        /// entry.
        /// </summary>
        public static void SaveCatBarStock(Dictionary<CatBarItem, int> itemCounts)
        {
            foreach (var kv in itemCounts)
            {
                var key = kv.Key;
                var value = kv.Value;

                if (CatBarStock.ContainsKey(key.name))
                {
                    catBarStock[key.name] += value;
                    if (CatBarStock[key.name] < 0) catBarStock[key.name] = 0;
                }
                else
                {
                    catBarStock[key.name] = value < 0 ? 0 : value;
                }
            }

            // Passes a new dictionary built from the stock rather than the live one, then attempts
            // a flush. A deferred flush only logs.
            AddPermKey(catBarStockKey, new Dictionary<string, int>(catBarStock));
            if (!TryFlushDirtyOnly())
                Debug.LogWarning("[Save] CatBar stock save deferred.");
        }

        /// <summary>
        /// Saves the stock as it stands, without merging any counts.
        /// </summary>
        public static void SaveCatBarStock()
        {
            AddPermKey(catBarStockKey, new Dictionary<string, int>(catBarStock));
            if (!TryFlushDirtyOnly())
                Debug.LogWarning("[Save] CatBar stock save deferred.");
        }

        /// <summary>
        /// The current dictionary is the default when the key is absent, and a null result becomes
        /// empty.
        /// </summary>
        public static void LoadCatBarStock()
        {
            try
            {
                catBarStock = ES3Compat.Load(catBarStockKey, catBarStock, SlotSettings) ?? new Dictionary<string, int>();
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[Save] Failed to load cat bar stock: {e.Message}. Using default value.");
                // Assignment did not happen, so this clears whichever dictionary was held before
                // the failed load.
                catBarStock.Clear();
            }
        }

        public static void SaveMenu()
        {
            AddPermKey(MenuStockKey, new Dictionary<string, int>(CatBarMenu));
            if (!TryFlushDirtyOnly())
                Debug.LogWarning("[Save] CatBar menu save deferred.");
        }

        /// <summary>
        /// Entries with zero or negative counts are dropped after loading. For example, {A:2, B:0,
        /// C:-1} becomes {A:2}. Keys are copied with ToArray because the loop removes from the
        /// dictionary.
        /// </summary>
        public static void LoadMenu()
        {
            try
            {
                CatBarMenu = ES3Compat.Load(MenuStockKey, CatBarMenu, SlotSettings) ?? new Dictionary<string, int>();

                if (CatBarMenu.Count > 0)
                {
                    foreach (var key in CatBarMenu.Keys.ToArray())
                    {
                        if (!CatBarMenu.TryGetValue(key, out var item) || item <= 0)
                        {
                            CatBarMenu.Remove(key);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // On failure the existing menu instance is cleared in place rather than replaced.
                Debug.LogError($"[Save] Failed to load menu: {e.Message}. Using default value.");
                CatBarMenu.Clear();
            }
        }

        /// <summary>
        /// 原子地消费一份已承接/已对账的酒馆商品。缺失或数量不足时只修正菜单，不创造菜单数量。
        /// </summary>
        public static bool TryConsumeCatBarMenuItem(string id, int amount = 1)
        {
            // A null or empty id, or a non-positive amount, returns false without touching the
            // menu or storage.
            if (string.IsNullOrEmpty(id))
                return false;
            if (amount <= 0)
                return false;
            // A missing or non-positive entry returns false, so nothing is consumed or created.
            if (!CatBarMenu.TryGetValue(id, out var current) || current <= 0)
                return false;

            // Consuming more than is held still succeeds. For example, 1 held with amount 3 goes
            // to -2 and the entry is removed.
            current -= amount;
            if (current <= 0)
                CatBarMenu.Remove(id);
            else
                CatBarMenu[id] = current;

            // The menu is saved, with a flush attempt, before tasting is recorded.
            SaveMenu();

            // The tasted set is reloaded from permanent storage on each call. Only the first taste
            // of an id bumps the counter and checks the variety threshold, and the unlock fires
            // once the set size reaches that threshold.
            var tasted = LoadPermKey(TastedDrinkKey, new HashSet<string>());
            if (tasted.Add(id))
            {
                AddPermKey(TastedDrinkKey, tasted);
                POBAchievements.AddCounter("Drink.Tasted", 1);
                if (POBAchievements.TryGetThreshold(SpecialAchievementType.DrinkVariety, out var req)
                    && tasted.Count >= req)
                    POBAchievements.Unlock(SpecialAchievementType.DrinkVariety);
            }

            return true;
        }



        #endregion

        #region BackUp

        /// <summary>
        /// Properties re-read on each access, so they resolve to whichever slot the Slot* paths
        /// point at when called.
        /// </summary>
        static string backupFilePath => SlotBackupPath;
        static string previousBackupFilePath => SlotBackupPreviousPath;
        static string saveFilePath => SlotFilePath;

        public static void CheckAndRestoreSaveData()
        {
            // Checks slots 1 to 3. Evidence pruning runs only for a slot whose pending deletion
            // finished or was not needed, and a failure there is logged without stopping startup.
            for (int i = 1; i <= 3; i++)
            {
                string deletionError;
                bool deletionReady = TryResumePendingSlotDeletion(i, out deletionError, false);
                if (!deletionReady)
                {
                    Debug.LogError($"[Save] Slot {i} deletion could not resume at startup: {deletionError}");
                }

                string pruneError;
                if (deletionReady
                    && !SlotStorageInventory.TryPruneCompletedTransactionEvidence(
                        PersistentDataPath,
                        i,
                        out pruneError))
                {
                    Debug.LogWarning($"[Save] Slot {i} completed transaction evidence retention failed: {pruneError}");
                }
            }

            // Migrates the legacy save and selects the last used slot first, because every later
            // step works on the current slot.
            MigrateLegacySaveIfNeeded();
            LoadLastUsedSlot();

            // If the schema disposition rules out recovery, only writability is ensured.
            // Transaction recovery, file migrations and the corruption check are all skipped.
            if (!CanAttemptCurrentSlotRecovery(GetCurrentSlotSchemaDisposition()))
            {
                EnsureCurrentSlotSchemaWritable();
                return;
            }

            // A pending transaction that cannot be recovered stops startup recovery, so later
            // steps never see a half-applied slot.
            if (!TryRecoverPendingSlotTransaction())
                return;

            if (!EnsureCurrentSlotSchemaWritable())
                return;

            // Sanitizing and type-string migration run before the corruption check, which inspects
            // the file as these steps leave it.
            SanitizeLegacySaveFile(SlotFilePath);
            ES3TypeStringMigration.TryMigrateDefaultSaveFile();
            ES3TypeStringMigration.TryMigrateFile(SlotFilePath);

            if (IsSaveFileCorrupted())
            {
                RestoreBackup();
            }

            TryRecoverLegacyResources();
        }

        /// <summary>
        /// True if either the primary or the previous backup has a level or endless checkpoint.
        /// </summary>
        static bool BackupHasUsableCheckpoint()
        {
            return BackupHasUsableCheckpoint(backupFilePath, "backup")
                || BackupHasUsableCheckpoint(previousBackupFilePath, "previous backup");
        }

        /// <summary>
        /// A missing file, a sharing conflict and any other error all return false, so a backup
        /// that cannot be read never counts as a checkpoint source.
        /// </summary>
        static bool BackupHasUsableCheckpoint(string path, string sourceName)
        {
            try
            {
                if (!ES3.FileExists(path))
                    return false;

                var backupSettings = new ES3Settings(path);
                bool hasCheckpoint;
                return TryHasUsableCheckpointData(backupSettings, out hasCheckpoint) && hasCheckpoint;
            }
            catch (System.Exception e) when (IsSharing(e))
            {
                LogSlotTemporarilyUnavailable(sourceName + " checkpoint validation", e);
                return false;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Save] Failed to inspect {sourceName} checkpoint: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// The return value says whether the check completed, and the out value holds the answer. A
        /// missing file completes with no checkpoint. A sharing conflict returns false, meaning
        /// undetermined. Other errors return true with no checkpoint.
        /// </summary>
        static bool TryHasUsableCheckpointData(ES3Settings settings, out bool hasCheckpoint)
        {
            hasCheckpoint = false;

            try
            {
                if (settings == null || !ES3.FileExists(settings))
                    return true;

                // Level keys count only with a stored room name (see HasUsableLevelSaveKey). The
                // endless key counts by existence alone.
                hasCheckpoint =
                    HasUsableLevelSaveKey(settings, LevelSaveKey)
                    || HasUsableLevelSaveKey(settings, LevelSaveKeyEndless)
                    || HasUsableLevelSaveKey(settings, LevelSaveKeyEndlessNew)
                    || ES3.KeyExists(EndlessSaveKey, settings);
                return true;
            }
            catch (System.Exception e) when (IsSharing(e))
            {
                LogSlotTemporarilyUnavailable("checkpoint validation", e);
                return false;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Save] Failed to validate checkpoint data: {e.Message}");
                return true;
            }
        }

        /// <summary>
        /// Key existence is not enough: the loaded data must be non-null with a non-empty
        /// saveRoomName.
        /// </summary>
        static bool HasUsableLevelSaveKey(ES3Settings settings, string key)
        {
            if (!ES3.KeyExists(key, settings))
                return false;

            var saveData = ES3Compat.Load(key, new LevelSaveData(), settings);
            return saveData != null && !string.IsNullOrEmpty(saveData.saveRoomName);
        }

        /// <summary>
        /// Each sharing conflict returns false, so a locked slot file is left in place rather than
        /// being overwritten from a backup. Other unexpected errors return true and trigger a
        /// restore.
        /// </summary>
        static bool IsSaveFileCorrupted()
        {
            try
            {
                // 先檢查文件是否存在
                if (!ES3.FileExists(SlotFilePath))
                    return false;

                // 嘗試讀取檔案中的key，完整性檢查
                string[] keys;
                try
                {
                    keys = ES3.GetKeys(SlotSettings);
                }
                catch (System.Exception e) when (IsSharing(e))
                {
                    LogSlotTemporarilyUnavailable("corruption check", e);
                    return false;
                }
                catch (System.Exception e)
                {
                    Debug.LogError($"[Save] Cannot read keys from slot file: {e.Message}");
                    return true;
                }
                // A readable file with no keys counts as fresh, not corrupted.
                if (keys == null || keys.Length == 0)
                    return false;

                bool hasCheckpointFamily;
                // An undetermined checkpoint check is treated as not corrupted.
                if (!TryHasUsableCheckpointData(SlotSettings, out hasCheckpointFamily))
                    return false;

                // For example, a slot holding only the progress key and no level checkpoint, while
                // a backup has a level save with a room name, is restored from that backup.
                if (!hasCheckpointFamily && BackupHasUsableCheckpoint())
                {
                    Debug.LogWarning($"[Save] Slot {CurrentSlotIndex} has no usable checkpoint but a backup does. Treating as corrupted for restore.");
                    return true;
                }

                // A GameVersion key that is present but empty falls through to the progress-key
                // check instead of deciding the case.
                if (ES3.KeyExists("GameVersion", SlotSettings))
                {
                    try
                    {
                        var gameVersion = ES3Compat.Load<string>("GameVersion", string.Empty, SlotSettings);
                        if (!string.IsNullOrEmpty(gameVersion))
                            return false;
                    }
                    catch (System.Exception e) when (IsSharing(e))
                    {
                        LogSlotTemporarilyUnavailable("GameVersion check", e);
                        return false;
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogError($"[Save] Failed to read GameVersion: {e.Message}");
                        return true;
                    }
                }

                if (ES3.KeyExists(LevelSaveKey, SlotSettings) ||
                    ES3.KeyExists(GameProgressSaveKey, SlotSettings) ||
                    ES3.KeyExists(LevelSaveKeyEndless, SlotSettings) ||
                    ES3.KeyExists(LevelSaveKeyEndlessNew, SlotSettings))
                {
                    return false;
                }

                //数据文件里没有任何游戏存档 key → 损坏需要恢复
                //（用 GameVersion 判断新档有不可复现的坑：万一 GameVersion 丢了
                // 但进度 key 还在，就会误判为 corrupted 从 backup 覆盖掉。）
                Debug.LogWarning($"[Save] Slot {CurrentSlotIndex} has unknown data, treating as corrupted.");
                return true;

            }
            catch (System.Exception e) when (IsSharing(e))
            {
                LogSlotTemporarilyUnavailable("corruption check", e);
                return false;
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[Save] Corruption check failed: {e.Message}");
                return true;
            }
        }

        /// <summary>
        /// Tries the primary backup, then the previous one. A missing file counts as a reason to
        /// try the next. A result of Restored or Deferred stops the chain. If neither backup works,
        /// the slot file is moved aside.
        /// </summary>
        static void RestoreBackup()
        {
            BackupRestoreStatus restoreStatus = BackupRestoreStatus.TryNextBackup;

            if (ES3.FileExists(backupFilePath))
            {
                restoreStatus = TryRestoreBackupFile(backupFilePath, "backup");
            }

            if (restoreStatus != BackupRestoreStatus.TryNextBackup)
                return;

            if (ES3.FileExists(previousBackupFilePath))
            {
                restoreStatus = TryRestoreBackupFile(previousBackupFilePath, "previous backup");
            }

            if (restoreStatus != BackupRestoreStatus.TryNextBackup)
                return;

            if (!ES3.FileExists(saveFilePath))
                return;

            Debug.LogWarning("[Save] No valid backup file found. Quarantining corrupted save file.");
            QuarantineCorruptedFile(saveFilePath, "save without valid backup");
        }

        /// <summary>
        /// An undetermined data check returns Deferred, which stops the chain. A backup without
        /// recoverable keys is quarantined and the next one is tried.
        /// </summary>
        static BackupRestoreStatus TryRestoreBackupFile(string sourcePath, string sourceName)
        {
            try
            {
                bool hasRecoverableData;
                if (!TryHasRecoverableSaveData(new ES3Settings(sourcePath), out hasRecoverableData))
                    return BackupRestoreStatus.Deferred;

                if (!hasRecoverableData)
                {
                    Debug.LogWarning($"[Save] Skipped {sourceName} restore because it has no recoverable save data.");
                    QuarantineCorruptedFile(sourcePath, sourceName + " without recoverable data");
                    return BackupRestoreStatus.TryNextBackup;
                }

                var backupService = new SlotBackupService(
                    new FileSlotStorageAdapter());
                var restoreResult = backupService.RestoreVerifiedBackup(
                    CurrentSlotIndex,
                    saveFilePath,
                    sourcePath,
                    ValidateRecoverableSlotPath);
                // A failed restore result is logged and the next backup is tried without
                // quarantining the slot file. Only an exception quarantines the slot file here.
                if (restoreResult.Success)
                    return BackupRestoreStatus.Restored;

                Debug.LogError($"[Save] {sourceName} transaction restore failed: {restoreResult.Error}");
            }
            catch (System.Exception e) when (IsSharing(e))
            {
                LogSlotTemporarilyUnavailable(sourceName + " restore", e);
                return BackupRestoreStatus.Deferred;
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[Save] Failed to restore {sourceName}: {e.Message}");
                QuarantineCorruptedFile(saveFilePath, "save after " + sourceName + " restore failure");
            }

            return BackupRestoreStatus.TryNextBackup;
        }

        /// <summary>
        /// Renames rather than deletes, so the data stays on disk. A missing path does nothing, and
        /// errors are logged, not thrown.
        /// </summary>
        static void QuarantineCorruptedFile(string path, string reason)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return;

                string corruptPath = BuildUniqueCorruptPath(path);
                File.Move(path, corruptPath);
                Debug.LogWarning($"[Save] Quarantined corrupted {reason}: {corruptPath}");
            }
            catch (System.Exception e) when (IsSharing(e))
            {
                LogSlotTemporarilyUnavailable("quarantine " + reason, e);
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[Save] Failed to quarantine corrupted {reason}: {e.Message}");
            }
        }

        /// <summary>
        /// Uses local time to the second: path plus ".corrupt.&lt;yyyyMMddHHmmss&gt;.bak". Later
        /// collisions in the same second get ".1.bak" through ".99.bak", then a GUID name.
        /// </summary>
        static string BuildUniqueCorruptPath(string path)
        {
            string suffix = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            string corruptPath = path + ".corrupt." + suffix + ".bak";
            if (!File.Exists(corruptPath))
                return corruptPath;

            for (int i = 1; i < 100; i++)
            {
                string candidate = path + ".corrupt." + suffix + "." + i + ".bak";
                if (!File.Exists(candidate))
                    return candidate;
            }

            return path + ".corrupt." + suffix + "." + System.Guid.NewGuid().ToString("N") + ".bak";
        }

        /// <summary>
        /// Skips the backup when the slot file is missing, or when its recoverable data is absent
        /// or undetermined. Errors are logged and never thrown to the caller.
        /// </summary>
        public static void BackupSaveData()
        {
            try
            {
                if (!ES3.FileExists(saveFilePath))
                {
                    Debug.LogWarning("[Save] Save file not found. Backup skipped.");
                    return;
                }

                if (!HasRecoverableSaveData(SlotSettings))
                {
                    Debug.LogWarning($"[Save] Skipped backup because Slot {CurrentSlotIndex} has no recoverable save data.");
                    return;
                }

                var backupService = new SlotBackupService(
                    new FileSlotStorageAdapter());
                string error;
                if (!backupService.TryPublishVerifiedBackup(
                    saveFilePath,
                    backupFilePath,
                    previousBackupFilePath,
                    ValidateRecoverableSlotPath,
                    out error))
                {
                    Debug.LogError($"[Save] Back up fail {error}");
                    return;
                }
            }
            catch (System.Exception e) {
                Debug.LogError($"[Save] Back up fail {e.Message}");
            }
        }

        /// <summary>
        /// An undetermined check counts as no recoverable data.
        /// </summary>
        static bool HasRecoverableSaveData(ES3Settings settings)
        {
            bool hasRecoverableData;
            return TryHasRecoverableSaveData(settings, out hasRecoverableData) && hasRecoverableData;
        }


        /// <summary>
        /// Validator passed to SlotBackupService. Settings for the path are derived from
        /// SlotSettings, and any exception means the path is rejected.
        /// </summary>
        static bool ValidateRecoverableSlotPath(string path)
        {
            try
            {
                return HasRecoverableSaveData(new ES3Settings(path, SlotSettings));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches "Slot_&lt;n&gt;" without regard to case, ignoring the extension, with n from 1
        /// to 3. For example, "slot_2" gives 2, while "Slot_4" or "Slot_x" gives false with
        /// slotIndex 0.
        /// </summary>
        static bool TryGetSlotIndexFromPath(string path, out int slotIndex)
        {
            slotIndex = 0;
            string fileName = Path.GetFileNameWithoutExtension(path);
            return fileName.StartsWith("Slot_", System.StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(fileName.Substring("Slot_".Length), out slotIndex) &&
                slotIndex >= 1 &&
                slotIndex <= 3;
        }

        /// <summary>
        /// Returns false only for a sharing conflict. A missing file or an empty key list completes
        /// with no data.
        /// </summary>
        static bool TryHasRecoverableSaveData(ES3Settings settings, out bool hasRecoverableData)
        {
            hasRecoverableData = false;
            try
            {
                if (settings == null || !ES3.FileExists(settings))
                    return true;
                
                var keys = ES3.GetKeys(settings);

                if (keys == null || keys.Length == 0)
                    return true;

                foreach (var key in keys)
                {
                    if (IsRecoverableSaveKey(key))
                    {
                        hasRecoverableData = true;
                        return true;
                    }
                }
            }
            catch (System.Exception e) when (IsSharing(e))
            {
                LogSlotTemporarilyUnavailable("backup validation", e);
                return false;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Save] Failed to validate backup source: {e.Message}");
            }

            return true;
        }

        /// <summary>
        /// Unlike the checkpoint check, existence alone is enough here, and the progress key also
        /// counts.
        /// </summary>
        static bool IsRecoverableSaveKey(string key)
        {
            return key == LevelSaveKey ||
                key == GameProgressSaveKey ||
                key == LevelSaveKeyEndless ||
                key == LevelSaveKeyEndlessNew ||
                key == EndlessSaveKey;
        }
        #endregion

        #region Endless

        /// <summary>
        /// Key names for endless mode data.
        /// </summary>
        public static string CurrentTowerKey => "CurrentTower";
        public static string HighestTowerKey => "HighestTower";
        public static string EndlessSaveKey => "EndlessSave";

        /// <summary>
        /// Checks only the endless mode's own key. Any exception is read as no save.
        /// </summary>
        public static bool HasEndlessSave()
        {
            try
            {
                // HasEndlessSave 只检测无尽模式自己的旧存档 key (EndlessSave)。
                return ES3.KeyExists(EndlessSaveKey, SlotSettings);
            }
            catch { return false; }
        }

        /// <summary>
        /// Conservative companion check used after leaving an opened endless
        /// transaction. It may show a non-destructive recovery gate, but it must
        /// never validate, migrate, or recover save files just to decide whether
        /// that gate is worth opening.
        /// </summary>
        public static bool HasEndlessCompanionSaveForCurrentSlot()
        {
            // Level endless keys count by existence alone here, without the saveRoomName load that
            // HasUsableLevelSaveKey performs. Errors are logged and read as no companion save.
            try
            {
                return ES3.KeyExists(EndlessSaveKey, SlotSettings)
                    || ES3.KeyExists(LevelSaveKeyEndless, SlotSettings)
                    || ES3.KeyExists(LevelSaveKeyEndlessNew, SlotSettings);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Save] Failed to check endless companion save keys: {e.Message}");
                return false;
            }
        }
        #endregion
    }
}
