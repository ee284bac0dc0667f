using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using TelnoLio.Haptics;
using TALVOLIX.Analytics;

namespace DALROVO
{
    public static partial class SaveUtilities
    {
        private static void MigrateLegacyLevelData(ES3Settings slotSettings, bool allowRoomConfigLoad)
        {
            try
            {
                if (ES3.KeyExists(LevelSaveKey, slotSettings))
                    return;

                if (!ES3.KeyExists("LevelNumber", slotSettings))
                    return;

                LevelSaveData saveData = new LevelSaveData();

                try
                {
                    saveData.saveLevel = ES3.Load<int>("LevelNumber", 1, slotSettings);
                }
                catch (Exception)
                {
                    LevelType levelType = ES3Compat.Load<LevelType>("LevelNumber", LevelType.Tutorial, slotSettings);
                    saveData.saveLevel = (int)levelType;
                }

                if (ES3.KeyExists("LevelRoomNumber", slotSettings))
                    saveData.saveLevelRoomCount = ES3.Load<int>("LevelRoomNumber", 0, slotSettings);

                if (ES3.KeyExists("CurrentTotalRoom", slotSettings))
                    saveData.saveTotalRoomCount = ES3.Load<int>("CurrentTotalRoom", 0, slotSettings);

                if (ES3.KeyExists("Room", slotSettings))
                    saveData.saveRoomName = ES3Compat.Load<string>("Room", "", slotSettings);

                if (ES3.KeyExists("SelectedRooms", slotSettings))
                {
                    Dictionary<int, string> legacyNameMap = null;
                    try
                    {
                        legacyNameMap = ES3.Load<Dictionary<int, string>>("SelectedRooms", default(Dictionary<int, string>), slotSettings);
                    }
                    catch (Exception) {  }

                    if (legacyNameMap == null)
                    {
                        try
                        {
                            saveData.saveSelectedDoors = ES3Compat.Load<Dictionary<int, DALROVO.Utilities.DoorInfo>>(
                                "SelectedRooms", new Dictionary<int, DALROVO.Utilities.DoorInfo>(), slotSettings);
                        }
                        catch (Exception ex)
                        {
                            Debug.LogWarning($"[Save] SelectedRooms type incompatible, skipping: {ex.Message}");
                        }
                    }
                    else
                    {
                        // Rebuild DoorInfo from the room name. RoomType is resolved from the
                        // room config and never defaulted; unknown rooms are skipped.
                        Dictionary<string, RoomType> nameToType = allowRoomConfigLoad
                            ? ConfigLoadSingleton<LevelConfig>.Current?.RoomNameToType
                            : null;
                        if (nameToType == null || nameToType.Count == 0)
                        {
                            Debug.LogWarning("[Save] Legacy SelectedRooms migration deferred until room config is available.");
                            return;
                        }
                        foreach (var kvpName in legacyNameMap)
                        {
                            if (string.IsNullOrEmpty(kvpName.Value) || !nameToType.TryGetValue(kvpName.Value, out RoomType rt))
                            {
                                Debug.LogWarning($"[Save] Legacy SelectedRooms entry at step {kvpName.Key} " +
                                    $"references unknown room '{kvpName.Value}', skipping it.");
                                continue;
                            }
                            saveData.saveSelectedDoors[kvpName.Key] = new DALROVO.Utilities.DoorInfo
                            {
                                RoomName = kvpName.Value,
                                RoomType = rt,
                                Reward   = RewardType.NULL,
                            };
                        }
                    }
                }

                if (!StringComparer.OrdinalIgnoreCase.Equals(Path.GetFullPath(slotSettings.FullPath), Path.GetFullPath(SlotSettings.FullPath)))
                    throw new InvalidOperationException("Legacy level migration may only target the active slot.");
                AddPermKey(LevelSaveKey, saveData);
                if (!TryFlushDirtyOnly())
                    throw new IOException("Legacy level migration transaction deferred.");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Save] Failed to migrate legacy level data: {ex.Message}");
            }
        }

        private static void MigrateGlobalSettings()
        {
            try
            {
                ES3Settings settings = new ES3Settings(LegacySaveFilePath, null);

                string[] audioKeys = { "Master", "Music", "Sfx", "UI" };
                foreach (var key in audioKeys)
                {
                    if (ES3.KeyExists(key, settings))
                    {
                        
                        float value = ES3.Load<float>(key, settings);
                        ES3.Save(key, value, GlobalSettings);
                    }
                }

                string[] displayKeys = {
                    "Resolution", "FrameRate", "FullScreenMode", "Language", "VSync",
                    "Quality", "ShakeStrength", "ParticleInterval", "VFXIntensity",
                    "HitStopIntensity", "DamageFeedback", "DamageText", "AbilityEffect",
                    "TapDashDirection", "GamepadRumble"
                };
                foreach (var key in displayKeys)
                {
                    if (ES3.KeyExists(key, settings))
                    {
                        try
                        {
                            // Try as string first
                            string strValue = ES3.Load<string>(key, settings);
                            ES3.Save(key, strValue, GlobalSettings);
                        }
                        catch
                        {
                            try
                            {
                                float floatValue = ES3.Load<float>(key, settings);
                                ES3.Save(key, floatValue, GlobalSettings);
                            }
                            catch (Exception ex) { Debug.LogWarning($"[Save] Failed to migrate display setting '{key}': {ex.Message}"); }
                        }
                    }
                }
                foreach (string key in ES3.GetKeys(settings))
                {
                    if (key.StartsWith("InputMe"))
                    {
                        string stringValue = ES3.Load<string>(key, settings);
                        ES3.Save(key, stringValue, GlobalSettings);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Save] Failed to migrate some global settings: {ex.Message}");
            }
        }
        public static T LoadRunKey<T>(string key, T def = default(T))
        {
            lock (_syncLock)
            {
                if (_cache.TryGetValue(key, out var o) && !_deleted.Contains(key))
                {
                    _scopeOf[key] = SaveScope.Session;
                    return o is T ? (T)o : def;
                }
                if (_deleted.Contains(key))
                    return def;
            }

            try
            {
                string storeKey = ToStoreKey(key, SaveScope.Session);
                bool exists = ES3.KeyExists(storeKey, SlotSettings);
                T loaded = ES3Compat.Load<T>(storeKey, def, SlotSettings);   
                lock (_syncLock)
                {
                    _cache[key] = loaded;
                    _scopeOf[key] = SaveScope.Session;
                    if (exists) _persisted.Add(key); else _persisted.Remove(key); 
                }
                return loaded;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Save] Failed to load run key '{key}': {ex.Message}. Using default value.");
                ProtectFailedSlotRead(key, ex);
                return def;
            }
        }

        /// <summary>
        /// Permanent key load. Reads the value from the slot and refreshes the cache with it; a key
        /// whose cached value is not yet flushed keeps that value and returns it.
        /// </summary>
        public static T LoadPermKey<T>(string key, T def = default(T))
        {
            try
            {
                T value = ES3Compat.Load<T>(key, def, SlotSettings);
                lock (_syncLock)
                {
                    if (_dirty.Contains(key) && _cache.TryGetValue(key, out var pending))
                        return pending is T ? (T)pending : value;
                    _cache[key] = value;
                    _scopeOf[key] = SaveScope.Permanent;   
                }
                return value;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Save] Failed to load key '{key}': {ex.Message}. Slot protected; source preserved.");
                ProtectFailedSlotRead(key, ex);
                return def;
            }
        }

        private static void ProtectFailedSlotRead(string key, Exception error)
        {
            if (!SlotWriteGuard.IsWriteAllowed(CurrentSlotIndex))
                return;
            SlotWriteGuard.Protect(
                CurrentSlotIndex,
                SlotWriteBlockReason.ReadOnlyIntegrityFailure,
                $"Unreadable save key '{key}': {error.Message}");
        }

        public static void InitVersionAndValidateSave()
        {
            if (IsCurrentSlotWriteProtected)
                return;

            string savedVersion;
            try
            {
                savedVersion = ES3Compat.Load<string>("GameVersion", string.Empty, SlotSettings);
            }
            catch (Exception ex) when (IsSharing(ex))
            {
                LogSlotTemporarilyUnavailable("version validation", ex);
                return;
            }
            catch (Exception ex)
            {
                ProtectFailedSlotRead("GameVersion", ex);
                return;
            }
            if (!EnsureCurrentSlotSchemaWritable())
                return;

            bool hasSettings = !string.IsNullOrEmpty(savedVersion);
            bool isOutdated = savedVersion != POBAssetsData.CurrentVersion;

            bool hasNewLevelData;
            try { hasNewLevelData = ES3.KeyExists(LevelSaveKey, SlotSettings); }
            catch (Exception ex) when (IsSharing(ex))
            {
                LogSlotTemporarilyUnavailable("level key validation", ex);
                return;
            }
            catch (Exception ex)
            {
                ProtectFailedSlotRead(LevelSaveKey, ex);
                return;
            }

            bool hasOldLevelData = false;
            if (!hasNewLevelData)
            {
                try { hasOldLevelData = ES3.KeyExists("LevelNumber", SlotSettings); }
                catch (Exception ex) when (IsSharing(ex))
                {
                    LogSlotTemporarilyUnavailable("legacy level key validation", ex);
                    return;
                }
                catch (Exception ex)
                {
                    ProtectFailedSlotRead("LevelNumber", ex);
                    return;
                }
            }

            
            bool isNewUser = !hasSettings && !hasNewLevelData && !hasOldLevelData;

            
            POBAssets.SetNewVersion(!isNewUser & isOutdated);

            
            if (!isNewUser && !hasNewLevelData && hasOldLevelData)
            {
                Debug.LogWarning("[Save] LevelSaveKey missing but old format exists. Retrying migration...");
                MigrateLegacyLevelData(SlotSettings,true);

                
                try { hasNewLevelData = ES3.KeyExists(LevelSaveKey, SlotSettings); }
                catch (Exception ex) { Debug.LogWarning($"[Save] Failed to check LevelSaveKey after retry: {ex.Message}"); }

                if (!hasNewLevelData)
                {
                    Debug.LogError("[Save] Migration retry failed. Old format data exists but cannot be migrated.");
                }
            }


            if (!isNewUser)
            {
                LevelSaveData saveData = LoadPermKey(LevelSaveKey, new LevelSaveData());
                if (IsCurrentSlotWriteProtected)
                    return;
                _cachedLevelSave = saveData;
                _hasCachedLevelSave = true;

                
                string roomName = saveData.saveRoomName;
                bool roomInvalid = string.IsNullOrEmpty(roomName)
                                   || !ConfigLoadSingleton<LevelConfig>.Current.AllRooms.Contains(roomName);

                // Tower and training rooms may legitimately be saved without a seed,
                // so they must not be flagged incomplete.
                bool isTrainingRoom = !roomInvalid
                    && (LevelConfig.CheckUniqueRoom(RoomType.RoomTower, roomName)
                    || LevelConfig.CheckUniqueRoom(RoomType.TrainingRoom, roomName));

                // Only saves past level 2 are expected to carry a seed.
                bool seedMissing = string.IsNullOrEmpty(saveData.saveSeed)
                                   && saveData.saveLevel > 2
                                   && !isTrainingRoom;

                if (roomInvalid || seedMissing)
                {
                    Debug.LogWarning($"[Save] Room/seed invalid (room '{roomName}', level {saveData.saveLevel}, " +
                        $"seed '{saveData.saveSeed}'). StartGame will handle recovery.");
                }
            }
            else
            {
                _cachedLevelSave = null;
                _hasCachedLevelSave = false;
            }
            
            if (isOutdated)
            {
                AddPermKey("GameVersion", POBAssetsData.CurrentVersion);

                if (!TryFlushDirtyOnly())
                {
                    Debug.LogWarning("[Save] GameVersion update deferred.");
                }
            }
        }

        /// <summary>
        /// 캐시가 있으면 캐시된 값을 반환하고 캐시를 비운다 (소비 시맨틱).
        /// 캐시가 없으면 ES3에서 새로 로드한다.
        /// </summary>
        public static LevelSaveData GetCachedLevelSaveOrLoad()
        {
            if (_hasCachedLevelSave)
            {
                _hasCachedLevelSave = false;
                return _cachedLevelSave ?? new LevelSaveData();
            }
            return LoadPermKey(LevelSaveKey, new LevelSaveData());
        }

        /// <summary>
        /// Infers Basic run mode for a legacy save that has none, unless its room type shows an
        /// endless, hub or special room (or an endless-owned shop).
        /// </summary>
        public static LevelSaveData NormalizeLegacyStandardRunMode(
            LevelSaveData save,
            Func<string, RoomType> resolveRoomType,
            bool hasEndlessCompanionSave,
            string context)
        {
            if (save == null)
                save = new LevelSaveData();

            if (save.saveRunMode != GameRunMode.None)
                return save;

            if (string.IsNullOrEmpty(save.saveSeed) ||
                save.saveLevel < 3 ||
                string.IsNullOrEmpty(save.saveRoomName) ||
                resolveRoomType == null)
            {
                return save;
            }

            RoomType resolvedRoomType;
            try
            {
                resolvedRoomType = resolveRoomType(save.saveRoomName);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Save][Migration] Legacy LevelSave run mode normalization skipped. Context={context}, Room='{save.saveRoomName}', Reason={ex.Message}");
                return save;
            }

            if (ShouldKeepLegacyNoneRunMode(resolvedRoomType, hasEndlessCompanionSave))
                return save;

            save.saveRunMode = GameRunMode.Basic;
            Debug.LogWarning(
                $"[Save][Migration] Legacy LevelSave missing run mode; inferred Basic. " +
                $"Context={context}, Level={save.saveLevel}, Room='{save.saveRoomName}', " +
                $"RoomType={resolvedRoomType}, RoomCount={save.saveLevelRoomCount}");

            return save;
        }

        private static bool ShouldKeepLegacyNoneRunMode(RoomType roomType, bool hasEndlessCompanionSave)
        {
            switch (roomType)
            {
                case RoomType.EndlessRoom:
                case RoomType.CycleEndRoom:
                case RoomType.RoomTower:
                case RoomType.TrainingRoom:
                case RoomType.StartRoom:
                case RoomType.BaseShip:
                case RoomType.EndRoom:
                    return true;

                case RoomType.Shop:
                    // A shop counts as endless-owned only when an endless companion save exists.
                    return hasEndlessCompanionSave;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Resolves the effective level save for the current system. On the new endless system a
        /// valid LevelSaveKeyEndlessNew takes precedence over LevelSaveKey, unless the standard hub
        /// save is preferred; LevelSaveKey is the fallback.
        /// </summary>
        public static LevelSaveData GetCachedLevelSaveOrLoadForCurrentSystem(bool preferStandardHubSave = true)
        {
            if (POBUtilities.EndlessSystemSwitch.UseNewSystem)
            {
                bool hadStandardCache = _hasCachedLevelSave;
                var standardSave = hadStandardCache
                    ? _cachedLevelSave ?? new LevelSaveData()
                    : LoadPermKey(LevelSaveKey, new LevelSaveData());
                switch (standardSave.saveRunMode)
                {
                    case GameRunMode.None:
                    case GameRunMode.Endless:
                        if (preferStandardHubSave && ShouldPreferStandardHubSave(standardSave) &&
                            standardSave.savePreferHubOverEndlessCheckpoint)
                        {
                            if (hadStandardCache)
                                _hasCachedLevelSave = false;
                            return standardSave;
                        }

                        try
                        {
                            if (TryLoadValidNewEndlessLevelSave(out LevelSaveData newEndlessSave, out string reason))
                            {
                                if (!preferStandardHubSave && standardSave.savePreferHubOverEndlessCheckpoint)
                                {
                                    standardSave.savePreferHubOverEndlessCheckpoint = false;
                                    AddPermKey(LevelSaveKey, standardSave);
                                    TryFlushDirtyOnly();
                                }
                                return newEndlessSave;
                            }

                            if (!string.IsNullOrEmpty(reason))
                            {
                                Debug.LogWarning(
                                    $"[Save] Ignoring invalid {LevelSaveKeyEndlessNew}; " +
                                    $"falling back to {LevelSaveKey}. Reason={reason}");
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.LogWarning(
                                $"[Save] Failed to validate {LevelSaveKeyEndlessNew}, falling back to {LevelSaveKey}: {ex.Message}");
                        }

                        if (hadStandardCache)
                        {
                            _hasCachedLevelSave = false;
                        }
                        return standardSave;

                    default:
                        if (hadStandardCache)
                            _hasCachedLevelSave = false;
                        return standardSave;
                }
            }

            return GetCachedLevelSaveOrLoad();
        }

        private static bool ShouldPreferStandardHubSave(LevelSaveData save)
        {
            return save != null &&
                   save.saveRunMode == GameRunMode.None &&
                   save.saveLevel == 2 &&
                   !string.IsNullOrEmpty(save.saveRoomName);
        }

        /// <summary>
        /// Loads LevelSaveKeyEndlessNew and checks it as an endless checkpoint: run mode, seed,
        /// room name and room type. Returns false, with a reason when one applies, if it is invalid.
        /// </summary>
        public static bool TryLoadValidNewEndlessLevelSave(out LevelSaveData save, out string reason)
        {
            save = null;
            reason = null;

            bool exists;
            try
            {
                exists = ES3.KeyExists(LevelSaveKeyEndlessNew, SlotSettings);
            }
            catch (Exception ex)
            {
                reason = $"KeyExists failed: {ex.Message}";
                return false;
            }

            if (!exists)
                return false;

            save = LoadPermKey(LevelSaveKeyEndlessNew, new LevelSaveData());
            if (save == null)
            {
                reason = "LevelSaveData is null";
                return false;
            }

            if (save.saveRunMode != GameRunMode.Endless)
            {
                reason = $"RunMode is {save.saveRunMode}";
                return false;
            }

            if (string.IsNullOrEmpty(save.saveSeed))
            {
                reason = "Seed is empty";
                return false;
            }

            if (string.IsNullOrEmpty(save.saveRoomName) ||
                ConfigLoadSingleton<LevelConfig>.Current == null ||
                !ConfigLoadSingleton<LevelConfig>.Current.AllRooms.Contains(save.saveRoomName))
            {
                reason = $"Room is invalid: '{save.saveRoomName}'";
                return false;
            }

            var roomType = ConfigLoadSingleton<LevelConfig>.Current.GetRoomType(save.saveRoomName);
            if (!IsRecoverableNewEndlessRoomType(save.saveRoomName, roomType))
            {
                reason = $"RoomType is {roomType}";
                return false;
            }

            return true;
        }

        private static bool IsRecoverableNewEndlessRoomType(RoomType roomType)
        {
            return EndlessUtilities.IsValidNewEndlessCheckpointRoom(roomType);
        }

        private static bool IsRecoverableNewEndlessRoomType(string roomName, RoomType roomType)
        {
            return EndlessUtilities.IsValidNewEndlessCheckpointRoom(roomName, roomType);
        }

        public static bool SlotHasResources()
        {
            try
            {
                return ES3.KeyExists(ResourcesKey, SlotSettings);
            }
            catch
            {
                return false;
            }
        }


        public static void AddRunKey<T>(string key, T value)
        {
            lock (_syncLock)
            {
                _cache[key] = value;
                _scopeOf[key] = SaveScope.Session;
                _dirty.Add(key);
                _deleted.Remove(key);
            }
        }

        /// <summary>Write key in memory only (no disk). Returns immediately. Use <see cref="FlushDirtyOnly"/> or the game's
        /// normal perm-save paths to persist.</summary>
        public static void AddPermKey<T>(string key, T value)
        {
            lock (_syncLock)
            {
                _cache[key] = value;
                _scopeOf[key] = SaveScope.Permanent;
                _dirty.Add(key);
                _deleted.Remove(key);
            }
        }


        public static void AddPermStringListKeyIfChanged(string key, IReadOnlyList<string> value)
        {
            List<string> copy = value != null ? value.ToList() : new List<string>();

            lock (_syncLock)
            {
                if (!_deleted.Contains(key) &&
                    _cache.TryGetValue(key, out object cachedOrLoaded) &&
                    StringListsEqual(cachedOrLoaded as IReadOnlyList<string>, copy))
                {
                    _scopeOf[key] = SaveScope.Permanent;
                    return;
                }

                _cache[key] = copy;
                _scopeOf[key] = SaveScope.Permanent;
                _dirty.Add(key);
                _deleted.Remove(key);
            }
        }


        private static bool StringListsEqual(IReadOnlyList<string> left, IReadOnlyList<string> right)
        {
            if (left == null || right == null)
                return left == null && right == null;
            if (left.Count != right.Count)
                return false;
            for (int i = 0; i < left.Count; i++)
                if (!string.Equals(left[i], right[i], StringComparison.Ordinal))
                    return false;
            return true;
        }

        /// <summary>
        /// 편의 헬퍼: 캐시 갱신 + 즉시 flush.
        /// </summary>
        public static void AddPermKeyAndFlush<T>(string key, T value)
        {
            AddPermKey(key, value);
            SaveGameAndFlush(true);
        }


        
        private static void RemoveSaveKey(string key, bool knownPersisted = false)
        {
            lock (_syncLock)
            {
                bool persisted = knownPersisted || _persisted.Contains(key);
                _cache.Remove(key);
                _dirty.Remove(key);
                if (persisted)
                {
                    _deleted.Add(key);
                    _persisted.Add(key);
                }
                else
                {
                    _deleted.Remove(key);
                }
            }
        }

        public static void ClearSessionKeys()
        {
            
            try
            {
                foreach (string k in ES3.GetKeys(SlotSettings))
                    if (k.StartsWith(RUN_PREFIX, StringComparison.Ordinal))
                        RemoveSaveKey(ToLogicalKey(k), true);
            }
            catch { }
            
            lock (_syncLock)
            {
                var sessionKeysInCache = _scopeOf
                                                .Where(p => p.Value == SaveScope.Session && _cache.ContainsKey(p.Key))
                                                .Select(p => p.Key)
                                                .ToArray();
                foreach (var k in sessionKeysInCache)
                    RemoveSaveKey(k, false);
            }
        }

        public static void ClearSessionKeysAndFlush()
        {
            ClearSessionKeys();
            FlushDirtyOnly();
        }

        public static void ClearDirty()
        {
            lock (_syncLock)
            {
                _dirty.Clear();
            }
        }

        public static void ClearSessionUsageKeys()
        {
            
            lock (_syncLock)
            {
                var usageKeysInCache = _scopeOf
                    .Where(p => p.Value == SaveScope.Session && IsUsageKey(p.Key))
                    .Select(p => p.Key)
                    .ToArray();
                foreach (var k in usageKeysInCache)
                    RemoveSaveKey(k, false);
            }
            
            try
            {
                foreach (string k in ES3.GetKeys(SlotSettings))
                {
                    if (k.StartsWith(RUN_PREFIX, StringComparison.Ordinal))
                    {
                        string logical = ToLogicalKey(k);
                        if (IsUsageKey(logical))
                        {
                            RemoveSaveKey(logical, true);
                        }
                    }
                }
            }
            catch (Exception ex) { Debug.LogWarning($"[Save] ClearSessionUsageKeys disk scan failed: {ex.Message}"); }
        }

        private static string BuildEndlessShadowStoreKey(
            SaveScope scope,
            string generation,
            string logicalKey)
        {
            string prefix = scope == SaveScope.Session
                ? ENDLESS_SESSION_GENERATION_PREFIX
                : ENDLESS_PERM_GENERATION_PREFIX;
            return prefix + generation + ":" + logicalKey;
        }

        private static bool TryParseGeneratedEndlessShadowStoreKey(
            string storeKey,
            string prefix,
            out string logicalKey)
        {
            logicalKey = null;
            if (!storeKey.StartsWith(prefix, StringComparison.Ordinal))
                return false;

            string rest = storeKey.Substring(prefix.Length);
            int separator = rest.IndexOf(':');
            if (separator < 0 || separator == rest.Length - 1)
                return false;

            logicalKey = rest.Substring(separator + 1);
            return true;
        }

        private static bool TryParseEndlessShadowStoreKey(
            string storeKey,
            out SaveScope scope,
            out string logicalKey)
        {
            if (storeKey.StartsWith(ENDLESS_SESSION_PREFIX, StringComparison.Ordinal))
            {
                scope = SaveScope.Session;
                logicalKey = storeKey.Substring(ENDLESS_SESSION_PREFIX.Length);
                return true;
            }

            if (storeKey.StartsWith(ENDLESS_PERM_PREFIX, StringComparison.Ordinal))
            {
                scope = SaveScope.Permanent;
                logicalKey = storeKey.Substring(ENDLESS_PERM_PREFIX.Length);
                return true;
            }

            if (TryParseGeneratedEndlessShadowStoreKey(
                    storeKey,
                    ENDLESS_SESSION_GENERATION_PREFIX,
                    out logicalKey))
            {
                scope = SaveScope.Session;
                return true;
            }

            if (TryParseGeneratedEndlessShadowStoreKey(
                    storeKey,
                    ENDLESS_PERM_GENERATION_PREFIX,
                    out logicalKey))
            {
                scope = SaveScope.Permanent;
                return true;
            }

            scope = SaveScope.Permanent;
            logicalKey = null;
            return false;
        }

        /// <summary>
        /// Recognises every slot-shadow storage form — the shadow manifest, the legacy
        /// fixed-prefixed shadows, and the generation shadows.
        /// </summary>
        private static bool IsEndlessShadowStoreKey(string storeKey)
        {
            return storeKey == ENDLESS_SHADOW_MANIFEST_KEY ||
                   TryParseEndlessShadowStoreKey(storeKey, out _, out _);
        }

        /// <summary>
        /// The legacy FIXED-prefixed shadow storage forms only.
        /// </summary>
        private static bool IsLegacyEndlessShadowStoreKey(string storeKey)
        {
            return storeKey.StartsWith(ENDLESS_SESSION_PREFIX, StringComparison.Ordinal) ||
                   storeKey.StartsWith(ENDLESS_PERM_PREFIX, StringComparison.Ordinal);
        }

        /// <summary>
        /// True for session-scope shadows of usage-counter keys.
        /// </summary>
        private static bool IsEndlessShadowUsageStoreKey(string storeKey)
        {
            return TryParseEndlessShadowStoreKey(storeKey, out SaveScope scope, out string logicalKey)
                && scope == SaveScope.Session
                && IsUsageKey(logicalKey);
        }

        /// <summary>
        /// Reads the current slot's shadow manifest in either shape: the typed v2 object or a bare
        /// legacy list. Returns false when no manifest exists. A typed manifest yields its store
        /// keys only when it carries schema version 2.
        /// </summary>
        private static bool TryReadEndlessShadowManifest(
            out EndlessShadowManifestV2 typedManifest,
            out List<string> storeKeys,
            out bool isLegacyManifest)
        {
            typedManifest = null;
            storeKeys = new List<string>();
            isLegacyManifest = false;

            if (!ES3.KeyExists(ENDLESS_SHADOW_MANIFEST_KEY, SlotSettings))
                return false;

            object value;
            try
            {
                value = ES3.Load<object>(ENDLESS_SHADOW_MANIFEST_KEY, SlotSettings);
            }
            catch (System.TypeLoadException)
            {
                // A typed manifest fails to decode as a plain object; load it as its own type.
                typedManifest = ES3Compat.Load(
                    ENDLESS_SHADOW_MANIFEST_KEY,
                    (EndlessShadowManifestV2)null,
                    SlotSettings);
                if (typedManifest?.SchemaVersion == 2)
                    storeKeys = typedManifest.StoreKeys?
                        .Where(key => !string.IsNullOrEmpty(key))
                        .Distinct()
                        .ToList() ?? new List<string>();
                return true;
            }

            if (value is EndlessShadowManifestV2 manifest)
            {
                typedManifest = manifest;
                if (manifest.SchemaVersion == 2)
                    storeKeys = manifest.StoreKeys?
                        .Where(key => !string.IsNullOrEmpty(key))
                        .Distinct()
                        .ToList() ?? new List<string>();
                return true;
            }

            if (value is IEnumerable<string> keys)
            {
                isLegacyManifest = true;
                storeKeys = keys.Where(key => !string.IsNullOrEmpty(key)).Distinct().ToList();
            }

            return true;
        }

        /// <summary>
        /// True when the current slot carries an endless shadow manifest or legacy shadow keys.
        /// </summary>
        internal static bool HasEndlessShadowForCurrentSlot()
        {
            try
            {
                if (ES3.KeyExists(ENDLESS_SHADOW_MANIFEST_KEY, SlotSettings))
                    return true;
                
                return GetActiveEndlessShadowStoreKeys().Count > 0;
            }
            catch
            {
                // Fall back to the manifest check alone.
                try { return ES3.KeyExists(ENDLESS_SHADOW_MANIFEST_KEY, SlotSettings); }
                catch { return false; }
            }
        }

        private static List<string> GetActiveEndlessShadowStoreKeys()
        {
            try
            {
                if (!ES3.FileExists(SlotSettings))
                    return new List<string>();
            }
            catch (FileNotFoundException)
            {
                return new List<string>();
            }
            catch (DirectoryNotFoundException)
            {
                return new List<string>();
            }

            if (TryReadEndlessShadowManifest(
                    out EndlessShadowManifestV2 _,
                    out List<string> trackedKeys,
                    out bool _))
                return trackedKeys;

            return ES3
                .GetKeys(SlotSettings)
                .Where(IsLegacyEndlessShadowStoreKey)
                .Distinct()
                .ToList();
        }
    }
}
