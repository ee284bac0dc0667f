/*
 * Endless-mode helpers built around one in-memory companion save, `CurrentEndlessSave`. The first
 * group decides from config whether a room is the cycle-end room or a valid checkpoint room. The
 * save-handling methods create, load, normalize, repair, checkpoint and restore that companion
 * through SaveUtilities. Most of these methods return early while it is null, so a create, load or
 * repair call has to come first. Static dictionaries and lists carry pending meta rewards,
 * entities still to be spawned, live wave cores and random-item cooldowns. ClearRuntimeStateOnly
 * resets the runtime part of this state; it is called on slot switch, on quit, when the endless
 * save is cleared and when a restore is marked pending. The wave helpers spawn registered
 * entities, hand out start and random items, and forward wave start and end to POBSceneManager.
 */
using System.Collections.Generic;
using System.Linq;
using Sirenix.Serialization;
using Cysharp.Threading.Tasks;
using DALROVO.CoreSystem;
using DALROVO.AssetsSystem;
using DALROVO.Item;
using DALROVO.POBUtilities;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO
{
    public static class EndlessUtilities
    {
        /// <summary>
        /// Null or empty names return false before the config is read. A missing EndlessConfig also
        /// yields false, so only an exact match with the configured CycleEndRoomName counts.
        /// </summary>
        public static bool IsCycleEndRoom(string roomName)
        {
            if (string.IsNullOrEmpty(roomName))
            {
                return false;
            }

            EndlessConfig config = ConfigInitSingleton<EndlessConfig>.Current;
            return config != null && roomName == config.CycleEndRoomName;
        }

        /// <summary>
        /// The cycle-end check wins over the supplied resolver: a room with the configured
        /// cycle-end name yields CycleEndRoom even if the resolver would say Battle. A null
        /// resolver falls back to StartRoom.
        /// </summary>
        public static RoomType ResolveEndlessRoomType(string roomName, System.Func<string, RoomType> resolveRoomType)
        {
            if (IsCycleEndRoom(roomName))
            {
                return RoomType.CycleEndRoom;
            }

            return resolveRoomType?.Invoke(roomName) ?? RoomType.StartRoom;
        }

        /// <summary>
        /// Looks for the door recorded under the key one below saveTotalRoomCount; for example, a
        /// count of 5 reads key 4. On every false return `door` is null, including when the stored
        /// door belongs to a different room.
        /// </summary>
        public static bool TryGetSavedIncomingDoor(LevelSaveData save, string roomName, out DoorInfo door)
        {
            door = null;
            if (save?.saveSelectedDoors == null)
            {
                return false;
            }

            int incomingDoorKey = save.saveTotalRoomCount - 1;
            if (!save.saveSelectedDoors.TryGetValue(incomingDoorKey, out door))
            {
                return false;
            }

            if (door == null || door.RoomName != roomName)
            {
                door = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// A door counts as a boundary if it carries the flag or leads to a CycleEndRoom; a null
        /// door is never a boundary.
        /// </summary>
        public static bool IsCycleBoundaryDoor(DoorInfo door)
        {
            return door != null && (door.IsCycleBoundary || door.RoomType == RoomType.CycleEndRoom);
        }

        /// <summary>
        /// Same test as IsCycleBoundaryDoor, but the door's RoomName must also equal the given
        /// room.
        /// </summary>
        public static bool IsCycleBoundaryDoorForRoom(DoorInfo door, string roomName)
        {
            return IsCycleBoundaryDoor(door) && door.RoomName == roomName;
        }

        /// <summary>
        /// Passing a null name makes every name check fail, because the literal comparisons and
        /// both config lookups reject null, so only the room type decides.
        /// </summary>
        public static bool IsValidNewEndlessCheckpointRoom(RoomType roomType)
        {
            return IsValidNewEndlessCheckpointRoom(null, roomType);
        }

        /// <summary>
        /// A known name short-circuits the type test. For example, "GiftRoom" passes even when its
        /// RoomType is StartRoom, which the type whitelist does not contain.
        /// </summary>
        public static bool IsValidNewEndlessCheckpointRoom(string roomName, RoomType roomType)
        {
            if (IsKnownNewEndlessCheckpointRoomName(roomName))
            {
                return true;
            }

            return IsValidNewEndlessCheckpointRoomType(roomType);
        }

        /// <summary>
        /// Two fixed names plus any room configured as a main or variant start room of a gameplay
        /// level.
        /// </summary>
        private static bool IsKnownNewEndlessCheckpointRoomName(string roomName)
        {
            return roomName == "GiftRoom" ||
                   roomName == "ParkourRoom" ||
                   IsConfiguredGameplayStartRoom(roomName) ||
                   IsConfiguredGameplayVariantStartRoom(roomName);
        }

        /// <summary>
        /// Without a loaded LevelConfig or StartRooms table this returns false. Start rooms of
        /// levels outside Level_1..Level_6 are ignored.
        /// </summary>
        private static bool IsConfiguredGameplayStartRoom(string roomName)
        {
            if (string.IsNullOrEmpty(roomName))
            {
                return false;
            }

            Dictionary<LevelType, string> startRooms = ConfigLoadSingleton<LevelConfig>.Current?.StartRooms;
            if (startRooms == null)
            {
                return false;
            }

            foreach ((LevelType level, string startRoom) in startRooms)
            {
                if (IsGameplayLevel(level) && startRoom == roomName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The inner dictionary maps a variant key to a room name, and only its values are
        /// compared. Null inner dictionaries and non-gameplay levels are skipped rather than
        /// failing the scan.
        /// </summary>
        private static bool IsConfiguredGameplayVariantStartRoom(string roomName)
        {
            if (string.IsNullOrEmpty(roomName))
            {
                return false;
            }

            Dictionary<LevelType, Dictionary<string, string>> variantStartRooms =
                ConfigLoadSingleton<LevelConfig>.Current?.VariantStartRooms;
            if (variantStartRooms == null)
            {
                return false;
            }

            foreach ((LevelType level, Dictionary<string, string> roomsByVariant) in variantStartRooms)
            {
                if (!IsGameplayLevel(level) || roomsByVariant == null)
                {
                    continue;
                }

                foreach (string variantStartRoom in roomsByVariant.Values)
                {
                    if (variantStartRoom == roomName)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Relies on the numeric order of LevelType: any value between Level_1 and Level_6
        /// inclusive counts, and any value outside that range does not.
        /// </summary>
        private static bool IsGameplayLevel(LevelType level)
        {
            return level >= LevelType.Level_1 && level <= LevelType.Level_6;
        }

        /// <summary>
        /// Whitelist of room types that may hold a new endless checkpoint. Any type not listed,
        /// such as StartRoom or EndlessRoom, returns false here.
        /// </summary>
        private static bool IsValidNewEndlessCheckpointRoomType(RoomType roomType)
        {
            return roomType == RoomType.Battle ||
                   roomType == RoomType.Challenge ||
                   roomType == RoomType.Lab ||
                   roomType == RoomType.Boss ||
                   roomType == RoomType.MidBoss ||
                   roomType == RoomType.Shop ||
                   roomType == RoomType.DarkShop ||
                   roomType == RoomType.HotSpring ||
                   roomType == RoomType.CatBarRoom ||
                   roomType == RoomType.RunCatBarRoom ||
                   roomType == RoomType.CurseRoom ||
                   roomType == RoomType.TransitionRoom ||
                   roomType == RoomType.ParkourRoom ||
                   roomType == RoomType.GamblingRoom ||
                   roomType == RoomType.TarotRoom ||
                   roomType == RoomType.CycleEndRoom;
        }

        /// <summary>
        /// Positions still waiting for an entity spawn. SetRegisterInfos replaces the whole
        /// dictionary, and SpawnRegisterEntity removes each point once its spawns finish, so this
        /// field cannot be readonly.
        /// </summary>
        static Dictionary<Vector3, EntityNameAndType> registerInfos = new Dictionary<Vector3, EntityNameAndType>();
        /// <summary>
        /// Cores spawned for the current wave. Entries are added on spawn, removed through
        /// UpdateEntity and cleared by InitWave and on quit; ActiveEntities reports the count.
        /// </summary>
        static readonly List<Core> activeCores = new List<Core>();
        /// <summary>
        /// Maps an item's CooldownKey to the first wave at which that random item may be chosen
        /// again.
        /// </summary>
        static readonly Dictionary<string, int> npcCooldownTracker = new Dictionary<string, int>();

        // Accumulated meta-resources awaiting delivery to player.
        static readonly Dictionary<ResourceType, int> pendingMetaRewards = new Dictionary<ResourceType, int>();

        /// <summary>
        /// Stops OnSessionEnd from running twice in one session; Bootstrap resets it at startup.
        /// </summary>
        static bool _sessionEnded;
        /// <summary>
        /// Read from the config singleton on every access rather than cached.
        /// </summary>
        static EndlessConfig endlessConfig => ConfigInitSingleton<EndlessConfig>.Current;

        /// <summary>
        /// A static constructor runs the first time the class is touched, so slot switches that
        /// happen before any use of EndlessUtilities are not observed.
        /// </summary>
        static EndlessUtilities()
        {
            BaseEvent<SlotSwitchedEvent, int>.Register(OnSlotSwitched);
        }

        /// <summary>
        /// SubsystemRegistration runs at the very start of play. Removing the handler before adding
        /// it keeps a single quitting subscription if Bootstrap runs again while static state
        /// survives.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Bootstrap()
        {
            _sessionEnded = false;
            Application.quitting -= OnSessionEnd;
            Application.quitting += OnSessionEnd;
        }

        /// <summary>
        /// Settlement is committed before ClearRuntimeStateOnly, because that call resets the
        /// settlement runtime and drops CurrentEndlessSave.
        /// </summary>
        private static void OnSessionEnd()
        {
            if (_sessionEnded)
                return;

            _sessionEnded = true;
            SaveUtilities.TryCommitEndlessSettlement(null);
            ClearRuntimeStateOnly();
            registerInfos?.Clear();
            activeCores?.Clear();
            npcCooldownTracker?.Clear();
        }

        /// <summary>
        /// Only meta resources with a non-zero amount are added to whatever is already pending, and
        /// negative amounts lower the total. For example, 3 pending plus an entry of -1 leaves 2. A
        /// null dictionary is ignored.
        /// </summary>
        public static void AccumulateMetaRewards(Dictionary<ResourceType, int> resources)
        {
            if (resources == null) return;
            foreach (var (res, amount) in resources)
            {
                if (!res.IsMeta() || amount == 0) continue;
                pendingMetaRewards.TryGetValue(res, out int existing);
                pendingMetaRewards[res] = existing + amount;
            }
        }

        /// <summary>
        /// Return only run-scoped (non-meta) entries from a resource dict.
        /// </summary>
        public static Dictionary<ResourceType, int> FilterRunScopedRewards(Dictionary<ResourceType, int> resources)
        {
            // Always returns a new dictionary, empty for null input. Run-scoped entries are copied
            // as they are, zero amounts included.
            var result = new Dictionary<ResourceType, int>();
            if (resources == null) return result;
            foreach (var (res, amount) in resources)
            {
                if (res.IsRunScoped())
                    result[res] = amount;
            }
            return result;
        }

        /// <summary>
        /// Flush accumulated meta-rewards to player.
        /// No-op if nothing was accumulated.
        /// </summary>
        public static void FlushMetaRewards()
        {
            // If the player is missing or inactive, the rewards stay pending for a later flush.
            if (pendingMetaRewards.Count == 0) return;
            var player = Player.Instance;
            if (!player || !player.gameObject.activeSelf) return;

            // The event receives a copy, so the Clear below does not empty the dictionary its
            // handlers are working with.
            SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(
                player.Core,
                new Dictionary<ResourceType, int>(pendingMetaRewards));
            pendingMetaRewards.Clear();
        }

        /// <summary>
        /// Drop accumulated meta-rewards without delivering them.
        /// </summary>
        public static void ClearPendingMetaRewards() => pendingMetaRewards.Clear();

        /// <summary>
        /// Null means no endless run is loaded. Create, load, activate and repair set it, a failed
        /// repair save and ClearRuntimeStateOnly null it, and the blueprint checkpoint helpers
        /// create it on demand.
        /// </summary>
        public static EndlessSaveData CurrentEndlessSave { get; private set; }
        public static bool HasActiveEndless => CurrentEndlessSave != null;
        /// <summary>
        /// Set by PrepareCheckpointRestore and cleared when RestoreEndlessInventory finishes or
        /// fails, or by ClearRuntimeStateOnly. While it is set, NormalizeCurrentEndlessSave resets
        /// restoreApplied so the checkpoint can be applied again.
        /// </summary>
        public static bool ShouldUseEndlessCheckpointRestore { get; private set; }
        /// <summary>
        /// Read by callers for ShouldClearEndlessSaveOnRestart; ClearRuntimeStateOnly resets it to
        /// false.
        /// </summary>
        public static bool PreserveEndlessSaveOnRestart { get; set; }
        /// <summary>
        /// Needs a loaded companion, and then either an EndlessRoom or Shop room, or the new system
        /// running in Endless mode whatever the room.
        /// </summary>
        public static bool IsInEndlessContext
        {
            get
            {
                if (CurrentEndlessSave == null) return false;

                RoomType type = POBSceneManager.CurrentRoomType;
                return type == RoomType.EndlessRoom || type == RoomType.Shop
                    || (EndlessSystemSwitch.UseNewSystem && POBSceneManager.CurrentRunMode == GameRunMode.Endless);
            }
        }

        /// <summary>
        /// A dry-run slot switch keeps everything. A real switch drops only runtime state; the
        /// persisted endless save is not deleted here.
        /// </summary>
        private static void OnSlotSwitched(int newSlotIndex)
        {
            if (SaveUtilities.SlotSwitchDryRun) return;
            ClearRuntimeStateOnly();
        }

        public static void SetCheckpointRestoreMode(bool shouldUseEndlessCheckpointRestore)
        {
            ShouldUseEndlessCheckpointRestore = shouldUseEndlessCheckpointRestore;
        }

        /// <summary>
        /// The flag is raised first so that a later normalization sees it. Session keys are cleared
        /// before keys are restored from the endless copy, and difficulty is restored last with the
        /// runtime reapply.
        /// </summary>
        public static void PrepareCheckpointRestore(Core core)
        {
            SetCheckpointRestoreMode(true);
            SaveUtilities.ClearSessionUsageKeys();
            SaveUtilities.RestoreAllKeysFromEndless();
            RestoreDifficultySnapshot(reapplyRuntimeDifficulty: true);
        }

        /// <summary>
        /// A missing difficulty dictionary is replaced by an empty one, so the panel never receives
        /// null. The flag chooses between restoring the difficulty with a runtime reapply and
        /// restoring it alone.
        /// </summary>
        static void RestoreDifficultySnapshot(bool reapplyRuntimeDifficulty = false)
        {
            if (CurrentEndlessSave == null) return;
            var info = CurrentEndlessSave.snapshotDifficultyInfo
                       ?? new System.Collections.Generic.Dictionary<string, int>();
            if (reapplyRuntimeDifficulty)
            {
                DifficultyPanel.RestoreDifficultyAndReapply(
                    CurrentEndlessSave.snapshotDifficultyType, info);
            }
            else
            {
                DifficultyPanel.RestoreDifficulty(CurrentEndlessSave.snapshotDifficultyType, info);
            }
        }

        /// <summary>
        /// The difficulty info is copied into a new dictionary, so later changes on the panel do
        /// not alter the snapshot. A fresh token with restoreApplied false marks a save whose
        /// restore has not run yet.
        /// </summary>
        public static void CreateNewEndlessSave(string seed)
        {
            CurrentEndlessSave = new EndlessSaveData
            {
                currentWave = 1,
                seed = seed,
                restoreRunToken = System.Guid.NewGuid().ToString("N"),
                restoreApplied = false,
                snapshotDifficultyType = DifficultyPanel.CurrentDifficultyType,
                snapshotDifficultyInfo = new System.Collections.Generic.Dictionary<string, int>(DifficultyPanel.CurrentDifficultyInfo),
                snapshotWeaponBanV2 = BuildSnapshotWeaponBanV2(),
                snapshotCardBanV2 = BuildSnapshotCardBanV2(),
                snapshotDisableNegativeEffectCards = ShouldSnapshotDisableNegativeEffectCards()
            };
            SaveUtilities.SaveEndlessImmediately(CurrentEndlessSave);
        }

        /// <summary>
        /// Blueprint variant, starting at wave 1 and written to storage at once.
        /// </summary>
        public static void CreateNewBlueprintEndlessSave(string seed)
        {
            CurrentEndlessSave = CreateBlueprintEndlessSaveData(seed, 1);
            SaveUtilities.SaveEndlessImmediately(CurrentEndlessSave);
        }

        /// <summary>
        /// The wave is clamped to at least 1, so 0 becomes 1. Difficulty is fixed to Endless with
        /// empty info instead of being copied from the panel.
        /// </summary>
        static EndlessSaveData CreateBlueprintEndlessSaveData(string seed, int currentWave)
        {
            return new EndlessSaveData
            {
                currentWave = Mathf.Max(1, currentWave),
                seed = seed,
                restoreRunToken = System.Guid.NewGuid().ToString("N"),
                restoreApplied = false,
                sessionRestorePending = false,
                snapshotDifficultyType = DifficultyType.Endless,
                snapshotDifficultyInfo = new Dictionary<string, int>(),
                snapshotWeaponBanV2 = BuildSnapshotWeaponBanV2(),
                snapshotCardBanV2 = BuildSnapshotCardBanV2(),
                snapshotDisableNegativeEffectCards = ShouldSnapshotDisableNegativeEffectCards()
            };
        }

        /// <summary>
        /// The banned series pass through a throwaway dictionary with 0 values so that
        /// ToStringKeyDict can turn the keys into strings. IsWeaponBannedInSnapshot later tests
        /// this set with series.ToString().
        /// </summary>
        private static HashSet<string> BuildSnapshotWeaponBanV2()
        {
            return CollectionBanAccess.GetEffectivePlayerBannedWeaponSeries()
                .ToDictionary(s => s, _ => 0)
                .ToStringKeyDict().Keys
                .ToHashSet();
        }

        /// <summary>
        /// Same conversion as the weapon set; IsCardBannedInSnapshot tests it with
        /// series.ToString().
        /// </summary>
        private static HashSet<string> BuildSnapshotCardBanV2()
        {
            return CollectionBanAccess.GetEffectivePlayerBannedCardSeries()
                .ToDictionary(s => s, _ => 0)
                .ToStringKeyDict().Keys
                .ToHashSet();
        }

        /// <summary>
        /// False when there is no player or core. Otherwise true only when an effective Block rule
        /// for negative-effect cards in normal random selection has an empty NegativeTypes list.
        /// </summary>
        private static bool ShouldSnapshotDisableNegativeEffectCards()
        {
            Player player = Player.Instance;
            Core core = player ? player.Core : null;
            return core &&
                   AbilitySystem.EffectComponents.CardPoolModifierRegistry.HasEffectiveRule(
                       core,
                       AbilitySystem.EffectComponents.CardPoolModifierScope.NormalRandomSelection,
                       AbilitySystem.EffectComponents.CardPoolModifierAction.Block,
                       AbilitySystem.EffectComponents.CardPoolModifierMatchMode.NegativeEffectCards,
                       rule => rule.NegativeTypes.Count == 0);
        }

        /// <summary>
        /// Each failure leaves an error result, and on a failed load CurrentEndlessSave is left
        /// untouched. After a successful rebuild the data becomes current, but it is rolled back to
        /// null if it cannot be written, so memory never keeps a repaired companion that storage
        /// lacks.
        /// </summary>
        public static EndlessCompanionRebuildResult TryRepairMissingEndlessSaveFromLevelSave(LevelSaveData levelSave)
        {
            if (!SaveUtilities.TryLoadEndlessReconstructionInputs(
                    levelSave,
                    out var commit,
                    out var hashedFiles,
                    out string diagnostic))
            {
                return EndlessCompanionRebuildResult.Failure(
                    EndlessCompanionRebuildError.CompanionNotReconstructable,
                    diagnostic);
            }

            var repair = EndlessCompanionReconstruction.TryRebuild(levelSave, commit, hashedFiles);
            if (!repair.Success) return repair;

            CurrentEndlessSave = repair.Data;
            if (!SaveUtilities.TrySaveEndlessImmediately(CurrentEndlessSave))
            {
                CurrentEndlessSave = null;
                return EndlessCompanionRebuildResult.Failure(
                    EndlessCompanionRebuildError.CompanionNotReconstructable,
                    "Reconstructed companion could not be persisted.");
            }

            return repair;
        }

        /// <summary>
        /// Returns only the Data of the result, dropping the error code and the diagnostic.
        /// </summary>
        public static EndlessSaveData RepairMissingEndlessSaveFromLevelSave(LevelSaveData levelSave)
        {
            return TryRepairMissingEndlessSaveFromLevelSave(levelSave).Data;
        }

        /// <summary>
        /// With nothing stored, the in-memory companion is cleared as well, so a stale one does not
        /// survive a failed load.
        /// </summary>
        public static bool TryLoadEndlessSave()
        {
            if (!SaveUtilities.HasEndlessSave())
            {
                CurrentEndlessSave = null;
                return false;
            }

            return TryActivateLoadedEndlessSave(SaveUtilities.LoadEndlessSave());
        }

        /// <summary>
        /// Reads storage only and leaves CurrentEndlessSave and the flags untouched.
        /// </summary>
        public static EndlessSaveData PeekPersistedEndlessSave()
        {
            return SaveUtilities.HasEndlessSave() ? SaveUtilities.LoadEndlessSave() : null;
        }

        /// <summary>
        /// Continue must only resurrect an unapplied Endless savepoint. Concluded
        /// Endless saves are discarded before CONTINUE becomes available, so a
        /// concluded companion can never trigger settlement on Continue/New Game.
        /// </summary>
        public static bool TryGetContinuableEndlessSave(
            LevelSaveData save,
            System.Func<string, RoomType> resolveRoomType,
            out EndlessSaveData endlessSave)
        {
            // With no stored companion, returns false.
            endlessSave = null;
            if (!SaveUtilities.HasEndlessSave()) return false;

            // When the level save fails the room and mode checks, a stored companion whose restore
            // has not been applied is still returned. One already applied is deleted from memory
            // and storage. For example, a Battle-room level save paired with restoreApplied true
            // is cleared, and the method returns false.
            if (ShouldDiscardPersistedEndlessSave(save, resolveRoomType))
            {
                endlessSave = SaveUtilities.LoadEndlessSave();
                if (endlessSave is { restoreApplied: false })
                    return true;

                // Genuinely concluded/invalid companion: discard eagerly at Title too.
                ClearEndlessSave();
                endlessSave = null;
                return false;
            }

            // A null level save is never discarded, so this path returns whatever companion is
            // stored.
            endlessSave = SaveUtilities.LoadEndlessSave();
            return endlessSave != null;
        }

        /// <summary>Activate a companion already selected by POBSceneManager settlement checks.</summary>
        public static bool TryActivateLoadedEndlessSave(EndlessSaveData endlessSave)
        {
            // SaveUtilities normalizes the data first. A null result leaves CurrentEndlessSave
            // null and returns false.
            CurrentEndlessSave = SaveUtilities.NormalizeEndlessSaveForRead(endlessSave);
            if (CurrentEndlessSave == null)
                return false;

            return NormalizeCurrentEndlessSave();
        }

        /// <summary>
        /// Tracks two kinds of change. Transient changes (the blueprint difficulty or a reset of
        /// restoreApplied) are written with SaveEndlessImmediately, which also covers a new token
        /// when both happen. A token-only change goes through SaveEndless. Any loaded companion
        /// returns true.
        /// </summary>
        static bool NormalizeCurrentEndlessSave()
        {
            if (CurrentEndlessSave == null)
                return false;

            bool changedSessionMetadata = false;
            bool changedTransientState = NormalizeBlueprintEndlessDifficultySnapshot();

            if (string.IsNullOrEmpty(CurrentEndlessSave.restoreRunToken))
            {
                CurrentEndlessSave.restoreRunToken = System.Guid.NewGuid().ToString("N");
                CurrentEndlessSave.restoreApplied = false;
                changedSessionMetadata = true;
            }

            // Under checkpoint restore an applied companion is reopened, so
            // RestoreEndlessInventory will run again.
            if (ShouldUseEndlessCheckpointRestore && CurrentEndlessSave.restoreApplied)
            {
                CurrentEndlessSave.restoreApplied = false;
                changedTransientState = true;
            }

            if (changedTransientState)
            {
                SaveUtilities.SaveEndlessImmediately(CurrentEndlessSave);
            }
            else if (changedSessionMetadata)
            {
                SaveUtilities.SaveEndless(CurrentEndlessSave);
            }

            return true;
        }

        /// <summary>
        /// Acts only under the new system when a blueprint save exists. The difficulty type is
        /// forced to Endless, and the info is replaced by an empty dictionary when it is null or
        /// holds entries. Returns whether anything changed, so an already-empty dictionary counts
        /// as no change.
        /// </summary>
        static bool NormalizeBlueprintEndlessDifficultySnapshot()
        {
            if (!EndlessSystemSwitch.UseNewSystem || !SaveUtilities.HasEndlessBlueprintSave())
                return false;

            bool changed = false;
            if (CurrentEndlessSave.snapshotDifficultyType != DifficultyType.Endless)
            {
                CurrentEndlessSave.snapshotDifficultyType = DifficultyType.Endless;
                changed = true;
            }

            if (CurrentEndlessSave.snapshotDifficultyInfo == null ||
                CurrentEndlessSave.snapshotDifficultyInfo.Count > 0)
            {
                CurrentEndlessSave.snapshotDifficultyInfo = new Dictionary<string, int>();
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Only Endless mode clears the save, and only when preservation was not requested; Basic
        /// mode never clears here.
        /// </summary>
        public static bool ShouldClearEndlessSaveOnRestart(GameRunMode currentRunMode, bool preserveEndlessSaveOnRestart)
        {
            return currentRunMode == GameRunMode.Endless && !preserveEndlessSaveOnRestart;
        }

        /// <summary>
        /// Stale Endless save-points must never hijack the Title CONTINUE path.
        /// </summary>
        public static bool ShouldDiscardPersistedEndlessSave(
            LevelSaveData save,
            System.Func<string, RoomType> resolveRoomType)
        {
            // A null level save keeps the companion. Any mode other than Endless or Basic, or an
            // empty room name, discards it.
            if (save == null)
                return false;

            GameRunMode runMode = save.saveRunMode;
            if (runMode != GameRunMode.Endless && runMode != GameRunMode.Basic)
                return true;

            if (string.IsNullOrEmpty(save.saveRoomName))
                return true;

            // A null resolver defaults to Battle, which leads to a discard. Only EndlessRoom and
            // Shop rooms keep the companion.
            RoomType roomType = resolveRoomType?.Invoke(save.saveRoomName) ?? RoomType.Battle;
            return roomType != RoomType.EndlessRoom && roomType != RoomType.Shop;
        }

        /// <summary>
        /// Runtime state is dropped before the preserved keys and the stored save are deleted.
        /// </summary>
        public static void ClearEndlessSave()
        {
            ClearRuntimeStateOnly();
            SaveUtilities.ClearPreservedKeysForEndless();
            SaveUtilities.ClearEndlessSave();
        }

        /// <summary>
        /// Does nothing outside the endless context. The flag is set on the in-memory companion
        /// before MarkRestorePending writes and then drops it, so the flag reaches storage.
        /// </summary>
        public static void PreserveEndlessState(Core core)
        {
            if (!IsInEndlessContext) return;

            if (CurrentEndlessSave != null)
            {
                CurrentEndlessSave.sessionRestorePending = true;
            }

            MarkRestorePending();
        }

        public static void MarkRestorePending()
        {
            // Uses the stored companion when none is in memory, and does nothing if neither
            // exists.
            EndlessSaveData endlessSave = CurrentEndlessSave ?? SaveUtilities.LoadEndlessSave();
            if (endlessSave == null) return;

            if (string.IsNullOrEmpty(endlessSave.restoreRunToken))
                endlessSave.restoreRunToken = System.Guid.NewGuid().ToString("N");
            endlessSave.restoreApplied = false;
            SaveUtilities.SaveEndlessImmediately(endlessSave);

            // Runtime state, CurrentEndlessSave included, is cleared only after the write, so the
            // saved data still carries the token and flags set above.
            ClearRuntimeStateOnly();
        }

        /// <summary>
        /// Returns false when no endless run is active.
        /// </summary>
        public static bool IsWeaponBannedInSnapshot(WeaponSeries series)
        {
            if (!HasActiveEndless) return false;
            return CurrentEndlessSave.snapshotWeaponBanV2.Contains(series.ToString());
        }

        /// <summary>
        /// Returns false when no endless run is active.
        /// </summary>
        public static bool IsCardBannedInSnapshot(ItemSeries series)
        {
            if (!HasActiveEndless) return false;
            return CurrentEndlessSave.snapshotCardBanV2.Contains(series.ToString());
        }

        public static bool DisableNegativeEffectCardsInSnapshot()
        {
            // Returns false when no endless run is active.
            if (!HasActiveEndless) return false;
            return CurrentEndlessSave.snapshotDisableNegativeEffectCards;
        }

        public static void SaveWaveCheckpoint(Core core, int wave)
        {
            // The given wave is recorded as the checkpoint wave.
            CaptureAndSaveCheckpoint(core, wave);
        }

        /// <summary>
        /// Blueprint Endless checkpoints are committed after the boundary room has
        /// been saved.
        /// </summary>
        public static void SaveBlueprintCheckpointAfterRoomSave(Core core, int totalRoomCount)
        {
            // Runs only under the new system in Endless mode. Order: capture vitals and flags,
            // build a commit from the blueprint level save and a companion snapshot, activate it
            // as the shadow of all keys, stamp headers, then persist and flush. Any failure along
            // the way logs and writes an integrity-failure checkpoint instead.
            if (!EndlessSystemSwitch.UseNewSystem || POBSceneManager.CurrentRunMode != GameRunMode.Endless)
                return;

            // A missing companion is created here from the room count. Without a core, the bare
            // companion is written and nothing else happens.
            if (CurrentEndlessSave == null)
            {
                CurrentEndlessSave = CreateBlueprintEndlessSaveData(POBSceneManager.CurrentSeed, Mathf.Max(1, totalRoomCount));
                if (!core)
                {
                    SaveUtilities.SaveEndlessImmediately(CurrentEndlessSave);
                    return;
                }
            }

            // An existing companion with no core stops here without writing anything.
            if (CurrentEndlessSave == null || !core)
                return;

            // The room count is used as the wave and clamped to at least 1, so a count of 0 stores
            // wave 1.
            CurrentEndlessSave.currentWave = Mathf.Max(1, totalRoomCount);
            Stats stats = core.GetCoreComponent<Stats>();
            if (stats != null)
            {
                CurrentEndlessSave.snapshotHealth = stats.Health.CurrentValue;
                CurrentEndlessSave.snapshotBloodEnergy = stats.BloodEnergy.CurrentValue;
                CurrentEndlessSave.hasPlayerVitalsSnapshot = true;
            }

            if (string.IsNullOrEmpty(CurrentEndlessSave.restoreRunToken))
                CurrentEndlessSave.restoreRunToken = System.Guid.NewGuid().ToString("N");

            // These flags are set before the snapshot is captured, so the committed snapshot
            // carries them.
            CurrentEndlessSave.restoreApplied = false;
            CurrentEndlessSave.sessionRestorePending = true;

            LevelSaveData levelSave = SaveUtilities.LoadEndlessBlueprintSave();
            EndlessCompanionSnapshot companionSnapshot = SaveUtilities.CaptureEndlessCompanionSnapshot(
                CurrentEndlessSave);
            // A failed commit leaves the previous shadow in place and records the integrity
            // failure.
            if (!SaveUtilities.TryCreateNewEndlessCommit(
                    levelSave,
                    companionSnapshot,
                    out var manifest,
                    out var manifestBytes,
                    out string commitDiagnostic))
            {
                Debug.LogError($"[Endless][Checkpoint] Commit failed closed: {commitDiagnostic}");
                PersistIntegrityFailureCheckpoint(levelSave, companionSnapshot);
                return;
            }

            // The new manifest has to become the active shadow before any headers reference it.
            if (!SaveUtilities.TryPreserveAllKeysForEndless(true, manifest, manifestBytes))
            {
                Debug.LogError("[Endless][Checkpoint] Shadow commit could not be activated.");
                PersistIntegrityFailureCheckpoint(levelSave, companionSnapshot);
                return;
            }

            // Headers go onto both the level save and the companion, the scene manager adopts the
            // same manifest, and the level save is stored under LevelSaveKeyEndlessNew.
            SaveUtilities.ApplyEndlessCommitHeaders(levelSave, CurrentEndlessSave, manifest);
            PersistentSingleton<POBSceneManager>.Instance?.AdoptRunCommitManifest(manifest);
            SaveUtilities.AddPermKey(SaveUtilities.LevelSaveKeyEndlessNew, levelSave);

            // Never allow an Endless-only savepoint to outlive a failed header update.
            if (!SaveUtilities.TrySaveEndlessImmediately(CurrentEndlessSave) ||
                !SaveUtilities.TryFlushDirtyOnly())
            {
                // The flush is attempted only if the companion save succeeds, and either failure
                // leads to the integrity-failure checkpoint.
                Debug.LogError("[Endless][Checkpoint] Common commit headers could not be persisted.");
                PersistIntegrityFailureCheckpoint(levelSave, companionSnapshot);
            }
        }

        /// <summary>
        /// Captures the same fields as SaveBlueprintCheckpointAfterRoomSave but writes nothing; the
        /// caller persists the returned companion. Returns null outside new-system Endless. A null
        /// core skips vitals, so hasPlayerVitalsSnapshot keeps its earlier value.
        /// </summary>
        internal static EndlessSaveData PrepareCurrentCompanionForSlotTransaction(
            Core core,
            int totalRoomCount)
        {
            if (!EndlessSystemSwitch.UseNewSystem || POBSceneManager.CurrentRunMode != GameRunMode.Endless)
                return null;

            CurrentEndlessSave ??= CreateBlueprintEndlessSaveData(
                POBSceneManager.CurrentSeed,
                Mathf.Max(1, totalRoomCount));
            if (CurrentEndlessSave == null) return null;

            CurrentEndlessSave.currentWave = Mathf.Max(1, totalRoomCount);
            Stats stats = core?.GetCoreComponent<Stats>();
            if (stats != null)
            {
                CurrentEndlessSave.snapshotHealth = stats.Health.CurrentValue;
                CurrentEndlessSave.snapshotBloodEnergy = stats.BloodEnergy.CurrentValue;
                CurrentEndlessSave.hasPlayerVitalsSnapshot = true;
            }

            if (string.IsNullOrEmpty(CurrentEndlessSave.restoreRunToken))
                CurrentEndlessSave.restoreRunToken = System.Guid.NewGuid().ToString("N");

            CurrentEndlessSave.restoreApplied = false;
            CurrentEndlessSave.sessionRestorePending = true;
            return CurrentEndlessSave;
        }

        /// <summary>
        /// When the revoke is persisted, the scene manager adopts the revoked manifest. If it
        /// cannot be persisted, only an error is logged and the manager keeps its current manifest.
        /// </summary>
        static void PersistIntegrityFailureCheckpoint(
            LevelSaveData levelSave,
            EndlessCompanionSnapshot snapshot)
        {
            if (!SaveUtilities.TryPersistEndlessIntegrityFailureCheckpoint(
                    levelSave,
                    CurrentEndlessSave,
                    snapshot,
                    out var revokedManifest,
                    out string diagnostic))
            {
                Debug.LogError(
                    $"[Endless][Checkpoint] Integrity revoke could not be persisted: {diagnostic}");
                return;
            }

            PersistentSingleton<POBSceneManager>.Instance?.AdoptRunCommitManifest(revokedManifest);
        }

        /// <summary>
        /// Re-saves at the companion's current wave; does nothing without one.
        /// </summary>
        public static void ForceSnapshotSave(Core core)
        {
            if (CurrentEndlessSave == null) return;
            CaptureAndSaveCheckpoint(core, CurrentEndlessSave.currentWave);
        }

        /// <summary>
        /// Both a companion and a live core are required. The wave, vitals and token are captured
        /// first, then the write path depends on whether a transactional slot writer is active.
        /// </summary>
        static void CaptureAndSaveCheckpoint(Core core, int wave)
        {
            if (CurrentEndlessSave == null || !core) return;

            CurrentEndlessSave.currentWave = wave;

            var stats = core.GetCoreComponent<Stats>();
            if (stats != null)
            {
                CurrentEndlessSave.snapshotHealth     = stats.Health.CurrentValue;
                CurrentEndlessSave.snapshotBloodEnergy = stats.BloodEnergy.CurrentValue;
                CurrentEndlessSave.hasPlayerVitalsSnapshot = true;
            }

            if (string.IsNullOrEmpty(CurrentEndlessSave.restoreRunToken))
                CurrentEndlessSave.restoreRunToken = System.Guid.NewGuid().ToString("N");
            CurrentEndlessSave.restoreApplied = false;
            // With the transactional writer active, the pending flag is set and only
            // SaveGameAndFlush runs. Preserving keys and writing the companion separately are
            // skipped.
            if (SaveUtilities.IsTransactionalSlotWriterActive)
            {
                CurrentEndlessSave.sessionRestorePending = true;
                SaveUtilities.SaveGameAndFlush();
                return;
            }

            // Otherwise the game is saved and flushed, the keys are preserved as the endless
            // shadow, and the companion is written last with the pending flag set.
            SaveUtilities.SaveGameAndFlush();
            SaveUtilities.PreserveAllKeysForEndless(true);
            CurrentEndlessSave.sessionRestorePending = true;

            SaveUtilities.SaveEndlessImmediately(CurrentEndlessSave);
        }

        /// <summary>
        /// Runs only with a companion and a live core, and not again once restoreApplied is set. A
        /// restore found incomplete leaves restoreApplied false so a later entry retries. A failed
        /// commit only logs a warning, because the in-memory state is already restored.
        /// </summary>
        public static void RestoreEndlessInventory(Core core)
        {
            if (CurrentEndlessSave == null || !core)
                return;

            if (CurrentEndlessSave.restoreApplied)
                return;

            // Pre-new-runtime endless saves have no shadow; copy snapshot into persistent keys.
            MigrateSnapshotToShadowIfNeeded();

            // Returning from an exit/re-enter (sessionRestorePending=true): force-reload the
            // persistent counter cache from the run-key shadow before restoring, so any stale
            // value from the temp state (entered fresh this session) is overwritten.
            if (CurrentEndlessSave.sessionRestorePending)
            {
                MonoSingleton<DamageCounter>.Instance?.ReloadFromRunKey();
                MonoSingleton<GameTimer>.Instance?.ReloadFromRunKey();
            }

            // Plain restore without the runtime reapply, unlike PrepareCheckpointRestore.
            RestoreDifficultySnapshot();

            var stats = core.GetCoreComponent<Stats>();
            // Vitals are applied only when a snapshot was captured, so a save with no vitals
            // leaves health and blood energy as they are.
            if (stats != null && CurrentEndlessSave.hasPlayerVitalsSnapshot)
            {
                stats.Health.SetCurrent(CurrentEndlessSave.snapshotHealth);
                stats.BloodEnergy.SetCurrent(CurrentEndlessSave.snapshotBloodEnergy);
            }

            // Runs after the restored state is in place, so visible prices are recomputed against
            // it.
            RefreshActivePickupPrices();

            // If restore was incomplete, do NOT mark restoreApplied — preserve shadow
            // so the next endless entry can retry.
            if (SaveUtilities.IsEndlessRestoreIncomplete)
            {
                Debug.LogError("[Endless] RestoreEndlessInventory: restore incomplete — skipping restoreApplied to preserve shadow and allow retry on next entry.");
                ShouldUseEndlessCheckpointRestore = false;
                return;
            }

            CurrentEndlessSave.restoreApplied = true;
            ShouldUseEndlessCheckpointRestore = false;

            if (CurrentEndlessSave.sessionRestorePending)
                CurrentEndlessSave.sessionRestorePending = false;
            // The flags are changed in memory before the commit tries to persist them.
            if (!SaveUtilities.TryCommitRestoredEndlessState(CurrentEndlessSave, true))
            {
                Debug.LogWarning("[Endless] RestoreEndlessInventory: restore persistence deferred; current session will continue and pending save state will retry later.");
            }
        }

        /// <summary>
        /// Runs only when the current slot has no endless shadow. Each non-empty legacy list is
        /// copied into its permanent key, and buffs go to the "PlayerBuff" run key.
        /// </summary>
        static void MigrateSnapshotToShadowIfNeeded()
        {
            if (CurrentEndlessSave == null) return;
            if (SaveUtilities.HasEndlessShadowForCurrentSlot()) return;

            bool hadLegacySnapshot = false;

            if (CurrentEndlessSave.snapshotWeapons is { Count: > 0 })
            {
                SaveUtilities.AddPermKey(SaveUtilities.WeaponKey, CurrentEndlessSave.snapshotWeapons);
                hadLegacySnapshot = true;
            }
            if (CurrentEndlessSave.snapshotCardIDs is { Count: > 0 })
            {
                SaveUtilities.AddPermKey(SaveUtilities.CardKey, CurrentEndlessSave.snapshotCardIDs);
                hadLegacySnapshot = true;
            }
            if (CurrentEndlessSave.snapshotResourcesV2 is { Count: > 0 })
            {
                // Only run-scoped resources are copied. If none remain after filtering, the
                // resources key is left untouched.
                var resDict = SaveUtilities.ToEnumKeyDict<ResourceType, System.Int32>(CurrentEndlessSave.snapshotResourcesV2);
                var filtered = new System.Collections.Generic.Dictionary<ResourceType, System.Int32>(resDict.Count);
                foreach (var kv in resDict)
                {
                    // Only run-scoped resources migrate (meta accumulates separately)
                    if (kv.Key.IsRunScoped()) filtered[kv.Key] = kv.Value;
                }
                if (filtered.Count > 0)
                {
                    SaveUtilities.AddPermKey(SaveUtilities.ResourcesKey, filtered);
                    hadLegacySnapshot = true;
                }
            }
            if (CurrentEndlessSave.snapshotBuffs is { Count: > 0 })
            {
                SaveUtilities.AddRunKey("PlayerBuff", CurrentEndlessSave.snapshotBuffs);
                hadLegacySnapshot = true;
            }
        }
        
        /// <summary>
        /// Inactive objects are excluded by the search, and isActiveAndEnabled is checked again on
        /// each pickup; the order is unsorted.
        /// </summary>
        static void RefreshActivePickupPrices()
        {
            foreach (var pickup in Object.FindObjectsByType<POBPickup>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (pickup != null && pickup.isActiveAndEnabled)
                    pickup.RefreshPriceDisplay();
            }
        }

        /// <summary>
        /// Pending meta rewards are dropped, not delivered, and the in-memory companion and both
        /// flags are reset. Persisted save data is not deleted by this method.
        /// </summary>
        static void ClearRuntimeStateOnly()
        {
            SaveUtilities.ResetEndlessSettlementRuntime();
            ClearPendingMetaRewards();
            CurrentEndlessSave = null;
            PreserveEndlessSaveOnRestart = false;
            ShouldUseEndlessCheckpointRestore = false;
            SaveUtilities.ResetEndlessRestoreState();
        }

        public static void SetRegisterInfos(
            Dictionary<Vector3, EntityNameAndType> newRegisterInfos,
            EntityType entityType,
            IReadOnlyList<EntityNameAndType> extraSpawnCandidates = null)
        {
            // The input is copied, so later edits by the caller do not change the pending spawns.
            registerInfos = new Dictionary<Vector3, EntityNameAndType>(newRegisterInfos);
            // Extra candidates without a name are dropped, and a null list becomes an empty one.
            var extraCandidates = extraSpawnCandidates?
                .Where(entity => !string.IsNullOrEmpty(entity.Name))
                .ToList() ?? new List<EntityNameAndType>();
            // Fire-and-forget: this returns before any entity has spawned.
            SpawnRegisterEntity(entityType, extraCandidates).Forget();
        }

        /// <summary>
        /// Spawns run one after another because each is awaited. Enemies under the new-system
        /// Endless mode may add an extra spawn; whether one appears depends on TryGetExtraSpawn,
        /// and the chance value is only logged.
        /// </summary>
        static async UniTaskVoid SpawnRegisterEntity(EntityType entityType, List<EntityNameAndType> extraSpawnCandidates)
        {
            // Iterates a snapshot list because entries are removed from registerInfos inside the
            // loop.
            foreach (var (point, nameAndType) in registerInfos.ToList())
            {
                var entity = await EntityUtility.SpawnFromEntityNameAsync(nameAndType.Name, point);
                entity.SetEntityType(entityType, BattleManager.Instance.transform, true);
                entity.Core.SetHudMode(nameAndType.HudMode);
                activeCores.Add(entity.Core);

                if (entityType == EntityType.Enemy &&
                    EndlessSystemSwitch.UseNewSystem &&
                    POBSceneManager.CurrentRunMode == GameRunMode.Endless)
                {
                    float extraSpawnChance = EndlessCycleTracker.GetExtraSpawnChance();
                    if (RoomSpawnPointUtility.TryGetExtraSpawn(point, out var extraPos))
                    {
                        EntityNameAndType extraNameAndType = SelectExtraSpawnEntityName(nameAndType, extraSpawnCandidates);
                        var extraEntity = await EntityUtility.SpawnFromEntityNameAsync(extraNameAndType.Name, extraPos);
                        extraEntity.SetEntityType(entityType, BattleManager.Instance.transform, true);
                        extraEntity.Core.SetHudMode(extraNameAndType.HudMode);
                        activeCores.Add(extraEntity.Core);
                        LogNewEndlessExtraSpawn(extraNameAndType.Name, extraSpawnChance, point, extraPos);
                    }
                }

                // A point is removed only after its spawns finish, so registerInfos holds exactly
                // the points not yet spawned.
                registerInfos.Remove(point);
            }
        }

        /// <summary>
        /// Records nothing unless card-count diagnostics are enabled.
        /// </summary>
        static void LogNewEndlessExtraSpawn(
            string entityName,
            float extraSpawnChance,
            Vector3 origin,
            Vector3 extraPos)
        {
            if (!EndlessCardCountDiagnostics.Enabled)
            {
                return;
            }

            EndlessCardCountDiagnostics.RecordRuntimeEvent(
                EndlessCardCountDiagnosticRoute.ExtraSpawn,
                $"[Endless][ExtraSpawn] enemy={entityName}, cycle={EndlessCycleTracker.CycleCount}, chance={extraSpawnChance:0.###}");
        }

        /// <summary>
        /// An empty or null candidate list returns the registered entity itself. Otherwise each
        /// candidate is weighted by the configured SpawnWeight of its SpawnType when that weight is
        /// positive, and by 1 otherwise. For example, weights {A:3} give an A-type candidate 3
        /// against 1 for a B-type one. Drawing uses EndlessRng.
        /// </summary>
        static EntityNameAndType SelectExtraSpawnEntityName(
            EntityNameAndType fallback,
            List<EntityNameAndType> extraSpawnCandidates)
        {
            if (extraSpawnCandidates == null || extraSpawnCandidates.Count == 0)
            {
                return fallback;
            }

            EndlessConfig config = endlessConfig;
            return RandomHelper.SelectRandom(
                extraSpawnCandidates,
                entity => config != null && config.SpawnWeight != null &&
                          config.SpawnWeight.TryGetValue(entity.SpawnType, out float weight) && weight > 0
                    ? weight
                    : 1f,
                RngUtility.EndlessRng);
        }

        /// <summary>
        /// Uses Unity's global Random, whose float Range includes both ends, rather than
        /// EndlessRng.
        /// </summary>
        public static Vector2 GetRandomPositionInRect(Rect rect)
        {
            float randomX = UnityEngine.Random.Range(rect.xMin, rect.xMax);
            float randomY = UnityEngine.Random.Range(rect.yMin, rect.yMax);
            return new Vector2(randomX, randomY);
        }
       
        public static int ActiveEntities() => activeCores.Count;

        /// <summary>
        /// Starts each wave with no tracked cores and no random-item cooldowns.
        /// </summary>
        public static void InitWave()
        {
            activeCores.Clear();
            npcCooldownTracker.Clear();
        }

        /// <summary>
        /// Removing a core that is not tracked is a no-op.
        /// </summary>
        public static void UpdateEntity(Core core) => activeCores.Remove(core);

        /// <summary>
        /// The start item is checked on every wave. Shop waves show the NPC and skip random items;
        /// other waves hide it and may spawn one.
        /// </summary>
        public static void CheckNPC(int wave, bool isShop, GameObject shopNPC)
        {
            CheckStartItem(wave);

            if (isShop)
            {
                if (!shopNPC.activeSelf)
                    shopNPC.SetActive(true);
            }
            else
            {
                if (shopNPC.activeSelf)
                    shopNPC.SetActive(false);

                CheckRandomItem(wave);
            }
        }

        static void CheckRandomItem(int wave)
        {
            // An item qualifies once its StartWave is reached, if it has a cooldown key and its
            // cooldown is absent or ended. For example, an item spawned at wave 5 with CD 3
            // qualifies again from wave 8.
            var availableNpcs = endlessConfig.RandomItem.Where(npc =>
                wave >= npc.StartWave &&
                !string.IsNullOrEmpty(npc.CooldownKey) &&
                (!npcCooldownTracker.TryGetValue(npc.CooldownKey, out int cooldownEnd) || cooldownEnd <= wave)
            ).ToList();

            if (availableNpcs.Count == 0) return;

            // Uniform pick: the integer Range excludes its upper bound, so every index is valid.
            var selectedNpc = availableNpcs[UnityEngine.Random.Range(0, availableNpcs.Count)];
            GameObject item = selectedNpc.ResolveItem();
            // An unresolved item logs a warning and sets no cooldown, so it can be picked again
            // next wave.
            if (!item)
            {
                Debug.LogWarning($"EndlessConfig random item failed to resolve: {selectedNpc.CooldownKey}");
                return;
            }

            PickupSpawnSource source = PickupSpawnSource.Named(
                PickupSpawnSourceKind.EndlessReward,
                $"Random:{selectedNpc.CooldownKey}:Wave{wave}");
            // The spawn happens inside the source scope, so the pickup is attributed to this
            // endless reward.
            using (PickupSpawnRegistry.WithSource(source))
            {
                AssetsManager.Spawn(item, selectedNpc.Position, PoolType.Item);
            }

            npcCooldownTracker[selectedNpc.CooldownKey] = wave + selectedNpc.CD;
        }

        /// <summary>
        /// Spawns only on the exact StartWave and tracks no cooldown.
        /// </summary>
        static void CheckStartItem(int wave)
        {
            var startItem = endlessConfig.StartWeapon;
            if (wave == startItem.StartWave)
            {
                GameObject spawnItem = startItem.ResolveItem();
                if (!spawnItem)
                {
                    Debug.LogWarning($"EndlessConfig start item failed to resolve: {startItem.CooldownKey}");
                    return;
                }

                PickupSpawnSource source = PickupSpawnSource.Named(
                    PickupSpawnSourceKind.EndlessReward,
                    $"Start:{startItem.CooldownKey}:Wave{wave}");
                using (PickupSpawnRegistry.WithSource(source))
                {
                    AssetsManager.Spawn(spawnItem, startItem.Position, PoolType.Item);
                }
            }
        }

        public static void ForceEndWave()
        {
            // Loops over a copy, so changes to activeCores while cores die cannot break the loop;
            // activeCores itself is not cleared here.
            foreach (var core in activeCores.ToList())
                core.GetCoreComponent<Death>().DieWithOutDeathEvent();
        }

        /// <summary>
        /// Wave start switches to EndlessRoom with battle music and saves no progress.
        /// </summary>
        public static void SyncWaveStart(int currentWave)
        {
            SyncWaveState(
                currentWave,
                newRoomType: RoomType.EndlessRoom,
                musicRoomType: RoomType.Battle,
                saveProgress: false
            );
        }

        /// <summary>
        /// Wave end plays music for the new room type; saving and the after-event default to on.
        /// </summary>
        public static void SyncWaveEnd(int currentWave, RoomType newRoomType, bool saveProgress = true, bool fireAfter = true)
        {
            SyncWaveState(
                currentWave,
                newRoomType,
                musicRoomType: newRoomType,
                saveProgress: saveProgress,
                fireAfter: fireAfter
            );
        }

        /// <summary>
        /// Music always comes from the Level_1 set for the chosen room type, and fireEvents is
        /// always passed as true.
        /// </summary>
        static void SyncWaveState(
            int currentWave,
            RoomType newRoomType,
            RoomType musicRoomType,
            bool saveProgress,
            bool fireAfter = true)
        {
            AudioManager.Instance.PlayMusic(LevelType.Level_1, musicRoomType);
            POBSceneManager.Instance.EndlessWaveEnd(
                currentWave,
                newRoomType,
                saveProgress: saveProgress,
                fireEvents: true,
                fireAfter: fireAfter
            );
        }
    }
}
