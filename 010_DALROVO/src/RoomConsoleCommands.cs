/*
 * Registers Quantum Console debug commands for changing rooms and blueprint steps, saving,
 * spawning entities and entering blueprint endless mode, plus asynchronous autopilot harnesses
 * that run Level 1 battle rooms one at a time. Each harness loads a room through
 * ChangeRoomForHarnessAndWait and scores it with EvaluateRoom or EvaluateNavOnly. It then appends
 * a line to a text report and, at the end, sends the player back to the BaseShip start room. The
 * graduation command chains navigation tests and sweeps over fixed seeds and archives each report
 * before the next run overwrites it. It then passes the collected SweepRunResult values to
 * EvaluateGraduationGate. The static fields _harnessBusy, _playerDiedThisRoom and killEnemyBuffer
 * are shared mutable state, so the harness commands claim the busy flag before they start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.Item;
using DALROVO.ModifierSystem;
using DALROVO.POBUtilities;
using DALROVO.UI;
using DALROVO.Utilities;
using QFSW.QC;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DALROVO
{
    /// <summary>
    /// 房间相关控制台命令
    /// </summary>
    internal static class RoomConsoleCommands
    {
        /// <summary>
        /// Step count for any blueprint generated by these commands;
        /// CalculateRequiredBlueprintSteps never returns less than this, so a regenerated schedule
        /// is at least this long.
        /// </summary>
        private const int DefaultBlueprintSteps = 99;
        /// <summary>
        /// Grace period, in seconds, that TryCompleteBattle adds after an attributed battle finish
        /// so the autopilot has time to walk to a door; the hard deadline still caps it.
        /// </summary>
        private const float StrictPostBattleCompletionSeconds = 15f;
        /// <summary>
        /// Grace period, in seconds, granted after the attributed door interaction so the commit
        /// and the transition visuals can finish; also capped by the hard deadline.
        /// </summary>
        private const float StrictDoorCommitCompletionSeconds = 8f;
        /// <summary>
        /// Seed used for a blueprint whenever POBSceneManager.CurrentSeed is null or empty.
        /// </summary>
        private const string DefaultBlueprintSeed = "V1P0BP0B";

        /// <summary>
        /// Turns the continuous non-combat evidence flags into one label, tested in priority order:
        /// a committed transition without an attributed door (or any unexpected one) is
        /// INVALID_TRANSITION even when visuals ended; attributed, committed and settled gives
        /// TRANSITIONED.
        /// </summary>
        private static string ResolveContinuousNonCombatOutcome(
            bool committed, bool visualsEnded, bool unexpected, bool attributedDoor)
        {
            // The && binds tighter than ||, so this reads unexpected || (committed &&
            // !attributedDoor).
            if (unexpected || committed && !attributedDoor)
                return "INVALID_TRANSITION";
            if (!attributedDoor)
                return "DOOR_NOT_INTERACTED";
            if (!committed)
                return "DOOR_TRANSITION_NOT_COMMITTED";
            if (!visualsEnded)
                return "DOOR_TRANSITION_NOT_SETTLED";
            return "TRANSITIONED";
        }

        /// <summary>
        /// True for the four room kinds that hold a fight: Battle, MidBoss, Boss and Challenge.
        /// </summary>
        private static bool IsContinuousBattleRoom(RoomType type) =>
            type == RoomType.Battle || type == RoomType.MidBoss ||
            type == RoomType.Boss || type == RoomType.Challenge;

        /// <summary>
        /// Expected TotalRoomCount after a door: the same value when the door preserves progress,
        /// otherwise one more; from 5 the result is 5 or 6.
        /// </summary>
        private static int ExpectedContinuousRoomProgress(int sourceProgress, bool preservesProgress) =>
            preservesProgress ? sourceProgress : sourceProgress + 1;

        /// <summary>
        /// A choice counts only when it is closed and a selection was seen (a growth selection
        /// waives both), and either the inventory changed or the panel closed with the chosen
        /// weapon equipped. Example: growthSelection=true, closed=false, inventoryChanged=false
        /// gives false, because the last clause needs a change or a close.
        /// </summary>
        private static bool IsContinuousChoiceCommitted(
            bool closed, bool selectionObserved, bool inventoryChanged,
            bool selectedWeaponEquipped, bool growthSelection)
        {
            return (closed || growthSelection) &&
                   (selectionObserved || growthSelection) &&
                   (inventoryChanged || closed && selectedWeaponEquipped);
        }

        /// <summary>
        /// Level 1 is complete only after the current level has already moved on to Level_2, with
        /// at least one room and one battle done, no death, and a validated transition.
        /// </summary>
        private static bool IsContinuousLevel1Complete(
            LevelType level, int completedRooms, int completedBattles, bool died, bool transitionValidated)
        {
            return level == LevelType.Level_2 && completedRooms > 0 && completedBattles > 0 &&
                   !died && transitionValidated;
        }

        /// <summary>
        /// Cleanup failure overrides every outcome; otherwise LEVEL1_COMPLETED maps to Passed,
        /// either death label to Completed, STOPPED to Cancelled, and any other label, including an
        /// unknown one, to Failed.
        /// </summary>
        private static string ResolveContinuousExecutionState(string outcome, bool cleanupSucceeded)
        {
            if (!cleanupSucceeded)
                return "Failed";

            switch (outcome)
            {
                case "LEVEL1_COMPLETED":
                    return "Passed";
                case "DIED":
                case "DIED_DURING_STARTER_SELECTION":
                    return "Completed";
                case "STOPPED":
                    return "Cancelled";
                default:
                    return "Failed";
            }
        }

        /// <param name="roomCount">次数</param>
        /// <param name="level">等级</param>
        /// <param name="roomName">房间名</param>
        /// <param name="totalRoom">第几个房间</param>
        [Command("pob-change-room", MonoTargetType.Single,
            Description = "获取房间；输入参数依次是 level，roomName, totalRoom，roomCount")]
        static void ChangeRoom(
            [RoomName] string roomName, int totalRoom = 0, int roomCount = 1, LevelType level = LevelType.Level_1)
        {
            // Creates the default-seed blueprint first when no seed is set, so ChangeRoom has a
            // schedule to read from.
            EnsureBlueprintSeed();
            PersistentSingleton<POBSceneManager>.Instance.ChangeRoom(level, roomName, roomCount, totalRoom,
                PersistentSingleton<Player>.Instance.Core);
        }

        [Command("pob-change-step", MonoTargetType.Single, Description = "切换到指定Step")]
        static void ChangeRoom(int stepIndex = 0, int doorIndex = 0)
        {
            // Ignored unless a player exists and its gameplay runtime is active, because a step
            // change needs a live player to move.
            if (!PersistentSingleton<Player>.Instance ||
                !PersistentSingleton<Player>.Instance.IsGameplayRuntimeActive)
                return;
            // With the new endless system in an endless run, the blueprint is rebuilt from the
            // current seed (or the default seed) with 9999 steps before the step is read.
            if (POBUtilities.EndlessSystemSwitch.UseNewSystem &&
                POBSceneManager.CurrentRunMode == GameRunMode.Endless)
            {
                var currentSeed = string.IsNullOrEmpty(POBSceneManager.CurrentSeed)
                    ? DefaultBlueprintSeed
                    : POBSceneManager.CurrentSeed;
                POBSceneManager.CurrentRunMode = GameRunMode.Endless;
                // If regeneration fails, nothing is changed and the command stops here.
                if (!PersistentSingleton<POBSceneManager>.Instance.TryGetNewBlueprint(currentSeed, 9999, null, true))
                    return;

                if (POBSceneManager.TryGetBlueprintStep(stepIndex, out var readStep))
                {
                    // The cycle tracker takes the step's cycle index minus one, never below -1;
                    // CycleIndex 0 sets -1 and CycleIndex 3 sets 2.
                    var segment = Mathf.Max(-1, readStep.CycleIndex - 1);
                    EndlessCycleTracker.SetCycle(segment);
                    Debug.Log(
                        $"[Endless][ChangeStep] step={stepIndex}, door={doorIndex}, cycle={segment}, seed={currentSeed}");
                }
            }
            else if (string.IsNullOrEmpty(POBSceneManager.CurrentSeed) &&
                     !PersistentSingleton<POBSceneManager>.Instance.TryGetNewBlueprint(
                         DefaultBlueprintSeed, DefaultBlueprintSteps))
            {
                // Outside that branch an existing blueprint is reused; only an empty seed triggers
                // a default blueprint, and failing to create it aborts the command.
                return;
            }

            // The result is not checked: a missing step leaves step null, which
            // ResolveChangeStepRunMode treats as "keep the current mode".
            POBSceneManager.TryGetBlueprintStep(stepIndex, out var step);
            var targetMode =
                ResolveChangeStepRunMode(POBSceneManager.CurrentRunMode, step, doorIndex);
            // The mode is written only when it changes, so a Basic or Endless run keeps its mode.
            if (targetMode != POBSceneManager.CurrentRunMode)
                POBSceneManager.CurrentRunMode = targetMode;

            // ChangeToStep runs after the run mode is settled, so the step change sees the final
            // mode.
            PersistentSingleton<POBSceneManager>.Instance.ChangeToStep(stepIndex, doorIndex);
        }

        /// <summary>
        /// Switches a normal run into the roguelike run mode when debug stepping targets a
        /// door of a level beyond BaseShip that leads to a named room.
        /// </summary>
        internal static GameRunMode ResolveChangeStepRunMode(
            GameRunMode currentMode, RoomStep step, int doorIndex)
        {
            // Only a run with no mode is promoted. Example: mode None, step Level above BaseShip,
            // doorIndex 1 with two doors and door 1 naming a room gives Basic; doorIndex 2, a null
            // door or an empty RoomName keeps None.
            if (currentMode == GameRunMode.None &&
                step != null &&
                (int)step.Level > (int)LevelType.BaseShip &&
                doorIndex >= 0 &&
                doorIndex < step.Doors.Count &&
                !string.IsNullOrEmpty(step.Doors[doorIndex]?.RoomName))
            {
                return GameRunMode.Basic;
            }

            return currentMode;
        }

        [Command("pob-save-game", MonoTargetType.Single, Description = "手动存档")]
        static void SaveGame()
        {
            SaveUtilities.SaveGameAndFlush(true);
            Debug.Log("[Console] SaveGameAndFlush triggered.");
        }

        // 同一时刻只允许一个 navtest/sweep/graduation-gates 运行。
        private static bool _harnessBusy;

        /// <summary>
        /// When non-empty, report files go under this folder instead of
        /// Application.persistentDataPath.
        /// </summary>
        private static string _harnessReportRootOverride;

        /// <summary>
        /// Read-only view of the busy flag for code outside this class.
        /// </summary>
        internal static bool IsNavigationHarnessRunning => _harnessBusy;

        /// <summary>
        /// Claims the shared busy flag and returns false if a run already holds it. A caller that
        /// gets true must clear _harnessBusy on every exit path, which the commands do in finally
        /// blocks.
        /// </summary>
        private static bool TryEnterHarness(string commandLabel)
        {
            if (_harnessBusy)
            {
                Debug.LogWarning(
                    $"[{commandLabel}] Another navtest/sweep/graduation-gates run is already in progress — ignoring this call until it finishes.");
                return false;
            }

            _harnessBusy = true;
            return true;
        }

        /// <summary>
        /// Subscribed to PlayerDeathState.OnPlayerDeath for the length of a sweep; the sweep loop
        /// and EvaluateRoom read the flag, and it is reset before each room.
        /// </summary>
        private static void HandlePlayerDiedForHarness()
        {
            _playerDiedThisRoom = true;
        }

        /// <summary>
        /// Brings a dead player back so the next room or round starts alive: full heal, then the
        /// Death component is switched off and on, then movement state is reset.
        /// </summary>
        private static void RevivePlayerForHarness(Player player)
        {
            player.Heal(false);
            if (player.Core.TryGetCoreComponent<Death>(out var death))
            {
                // Unity calls a Behaviour's OnDisable and OnEnable (if defined) when enabled is
                // toggled; the death-recovery test relies on this by checking Death.IsDying
                // afterwards.
                death.enabled = false;
                death.enabled = true;
            }
            player.ResetTransientMovementStateForRoomEntry();
        }

        /// <summary>
        /// 死亡-复活串联测试：两轮 kill→revive，每轮要求 5s 内收到 OnPlayerDeath，
        /// 复活后 HP 回满且 Death.IsDying 已复位。
        /// </summary>
        [Command("pob-autopilot-death-recovery-test", MonoTargetType.Single,
            Description = "死亡-复活串联 PlayMode harness：必须在游戏内(BaseShip)启动——两轮 kill→revive，验证 IsDying 修复与 BattleManager 接线")]
        private static async UniTaskVoid TestDeathRecovery()
        {
            // Two kill-and-revive rounds. The second round only detects a death if the first
            // revival cleared the dying state, so a stuck flag shows up as a timeout in round 2.
            if (!TryEnterHarness("DeathRecoveryTest"))
                return;

            var player = PersistentSingleton<Player>.Instance;
            if (player == null)
            {
                // The flag is cleared by hand here because the try/finally that normally clears it
                // has not started yet.
                Debug.LogWarning("[DeathRecoveryTest] No Player.Instance — start a game first."); _harnessBusy = false;
                return;
            }

            bool died = false;
            // A named local function, so the exact same delegate can be removed in the finally
            // block.
            void OnDeath() => died = true;
            PlayerDeathState.OnPlayerDeath += OnDeath;
            try
            {
                for (int round = 1; round <= 2; round++)
                {
                    died = false;
                    KillPlayerForDeathRecoveryTest(player);

                    // Deadline uses realtimeSinceStartup, so pausing or scaling game time does not
                    // stretch the 5-second wait.
                    float deadline = Time.realtimeSinceStartup + 5f;
                    while (!died && Time.realtimeSinceStartup < deadline)
                        await UniTask.Yield();

                    if (!died)
                    {
                        Debug.LogError(
                            $"[DeathRecoveryTest] Round {round}/2: FAILED — OnPlayerDeath never fired within 5s. " +
                            (round == 2 ? "Death.IsDying likely stuck true from round 1 (revival did not reset it)." : ""));
                        return;
                    }

                    Debug.Log($"[DeathRecoveryTest] Round {round}/2: DIED detected.");
                    RevivePlayerForHarness(player);
                    // One frame is yielded after reviving so components can update before HP and
                    // IsDying are read.
                    await UniTask.Yield();

                    var hp = player.Stats.Health;
                    // HP must equal max HP; Approximately tolerates float rounding after the heal.
                    bool hpOk = Mathf.Approximately(hp.CurrentValue, hp.MaxValue);
                    bool hasDeath = player.Core.TryGetCoreComponent<Death>(out var death);
                    // A player with no Death component fails this check, because the reviving
                    // state cannot be confirmed.
                    bool dyingOk = hasDeath && !death.IsDying;

                    Debug.Log(
                        $"[DeathRecoveryTest] Round {round}/2: revival HP={hp.CurrentValue:F0}/{hp.MaxValue:F0} " +
                        $"({(hpOk ? "OK" : "FAIL")}), IsDying=" +
                        $"{(hasDeath ? death.IsDying.ToString() : "N/A")} ({(dyingOk ? "OK" : "FAIL")}).");

                    if (!hpOk || !dyingOk)
                    {
                        Debug.LogError($"[DeathRecoveryTest] Round {round}/2: FAILED — revival did not fully restore state.");
                        return;
                    }
                }

                Debug.Log(
                    "[DeathRecoveryTest] PASSED — both death->revival cycles completed correctly; the second death was correctly re-detected after IsDying was reset.");
            }
            finally
            {
                // Unsubscribing and releasing the busy flag happen on every return path, including
                // the early FAILED returns inside the loop.
                PlayerDeathState.OnPlayerDeath -= OnDeath;
                _harnessBusy = false;
            }
        }

        private static void KillPlayerForDeathRecoveryTest(Player player)
        {
            var core = player.Core;
            var hp = player.Stats.Health;
            var damageReceiver = core.GetCoreComponent<DamageReceiver>();
            // True damage equal to max health, with the player core as both source and target,
            // which is enough to trigger a death from full HP.
            var damage = new Utilities.Interfaces.DamageData(
                "ConsoleCode", null, core,
                DamageType.True, hp.MaxValue, 0f, 0f, 0f, null, 0, 0,false,false);
            damageReceiver.Damage(damage);
        }

        /// <summary>navtest/sweep 结束后把玩家送回 BaseShip（LevelConfig 起点房间）。</summary>
        private static async UniTask<bool> ResetToBaseShipForHarnessCleanup(Player player, string logLabel)
        {
            // Cleanup never throws: a missing config, an unsettled transition or an exception all
            // become false, which the callers treat as an incomplete run.
            try
            {
                var levelConfig = ConfigLoadSingleton<LevelConfig>.Current;
                // The BaseShip start room comes from LevelConfig.StartRooms; without that entry
                // there is nowhere to return to.
                if (levelConfig == null || !levelConfig.StartRooms.TryGetValue(LevelType.BaseShip, out var baseShipRoom) || string.IsNullOrEmpty(baseShipRoom))
                {
                    Debug.LogWarning($"[{logLabel}] No BaseShip start room configured — skipping post-run cleanup return.");
                    return false;
                }

                // allowCheckpointSave is false so the trip back does not write a checkpoint, and
                // the 20-second timeout allows for the slower level change.
                bool settled = await ChangeRoomForHarnessAndWait(
                    LevelType.BaseShip, baseShipRoom, player,
                    allowCheckpointSave: false, timeoutSeconds: 20f);
                if (!settled)
                    Debug.LogWarning($"[{logLabel}] Post-run BaseShip cleanup did not reach a settled transition.");
                return settled;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[{logLabel}] Post-run BaseShip cleanup failed (non-fatal): {e.Message}");
                return false;
            }
        }

        static async UniTask<bool> ChangeRoomForHarnessAndWait(
            LevelType level, string roomName, Player player, int? roomCount = null, int? totalRoom = null, bool allowCheckpointSave = true, float timeoutSeconds = 10f)
        {
            // Returns false at once when the player, its core or the scene manager is missing,
            // because ChangeRoom needs all three.
            if (!player || !player.Core || PersistentSingleton<POBSceneManager>.Instance == null)
                return false;

            // The room, transition version and visual version are captured before ChangeRoom. This
            // lets the wait tell the new transition from the one already shown; if the prior
            // version is 7, only version 8 is accepted.
            var priorRoom = POBSceneManager.CurrentRoom;
            var priorTransitionVersion = POBSceneManager.CurrentRoomTransitionVersion;
            var expectedRoomTransitionVersion = priorTransitionVersion + 1;
            var visualSnapshot = POBSceneManager.CurrentRoomTransitionVisualSnapshot;
            RoomTransitionOutcome? transitionOutcome = null;
            // The completion callback stores the outcome; the predicate passed to
            // WaitForRoomLoaded accepts the room only once that outcome is Committed.
            void OnOutcome(RoomTransitionOutcome outcome) => transitionOutcome = outcome;
            PersistentSingleton<POBSceneManager>.Instance.ChangeRoom(
                level, roomName, roomCount, totalRoom, player.Core,
                allowCheckpointSave: allowCheckpointSave, roomTransitionCompleted: OnOutcome);

            var loaded = await WaitForRoomLoaded(
                level,
                roomName,
                player,
                priorRoom,
                expectedRoomTransitionVersion,
                visualSnapshot.VisualVersion,
                () => transitionOutcome == RoomTransitionOutcome.Committed,
                timeoutSeconds);

            if (!loaded)
            {
                // On timeout, the current room, visual snapshot and player distance to the room
                // entrance are logged next to the expected values, to show which condition never
                // held.
                var room = POBSceneManager.CurrentRoom;
                var visual = POBSceneManager.CurrentRoomTransitionVisualSnapshot;
                var enterDistance = room != null
                    ? Vector2.Distance(player.Core.Position, room.Enter)
                    : -1f;
                Debug.LogWarning(
                    $"[RoomLoadWait] TIMEOUT target={roomName} expectedLevel={level} " +
                    $"expectedTransition={expectedRoomTransitionVersion} currentTransition={POBSceneManager.CurrentRoomTransitionVersion} " +
                    $"outcome={(transitionOutcome?.ToString() ?? "pending")} baselineVisual={visualSnapshot.VisualVersion} " +
                    $"visual=({visual.TransitionVersion},{visual.VisualVersion},{visual.Stage}) " +
                    $"currentRoom={POBSceneManager.CurrentRoomName ?? "none"} roomObject={(room != null ? room.name : "none")} " +
                    $"roomActive={room != null && room.gameObject.activeInHierarchy} " +
                    $"priorRoomLeft={priorRoom == null || !priorRoom.gameObject.activeInHierarchy || !ReferenceEquals(room, priorRoom)} " +
                    $"currentLevel={POBSceneManager.CurrentLevel} playerActive={player.IsGameplayRuntimeActive} " +
                    $"gameState={GameManager.CurrentGameState} enterDistance={enterDistance:F2}");
            }
            return loaded;
        }

        /// <summary>Diagnostic reports resolve through Application.persistentDataPath unless a report root override is set.</summary>
        private static string HarnessReportPath(string fileName)
        {
            // The override root wins when it is set; otherwise reports go to persistentDataPath.
            var root = string.IsNullOrEmpty(_harnessReportRootOverride)
                ? Application.persistentDataPath
                : _harnessReportRootOverride;
            return Path.Combine(root, fileName);
        }

        /// <summary>
        /// The strict combat gate writes to its own file, so it does not overwrite the ordinary
        /// sweep report.
        /// </summary>
        private static string SweepReportPath(bool requireCommittedTransition = false) =>
            HarnessReportPath(requireCommittedTransition
                ? CombatGateReportFileName
                : SweepReportFileName);

        private static bool TryGetResolvedPrimaryWeaponId(Player player, out string weaponId)
        {
            weaponId = string.Empty;
            // Each step uses null-conditional access, so a missing core, inventory component or
            // weapon inventory yields null instead of throwing.
            var inventory = player?.Core?.GetCoreComponent<PlayerInventory>()?.WeaponInventory;
            if (!player ||
                inventory == null ||
                !inventory.CurrentStatus.TryGetValue(WeaponType.Primary, out var status) ||
                status?.WeaponData == null ||
                !player.Core.TryGetWeaponRuntime(WeaponType.Primary, out var runtime) ||
                runtime?.WeaponData == null)
                return false;

            // The ID must be non-blank, and the inventory's Primary weapon must match the
            // runtime's Primary weapon under ordinal comparison; a mismatch means the equipped
            // weapon has not been resolved yet.
            weaponId = status.WeaponData.ID;
            return !string.IsNullOrWhiteSpace(weaponId) &&
                   string.Equals(runtime.WeaponData.ID, weaponId, StringComparison.Ordinal);
        }

        /// <summary>
        /// True only when the measured run covers exactly the expected room set, once each, all
        /// with expectedOutcome, and with no exemptions. Example: expected [A,B], registered [B,A],
        /// samples A and B both TRANSITIONED passes; a second A sample, or B with LOAD_TIMEOUT,
        /// fails.
        /// </summary>
        private static bool IsCompleteRoomMatrix(
            IReadOnlyList<string> expectedRooms,
            IReadOnlyList<string> registeredRooms,
            SweepRunResult result,
            string expectedOutcome,
            int exemptionCount)
        {
            // Cheap count checks first: empty input, mismatched lengths, an incomplete run, or
            // Reached below the total each reject before any set work.
            if (expectedRooms == null || expectedRooms.Count == 0 ||
                registeredRooms == null || registeredRooms.Count != expectedRooms.Count ||
                !result.Completed || result.Total != expectedRooms.Count ||
                result.Reached != expectedRooms.Count || result.Rooms == null ||
                result.Rooms.Count != expectedRooms.Count ||
                string.IsNullOrWhiteSpace(expectedOutcome) ||
                exemptionCount != 0)
                return false;

            var remainingRegistered = new HashSet<string>(StringComparer.Ordinal);
            foreach (var room in expectedRooms)
            {
                // Blank or duplicate expected names reject the matrix, since the sets below could
                // not tell two entries apart.
                if (string.IsNullOrWhiteSpace(room) || !remainingRegistered.Add(room))
                    return false;
            }

            foreach (var registeredRoom in registeredRooms)
            {
                // Each registered name must match a distinct expected name; together with the
                // equal counts, this leaves remainingRegistered empty when the lists match.
                if (!remainingRegistered.Remove(registeredRoom))
                    return false;
            }

            // After a successful match remainingRegistered is empty, so this set is just the
            // expected rooms, and each one must be removed by exactly one sample.
            var remainingMeasured = new HashSet<string>(remainingRegistered, StringComparer.Ordinal);
            remainingMeasured.UnionWith(expectedRooms);
            foreach (var sample in result.Rooms)
            {
                // A wrong outcome, an unknown room or a second sample for the same room (its
                // Remove fails) rejects the matrix.
                if (sample.Outcome != expectedOutcome ||
                    !remainingMeasured.Remove(sample.Room))
                    return false;
            }
            return remainingMeasured.Count == 0;
        }

        /// <summary>
        /// Static object.Equals is used so a null modifier source compares as false instead of
        /// throwing.
        /// </summary>
        private static bool HasCheatStatModifier(Stats stats) =>
            stats != null &&
            stats.CurrentStats.Values.Any(stat =>
                stat.StatModifiers.Any(modifier => Equals(modifier.Source, "Cheat")));

        /// <summary>
        /// Resets the player to a standard combat baseline for each strict room: cheat modifiers
        /// are removed, health is full, stamina is full and movement is reset. It then checks that
        /// the reset held.
        /// </summary>
        private static bool PrepareStandardCombatPlayerForRoom(Player player, string roomName)
        {
            var stats = player?.Core?.GetCoreComponent<Stats>();
            if (stats == null)
            {
                Debug.LogError(
                    $"[Level1CombatGate] {roomName}: player Stats are unavailable for the standard-combat baseline.");
                return false;
            }

            // Cheat modifiers go first, so the heal and stamina refill below use the uncheated
            // maximum values.
            stats.RemoveAllModifierFromSource("Cheat");
            player.Heal(false);
            stats.Stamina?.SetCurrent(stats.Stamina.MaxValue);
            player.ResetTransientMovementStateForRoomEntry();

            bool hasCheatStats = HasCheatStatModifier(stats);
            // The 0.01 margin lets float rounding after the heal pass while still catching health
            // above max.
            bool healthBaselineOk = stats.Health.MaxValue > 0f &&
                                     stats.Health.CurrentValue > 0f &&
                                     stats.Health.CurrentValue <= stats.Health.MaxValue + 0.01f;
            if (hasCheatStats || !healthBaselineOk)
            {
                Debug.LogError(
                    $"[Level1CombatGate] {roomName}: invalid standard-combat baseline " +
                    $"(cheatStats={hasCheatStats}, health={stats.Health.CurrentValue:F1}/{stats.Health.MaxValue:F1}).");
                return false;
            }
            return true;
        }

        private const string SweepReportFileName = "autopilot-level1-sweep.txt";
        private const string CombatGateReportFileName = "autopilot-level1-combat-gate.txt";
        private const float SweepReachExitDistance = 2.5f;
        private const string NavTestReportFileName = "autopilot-level1-navtest.txt";

        /// <summary>
        /// Runs every listed room in order: load it, optionally reset it to the standard baseline,
        /// score it with EvaluateRoom, and append a line to the report. The final result is Failed
        /// unless the player got back to BaseShip and the final report was written. Strict mode
        /// (requireCommittedTransition) counts TRANSITIONED as success, otherwise REACHED_EXIT; a
        /// non-null seedRoomOrder marks the run as a diagnostic probe.
        /// </summary>
        static async UniTask<SweepRunResult> RunLevel1Sweep(List<string> rooms, float perRoomSeconds, bool godMode, int seed, bool requireCommittedTransition = false, List<string> seedRoomOrder = null)
        {
            var logLabel = seedRoomOrder != null ? "Level1CombatProbe"
                : requireCommittedTransition ? "Level1CombatGate" : "Level1Sweep";
            // Standard combat applies only to strict runs without god mode, since god mode would
            // hide whether the fight could be won.
            var standardCombat = requireCommittedTransition && !godMode;

            var player = PersistentSingleton<Player>.Instance;
            if (player == null)
            {
                Debug.LogWarning($"[{logLabel}] No Player.Instance — start a game first.");
                return SweepRunResult.Failed;
            }
            string gateWeaponId = string.Empty;
            // Strict runs refuse to start without a resolved Primary weapon, because the damage
            // and kill attribution needs the player to be able to attack.
            if (requireCommittedTransition &&
                !TryGetResolvedPrimaryWeaponId(player, out gateWeaponId))
            {
                Debug.LogError(
                    $"[{logLabel}] FAIL: strict combat requires a resolved production Primary weapon in both WeaponInventory and the player weapon runtime.");
                return SweepRunResult.Failed;
            }
            // Strict runs ask for twice the room count in blueprint steps, leaving room for the
            // extra step each door transition takes.
            if (!EnsureBlueprintCapacity(
                    requireCommittedTransition ? rooms.Count * 2 : rooms.Count))
                return SweepRunResult.Failed;

            var controller = PlayerAutoPilotControllerResolver.GetOrAdd(player);
            if (controller == null)
            {
                Debug.LogWarning($"[{logLabel}] PlayerAutoPilotController unavailable.");
                return SweepRunResult.Failed;
            }

            // God mode is switched through the console command string, the same path a user would
            // type.
            QuantumConsoleProcessor.InvokeCommand(godMode ? "GodMode true" : "GodMode false");
            // In strict mode the autopilot stays off here; EvaluateRoom turns it on for each room
            // only after its event listeners are attached.
            if (requireCommittedTransition)
                controller.DisableAutoPilot();
            else
                controller.EnableAutoPilot();
            Debug.Log($"[{logLabel}] Start: {rooms.Count} Level1 battle rooms, autopilot on, godMode={godMode}, " +
                      $"seed={seed}, perRoom={perRoomSeconds:F0}s, primaryWeapon={gateWeaponId}.");

            var report = new StringBuilder();
            report.AppendLine(requireCommittedTransition
                ? $"Level1 strict autopilot combat gate: {rooms.Count} rooms, perRoom={perRoomSeconds:F0}s, godMode={godMode}, seed={seed}, primaryWeapon={gateWeaponId}"
                : $"Level1 autopilot sweep: {rooms.Count} rooms, perRoom={perRoomSeconds:F0}s, godMode={godMode}, seed={seed}");
            var commandName = requireCommittedTransition
                ? "pob-autopilot-level1-combat-gate"
                : "pob-autopilot-level1-sweep";
            // DateTime.Now is local time, so report timestamps follow the machine's clock and time
            // zone.
            report.AppendLine($"  timestamp={DateTime.Now:yyyy-MM-dd HH:mm:ss} startingTotalRoomCount={POBSceneManager.TotalRoomCount} command={commandName}");
            if (standardCombat)
                report.AppendLine("  difficultyIsolation=per-room-level1-entry (roomCount=1,totalRoomCount=1); rewardsAndContinuousRun=out-of-scope");
            var reportPath = SweepReportPath(requireCommittedTransition);
            if (seedRoomOrder != null)
                report.AppendLine("  scope=DIAGNOSTIC_ONLY; not a complete graduation verdict");
            report.AppendLine($"  roomMatrix=[{string.Join(",", rooms)}]");

            int reached = 0, died = 0;
            bool returnedToBaseShip = false;
            var stuck = new List<RoomFailure>();
            var allRoomSamples = new List<RoomGateSample>();
            try
            {
                _playerDiedThisRoom = false;
                // One subscription covers the whole loop; the flag itself is reset per room just
                // below.
                PlayerDeathState.OnPlayerDeath += HandlePlayerDiedForHarness;
                for (int i = 0; i < rooms.Count; i++)
                {
                    var roomName = rooms[i];
                    _playerDiedThisRoom = false;
                    // A probe seeds each room by its position in seedRoomOrder, so a room gets the
                    // same random state it had in the full ordering; IndexOf returns -1 for an
                    // absent room.
                    var seedIndex = seedRoomOrder != null ? seedRoomOrder.IndexOf(roomName) : i;
                    // Seed 0 leaves Unity's random state alone; otherwise each room gets seed +
                    // index*7919, so seed 101 and index 3 give 23858.
                    if (seed != 0) Random.InitState(seed + seedIndex * 7919);
                    // Standard combat and the first room both enter with room and total counts of
                    // 1; later rooms pass null.
                    int? roomCtLevel1 = standardCombat || i == 0 ? 1 : (int?)null;
                    int? totalCtLevel1 = standardCombat || i == 0 ? 1 : (int?)null;
                    if (!await ChangeRoomForHarnessAndWait(
                            LevelType.Level_1, roomName, player, roomCtLevel1, totalCtLevel1,
                            allowCheckpointSave: true, timeoutSeconds: 10f))
                    {
                        // A death during the load still counts and the player is revived, so the
                        // next room does not start dead.
                        if (_playerDiedThisRoom) { died++; RevivePlayerForHarness(player); }
                        stuck.Add(new RoomFailure(roomName, "LOAD_TIMEOUT", float.NaN));
                        allRoomSamples.Add(new RoomGateSample(roomName, "LOAD_TIMEOUT", float.NaN, "none", 0f, 0));
                        Debug.Log($"[{logLabel}] {i + 1}/{rooms.Count} {roomName}: LOAD_TIMEOUT");
                        report.AppendLine($"[{i + 1}/{rooms.Count}] {roomName}: LOAD_TIMEOUT");
                        continue;
                    }
                    // A failed baseline skips the fight for this room instead of scoring it with
                    // wrong stats.
                    if (standardCombat && !PrepareStandardCombatPlayerForRoom(player, roomName))
                    {
                        stuck.Add(new RoomFailure(roomName, "INVALID_STANDARD_STATS", float.NaN));
                        allRoomSamples.Add(new RoomGateSample(roomName, "INVALID_STANDARD_STATS", float.NaN, "none", 0f, 0));
                        Debug.Log($"[{logLabel}] {i + 1}/{rooms.Count} {roomName}: {"INVALID_STANDARD_STATS"}");
                        report.AppendLine($"[{i + 1}/{rooms.Count}] {roomName}: {"INVALID_STANDARD_STATS"}");
                        continue;
                    }

                    var variantInfo = AppendVariantAndDoorInfo(report, roomName);
                    var roomEntryTotalRoomCount = POBSceneManager.TotalRoomCount;
                    var (outcome, detail, minDist, sampler, expectedTotalRoomCount) = await EvaluateRoom(
                        controller, player, perRoomSeconds,
                        requireCommittedTransition,
                        standardCombat);

                    // A strict run counts only TRANSITIONED as reached; a sweep counts only
                    // REACHED_EXIT. Every other label is recorded as a failure with its closest
                    // distance to the exit.
                    if (outcome == (requireCommittedTransition ? "TRANSITIONED" : "REACHED_EXIT")) reached++;
                    else stuck.Add(new RoomFailure(roomName, outcome, minDist));
                    // The player is revived after a death, so the rest of the room list still
                    // runs.
                    if (outcome == "DIED") { died++; RevivePlayerForHarness(player); }
                    allRoomSamples.Add(new RoomGateSample(roomName, outcome, minDist, variantInfo, sampler.StationaryNonOffensiveSecondsPeak, sampler.SuppressTransitions));

                    Debug.Log($"[{logLabel}] {i + 1}/{rooms.Count} {roomName}: {outcome}");
                    report.AppendLine($"[{i + 1}/{rooms.Count}] {roomName}: {outcome} " +
                                      $"(entryTotalRoomCount={roomEntryTotalRoomCount})");
                    report.AppendLine(detail);
                }
            }
            catch (Exception ex)
            {
                // The abort reason is added to the report before rethrowing, so the partial report
                // written in finally shows it.
                report.AppendLine("ABORTED: " + ex.GetType().Name + ": " + ex.Message);
                throw;
            }
            finally
            {
                // Listeners, autopilot and god mode are undone before cleanup, so the trip back to
                // BaseShip runs without harness influence.
                PlayerDeathState.OnPlayerDeath -= HandlePlayerDiedForHarness;
                controller.DisableAutoPilot();
                if (godMode) QuantumConsoleProcessor.InvokeCommand("GodMode false");
                try
                {
                    // 尽量把 Player 送回游戏内起点 (LevelConfig BaseShip start room)。
                    returnedToBaseShip = await ResetToBaseShipForHarnessCleanup(player, "Level1Sweep");
                }
                finally
                {
                    // The inner finally writes a partial report even if cleanup throws; the final
                    // write after the summary replaces it.
                    TryWriteSweepReport(reportPath, report, logLabel, "partial");
                }
            }

            // Strict runs use the PASS/FAIL summary; sweeps use the DONE line, which splits
            // failures into known-hard and unexpected.
            var summary = requireCommittedTransition
                ? BuildStrictCombatSummaryLine(reached, rooms.Count, stuck, died, SweepExemptions.Count)
                : BuildRoomSummaryLine(reached, rooms.Count, stuck, SweepExemptions, died);
            if (requireCommittedTransition)
            {
                // A full strict run must cover every Level 1 battle room from LevelConfig; a probe
                // only has to cover its own list.
                var expectedMatrix = seedRoomOrder == null
                    ? GetLevel1BattleRoomNames()
                    : rooms;
                var measurement = new SweepRunResult(returnedToBaseShip, reached, rooms.Count, allRoomSamples);
                // An incomplete matrix replaces the summary with a FAIL line even when every
                // listed room transitioned.
                if (!IsCompleteRoomMatrix(rooms, expectedMatrix, measurement, "TRANSITIONED", SweepExemptions.Count))
                {
                    summary =
                        $"FAIL: TRANSITIONED {reached}/{rooms.Count} " +
                        $"(failures: {stuck.Count}, died: {died}, exemptions: {SweepExemptions.Count}, " +
                        $"roomMatrix: {"FAIL"}, cleanup: {returnedToBaseShip}).";
                }
            }
            report.AppendLine(summary);
            // If the final report cannot be written the run is Failed, because the graduation
            // suite needs the file to archive it.
            if (!TryWriteSweepReport(reportPath, report, logLabel, "final"))
                return SweepRunResult.Failed;

            Debug.Log($"[{logLabel}] {summary} Report: {reportPath}");
            // Room results are returned only when the player got back to BaseShip; otherwise
            // Failed stops the calling suite.
            return returnedToBaseShip
                ? new SweepRunResult(true, reached, rooms.Count, allRoomSamples)
                : SweepRunResult.Failed;
        }

        static bool TryWriteSweepReport(
            string path, StringBuilder report, string logLabel, string phase)
        {
            try
            {
                // WriteAllText replaces the file, so a later partial or final write overwrites the
                // earlier one.
                File.WriteAllText(path, report.ToString());
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[{logLabel}] Failed to write {phase} report: {e.Message}");
                return false;
            }
        }

        static void EnsureBlueprintSeed()
        {
            // The return value is ignored; if generation fails, ChangeRoom works with whatever
            // schedule exists.
            if (string.IsNullOrEmpty(POBSceneManager.CurrentSeed))
                PersistentSingleton<POBSceneManager>.Instance.TryGetNewBlueprint(
                    DefaultBlueprintSeed, DefaultBlueprintSteps);
        }

        /// <summary>
        /// Returns the schedule length needed to cover TotalRoomCount plus the additional
        /// rooms, never less than the default step count.
        /// </summary>
        internal static int CalculateRequiredBlueprintSteps(int totalRoomCount, int additionalRooms)
        {
            // Negative inputs count as zero, and one step is added for the target index itself.
            // (120, 30) gives max(99, 151) = 151; (10, 5) gives 99.
            var remainingTarget =
                Mathf.Max(0, totalRoomCount) + Mathf.Max(0, additionalRooms);
            return Mathf.Max(DefaultBlueprintSteps, remainingTarget + 1);
        }

        static bool EnsureBlueprintCapacity(int additionalRooms)
        {
            // The step index that must exist after the harness adds its rooms; with TotalRoomCount
            // 4 and 30 rooms this is step 34.
            var targetStep = Mathf.Max(0, POBSceneManager.TotalRoomCount) +
                             Mathf.Max(0, additionalRooms);
            // An existing blueprint that already reaches the target step is kept, which leaves a
            // running seed untouched.
            if (!string.IsNullOrEmpty(POBSceneManager.CurrentSeed) &&
                POBSceneManager.TryGetBlueprintStep(targetStep, out _))
                return true;

            // Regeneration keeps the current seed when there is one, so only the schedule length
            // changes.
            var seed = string.IsNullOrEmpty(POBSceneManager.CurrentSeed)
                ? DefaultBlueprintSeed
                : POBSceneManager.CurrentSeed;
            var step = CalculateRequiredBlueprintSteps(
                POBSceneManager.TotalRoomCount, additionalRooms);
            if (!PersistentSingleton<POBSceneManager>.Instance.TryGetNewBlueprint(seed, step))
            {
                Debug.LogWarning(
                    $"[Level1Autopilot] Failed to prepare blueprint: seed={seed}, steps={step}.");
                return false;
            }

            // The step is looked up again, because a shorter blueprint than requested would
            // otherwise go unnoticed.
            var available = POBSceneManager.TryGetBlueprintStep(targetStep, out _);
            if (!available)
            {
                Debug.LogWarning(
                    $"[Level1Autopilot] Blueprint still lacks step {targetStep} after regeneration.");
            }
            return available;
        }

        private static bool IsRoomTransitionVisualSnapshotAccepted(
            RoomTransitionVisualSnapshot snapshot,
            int expectedTransitionVersion,
            int baselineVisualVersion)
        {
            // Accepted means the snapshot belongs to the expected transition, its visual version
            // is strictly newer than the one seen before the change, and its stage is Ended.
            return snapshot.TransitionVersion == expectedTransitionVersion &&
                   snapshot.VisualVersion > baselineVisualVersion &&
                   snapshot.Stage == RoomTransitionVisualStage.Ended;
        }

        /// <summary>
        /// Requires the accepted transition to keep the same visual version in the Clear stage.
        /// </summary>
        private static bool IsRoomTransitionVisualSnapshotStable(
            RoomTransitionVisualSnapshot snapshot,
            int expectedTransitionVersion,
            int expectedVisualVersion)
        {
            // Unlike the accepted check, this one requires the same visual version, so a visual
            // that restarted during the wait fails.
            return snapshot.TransitionVersion == expectedTransitionVersion &&
                   snapshot.VisualVersion == expectedVisualVersion &&
                   snapshot.Stage == RoomTransitionVisualStage.Ended;
        }

        /// <summary>
        /// Waits until the target Room is loaded and its transition visuals are clear. The
        /// prior Room must have left or a different Room must be active, so an outgoing
        /// equal-name Room is not mistaken for a completed harness transition. After the
        /// check passes, it waits half a second and tests the same versions again.
        /// </summary>
        static async UniTask<bool> WaitForRoomLoaded(
            LevelType expectedLevel,
            string roomName,
            Player player,
            Room priorRoom,
            int expectedRoomTransitionVersion,
            int baselineVisualVersion,
            Func<bool> transitionCommitted,
            float timeoutSeconds = 10f)
        {
            // The deadline is measured in real time, so time scaling during transitions does not
            // stretch it.
            var deadline = Time.realtimeSinceStartup + timeoutSeconds;
            // With no prior room there is nothing to leave, so the room-left condition holds from
            // the start.
            var sawPriorRoomLeaveScene = priorRoom == null;

            // Every condition must hold in the same frame: correct level, version and name, an
            // active room object whose name starts with roomName, a committed outcome, a live
            // player, Gameplay state, and accepted visuals.
            bool RoomObjectLoaded()
            {
                var room = POBSceneManager.CurrentRoom;
                var visual = POBSceneManager.CurrentRoomTransitionVisualSnapshot;
                // 目标 Room 组件可能在场景加载完成前就已激活；同时要求已接受的过渡视觉记录。
                return room != null
                    && room.gameObject.activeInHierarchy
                    && POBSceneManager.CurrentLevel == expectedLevel
                    && POBSceneManager.CurrentRoomTransitionVersion
                        == expectedRoomTransitionVersion
                    && string.Equals(
                        POBSceneManager.CurrentRoomName, roomName, StringComparison.Ordinal)
                    && (!ReferenceEquals(room, priorRoom) || sawPriorRoomLeaveScene)
                    && room.name.StartsWith(roomName, StringComparison.Ordinal)
                    && (transitionCommitted == null || transitionCommitted())
                    && player.IsGameplayRuntimeActive
                    && GameManager.CurrentGameState == GameState.Gameplay
                    && IsRoomTransitionVisualSnapshotAccepted(
                        visual,
                        expectedRoomTransitionVersion,
                        baselineVisualVersion);
            }

            while (Time.realtimeSinceStartup < deadline)
            {
                // The prior room leaving is latched once seen. This way a reused room object with
                // the same name can still pass after it was briefly deactivated.
                if (!sawPriorRoomLeaveScene
                    && (priorRoom == null || !priorRoom.gameObject.activeInHierarchy))
                    sawPriorRoomLeaveScene = true;

                if (RoomObjectLoaded())
                {
                    // The accepted visual version is saved so the check after the delay can
                    // require that nothing newer started.
                    var acceptedVisualVersion =
                        POBSceneManager.CurrentRoomTransitionVisualSnapshot.VisualVersion;
                    // A 0.5-second real-time pause guards against a room that only looked loaded
                    // for one frame.
                    await UniTask.Delay(
                        TimeSpan.FromSeconds(0.5),
                        DelayType.Realtime,
                        PlayerLoopTiming.Update);
                    // The stable check plus a second full check must both pass; otherwise the loop
                    // keeps polling until the deadline.
                    if (IsRoomTransitionVisualSnapshotStable(
                            POBSceneManager.CurrentRoomTransitionVisualSnapshot,
                            expectedRoomTransitionVersion,
                            acceptedVisualVersion) &&
                        RoomObjectLoaded())
                        return true;
                }

                await UniTask.Yield();
            }
            return false;
        }

        /// <summary>判定某个摔法是否匹配到某个豁免条目。</summary>
        static bool IsExempt(RoomFailure failure, List<RoomExemption> exemptions)
        {
            // A failure is exempt only when room and outcome match an entry and its closest
            // distance is known and within the tripwire; NaN, as for LOAD_TIMEOUT, never
            // qualifies.
            for (int e = 0; e < exemptions.Count; e++)
            {
                var ex = exemptions[e];
                if (ex.Room == failure.Room &&
                    failure.Outcome == ex.AllowedOutcome &&
                    !float.IsNaN(failure.MinDist) &&
                    failure.MinDist <= ex.MinDistTripwire)
                    return true;
            }
            return false;
        }

        /// <summary>按实际豁免条目数动态算出 DONE 汇总行，避免写死比例。</summary>
        static string BuildRoomSummaryLine(int reached, int total, List<RoomFailure> failures, List<RoomExemption> exemptions, int died = 0)
        {
            // Failures are split into exempt (known-hard) and unexpected. Example: 15 rooms with
            // 12 reached and 3 failures, one of them exempt, reports known-hard 1 and unexpected
            // 2.
            int knownHard = 0;
            for (int i = 0; i < failures.Count; i++)
                if (IsExempt(failures[i], exemptions)) knownHard++;
            int unexpected = failures.Count - knownHard;

            var notReachedRooms = new List<string>(failures.Count);
            for (int i = 0; i < failures.Count; i++) notReachedRooms.Add(failures[i].Room);

            return $"DONE: REACHED_EXIT {reached}/{total} (known-hard failures: {knownHard}, unexpected: {unexpected}, died: {died}). " +
                   (failures.Count > 0 ? "Not-reached: " + string.Join(", ", notReachedRooms) : "ALL PASSED.");
        }

        /// <summary>Strict clear→door-committed-transition gate summary.</summary>
        static string BuildStrictCombatSummaryLine(
            int transitioned, int total, List<RoomFailure> failures, int died, int exemptionCount)
        {
            // PASS needs a non-empty run where every room transitioned, with no failures, deaths
            // or exemptions.
            bool passed = total > 0 && transitioned == total && failures.Count == 0 &&
                          died == 0 && exemptionCount == 0;
            var failedRooms = new List<string>(failures.Count);
            for (int i = 0; i < failures.Count; i++) failedRooms.Add(failures[i].Room);
            return $"{(passed ? "PASS" : "FAIL")}: TRANSITIONED {transitioned}/{total} " +
                   $"(failures: {failures.Count}, died: {died}, exemptions: {exemptionCount}).{(failures.Count > 0 ? " Failed: " + string.Join(", ", failedRooms) : " ALL PASSED.")}";
        }

        /// <summary>进房后把本次随机激活的战斗 variant 写入报告，方便离线回放。</summary>
        static string AppendVariantAndDoorInfo(StringBuilder report, string roomName)
        {
            var room = POBSceneManager.CurrentRoom;
            // Without a current room the variant list is "none" and nothing is written to the
            // report.
            if (room == null) return "none";

            var activeVariants = new List<string>();
            // GetComponentsInChildren(false) skips inactive children, and the activeSelf check
            // keeps only random battle blocks that are switched on.
            foreach (var block in room.GetComponentsInChildren<MonoBehaviour>(false))
            {
                if (block is IRoomBlock rb && rb.IsRandomBattleCandidate && rb.BlockGameObject.activeSelf)
                    activeVariants.Add(rb.BlockGameObject.name);
            }
            var variants = activeVariants.Count > 0 ? string.Join(",", activeVariants) : "none";
            report.AppendLine($"  variants={variants}");
            return variants;
        }

        /// <summary>从 LevelConfig 读取 Level1 的战斗房名，按名称排序。</summary>
        static List<string> GetLevel1BattleRoomNames()
        {
            // Returns an empty list when the config or the Level_1 entry is missing. Ordinal
            // sorting gives a fixed room order, so seeds by index and determinism comparisons line
            // up between runs.
            var names = new List<string>();
            var levelConfig = ConfigLoadSingleton<LevelConfig>.Current;
            if (levelConfig != null && levelConfig.BattleRooms != null &&
                levelConfig.BattleRooms.TryGetValue(LevelType.Level_1, out var level1) && level1 != null)
            {
                names.AddRange(level1.Keys); names.Sort(StringComparer.Ordinal);
            }
            return names;
        }

        /// <summary>
        /// 诊断：在一个房间里让 autopilot 打到清完敌并评估结果。
        /// requireCommittedTransition=true 时要求玩家造成伤害、击杀阻挡实体、收到战斗结束信号，
        /// 并通过门完成一次已提交且视觉已结束的房间过渡；否则以清怪后接近出口为成功。
        /// </summary>
        static async UniTask<(string outcome, string detail, float minDist, RoomDiagnosticSampler sampler, int expectedTotalRoomCount)> EvaluateRoom(
            IPlayerAutoPilotController controller, Player player, float timeoutSeconds,
            bool requireCommittedTransition = false,
            bool rejectCheatStats = false,
            bool requireBattleEvidence = true,
            Action continuousInteractionTick = null,
            CancellationToken cancellationToken = default)
        {
            // The nominal deadline is at least 1 second. The hard deadline adds both strict grace
            // periods plus 8 seconds (timeout 60 gives start+83), and extensions never pass it.
            var loopStart = Time.realtimeSinceStartup;
            var deadline = loopStart + Mathf.Max(1f, timeoutSeconds);
            var hardDeadline = deadline + StrictPostBattleCompletionSeconds + 8f;
            // When a continuous interaction tick is given, the hard deadline equals the nominal
            // one, so door and battle grace cannot extend the room.
            if (continuousInteractionTick != null)
                hardDeadline = deadline;

            bool everCleared = false;
            bool sawHostiles = false;
            bool sawOffensiveAction = false;
            bool sawPlayerDamage = false;
            bool sawBattleFinishSignal = false;
            bool sawRejectedBattleFinishSignal = false;
            bool sawBattleFinished = false;
            bool sawDoorInteraction = false;
            bool sawAttributedDoorInteraction = false;
            bool sawExpectedRoomExit = false;
            bool sawCommittedRoomTransition = false;
            bool sawUnexpectedRoomTransition = false;
            bool sawExpectedTransitionVisualsStarted = false;
            bool sawExpectedTransitionVisualsEnded = false;
            bool sawObservedTransitionVisualsEnded = false;
            // Cheat stats already present on entry fail the room at once when rejectCheatStats is
            // set.
            bool sawForbiddenCheatStats = rejectCheatStats &&
                                          HasCheatStatModifier(player.Core.GetCoreComponent<Stats>());
            int playerDamageEvents = 0;
            int playerDamageCandidates = 0;
            int playerAttributedBlockingDeaths = 0;
            int playerContributedBlockingDeaths = 0;
            int unattributedBlockingDeaths = 0;
            int lastOffensiveActionFrame = -1;
            int doorInteractionFrame = -1;
            int expectedDoorInstanceId = 0;
            int expectedTransitionVersion = -1;
            int observedTransitionVisualVersion = -1;
            var baselineTransitionVisualVersion =
                POBSceneManager.CurrentRoomTransitionVisualSnapshot.VisualVersion;
            string expectedTargetRoomName = string.Empty;
            float minDist = float.MaxValue;
            bool reached = false;
            var startPos = (Vector2)player.Core.Position;
            var lastSourcePosition = startPos;
            var sourceRoom = POBSceneManager.CurrentRoom;
            var sourceRoomInstanceId = sourceRoom ? sourceRoom.GetInstanceID() : 0;
            var sourceRoomTransitionVersion = POBSceneManager.CurrentRoomTransitionVersion;
            var sourceTotalRoomCount = POBSceneManager.TotalRoomCount;
            var expectedTotalRoomCount = -1;
            var sourceExit = sourceRoom != null ? sourceRoom.Exit : Vector2.zero;
            var sourceEnter = sourceRoom != null ? sourceRoom.Enter : Vector2.zero;
            var sourceRoomName = POBSceneManager.CurrentRoomName ?? "none";
            var sampler = new RoomDiagnosticSampler();
            // Damage seen in the event is kept pending with the target's health and shield before
            // the hit. It counts only once a drop is actually observed.
            var pendingPlayerDamage = new List<(Core target, int targetId, float healthBefore, float shieldBefore, int frame)>();
            var playerDamagedBlockingEntityIds = new HashSet<int>();
            // The battle completes only after a valid finish signal and proven player damage, and
            // only once; it then extends the deadline so the autopilot can reach a door.
            void TryCompleteBattle()
            {
                if (!sawBattleFinishSignal || !sawPlayerDamage || sawBattleFinished)
                    return;

                sawBattleFinished = true;
                everCleared = true;
                deadline = ExtendStrictCompletionDeadline(
                    deadline, Time.realtimeSinceStartup,
                    StrictPostBattleCompletionSeconds, hardDeadline);
            }

            void ResolvePendingPlayerDamage()
            {
                // The list is walked backwards so RemoveAt does not shift entries that have not
                // been visited yet.
                for (int i = pendingPlayerDamage.Count - 1; i >= 0; i--)
                {
                    var pending = pendingPlayerDamage[i];
                    // A destroyed target counts as resolved, since the hit may have killed and
                    // removed it.
                    bool resolved = !pending.target;
                    if (!resolved && pending.target.TryGetCoreComponent<Stats>(out var stats))
                    {
                        // A drop of more than 0.001 in health or shield confirms that the hit
                        // landed.
                        resolved = stats.Health.CurrentValue < pending.healthBefore - 0.001f ||
                                   stats.Shield.CurrentValue < pending.shieldBefore - 0.001f;
                    }

                    if (resolved)
                    {
                        sawPlayerDamage = true;
                        playerDamageEvents++;
                        playerDamagedBlockingEntityIds.Add(pending.targetId);
                        pendingPlayerDamage.RemoveAt(i);
                    }
                    else if (Time.frameCount - pending.frame > 8)
                    {
                        pendingPlayerDamage.RemoveAt(i);
                    }
                }
                TryCompleteBattle();
            }

            void OnPlayerDamageForEval(Core target, Utilities.Interfaces.DamageData damage)
            {
                // Damage counts only in strict mode and only while the source room and its
                // transition version are still current.
                if (!requireCommittedTransition ||
                    POBSceneManager.CurrentRoomTransitionVersion != sourceRoomTransitionVersion ||
                    POBSceneManager.CurrentRoomName != sourceRoomName)
                    return;
                // Only the player's core hitting a non-friendly Enemy or BossEnemy with positive,
                // unblocked, non-heal damage is considered.
                if (damage.SourceCore != player.Core || !target || target.IsFriendly)
                    return;
                var targetType = target.EntityType;
                if (targetType != EntityType.Enemy && targetType != EntityType.BossEnemy)
                    return;
                if (damage.DamageType == DamageType.Heal || damage.DamageAmount <= 0f || damage.IsBlock)
                    return;
                // The target must have been spawned under the source room, so hostiles from other
                // rooms are not counted.
                if (!IsCoreOwnedByRoom(target, sourceRoom))
                    return;

                sawHostiles = true;
                // Damage counts only after an autopilot offensive action has been seen, in this
                // frame or earlier.
                if (controller.HasOffensiveActionThisFrame)
                {
                    sawOffensiveAction = true;
                    lastOffensiveActionFrame = Time.frameCount;
                }
                if (!sawOffensiveAction || lastOffensiveActionFrame < 0) return;
                if (!target.TryGetCoreComponent<Stats>(out var stats)) return;
                playerDamageCandidates++;
                pendingPlayerDamage.Add((
                    target, target.GetInstanceID(), stats.Health.CurrentValue,
                    stats.Shield.CurrentValue, Time.frameCount));
            }

            void OnPlayerDeathForEval(Utilities.Interfaces.DamageData damage)
            {
                if (!requireCommittedTransition ||
                    POBSceneManager.CurrentRoomTransitionVersion != sourceRoomTransitionVersion ||
                    POBSceneManager.CurrentRoomName != sourceRoomName)
                    return;
                var target = damage.TargetCore;
                if (!target ||
                    !IsCoreOwnedByRoom(target, sourceRoom) ||
                    !BattleManager.IsTrackedBlockingBattleEntity(target))
                    return;

                // Pending damage is resolved first, so a hit that landed in the killing frame
                // still counts as a contribution.
                ResolvePendingPlayerDamage();
                int id = target.GetInstanceID();
                // Remove both tests and consumes the entry, so each entity is counted in exactly
                // one of the three death buckets.
                bool playerContributed = playerDamagedBlockingEntityIds.Remove(id);
                if (damage.SourceCore == player.Core)
                    playerAttributedBlockingDeaths++;
                else if (playerContributed)
                    playerContributedBlockingDeaths++;
                else
                    unattributedBlockingDeaths++;
            }

            void OnRoomBattleFinishedForEval(BattleFinishSignal signal)
            {
                // Signals from another transition version are ignored quietly. A signal for this
                // version that fails the strict checks is recorded as rejected, which can later
                // give FORCED_BATTLE_FINISH.
                if (!requireCommittedTransition || signal.RoomTransitionVersion != sourceRoomTransitionVersion)
                    return;
                if (!IsExpectedStrictBattleFinish(
                        signal, sourceRoomName, sourceRoomInstanceId, sourceRoomTransitionVersion))
                {
                    sawRejectedBattleFinishSignal = true;
                    return;
                }

                sawBattleFinishSignal = true;
                ResolvePendingPlayerDamage();
            }

            void OnDoorInteractionForEval(
                int doorInstanceId, Core actor, string targetRoomName, bool preservesProgress = false)
            {
                if (!requireCommittedTransition ||
                    POBSceneManager.CurrentRoomTransitionVersion != sourceRoomTransitionVersion ||
                    POBSceneManager.CurrentRoomName != sourceRoomName)
                    return;
                // Only the player's own interactions with a real door instance are considered.
                if (actor != player.Core || doorInstanceId == 0) return;

                sawDoorInteraction = true;
                ResolvePendingPlayerDamage();
                // Combat mode needs a finished battle with offensive input and confirmed damage.
                // Non-combat mode instead needs an interaction controller that says the room can
                // be traversed.
                var battleEvidenceComplete =
                    requireBattleEvidence
                        ? sawBattleFinished && sawOffensiveAction && sawPlayerDamage
                        : controller is IPlayerAutoPilotInteractionController
                            interactionController
                          && interactionController.CanTraverseCurrentRoom;
                // The autopilot must have pressed interact, the door must name a target, and only
                // the first qualifying door is kept; later interactions change nothing.
                if (!battleEvidenceComplete || !POBInputManager.HasAutoPilotInteractIntent ||
                    string.IsNullOrEmpty(targetRoomName) || sawAttributedDoorInteraction)
                    return;

                sawAttributedDoorInteraction = true;
                expectedTargetRoomName = targetRoomName;
                expectedDoorInstanceId = doorInstanceId;
                // The next transition must be exactly one version above the source, and the
                // expected room progress follows whether the door preserves it.
                expectedTransitionVersion = sourceRoomTransitionVersion + 1;
                expectedTotalRoomCount = ExpectedContinuousRoomProgress(
                    sourceTotalRoomCount, preservesProgress);
                doorInteractionFrame = Time.frameCount;
                // The door interaction extends the deadline by the door grace period, capped by
                // the hard deadline.
                deadline = ExtendStrictCompletionDeadline(
                    deadline, Time.realtimeSinceStartup,
                    StrictDoorCommitCompletionSeconds, hardDeadline);
            }

            void OnNormalDoorInteractionForEval(
                DoorPickup door, Core actor, string targetRoomName)
            {
                // A normal door passes preservesProgress=false through the parameter's default
                // value.
                OnDoorInteractionForEval(
                    door ? door.GetInstanceID() : 0, actor, targetRoomName);
            }

            void OnExtraDoorInteractionForEval(
                ExtraDoorPickup door, Core actor, string targetRoomName)
            {
                OnDoorInteractionForEval(
                    door ? door.GetInstanceID() : 0, actor, targetRoomName,
                    door && door.PreservesRoomProgress);
            }

            void OnExitRoomForEval(Core exitingCore)
            {
                // A room exit counts only after the attributed door interaction, and only for the
                // player.
                if (!requireCommittedTransition || !sawAttributedDoorInteraction ||
                    exitingCore != player.Core)
                    return;

                var currentRoom = POBSceneManager.CurrentRoom;
                // The exit must happen while the source room instance, name and version are still
                // current; otherwise the later commit will not match.
                if (POBSceneManager.CurrentRoomTransitionVersion == sourceRoomTransitionVersion &&
                    POBSceneManager.CurrentRoomName == sourceRoomName &&
                    currentRoom && currentRoom.GetInstanceID() == sourceRoomInstanceId)
                    sawExpectedRoomExit = true;
            }

            void OnRoomTransitionCommittedForEval(RoomTransitionCommitSignal signal)
            {
                if (!requireCommittedTransition) return;

                // Commits from other source versions are ignored without marking anything.
                if (signal.SourceTransitionVersion != sourceRoomTransitionVersion)
                    return;

                if (!IsExpectedStrictTransitionCommit(
                        signal, player.Core, sourceRoomName, sourceRoomInstanceId,
                        sourceRoomTransitionVersion, expectedTargetRoomName,
                        expectedDoorInstanceId, expectedTransitionVersion,
                        sawAttributedDoorInteraction, sawExpectedRoomExit))
                {
                    // A commit that does not match the attributed door, room or version is marked
                    // unexpected. The autopilot stops either way, so it does not keep acting in
                    // the new room.
                    sawUnexpectedRoomTransition = true;
                    controller.DisableAutoPilot();
                    return;
                }

                sawCommittedRoomTransition = true;
                controller.DisableAutoPilot();
            }

            void ObserveExpectedRoomVisualTransition()
            {
                if (!requireCommittedTransition)
                    return;

                var snapshot = POBSceneManager.CurrentRoomTransitionVisualSnapshot;
                // Snapshots not newer than the baseline, or not past the source transition, belong
                // to the old room and are ignored.
                if (snapshot.VisualVersion <= baselineTransitionVisualVersion ||
                    snapshot.TransitionVersion <= sourceRoomTransitionVersion)
                    return;

                observedTransitionVisualVersion = snapshot.VisualVersion;
                sawObservedTransitionVisualsEnded =
                    snapshot.Stage == RoomTransitionVisualStage.Ended;
                // Before a door is attributed there is no expected version, so the snapshot is
                // only recorded.
                if (expectedTransitionVersion <= 0)
                    return;
                // A visual for some other transition version marks the transition as unexpected.
                if (snapshot.TransitionVersion != expectedTransitionVersion)
                {
                    sawUnexpectedRoomTransition = true;
                    controller.DisableAutoPilot();
                    return;
                }

                sawExpectedTransitionVisualsStarted =
                    sawAttributedDoorInteraction;
                var currentRoom = POBSceneManager.CurrentRoom;
                // The visuals count as ended only when the commit was seen, the target room is
                // current and active under its name, the player is live, the game is in Gameplay,
                // and the snapshot is accepted.
                sawExpectedTransitionVisualsEnded = sawExpectedTransitionVisualsStarted &&
                    sawCommittedRoomTransition &&
                    POBSceneManager.CurrentRoomTransitionVersion ==
                        expectedTransitionVersion &&
                    string.Equals(POBSceneManager.CurrentRoomName,
                        expectedTargetRoomName, StringComparison.Ordinal) &&
                    currentRoom && currentRoom.gameObject.activeInHierarchy &&
                    player.IsGameplayRuntimeActive &&
                    (GameManager.CurrentGameState == GameState.Gameplay ||
                     (continuousInteractionTick != null &&
                      GameManager.CurrentGameState == GameState.Gameplay)) &&
                    IsRoomTransitionVisualSnapshotAccepted(
                        snapshot,
                        expectedTransitionVersion,
                        baselineTransitionVisualVersion);
            }

            // Listeners are attached only in strict mode, and always before the autopilot is
            // switched on.
            if (requireCommittedTransition)
            {
                DamageReceiver.OnDamage += OnPlayerDamageForEval;
                Death.OnDeath += OnPlayerDeathForEval;
                BattleManager.OnBattleFinishDetailed += OnRoomBattleFinishedForEval;
                DoorPickup.OnDoorInteraction += OnNormalDoorInteractionForEval;
                ExtraDoorPickup.OnDoorInteraction += OnExtraDoorInteractionForEval;
                POBSceneManager.OnExitRoomWithCore += OnExitRoomForEval;
                POBSceneManager.OnRoomTransitionCommitted += OnRoomTransitionCommittedForEval;
            }

            try
            {
                if (requireCommittedTransition)
                {
                    controller.EnableAutoPilot();
                }

                while (Time.realtimeSinceStartup < deadline)
                {
                    // Cancellation throws out of the loop, and the finally block still detaches
                    // listeners and stops the autopilot.
                    cancellationToken.ThrowIfCancellationRequested();
                    // The interaction tick runs only while the source room is still current.
                    if (POBSceneManager.CurrentRoomTransitionVersion ==
                            sourceRoomTransitionVersion &&
                        POBSceneManager.CurrentRoomName == sourceRoomName)
                        continuousInteractionTick?.Invoke();
                    // In continuous mode during gameplay, the frame only checks the transition and
                    // yields; sampling, cheat checks and distance tracking are skipped.
                    if (continuousInteractionTick != null &&
                        GameManager.CurrentGameState == GameState.Gameplay &&
                        !_playerDiedThisRoom)
                    {
                        ObserveExpectedRoomVisualTransition();
                        if (sawCommittedRoomTransition &&
                            sawExpectedTransitionVisualsEnded)
                            break;
                        if (sawUnexpectedRoomTransition)
                            break;

                        await UniTask.Yield();
                        continue;
                    }

                    // If the player can no longer be read, strict mode treats it as a death and
                    // sweeps throw, which is caught by RunLevel1Sweep's abort handler.
                    if (!TryCaptureHarnessPlayerSnapshot(
                            player, out var playerPos, out var playerHealth, out var playerMaxHealth))
                    {
                        if (requireCommittedTransition)
                        {
                            _playerDiedThisRoom = true;
                            break;
                        }
                        throw new MissingReferenceException(
                            "The navigation harness lost its live player collision snapshot.");
                    }
                    if (rejectCheatStats &&
                        HasCheatStatModifier(player.Core.GetCoreComponent<Stats>()))
                    {
                        sawForbiddenCheatStats = true;
                        break;
                    }

                    if (requireCommittedTransition)
                    {
                        ResolvePendingPlayerDamage();
                        ObserveExpectedRoomVisualTransition();
                    }

                    // A death ends the room; the outcome code later turns the flag into DIED.
                    if (_playerDiedThisRoom)
                        break;
                    if (requireCommittedTransition &&
                        sawCommittedRoomTransition &&
                        sawExpectedTransitionVisualsEnded)
                    {
                        reached = true;
                        break;
                    }
                    // After an unexpected transition the loop ends only once no visual was
                    // observed or the observed one has ended, so scoring is not done
                    // mid-transition.
                    if (requireCommittedTransition && sawUnexpectedRoomTransition &&
                        (observedTransitionVisualVersion < 0 ||
                         sawObservedTransitionVisualsEnded))
                        break;
                    var alive = CoreManager.CheckActiveEntities(EntityType.Enemy) +
                                CoreManager.CheckActiveEntities(EntityType.BossEnemy);
                    var toSpawn = BattleManager.ToSpawnEntitiesCount;
                    // In sweeps, any alive or pending-spawn enemy marks the room as hostile, which
                    // IsLevel1RoomCleared needs before a clear counts.
                    if (!requireCommittedTransition &&
                        (alive > 0 || toSpawn > 0))
                        sawHostiles = true;
                    // Strict mode accepts only the attributed battle finish; sweeps accept an
                    // empty room that had hostiles earlier.
                    var battleCleared = requireCommittedTransition
                        ? sawBattleFinished
                        : sawHostiles && IsLevel1RoomCleared();
                    if (battleCleared)
                        everCleared = true; // track whether we ever got a clean clear

                    // Elapsed time is measured from loopStart, so the HP curves in the summary
                    // begin at 0 seconds.
                    sampler.Sample(
                        controller, playerPos, playerHealth, playerMaxHealth,
                        Time.realtimeSinceStartup - loopStart);

                    // In strict mode, offensive actions are recorded only while the source room is
                    // still current.
                    if (!requireCommittedTransition ||
                        POBSceneManager.CurrentRoomTransitionVersion ==
                            sourceRoomTransitionVersion &&
                        POBSceneManager.CurrentRoomName == sourceRoomName)
                    {
                        if (controller.HasOffensiveActionThisFrame)
                        {
                            sawOffensiveAction = true;
                            lastOffensiveActionFrame = Time.frameCount;
                        }
                    }

                    var room = POBSceneManager.CurrentRoom;
                    // Distance is tracked only while the source room is live; after leaving it,
                    // lastSourcePosition keeps the last position inside.
                    var sourceRoomStillActive = !requireCommittedTransition ||
                        (room && room.GetInstanceID() == sourceRoomInstanceId &&
                         POBSceneManager.CurrentRoomTransitionVersion ==
                             sourceRoomTransitionVersion &&
                         POBSceneManager.CurrentRoomName == sourceRoomName);
                    if (room != null && sourceRoomStillActive)
                    {
                        lastSourcePosition = playerPos;
                        // Strict combat measures distance to the source room's exit,
                        // not the destination room's later entrance coordinates.
                        var transitionPoint = requireCommittedTransition
                            ? sourceExit
                            : room.Exit;
                        // minDist keeps the closest approach to the exit during the whole room,
                        // used for exemptions and the stuck-navigation split.
                        float d = Vector2.Distance(playerPos, transitionPoint);
                        if (d < minDist) minDist = d;

                        // A sweep succeeds once the room is cleared and the player is within 2.5
                        // units of the exit.
                        if (!requireCommittedTransition && battleCleared && d <= SweepReachExitDistance)
                        {
                            reached = true; break;
                        }
                    }

                    await UniTask.Yield();
                }
            }
            finally
            {
                if (requireCommittedTransition)
                {
                    // The autopilot is switched off again here, so an exception or cancellation
                    // cannot leave it running.
                    controller.DisableAutoPilot();
                    DamageReceiver.OnDamage -= OnPlayerDamageForEval;
                    Death.OnDeath -= OnPlayerDeathForEval;
                    BattleManager.OnBattleFinishDetailed -= OnRoomBattleFinishedForEval;
                    DoorPickup.OnDoorInteraction -= OnNormalDoorInteractionForEval;
                    ExtraDoorPickup.OnDoorInteraction -= OnExtraDoorInteractionForEval;
                    POBSceneManager.OnExitRoomWithCore -= OnExitRoomForEval;
                    POBSceneManager.OnRoomTransitionCommitted -= OnRoomTransitionCommittedForEval;
                }
            }
            // One last resolve after the loop, so damage confirmed in the final frames is still
            // counted.
            if (requireCommittedTransition)
                ResolvePendingPlayerDamage();

            // Leaving the source room without an accepted commit means some other transition
            // happened, which is marked unexpected.
            if (requireCommittedTransition && !sawCommittedRoomTransition)
            {
                var currentRoomAfterIteration = POBSceneManager.CurrentRoom;
                if (!currentRoomAfterIteration ||
                    currentRoomAfterIteration.GetInstanceID() != sourceRoomInstanceId ||
                    POBSceneManager.CurrentRoomTransitionVersion !=
                        sourceRoomTransitionVersion ||
                    !string.Equals(POBSceneManager.CurrentRoomName,
                        sourceRoomName, StringComparison.Ordinal))
                {
                    sawUnexpectedRoomTransition = true;
                }
            }

            var room2 = POBSceneManager.CurrentRoom;
            // Strict mode reports the source room's entrance and exit, because the current room
            // may already be the destination.
            var exit = requireCommittedTransition
                ? sourceExit
                : room2 != null ? room2.Exit : Vector2.zero;
            var enter = requireCommittedTransition
                ? sourceEnter
                : room2 != null ? room2.Enter : Vector2.zero;
            var endPos = requireCommittedTransition
                ? lastSourcePosition
                : (Vector2)player.Core.Position;
            // A sweep with no current room reports -1, which later rules out STALEMATE_EXIT.
            var dFinal = requireCommittedTransition
                ? Vector2.Distance(lastSourcePosition, sourceExit)
                : (room2 != null ? Vector2.Distance(endPos, exit) : -1f);
            var moved = Vector2.Distance(startPos, requireCommittedTransition ? lastSourcePosition : endPos);

            var aliveEnd  = CoreManager.CheckActiveEntities(EntityType.Enemy);
            var bossEnd   = CoreManager.CheckActiveEntities(EntityType.BossEnemy);
            var toSpawnEnd = BattleManager.ToSpawnEntitiesCount;

            string outcome;
            // Cheat stats override everything, then death, then the mode-specific rules. A sweep
            // room that was not reached splits into cleared-but-stuck, stalemate within 2.5 units,
            // or not cleared.
            if (sawForbiddenCheatStats)
                outcome = "FORBIDDEN_CHEAT_STATS";
            else if (_playerDiedThisRoom)
                outcome = "DIED";
            else if (requireCommittedTransition && !requireBattleEvidence)
                outcome = ResolveContinuousNonCombatOutcome(
                    sawCommittedRoomTransition, sawExpectedTransitionVisualsEnded,
                    sawUnexpectedRoomTransition, sawAttributedDoorInteraction);
            else if (requireCommittedTransition)
            {
                outcome = ResolveStrictCombatGateOutcome(
                    playerDied: false,
                    sawCommittedRoomTransition,
                    sawExpectedTransitionVisualsEnded,
                    sawUnexpectedRoomTransition,
                    sawBattleFinishSignal,
                    sawRejectedBattleFinishSignal,
                    sawBattleFinished, sawOffensiveAction, sawPlayerDamage,
                    playerAttributedBlockingDeaths > 0,
                    unattributedBlockingDeaths > 0,
                    sawAttributedDoorInteraction, minDist);
            }
            else if (reached) outcome = "REACHED_EXIT";
            else if (everCleared) outcome = "CLEARED_BUT_STUCK_NAV";
            else               outcome = dFinal >= 0 && dFinal <= SweepReachExitDistance ? "STALEMATE_EXIT" : "NOT_CLEARED";

            var detail =
                $"  enter={enter:F1} exit={exit:F1} player={endPos:F1}\n" +
                $"  enemiesLeft={aliveEnd} bossLeft={bossEnd} toSpawn={toSpawnEnd} everCleared={everCleared} sawHostiles={sawHostiles}\n" +
                $"  minDistToExit={minDist:F2} finalDistToExit={dFinal:F2} movedDist={moved:F2}(reference only, not gate input)\n" +
                $"  sourceRoom={sourceRoomName} sourceRoomId={sourceRoomInstanceId} sourceTransition={sourceRoomTransitionVersion} currentRoom={POBSceneManager.CurrentRoomName ?? "none"} expectedTargetRoom={expectedTargetRoomName}\n" +
                $"  sourceProgress={sourceTotalRoomCount} expectedProgress={expectedTotalRoomCount} actualProgress={POBSceneManager.TotalRoomCount}\n" +
                $"  offensiveInput={sawOffensiveAction} lastOffensiveActionFrame={lastOffensiveActionFrame} " +
                $"playerDamage={sawPlayerDamage} playerDamageCandidates={playerDamageCandidates} playerDamageEvents={playerDamageEvents} " +
                $"playerAttributedBlockingDeaths={playerAttributedBlockingDeaths} " +
                $"playerContributedBlockingDeaths={playerContributedBlockingDeaths} unattributedBlockingDeaths={unattributedBlockingDeaths} " +
                $"battleFinishSignal={sawBattleFinishSignal} rejectedBattleFinish={sawRejectedBattleFinishSignal} " +
                $"battleFinished={sawBattleFinished}\n" +
                $"  rejectCheatStats={rejectCheatStats} forbiddenCheatStats={sawForbiddenCheatStats} requireBattleEvidence={requireBattleEvidence}\n" +
                $"  doorInteraction={sawDoorInteraction} attributedDoorInteraction={sawAttributedDoorInteraction} doorInteractionFrame={doorInteractionFrame} " +
                $"expectedDoorId={expectedDoorInstanceId} expectedTransition={expectedTransitionVersion} expectedExit={sawExpectedRoomExit} " +
                $"committedTransition={sawCommittedRoomTransition} unexpectedTransition={sawUnexpectedRoomTransition}\n" +
                $"  transitionVisualVersion={observedTransitionVisualVersion} " +
                $"expectedVisualStarted={sawExpectedTransitionVisualsStarted} expectedVisualEnded={sawExpectedTransitionVisualsEnded} " +
                $"observedVisualEnded={sawObservedTransitionVisualsEnded}\n" +
                $"  " + sampler.BuildSummary() + "\n" + "  " + controller.GetDiagnosticSummary();

            // The sampler struct is returned by value, holding the counters gathered during the
            // loop.
            return (outcome, detail, minDist, sampler, expectedTotalRoomCount);
        }

        static bool TryCaptureHarnessPlayerSnapshot(
            Player player, out Vector2 position, out float health, out float maxHealth)
        {
            position = Vector2.zero;
            health = 0f;
            maxHealth = 0f;
            try
            {
                // A destroyed player, a missing core or an inactive runtime all return false, with
                // the out values left at zero.
                if (!player || !player.Core || !player.IsGameplayRuntimeActive)
                    return false;

                position = player.Core.Position;
                // Missing stats leave health at zero but still return true, because the position
                // alone is enough to continue.
                if (player.Stats != null)
                {
                    health = player.Stats.Health.CurrentValue;
                    maxHealth = player.Stats.Health.MaxValue;
                }
                return true;
            }
            catch (MissingReferenceException)
            {
                // The owning player GameObject can be destroyed while this async
                // harness is running; treat that as unavailability.
                return false;
            }
        }

        static float ExtendStrictCompletionDeadline(
            float currentDeadline, float now, float completionSeconds,
            float hardDeadline)
        {
            // The deadline only moves later and never past the hard cap. Example: current 100, now
            // 95, grace 15, hard 130 gives min(130, max(100, 110)) = 110.
            return Mathf.Min(
                hardDeadline,
                Mathf.Max(currentDeadline, now + Mathf.Max(0f, completionSeconds)));
        }

        /// <summary>
        /// Strict combat-gate outcome: combines the recorded evidence flags and minDist
        /// into one labelled outcome string.
        /// </summary>
        static string ResolveStrictCombatGateOutcome(
            bool playerDied,
            bool sawCommittedRoomTransition,
            bool sawExpectedTransitionVisualsEnded,
            bool sawUnexpectedRoomTransition,
            bool sawBattleFinishSignal,
            bool sawRejectedBattleFinishSignal,
            bool sawBattleFinished,
            bool sawOffensiveAction,
            bool sawPlayerDamage,
            bool sawPlayerAttributedBlockingDeath,
            bool sawUnattributedBlockingDeath,
            bool sawAttributedDoorInteraction,
            float minDist)
        {
            // Checked in priority order. A committed transition must carry every piece of battle
            // and door evidence, or it is INVALID_TRANSITION; for example, a committed transition
            // with an unattributed blocking death is invalid.
            if (playerDied)
                return "DIED";
            if (sawUnexpectedRoomTransition)
                return "INVALID_TRANSITION";
            if (sawCommittedRoomTransition)
            {
                if (!sawBattleFinishSignal ||
                    !sawBattleFinished ||
                    !sawOffensiveAction ||
                    !sawPlayerDamage ||
                    !sawPlayerAttributedBlockingDeath ||
                    sawUnattributedBlockingDeath ||
                    !sawAttributedDoorInteraction)
                    return "INVALID_TRANSITION";

                if (!sawExpectedTransitionVisualsEnded)
                    return "DOOR_TRANSITION_NOT_SETTLED";
                return "TRANSITIONED";
            }
            // A rejected finish without any valid one means the battle ended by some other reason
            // or path than a normal clear.
            if (sawRejectedBattleFinishSignal && !sawBattleFinishSignal)
                return "FORCED_BATTLE_FINISH";
            if (!sawBattleFinishSignal)
                return "COMBAT_TIMEOUT";
            if (!sawOffensiveAction)
                return "NO_OFFENSIVE_ACTION";
            if (!sawPlayerDamage)
                return "NO_PLAYER_DAMAGE";
            if (sawUnattributedBlockingDeath)
                return "UNATTRIBUTED_BLOCKING_DEATH";
            if (!sawPlayerAttributedBlockingDeath)
                return "NO_ATTRIBUTED_BLOCKING_DEATH";
            if (!sawBattleFinished)
                return "UNATTRIBUTED_CLEAR";

            if (!sawAttributedDoorInteraction)
            {
                // The !(x <= y) form treats NaN, and the MaxValue left when no distance was
                // sampled, as stuck. minDist 3.1 gives CLEARED_BUT_STUCK_NAV; 2.0 gives
                // DOOR_NOT_INTERACTED.
                if (!(minDist <= SweepReachExitDistance))
                    return "CLEARED_BUT_STUCK_NAV";
                return "DOOR_NOT_INTERACTED";
            }
            // Reaching here means the door was attributed but no commit followed before the
            // deadline.
            return "DOOR_TRANSITION_NOT_COMMITTED";
        }

        static bool IsCoreOwnedByRoom(Core core, Room room)
        {
            // A core with no spawn point cannot be linked to a room, so it is not counted.
            if (!core || room == null || !core.SpawnPoint)
                return false;

            var spawn = core.SpawnPoint;
            // IsChildOf also holds for the transform itself; the ReferenceEquals test makes that
            // case explicit.
            return ReferenceEquals(spawn, room.transform) ||
                   spawn.IsChildOf(room.transform);
        }

        static bool IsExpectedStrictBattleFinish(
            BattleFinishSignal signal, string sourceRoomName,
            int sourceRoomInstanceId, int sourceRoomTransitionVersion)
        {
            // Only a normal clear of this exact room instance, name and version, with no pending
            // spawns and no blocking entities left, is accepted.
            return signal.Reason == BattleFinishReason.NormalClear &&
                   signal.RoomTransitionVersion == sourceRoomTransitionVersion &&
                   signal.RoomInstanceId == sourceRoomInstanceId &&
                   string.Equals(signal.RoomName, sourceRoomName, StringComparison.Ordinal) &&
                   signal.RemainingSpawnCount == 0 &&
                   signal.RemainingBlockingEntityCount == 0;
        }

        static bool IsExpectedStrictTransitionCommit(
            RoomTransitionCommitSignal signal, Core expectedActor, string sourceRoomName,
            int sourceRoomInstanceId, int sourceRoomTransitionVersion, string expectedTargetRoomName,
            int expectedDoorInstanceId, int expectedTransitionVersion,
            bool sawAttributedDoorInteraction, bool sawExpectedRoomExit)
        {
            // The commit must follow the attributed door interaction and the room exit, and match
            // the actor, both versions, both room ids (the target non-zero), the door id and both
            // names.
            return sawAttributedDoorInteraction && sawExpectedRoomExit &&
                   signal.Actor == expectedActor &&
                   signal.SourceTransitionVersion == sourceRoomTransitionVersion &&
                   signal.TransitionVersion == expectedTransitionVersion &&
                   signal.SourceRoomInstanceId == sourceRoomInstanceId &&
                   signal.TargetRoomInstanceId != 0 &&
                   signal.SourceDoorInstanceId == expectedDoorInstanceId &&
                   string.Equals(signal.SourceRoomName, sourceRoomName, StringComparison.Ordinal) &&
                   string.Equals(signal.TargetRoomName, expectedTargetRoomName, StringComparison.Ordinal);
        }

        static bool IsLevel1RoomCleared()
        {
            // True when nothing is waiting to spawn and no Enemy or BossEnemy is active.
            return BattleManager.ToSpawnEntitiesCount <= 0 &&
                   CoreManager.CheckActiveEntities(EntityType.Enemy) <= 0 &&
                   CoreManager.CheckActiveEntities(EntityType.BossEnemy) <= 0;
        }

        /// <summary>Prints the graduation (N2/C0) pass/fail verdict from the collected run results; returns true if every mechanical gate passes (G3 human sign-off is not evaluated here).</summary>
        static bool EvaluateGraduationGate(List<SweepRunResult> navResults, List<SweepRunResult> sweepResults,
                                            bool n2dConsistent, List<string> n2dDivergentRooms)
        {
            // Every criterion is logged as a G2 line and combined with AND, so one failure fails
            // the whole gate, while all the remaining lines are still printed.
            bool overallPass = true;

            void Report(bool pass, string line)
            {
                overallPass &= pass;
                Debug.Log($"[GraduationGates][G2] {(pass ? "PASS" : "FAIL")}: {line}");
            }

            // N2: every navtest run must have 0 LOAD_TIMEOUT and 0 unexpected (non-REACHED_EXIT / non-known-hard-edge) outcomes.
            for (int r = 0; r < navResults.Count; r++)
            {
                // Samples that match a NavExemptions entry do not count as unexpected;
                // LOAD_TIMEOUT is counted separately, and both counts must be zero.
                var result = navResults[r];
                int loadTimeouts = 0, unexpected = 0;
                foreach (var sample in result.Rooms)
                {
                    if (sample.Outcome == "LOAD_TIMEOUT") { loadTimeouts++; continue; }
                    if (sample.Outcome != "REACHED_EXIT" && !IsExempt(new RoomFailure(sample.Room, sample.Outcome, sample.MinDist), NavExemptions))
                        unexpected++;
                }
                Report(loadTimeouts == 0 && unexpected == 0,
                    $"N2 navtest run {r + 1}/{navResults.Count}: LOAD_TIMEOUT={loadTimeouts} unexpected={unexpected} (must both be 0)");
            }

            // N2(d): determinism gate — two identical navtest runs on the first seed must produce the identical per-room outcome vector.
            Report(n2dConsistent,
                $"N2(d) determinism (seed={GraduationGateSeeds[0]}, run1 vs run2): " +
                (n2dConsistent ? "CONSISTENT" : "DIVERGENT@" + string.Join(",", n2dDivergentRooms)));

            // C0: per-run REACHED_EXIT >=14; explicit RoomFight1_001 & RoomFight1_009 rules; every exempt room must be
            // within tripwire in ALL runs, every non-exempt room REACHED_EXIT in >=1 run.
            for (int r = 0; r < sweepResults.Count; r++)
            {
                var sweepResult = sweepResults[r];
                // Each sweep run must reach the exit in at least 14 rooms.
                Report(sweepResult.Reached >= 14,
                    $"C0 sweep run {r + 1}/{sweepResults.Count}: REACHED_EXIT {sweepResult.Reached}/{sweepResult.Total} (must be >=14)");

                // Nullable so a room missing from the run reports MISSING and fails its rule.
                RoomGateSample? sample001 = null, sample009 = null;
                foreach (var sample in sweepResult.Rooms)
                {
                    if (sample.Room == "RoomFight1_001") sample001 = sample;
                    if (sample.Room == "RoomFight1_009") sample009 = sample;
                }

                Report(sample001 != null && sample001.Value.Outcome == "REACHED_EXIT",
                    $"C0 sweep run {r + 1}/{sweepResults.Count}: RoomFight1_001 outcome={sample001?.Outcome ?? "MISSING"} (must be REACHED_EXIT)");

                // RoomFight1_009 may end at the exit or in a stalemate, but the autopilot watchdog
                // must have entered suppression at least once.
                Report(sample009 != null &&
                       (sample009.Value.Outcome == "REACHED_EXIT" || sample009.Value.Outcome == "STALEMATE_EXIT") &&
                       sample009.Value.WatchdogSuppressTransitions > 0,
                    $"C0 sweep run {r + 1}/{sweepResults.Count}: RoomFight1_009 outcome={sample009?.Outcome ?? "MISSING"} " +
                    $"watchdogSuppressTransitions={sample009?.WatchdogSuppressTransitions ?? 0} (must be REACHED/STALEMATE with >=1 transition)");

                // A room is frozen when the player stood still without attacking for 3 seconds or
                // more at a stretch; any frozen room fails the run.
                int frozenRooms = 0;
                foreach (var sample in sweepResult.Rooms)
                    if (sample.StationaryNonOffensiveSecondsPeak >= 3f) frozenRooms++;
                Report(frozenRooms == 0,
                    $"C0 sweep run {r + 1}/{sweepResults.Count}: frozen rooms (stationaryNonOffensiveSecondsPeak>=3.0s) = {frozenRooms} (must be 0, zero-tolerance)");
            }

            // "No room may ever appear as a consistent non-exempt 0/3" /  "Exempt rooms: within-tripwire in ALL runs".
            var allRoomNames = new List<string>();
            // Collects every room name across the sweep runs, keeping the order of first
            // appearance.
            foreach (var result in sweepResults)
                foreach (var sample in result.Rooms)
                    if (!allRoomNames.Contains(sample.Room)) allRoomNames.Add(sample.Room);

            foreach (var roomName in allRoomNames)
            {
                // These two rooms have their own rules above and are left out of the general ones.
                if (roomName == "RoomFight1_001" || roomName == "RoomFight1_009") continue;

                bool isExempt = false;
                foreach (var ex in SweepExemptions)
                {
                    if (ex.Room == roomName) { isExempt = true; break; }
                }

                // An exempt room must stay within its exemption in every run; a run where it
                // reached the exit does not count toward this.
                if (isExempt)
                {
                    int expectedCorrectRuns = 0;
                    for (int r = 0; r < sweepResults.Count; r++)
                    {
                        foreach (var sample in sweepResults[r].Rooms)
                        {
                            if (sample.Room != roomName) continue;
                            if (IsExempt(new RoomFailure(sample.Room, sample.Outcome, sample.MinDist), SweepExemptions)) expectedCorrectRuns++;
                            break;
                        }
                    }
                    Report(expectedCorrectRuns == sweepResults.Count,
                        $"C0 exempt room {roomName}: STALEMATE_EXIT+within-tripwire in {expectedCorrectRuns}/{sweepResults.Count} runs (must be all)");
                }
                else
                {
                    // A non-exempt room must reach the exit in at least one run; failing in every
                    // run fails the gate.
                    int reachedCount = 0;
                    for (int r = 0; r < sweepResults.Count; r++)
                    {
                        foreach (var sample in sweepResults[r].Rooms)
                        {
                            if (sample.Room == roomName && sample.Outcome == "REACHED_EXIT") { reachedCount++; break; }
                        }
                    }
                    Report(reachedCount >= 1,
                        $"C0 non-exempt room {roomName}: REACHED_EXIT in {reachedCount}/{sweepResults.Count} runs (must be >=1, no 0/3)");
                }
            }

            Debug.Log($"[GraduationGates][G2] OVERALL: {(overallPass ? "PASS" : "FAIL")} — human sign-off (G3) still required before declaring graduation.");
            return overallPass;
        }

        /// <summary>
        /// G2 graduation-gate suite: navtest on each gate seed (the first seed twice for the
        /// determinism check), one godMode=on sweep per seed, then one informational
        /// godMode=off sweep. Prints a PASS/FAIL verdict (G3 human sign-off still required).
        /// </summary>
        [Command("pob-autopilot-level1-graduation-gates", MonoTargetType.Single,
            Description = "G2 graduation gate suite: navtest x3 seeds(101/202/303) + determinism re-run + 3 godMode=on sweeps + 1 godMode=off sweep; prints PASS/FAIL verdict. ~1.6h. Overnight.")]
        private static async UniTaskVoid AutopilotLevel1GraduationGates(
            float navPerRoomSeconds = 30f, float sweepPerRoomSeconds = 60f)
        {
            // The busy flag is claimed before anything else, and the finally block at the end
            // releases it on every early return.
            if (!TryEnterHarness("GraduationGates"))
                return;
            try
            {
            // The room list is read once and reused for every run, so all runs see the same order.
            var rooms = GetLevel1BattleRoomNames();
            if (rooms.Count == 0)
            {
                Debug.LogWarning("[GraduationGates] No Level1 battle rooms found in LevelConfig.");
                return;
            }

            Debug.Log($"[GraduationGates] Start: {GraduationGateSeeds.Length} navtest (+1 F3 determinism re-run on seed {GraduationGateSeeds[0]}) " +
                      $"+ {GraduationGateSeeds.Length} sweep + 1 godMode=off sweep. ~1.6h total — safe to leave unattended.");

            var navResults = new List<SweepRunResult>();
            var sweepResults = new List<SweepRunResult>();
            bool n2dConsistent = true;
            var n2dDivergentRooms = new List<string>();

            // navtest on each seed — the first seed is run a second time for the determinism re-run (N2(d)).
            for (int i = 0; i < GraduationGateSeeds.Length; i++)
            {
                int seed = GraduationGateSeeds[i];
                // The first seed is run twice; only run 1 goes into navResults, and run 2 serves
                // only the determinism comparison.
                if (i == 0)
                {
                    Debug.Log($"[GraduationGates] N2 navtest {i + 1}/{GraduationGateSeeds.Length} (seed={seed}, run 1/2 for N2(d) determinism check)...");
                    var navResult1 = await RunLevel1NavTest(rooms, navPerRoomSeconds, seed, "all rooms", false);
                    if (!navResult1.Completed)
                    {
                        Debug.LogWarning($"[GraduationGates] navtest seed={seed} run1 did not complete — aborting sequence. Check Player.Instance/game state and re-run.");
                        return;
                    }
                    // Each report is archived right away, because the next run writes to the same
                    // report path.
                    if (!ArchiveReport(NavTestReportPath(), $"autopilot-level1-navtest-{seed}-run1.txt"))
                    {
                        Debug.LogWarning($"[GraduationGates] ARCHIVE FAILED for navtest seed={seed} run1 — aborting sequence. Evidence incomplete, no graduation verdict possible from this run.");
                        return;
                    }

                    Debug.Log($"[GraduationGates] N2 navtest {i + 1}/{GraduationGateSeeds.Length} (seed={seed}, run 2/2 for N2(d) determinism check)...");
                    var navResult2 = await RunLevel1NavTest(rooms, navPerRoomSeconds, seed, "all rooms", false);
                    if (!navResult2.Completed)
                    {
                        Debug.LogWarning($"[GraduationGates] navtest seed={seed} run2 did not complete — aborting sequence. Check Player.Instance/game state and re-run.");
                        return;
                    }
                    if (!ArchiveReport(NavTestReportPath(), $"autopilot-level1-navtest-{seed}-run2.txt"))
                    {
                        Debug.LogWarning($"[GraduationGates] ARCHIVE FAILED for navtest seed={seed} run2 — aborting sequence. Evidence incomplete, no graduation verdict possible from this run.");
                        return;
                    }

                    // Divergence is recorded but does not stop the suite; it becomes the N2(d)
                    // criterion in the verdict.
                    n2dConsistent = CompareRoomOutcomeVectors(navResult1.Rooms, navResult2.Rooms, out n2dDivergentRooms);
                    Debug.Log($"[GraduationGates] N2(d): {(n2dConsistent ? "CONSISTENT" : "DIVERGENT@" + string.Join(",", n2dDivergentRooms))}");
                    navResults.Add(navResult1);
                }
                else
                {
                    Debug.Log($"[GraduationGates] N2 navtest {i + 1}/{GraduationGateSeeds.Length} (seed={seed})...");
                    var navResult = await RunLevel1NavTest(rooms, navPerRoomSeconds, seed, "all rooms", false);
                    if (!navResult.Completed)
                    {
                        Debug.LogWarning($"[GraduationGates] navtest seed={seed} did not complete — aborting sequence, no report archived for this seed. Check Player.Instance/game state and re-run.");
                        return;
                    }
                    if (!ArchiveReport(NavTestReportPath(), $"autopilot-level1-navtest-{seed}.txt"))
                    {
                        Debug.LogWarning($"[GraduationGates] ARCHIVE FAILED for navtest seed={seed} — aborting sequence. Evidence incomplete, no graduation verdict possible from this run.");
                        return;
                    }
                    navResults.Add(navResult);
                }
            }

            // C0: one godMode=on sweep per gate seed.
            for (int i = 0; i < GraduationGateSeeds.Length; i++)
            {
                int seed = GraduationGateSeeds[i];
                Debug.Log($"[GraduationGates] C0 sweep {i + 1}/{GraduationGateSeeds.Length} (seed={seed}, godMode=on)...");
                // Gate sweeps run with god mode on and the default non-strict scoring.
                var sweepResult = await RunLevel1Sweep(rooms, sweepPerRoomSeconds, true, seed);
                if (!sweepResult.Completed)
                {
                    Debug.LogWarning($"[GraduationGates] sweep seed={seed} did not complete — aborting sequence, no report archived for this seed. Check Player.Instance/game state and re-run.");
                    return;
                }
                if (!ArchiveReport(SweepReportPath(), $"autopilot-level1-sweep-{seed}.txt"))
                {
                    Debug.LogWarning($"[GraduationGates] ARCHIVE FAILED for sweep seed={seed} — aborting sequence. Evidence incomplete, no graduation verdict possible from this run.");
                    return;
                }
                sweepResults.Add(sweepResult);
            }

            // Verdict block (mechanical gates only)
            var overallPass = EvaluateGraduationGate(navResults, sweepResults, n2dConsistent, n2dDivergentRooms);
            // The verdict is printed before the informational sweep, so a failure there cannot
            // change it.
            Debug.Log($"[GraduationGates] Gate verdict: {(overallPass ? "PASS" : "FAIL")} (see [G2] lines above for per-criterion detail; human sign-off still required).");

            // Informational godMode=off sweep (not a gate)
            Debug.Log("[GraduationGates] C0 informational sweep (godMode=off)...");
            // The extra sweep uses the first seed with god mode off and is not passed to
            // EvaluateGraduationGate.
            var informationalSweep = await RunLevel1Sweep(
                rooms, sweepPerRoomSeconds, false, GraduationGateSeeds[0]);
            if (!informationalSweep.Completed)
            {
                Debug.LogWarning("[GraduationGates] informational godMode=off sweep did not complete — no report archived for it. Gate-relevant reports above (and the gate verdict already printed) are still valid.");
                return;
            }
            if (!ArchiveReport(SweepReportPath(), "autopilot-level1-sweep-godoff.txt"))
            {
                Debug.LogWarning("[GraduationGates] ARCHIVE FAILED for informational godoff sweep. Gate-relevant reports above (and the gate verdict already printed) remain valid, but this run cannot claim a complete evidence set.");
                return;
            }

            Debug.Log($"[GraduationGates] All done. Reports archived under {Application.persistentDataPath}: " +
                      $"autopilot-level1-navtest-{{{GraduationGateSeeds[0]}(run1/run2),{GraduationGateSeeds[1]},{GraduationGateSeeds[2]}}}.txt, " +
                      $"autopilot-level1-sweep-{{{GraduationGateSeeds[0]},{GraduationGateSeeds[1]},{GraduationGateSeeds[2]}}}.txt, " +
                      $"autopilot-level1-sweep-godoff.txt");
            }
            finally
            {
                _harnessBusy = false;
            }
        }

        /// <summary>N2(d) / F3 determinism check: same pipeline twice — per-room outcome vectors must be identical.</summary>
        static bool CompareRoomOutcomeVectors(List<RoomGateSample> run1, List<RoomGateSample> run2, out List<string> divergentRooms)
        {
            // Run 2 is indexed by room name, with a later duplicate sample replacing an earlier
            // one. Only rooms in run 1 are checked; a differing outcome, differing variants or a
            // missing room marks divergence.
            divergentRooms = new List<string>();
            var run2ByRoom = new Dictionary<string, RoomGateSample>();
            foreach (var sample in run2) run2ByRoom[sample.Room] = sample;
            foreach (var sample in run1)
            {
                if (!run2ByRoom.TryGetValue(sample.Room, out var matching) || sample.Outcome != matching.Outcome || sample.Variants != matching.Variants)
                    divergentRooms.Add(sample.Room);
            }
            return divergentRooms.Count == 0;
        }

        /// <summary>Copies a finished run's report into a seed/godMode-named archive file under persistentDataPath so later runs in the same suite don't overwrite it.</summary>
        static bool ArchiveReport(string sourcePath, string archiveFileName)
        {
            try
            {
                // A missing source file fails the archive, so the suite aborts instead of claiming
                // evidence it does not have.
                if (!File.Exists(sourcePath))
                {
                    Debug.LogWarning($"[GraduationGates] Report not found to archive: {sourcePath}");
                    return false;
                }
                var archivePath = Path.Combine(Application.persistentDataPath, archiveFileName);
                // The archive always goes to persistentDataPath and overwrites any earlier archive
                // of the same name.
                File.Copy(sourcePath, archivePath, overwrite: true);
                var archivedFile = new FileInfo(archivePath);
                // An empty copy also fails, which catches a report that was never filled in.
                if (!archivedFile.Exists || archivedFile.Length == 0)
                {
                    Debug.LogWarning($"[GraduationGates] Archived report is missing or empty after copy: {archivePath}");
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[GraduationGates] Failed to archive report {sourcePath} -> {archiveFileName}: {e.Message}");
                return false;
            }
        }

        private static string NavTestReportPath() => HarnessReportPath(NavTestReportFileName);

        /// <summary>
        /// 只测寻路：每帧清掉敌人、强制 autopilot 走向出口，逐房记录是否到达出口并等待过渡稳定。
        /// </summary>
        static async UniTask<SweepRunResult> RunLevel1NavTest(
            List<string> rooms, float perRoomSeconds, int seed, string mode, bool allowEarlyOut)
        {
            var player = PersistentSingleton<Player>.Instance;
            if (player == null)
            {
                Debug.LogWarning("[Level1NavTest] No Player.Instance — start a game first.");
                return SweepRunResult.Failed;
            }
            // Nav tests reserve one blueprint step per room.
            if (!EnsureBlueprintCapacity(rooms.Count))
                return SweepRunResult.Failed;

            var controller = PlayerAutoPilotControllerResolver.GetOrAdd(player);
            if (controller == null)
            {
                Debug.LogWarning("[Level1NavTest] PlayerAutoPilotController unavailable.");
                return SweepRunResult.Failed;
            }

            // God mode is on and forced exit navigation is set, so the test measures pathing only.
            // The autopilot stays off until each room is loaded.
            QuantumConsoleProcessor.InvokeCommand("GodMode true");
            controller.DisableAutoPilot();
            PlayerAutoPilotControllerResolver.ForceExitNavigationForDebug = true;
            Debug.Log($"[Level1NavTest] Start ({mode}): {rooms.Count} Level1 rooms, force-exit-nav + kill-enemies, seed={seed}, perRoom={perRoomSeconds:F0}s.");

            var report = new StringBuilder();
            report.AppendLine($"Level1 autopilot NAV-ONLY test ({mode}): {rooms.Count} rooms, perRoom={perRoomSeconds:F0}s, seed={seed} (combat bypassed, enemies killed each frame)");
            report.AppendLine($"  timestamp={DateTime.Now:yyyy-MM-dd HH:mm:ss} startingTotalRoomCount={POBSceneManager.TotalRoomCount} command=pob-autopilot-level1-navtest");
            report.AppendLine($"  roomMatrix=[{string.Join(",", rooms)}]");

            int reached = 0;
            bool returnedToBaseShip = false;
            var stuck = new List<RoomFailure>();
            var allRoomSamples = new List<RoomGateSample>();
            try
            {
                for (int i = 0; i < rooms.Count; i++)
                {
                    var roomName = rooms[i];
                    // Same seeding scheme as the sweep: seed + index*7919, left alone when the
                    // seed is 0.
                    if (seed != 0) Random.InitState(seed + i * 7919);
                    // Only the first room enters with counts of 1; later rooms pass null.
                    int? roomCount = i == 0 ? 1 : (int?)null;
                    int? totalRoom = i == 0 ? 1 : (int?)null;
                    if (!await ChangeRoomForHarnessAndWait(
                            LevelType.Level_1, roomName, player, roomCount, totalRoom,
                            allowCheckpointSave: true, timeoutSeconds: 10f))
                    {
                        stuck.Add(new RoomFailure(roomName, "LOAD_TIMEOUT", float.NaN));
                        allRoomSamples.Add(new RoomGateSample(roomName, "LOAD_TIMEOUT", float.NaN, "none", 0f, 0));
                        Debug.Log($"[Level1NavTest] {i + 1}/{rooms.Count} {roomName}: LOAD_TIMEOUT");
                        report.AppendLine($"[{i + 1}/{rooms.Count}] {roomName}: LOAD_TIMEOUT");
                        continue;
                    }

                    var variants = AppendVariantAndDoorInfo(report, roomName);
                    // The version and visual baseline are taken before navigation, so a door
                    // transition triggered by reaching the exit can be waited out.
                    var navSourceTransitionVersion = POBSceneManager.CurrentRoomTransitionVersion;
                    var navBaselineVisualVersion =
                        POBSceneManager.CurrentRoomTransitionVisualSnapshot.VisualVersion;
                    string outcome;
                    string detail;
                    float minDist;
                    try
                    {
                        // The autopilot runs only during EvaluateNavOnly and is switched off
                        // before the settle wait, so it does not start walking in the next room.
                        controller.EnableAutoPilot();
                        (outcome, detail, minDist) = await EvaluateNavOnly(
                            controller, player, perRoomSeconds, allowEarlyOut);
                        controller.DisableAutoPilot();
                        var (settled, settleDetail) = await WaitForNavOnlyTransitionToSettle(
                            player, navSourceTransitionVersion, navBaselineVisualVersion, 20f);
                        // A transition that never settles overrides the navigation outcome,
                        // because the next room would start in an unknown state.
                        if (!settled)
                        {
                            outcome = "TRANSITION_SETTLE_TIMEOUT";
                            detail = detail + "\n  " + settleDetail;
                        }
                    }
                    finally
                    {
                        controller.DisableAutoPilot();
                    }

                    if (outcome == "REACHED_EXIT") reached++;
                    else stuck.Add(new RoomFailure(roomName, outcome, minDist));
                    allRoomSamples.Add(new RoomGateSample(roomName, outcome, minDist, variants, 0f, 0));

                    Debug.Log($"[Level1NavTest] {i + 1}/{rooms.Count} {roomName}: {outcome}");
                    report.AppendLine($"[{i + 1}/{rooms.Count}] {roomName}: {outcome}");
                    report.AppendLine(detail);
                    // The run stops after a settle timeout; the remaining rooms are left out of
                    // the report and the result.
                    if (outcome == "TRANSITION_SETTLE_TIMEOUT")
                        break;
                }
            }
            finally
            {
                // The force-exit flag, autopilot and god mode are reset before the trip back to
                // BaseShip, so the player is not left in debug navigation.
                PlayerAutoPilotControllerResolver.ForceExitNavigationForDebug = false;
                controller.DisableAutoPilot();
                QuantumConsoleProcessor.InvokeCommand("GodMode false");
                returnedToBaseShip = await ResetToBaseShipForHarnessCleanup(player, "Level1NavTest");
            }

            // The nav summary uses NavExemptions and passes no death count, since god mode is on
            // for the whole test.
            report.AppendLine(BuildRoomSummaryLine(reached, rooms.Count, stuck, NavExemptions));
            var reportPath = NavTestReportPath();
            try
            {
                File.WriteAllText(reportPath, report.ToString());
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Level1NavTest] Failed to write report: {e.Message}");
                return SweepRunResult.Failed;
            }

            Debug.Log($"[Level1NavTest] {BuildRoomSummaryLine(reached, rooms.Count, stuck, NavExemptions)} Report: {reportPath}");
            // As with sweeps, a failed return to BaseShip makes the whole run Failed.
            return returnedToBaseShip
                ? new SweepRunResult(true, reached, rooms.Count, allRoomSamples)
                : SweepRunResult.Failed;
        }

        /// <summary>
        /// 若导航期间触发了房间过渡，等待新房间激活、过渡视觉进入 Clear 且稳定 250ms；
        /// 短暂静默期内没有过渡则直接视为完成。
        /// </summary>
        static async UniTask<(bool settled, string detail)> WaitForNavOnlyTransitionToSettle(
            Player player, int sourceTransitionVersion, int baselineVisualVersion, float timeoutSeconds = 20f)
        {
            // A 0.25-second quiet window: if no new transition version appears in it, navigation
            // triggered nothing and the room counts as settled.
            var quietDeadline = Time.realtimeSinceStartup + 0.25f;
            while (POBSceneManager.CurrentRoomTransitionVersion <= sourceTransitionVersion &&
                   Time.realtimeSinceStartup < quietDeadline)
                await UniTask.Yield();

            if (POBSceneManager.CurrentRoomTransitionVersion <= sourceTransitionVersion)
                return (true, $"navTransition=none quiet={0.25f:F2}s");

            // The settle phase waits at least 1 second, polling each frame for an accepted visual
            // on the observed version with an active room, a live player and Gameplay state.
            var deadline = Time.realtimeSinceStartup + Mathf.Max(1f, timeoutSeconds);
            while (Time.realtimeSinceStartup < deadline)
            {
                var observedVersion = POBSceneManager.CurrentRoomTransitionVersion;
                var visual = POBSceneManager.CurrentRoomTransitionVisualSnapshot;
                var room = POBSceneManager.CurrentRoom;
                if (observedVersion > sourceTransitionVersion &&
                    IsRoomTransitionVisualSnapshotAccepted(visual, observedVersion, baselineVisualVersion) &&
                    room != null && room.gameObject.activeInHierarchy &&
                    player.IsGameplayRuntimeActive &&
                    GameManager.CurrentGameState == GameState.Gameplay)
                {
                    var settledVisualVersion = visual.VisualVersion;
                    // After a 250 ms real-time pause, the version, visual and room state must
                    // still match before the transition counts as settled.
                    await UniTask.Delay(
                        TimeSpan.FromMilliseconds(250),
                        DelayType.Realtime,
                        PlayerLoopTiming.Update);
                    var settledVisual = POBSceneManager.CurrentRoomTransitionVisualSnapshot;
                    var settledRoom = POBSceneManager.CurrentRoom;
                    if (POBSceneManager.CurrentRoomTransitionVersion == observedVersion &&
                        IsRoomTransitionVisualSnapshotStable(settledVisual, observedVersion, settledVisualVersion) &&
                        settledRoom != null && settledRoom.gameObject.activeInHierarchy &&
                        player.IsGameplayRuntimeActive &&
                        GameManager.CurrentGameState == GameState.Gameplay)
                    {
                        return (true, $"navTransition={observedVersion} visual={settledVisualVersion} settled");
                    }
                }

                await UniTask.Yield();
            }

            var endRoom = POBSceneManager.CurrentRoom;
            var endVisual = POBSceneManager.CurrentRoomTransitionVisualSnapshot;
            var enterDistance = endRoom != null
                ? Vector2.Distance(player.Core.Position, endRoom.Enter)
                : -1f;
            // On timeout the detail lists the source and current versions, the visual snapshot and
            // the player's distance to the room entrance.
            return (false,
                $"navTransitionSettle source={sourceTransitionVersion} observed={POBSceneManager.CurrentRoomTransitionVersion} current={POBSceneManager.CurrentRoomTransitionVersion} " +
                $"visual=({endVisual.TransitionVersion},{endVisual.VisualVersion},{endVisual.Stage}) baselineVisual={baselineVisualVersion} room={POBSceneManager.CurrentRoomName ?? "none"} " +
                $"roomActive={endRoom != null && endRoom.gameObject.activeInHierarchy} level={POBSceneManager.CurrentLevel} " +
                $"playerActive={player.IsGameplayRuntimeActive} gameState={GameManager.CurrentGameState} enterDistance={enterDistance:F2}");
        }

        static async UniTask<(string outcome, string detail, float minDist)> EvaluateNavOnly(
            IPlayerAutoPilotController controller, Player player, float timeoutSeconds, bool allowEarlyOut)
        {
            var start = Time.realtimeSinceStartup;
            // Budget 30 gives progressGrace clamp(4.5, 2, 5) = 4.5, a hard deadline 15 seconds
            // after the nominal one, and noProgressGrace clamp(12, 6, 12) = 12. Budget 60 gives
            // progressGrace 5 and the same caps for the rest.
            var budget = Mathf.Max(1f, timeoutSeconds);
            var nominalDeadline = start + budget;
            var progressGrace = Mathf.Clamp(budget * 0.15f, 2f, 5f);
            var hardDeadline = nominalDeadline +
                               Mathf.Clamp(budget * 0.5f, 5f, StrictPostBattleCompletionSeconds);
            var noProgressGrace = Mathf.Clamp(timeoutSeconds * 0.4f, 6f, 12f);
            float minDist = float.MaxValue;
            var lastExitImproveTime = start;
            var movementCheckpoint = (Vector2)player.Core.Position;
            var lastMovementProgressTime = start;
            bool reached = false;
            bool noProgress = false;

            // Past the nominal deadline the loop continues only while progress stays recent and
            // the hard deadline has not passed.
            while (ShouldContinueNavOnlyEvaluation(
                       Time.realtimeSinceStartup, nominalDeadline, hardDeadline,
                       lastExitImproveTime, lastMovementProgressTime, progressGrace))
            {
                // Enemies are killed every frame, so combat cannot block navigation.
                KillAllEnemies();
                var now = Time.realtimeSinceStartup;
                var room = POBSceneManager.CurrentRoom;
                if (room != null)
                {
                    var playerPos = (Vector2)player.Core.Position;
                    float d = Vector2.Distance(playerPos, room.Exit);
                    // Only gains of more than 0.25 units count as progress toward the exit, so
                    // jitter near the closest point does not reset the timer.
                    if (d < minDist - 0.25f) lastExitImproveTime = now;
                    if (d < minDist) minDist = d;
                    // Movement is measured from the last checkpoint, not the previous frame, so
                    // slow drift still counts once it adds up to 0.5 units.
                    if (HasMeaningfulNavOnlyMovement(playerPos, movementCheckpoint, 0.5f))
                    {
                        movementCheckpoint = playerPos;
                        lastMovementProgressTime = now;
                    }
                    if (d <= SweepReachExitDistance)
                    {
                        reached = true;
                        break;
                    }
                }

                // The early exit fires only when the caller allows it, and only after the run has
                // gone noProgressGrace seconds without exit progress and without movement.
                if (allowEarlyOut &&
                    ShouldEarlyOutNavOnlyEvaluation(
                        now, start, noProgressGrace, lastExitImproveTime, lastMovementProgressTime))
                {
                    noProgress = true;
                    break;
                }

                await UniTask.Yield();
            }

            var endRoom = POBSceneManager.CurrentRoom;
            var exit = endRoom != null ? endRoom.Exit : Vector2.zero;
            var enter = endRoom != null ? endRoom.Enter : Vector2.zero;
            var endPos = (Vector2)player.Core.Position;
            var dFinal = endRoom != null ? Vector2.Distance(endPos, exit) : -1f;
            // Anything short of the exit is STUCK_NAV; the stop field tells a timeout from an
            // early exit.
            var outcome = reached ? "REACHED_EXIT" : "STUCK_NAV";
            var stop = reached ? "reached" : noProgress ? "no-progress-earlyout" : "timeout";
            var detail =
                $"  enter={enter:F1} exit={exit:F1} player={endPos:F1}\n" +
                $"  minDistToExit={minDist:F2} finalDistToExit={dFinal:F2} stop={stop}\n" +
                "  " + controller.GetDiagnosticSummary();
            return (outcome, detail, minDist);
        }

        static bool ShouldContinueNavOnlyEvaluation(
            float now, float nominalDeadline, float hardDeadline,
            float lastExitImproveTime, float lastMovementProgressTime, float progressGrace)
        {
            // Before the nominal deadline the loop always continues. Example afterwards: grace 4.5
            // and last progress at 28.5 continue at time 32 (3.5 seconds) but stop at 34 (5.5
            // seconds).
            if (now < nominalDeadline)
                return true;

            var lastProgress = Mathf.Max(lastExitImproveTime, lastMovementProgressTime);
            return now < hardDeadline && now - lastProgress <= progressGrace;
        }

        static bool ShouldEarlyOutNavOnlyEvaluation(
            float now, float start, float noProgressGrace,
            float lastExitImproveTime, float lastMovementProgressTime)
        {
            // All three spans must reach the grace: total run time, time since exit progress, and
            // time since movement.
            return now - start >= noProgressGrace &&
                   now - lastExitImproveTime >= noProgressGrace &&
                   now - lastMovementProgressTime >= noProgressGrace;
        }

        static bool HasMeaningfulNavOnlyMovement(
            Vector2 position, Vector2 movementCheckpoint, float movementProgressThreshold)
        {
            // A negative threshold is treated as 0, so any position then counts as movement.
            return Vector2.Distance(position, movementCheckpoint) >=
                   Mathf.Max(0f, movementProgressThreshold);
        }

        static void KillAllEnemies()
        {
            // Cores are copied into a shared buffer first and damaged afterwards, so Damage calls
            // that change the live sets do not run while those sets are being enumerated.
            killEnemyBuffer.Clear();
            foreach (var group in CoreManager.ActiveEntities.Values)
            {
                CollectEntityCores(group, EntityType.Enemy, killEnemyBuffer);
                CollectEntityCores(group, EntityType.BossEnemy, killEnemyBuffer);
            }

            for (int i = 0; i < killEnemyBuffer.Count; i++)
            {
                var core = killEnemyBuffer[i];
                // Destroyed, inactive or undamageable cores are skipped without error.
                if (core == null || !core.Root || !core.Root.activeInHierarchy ||
                    !core.TryGetCoreComponent<DamageReceiver>(out var damageReceiver) ||
                    damageReceiver == null)
                    continue;

                var damage = new Utilities.Interfaces.DamageData(
                    "ConsoleCode", null, core,
                    DamageType.True, 9999999f, 0f, 0f, 0f, null, 0f, 0f, false, false);
                damageReceiver.Damage(damage);
            }
            // The buffer is cleared again, so it does not keep references to killed cores between
            // frames.
            killEnemyBuffer.Clear();
        }

        static void CollectEntityCores(
            Dictionary<EntityType, HashSet<Core>> group, EntityType type, List<Core> buffer)
        {
            // A missing group or type entry adds nothing.
            if (group == null || !group.TryGetValue(type, out var cores) || cores == null)
                return;

            foreach (var core in cores)
                buffer.Add(core);
        }

        [Command("pob-enter-blueprint-endless", MonoTargetType.Single, Description = "进入蓝图无尽模式")]
        private static async UniTaskVoid EnterBlueprintEndless(bool forceNew = false)
        {
            // The cycle tracker is reset before entering, so the new endless run starts counting
            // from the beginning.
            EndlessCycleTracker.Reset();
            if (!await DifficultyPanel.TryStartBlueprintEndless(null, forceNew, null, null))
                Debug.LogWarning("[BlueprintEndless] Failed to enter blueprint endless mode.");
        }

        [Command("pob-spawn-entity", MonoTargetType.Single, Description = "在玩家位置生成实体")]
        private static async UniTaskVoid SpawnEntity([EntityName] string id, EntityType entityType = EntityType.Enemy)
        {
            // The entity spawns at the player's position and is then given the requested entity
            // type with the player's transform.
            var transform = PersistentSingleton<Player>.Instance.transform;
            var entity = await EntityUtility.SpawnFromEntityNameAsync(id, transform.position);
            entity.SetEntityType(entityType, transform, true);
        }

        /// <summary>
        /// One room's result in a run: outcome label, closest distance to the exit, active variants
        /// and two sampler figures used by the graduation rules.
        /// </summary>
        private readonly struct RoomGateSample
        {
            /// <summary>
            /// Room name as passed to the harness, used to match rooms across runs.
            /// </summary>
            public readonly string Room;
            public readonly string Outcome;
            /// <summary>
            /// Closest distance to the exit during the room; NaN when the room never loaded.
            /// </summary>
            public readonly float MinDist;
            public readonly string Variants;
            /// <summary>
            /// Longest stretch, in seconds, of standing still without attacking; the graduation
            /// gate fails a run at 3 seconds or more.
            /// </summary>
            public readonly float StationaryNonOffensiveSecondsPeak;
            /// <summary>
            /// Number of times the autopilot entered suppression, required to be above zero for
            /// RoomFight1_009.
            /// </summary>
            public readonly int WatchdogSuppressTransitions;
            public RoomGateSample(string room, string outcome, float minDist, string variants,
                                  float stationaryNonOffensiveSecondsPeak, int watchdogSuppressTransitions)
            {
                Room = room;
                Outcome = outcome;
                MinDist = minDist;
                Variants = variants;
                StationaryNonOffensiveSecondsPeak = stationaryNonOffensiveSecondsPeak;
                WatchdogSuppressTransitions = watchdogSuppressTransitions;
            }
        }

        /// <summary>
        /// Result of a whole run. Completed is false whenever the player did not return to BaseShip
        /// or the report could not be written.
        /// </summary>
        readonly struct SweepRunResult
        {
            public readonly bool Completed;
            public readonly int Reached;
            public readonly int Total;
            public readonly List<RoomGateSample> Rooms;

            public SweepRunResult(bool completed, int reached, int total, List<RoomGateSample> rooms)
            {
                Completed = completed;
                Reached = reached;
                Total = total;
                Rooms = rooms;
            }

            /// <summary>
            /// Each access builds a new value with its own empty room list, so callers can iterate
            /// Rooms safely.
            /// </summary>
            public static SweepRunResult Failed => new SweepRunResult(false, 0, 0, new List<RoomGateSample>());
        }
        /// <summary>单房失败结果的精简记录。</summary>
        readonly struct RoomFailure
        {
            /// <summary>
            /// Minimal failure record used for exemption matching and for the lists of failed room
            /// names.
            /// </summary>
            public readonly string Room;
            public readonly string Outcome;
            public readonly float MinDist;

            public RoomFailure(string room, string outcome, float minDist)
            {
                Room = room;
                Outcome = outcome;
                MinDist = minDist;
            }
        }

        /// <summary>
        /// 描述单个房间的"已知硬边"豁免：只有相同房间、相同结果种类且最近距离不超过 tripwire 时才被豁免。
        /// </summary>
        readonly struct RoomExemption
        {
            /// <summary>
            /// Room this exemption applies to, matched by exact string.
            /// </summary>
            public readonly string Room;
            /// <summary>
            /// The only failure label this exemption allows.
            /// </summary>
            public readonly string AllowedOutcome;
            /// <summary>
            /// Largest closest-distance value still exempt; a room that stalls farther from the
            /// exit fails.
            /// </summary>
            public readonly float MinDistTripwire;
            public readonly string RootCause;
            public readonly string Owner;
            public readonly string FollowUp;
            public readonly string ApprovedBy;

            public RoomExemption(string room, string allowedOutcome, float minDistTripwire, string rootCause,
                string owner, string followUp, string approvedBy)
            {
                Room = room;
                AllowedOutcome = allowedOutcome;
                MinDistTripwire = minDistTripwire;
                RootCause = rootCause;
                Owner = owner;
                FollowUp = followUp;
                ApprovedBy = approvedBy;
            }
        }

        /// <summary>逐帧采样 autopilot 控制器状态，汇总抑制/切目标/蓄力/冲刺/静止等诊断数据。</summary>
        private struct RoomDiagnosticSampler
        {
            /// <summary>
            /// Previous position and a flag for it, used to compute speed between samples.
            /// </summary>
            private Vector2 lastPos;
            private bool hasLastPos;
            /// <summary>
            /// Previous frame's values, used to count state changes rather than frames.
            /// </summary>
            private bool wasSuppressed;
            private int lastTargetId;
            private bool wasHoldingCharge;
            private bool wasActuallyDashing;
            /// <summary>
            /// Stays false until the first sample, so initial values do not count as a change.
            /// </summary>
            private bool hasSampledOnce;
            /// <summary>
            /// Running stationary time, reset whenever the player moves or attacks.
            /// </summary>
            private float stationaryNonOffensiveSecondsCurrent;
            /// <summary>
            /// Next elapsed time at which a target-HP entry may be added, limiting the curve to one
            /// entry per second.
            /// </summary>
            private float hpCurveNextSampleAt;
            /// <summary>
            /// Lists start null because a struct cannot set fields without a constructor; Sample
            /// creates them on first use.
            /// </summary>
            private List<string> hpCurve;
            private float playerHpCurveNextSampleAt;
            private List<string> playerHpCurve;

            /// <summary>
            /// Counted on the frame suppression switches from off to on, not for every suppressed
            /// frame.
            /// </summary>
            public int SuppressTransitions { get; private set; }
            public int TargetSwitches { get; private set; }
            /// <summary>
            /// Highest watchdog no-progress frame count seen.
            /// </summary>
            public int NoProgressFramesPeak { get; private set; }
            public int TotalSamples { get; private set; }
            public int WeaponChargingSamples { get; private set; }
            public int InputIntentChargingSamples { get; private set; }
            public int LocalCombatSamples { get; private set; }
            public int IntentReleaseCount { get; private set; }
            public int DashRequestSamples { get; private set; }
            public int ActualDashSamples { get; private set; }
            public int ActualDashStarts { get; private set; }
            /// <summary>
            /// Highest value the running stationary time reached.
            /// </summary>
            public float StationaryNonOffensiveSecondsPeak { get; private set; }

            public void Sample(
                IPlayerAutoPilotController controller, Vector2 playerPos,
                float playerHealth, float playerMaxHealth, float elapsedSeconds)
            {
                // Lazy creation lets a default-constructed sampler work without setup.
                if (hpCurve == null) hpCurve = new List<string>();
                if (playerHpCurve == null) playerHpCurve = new List<string>();

                TotalSamples++;
                bool suppressed = controller.IsAnySuppressionActive;
                // The first sample only records the state, so a room that starts suppressed does
                // not count as a transition.
                if (hasSampledOnce && suppressed && !wasSuppressed)
                    SuppressTransitions++;
                wasSuppressed = suppressed;

                int targetId = controller.CurrentTargetInstanceId;
                // A switch needs a non-zero target different from the last one; going to no target
                // (0) is not counted.
                if (hasSampledOnce && targetId != 0 && targetId != lastTargetId)
                    TargetSwitches++;
                lastTargetId = targetId;

                int noProgressFrames = controller.AttackWatchdogNoProgressFrames;
                if (noProgressFrames > NoProgressFramesPeak)
                    NoProgressFramesPeak = noProgressFrames;

                if (controller.IsWeaponActuallyCharging) WeaponChargingSamples++;
                if (controller.IsInputIntentCharging) InputIntentChargingSamples++;
                if (controller.IsInLocalCombatMode) LocalCombatSamples++;
                if (controller.IsDashRequestedThisFrame) DashRequestSamples++;

                bool dashing = controller.IsActuallyDashing;
                if (dashing) ActualDashSamples++;
                if (hasSampledOnce && dashing && !wasActuallyDashing)
                    ActualDashStarts++;
                wasActuallyDashing = dashing;

                bool holdingCharge = controller.IsInputIntentHoldingCharge;
                if (hasSampledOnce && !holdingCharge && wasHoldingCharge)
                    IntentReleaseCount++;
                wasHoldingCharge = holdingCharge;

                float dt = Time.unscaledDeltaTime;
                // Speed is distance over unscaled frame time; the first frame, or a zero delta,
                // gives speed 0.
                float speed = hasLastPos && dt > 0f ? Vector2.Distance(playerPos, lastPos) / dt : 0f;
                // Below 0.1 units per second with no offensive action counts as stationary; either
                // condition failing resets the running time.
                if (hasLastPos && speed < 0.1f && !controller.HasOffensiveActionThisFrame)
                {
                    stationaryNonOffensiveSecondsCurrent += dt;
                    if (stationaryNonOffensiveSecondsCurrent > StationaryNonOffensiveSecondsPeak)
                        StationaryNonOffensiveSecondsPeak = stationaryNonOffensiveSecondsCurrent;
                }
                else
                {
                    stationaryNonOffensiveSecondsCurrent = 0f;
                }
                lastPos = playerPos;
                hasLastPos = true;

                // Target HP is recorded only while a target is held; player HP is recorded every
                // second regardless.
                if (targetId != 0 && elapsedSeconds >= hpCurveNextSampleAt)
                {
                    hpCurve.Add($"{elapsedSeconds:F0}s:id={targetId},hp={controller.CurrentTargetHealth:F0}/{controller.CurrentTargetMaxHealth:F0}");
                    hpCurveNextSampleAt = elapsedSeconds + 1f;
                }
                if (elapsedSeconds >= playerHpCurveNextSampleAt)
                {
                    playerHpCurve.Add($"{elapsedSeconds:F0}s:hp={playerHealth:F0}/{playerMaxHealth:F0}");
                    playerHpCurveNextSampleAt = elapsedSeconds + 1f;
                }
                hasSampledOnce = true;
            }

            public string BuildSummary()
            {
                // Ratios fall back to 0 when there are no samples, avoiding a divide by zero; the
                // P0 format prints them as whole percentages.
                float weaponChargingRatio = TotalSamples > 0 ? (float)WeaponChargingSamples / TotalSamples : 0f;
                float intentChargingRatio = TotalSamples > 0 ? (float)InputIntentChargingSamples / TotalSamples : 0f;
                var hpCurveText = hpCurve != null && hpCurve.Count > 0 ? string.Join(" ", hpCurve) : "none";
                var playerHpCurveText = playerHpCurve != null && playerHpCurve.Count > 0 ? string.Join(" ", playerHpCurve) : "none";
                return $"watchdogSuppressTransitions={SuppressTransitions} targetSwitches={TargetSwitches} " +
                       $"noProgressFramesPeak={NoProgressFramesPeak} weaponChargingRatio={weaponChargingRatio:P0} " +
                       $"intentChargingRatio={intentChargingRatio:P0} intentReleaseCount={IntentReleaseCount} " +
                       $"dashRequestSamples={DashRequestSamples} actualDashSamples={ActualDashSamples} actualDashStarts={ActualDashStarts} " +
                       $"localCombatSamples={LocalCombatSamples}/{TotalSamples} " +
                       $"stationaryNonOffensiveSecondsPeak={StationaryNonOffensiveSecondsPeak:F1}\n" +
                       "  hpCurve=[" + hpCurveText + "]\n  playerHpCurve=[" + playerHpCurveText + "]";
            }
        }

        /// <summary>
        /// Known-hard exemptions checked by IsExempt: NavExemptions for navigation tests,
        /// SweepExemptions for sweeps and the strict gate.
        /// </summary>
        static readonly List<RoomExemption> NavExemptions = new List<RoomExemption>();
        static readonly List<RoomExemption> SweepExemptions = new List<RoomExemption>();

        /// <summary>
        /// Seeds for the graduation suite; the first is used twice for navigation and once more for
        /// the informational sweep.
        /// </summary>
        static readonly int[] GraduationGateSeeds = { 101, 202, 303};
        /// <summary>
        /// Shared scratch list for KillAllEnemies, reused every frame to avoid allocating.
        /// </summary>
        static readonly List<Core> killEnemyBuffer = new List<Core>();

        /// <summary>
        /// Set by the death handler or by EvaluateRoom when the player is lost, and reset before
        /// each room; it decides the DIED outcome.
        /// </summary>
        static bool _playerDiedThisRoom;
    }
}
