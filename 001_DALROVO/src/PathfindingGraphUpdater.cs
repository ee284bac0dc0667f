/*
 * Builds two platform navigation graphs for the current room: a shared graph, and a player graph
 * derived from it that gets extra jump abilities. A room-init event from POBSceneManager starts a
 * coroutine that waits for physics to settle, builds both graphs in one frame and retries once on
 * failure. PrepareRaidRoomAsync builds them across frames instead, with up to two attempts, a
 * cancellation token and a caller-supplied isCurrent check. The shared generator's scan area and
 * settings are fixed first and copied onto the player generator. Jump physics is then derived from
 * player data for each profile before jump links are generated and the build is committed to its
 * pathfinder. _entryGeneration and _preparedRoom tie the two entry paths together, so a room
 * already prepared asynchronously is not rebuilt when its init event arrives.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.CompilerServices;
using UnityEngine;
using TelnoLio.Pathfinding2D;
using DALROVO.PlatformNavigation;
using Debug = UnityEngine.Debug;

namespace DALROVO
{
    /// <summary>
    /// Lives on the GameObject that holds the shared navigation components and owns a child
    /// GameObject named "PlayerPlatformNavigation" for the player set.
    /// </summary>
    public class PathfindingGraphUpdater : MonoBehaviour
    {
        /// <summary>
        /// Static, so every instance shares it; AdaptScanAreaToRoom clears it before each fill so
        /// colliders from an earlier room never leak into the bounds.
        /// </summary>
        private static readonly List<Collider2D> _colliderBuffer = new List<Collider2D>();
        /// <summary>
        /// Chooses how jump physics and links are tuned: Shared uses a single smart jump with no
        /// air jumps, Player adds air jumps, midair steering, wall traversal and step-up links.
        /// </summary>
        private enum NavigationActorProfile
        {
            Shared,
            Player
        }

        /// <summary>
        /// 是否已打印过“缺少跳跃链接计算器”的警告，避免重复
        /// </summary>
        private bool hasWarnedMissingJumpLinkCalculator = false;

        /// <summary>
        /// 当前正在运行的平台图生成协程
        /// </summary>
        private Coroutine _activeCoroutine;
        /// <summary>
        /// Token owner of the PrepareRaidRoomAsync call in progress; CancelActiveGeneration cancels
        /// it and the call's finally block clears it only while it is still the owner.
        /// </summary>
        private CancellationTokenSource _entryPreparation;
        /// <summary>
        /// Completed by the finally block of each PrepareRaidRoomAsync call, so a newer call can
        /// await the older one's cleanup before it starts building.
        /// </summary>
        private UniTaskCompletionSource _entryCompletion;
        /// <summary>
        /// Bumped by every CancelActiveGeneration; a PrepareRaidRoomAsync call that sees a
        /// different value after awaiting the previous call has been superseded and returns false.
        /// </summary>
        private int _entryGeneration;
        /// <summary>
        /// Set only after a successful PrepareRaidRoomAsync; HandleRoomInit skips regeneration
        /// while it equals POBSceneManager.CurrentRoom.
        /// </summary>
        private Room _preparedRoom;
        
        // ========== 序列化字段 ==========
        
        [Tooltip("物理同步后额外等待的帧数，确保所有碰撞体就位")]
        [SerializeField]
        private int scanDelayFrames = 2;
        
        [Tooltip("在控制台输出每次扫描耗时")]
        [SerializeField]
        private bool logScanTime = false;
        
        // ========== 组件引用 ==========
        [SerializeField]
        private PlatformGraphGenerator platformGraphGenerator;
        /// <summary>
        /// These serialized references are replaced by whatever
        /// PlatformNavigationBootstrap.EnsureOn returns each time InitializeGraphComponents runs.
        /// </summary>
        [SerializeField]
        private JumpLinkCalculator jumpLinkCalculator;
        [SerializeField]
        private Platform2DPathfinder platform2DPathfinder;

        /// <summary>
        /// The player set lives on the child host and is rebuilt from the shared graph and a copy
        /// of its configuration.
        /// </summary>
        private PlatformGraphGenerator playerPlatformGraphGenerator;
        private JumpLinkCalculator playerJumpLinkCalculator;
        private Platform2DPathfinder playerPlatform2DPathfinder;
        private PlatformNavigationService platformNavigationService;
        private PlatformNavigationService playerPlatformNavigationService;
        
        /// <summary>
        /// Milliseconds: wall time of the whole pass on the synchronous path, or the sum of
        /// measured build steps on the incremental path, which leaves out the awaited frames.
        /// </summary>
        private float lastGenerateTime;
        /// <summary>
        /// Longest single incremental build step in milliseconds; only the incremental path updates
        /// it, through RecordBuildStep.
        /// </summary>
        private float lastMaximumBuildStepTime;
        /// <summary>
        /// Counts generation passes, including each incremental attempt and each retry, whether
        /// they succeed or not.
        /// </summary>
        private int generateCount;
        
        // ========== 生命周期 ==========
        
        private void OnEnable()
        {
            // Each room init can start a build, and leaving a room cancels any build still
            // pending.
            POBSceneManager.OnInitRoom += HandleRoomInit;
            POBSceneManager.OnExitRoom += CancelActiveGeneration;
        }
        
        private void OnDisable()
        {
            POBSceneManager.OnInitRoom -= HandleRoomInit;
            POBSceneManager.OnExitRoom -= CancelActiveGeneration;
            // Cancels after unsubscribing, so no new event can restart a build while the component
            // is disabled.
            CancelActiveGeneration();
        }

        private void HandleRoomInit()
        {
            // Skips rebuilding when PrepareRaidRoomAsync has already produced graphs for this
            // exact room.
            if (_preparedRoom && _preparedRoom == POBSceneManager.CurrentRoom)
            {
                return;
            }
            // Stops any earlier coroutine or async preparation first, so only one build targets
            // the room.
            CancelActiveGeneration();
            _activeCoroutine = StartCoroutine(GenerateAfterDelay());
        }

        private void CancelActiveGeneration()
        {
            // Invalidates any PrepareRaidRoomAsync call that is still waiting, and clears
            // _preparedRoom so the next room init builds again.
            _entryGeneration++;
            _preparedRoom = null;
            _entryPreparation?.Cancel();
            // Drops paths computed on graphs that are about to be replaced; the services are null
            // before the first initialization.
            platformNavigationService?.ClearPath();
            playerPlatformNavigationService?.ClearPath();
            if (_activeCoroutine == null)
            {
                return;
            }
            StopCoroutine(_activeCoroutine);
            _activeCoroutine = null;
        }

        // ========== 延迟生成 ==========

        /// <summary>
        /// 延迟等待物理系统完成同步后再扫描（等待 scanDelayFrames 帧）
        /// </summary>
        private IEnumerator GenerateAfterDelay()
        {
            var runningCoroutine = _activeCoroutine;
            // 等待 FixedUpdate 确保物理变换已同步
            yield return new WaitForFixedUpdate();

            // 额外等待配置的帧数
            for (int i = 0; i < scanDelayFrames; i++)
            {
                yield return null;
            }

            GeneratePlatformGraph();
            // Clears the handle only when it still equals the value captured at start; a retry
            // coroutine started by GeneratePlatformGraph stays recorded.
            _activeCoroutine = _activeCoroutine == runningCoroutine ? null : _activeCoroutine;
        }

        // ========== 核心逻辑 ==========

        private void GeneratePlatformGraph()
        {
            // Re-resolves the components and scan area every time, so ManualGenerate also picks up
            // room changes.
            InitializeGraphComponents(POBSceneManager.CurrentRoom);

            float startTime = Time.realtimeSinceStartup;
            bool success;
            bool playerSuccess;
            using (PlatformNavigationDiagnostics.Measure())
            {
                // The player graph is built from the shared one, so it is attempted only when the
                // shared build succeeded.
                success = GenerateNavigationGraph(platformGraphGenerator, jumpLinkCalculator, NavigationActorProfile.Shared, false);
                playerSuccess = success && GenerateNavigationGraph(
                    playerPlatformGraphGenerator,
                    playerJumpLinkCalculator,
                    NavigationActorProfile.Player,
                    false,
                    platformGraphGenerator);
            }
            lastGenerateTime = (Time.realtimeSinceStartup - startTime) * 1000f;
            generateCount++;
            // An empty shared graph also counts as a failure, since pathfinding has no nodes to
            // use.
            if (!success || !playerSuccess || platformGraphGenerator.Nodes.Count == 0)
            {
                Debug.LogWarning(
                    $"[PathfindingGraphUpdater] 平台图未就绪，将重试一次。" +
                    $"ScanCenter={platformGraphGenerator.Config.ScanCenter}, " +
                    $"ScanSize={platformGraphGenerator.Config.ScanSize}"
                );
                // One retry only; RetryGenerate logs an error instead of scheduling another
                // attempt.
                _activeCoroutine = StartCoroutine(RetryGenerate());
            }
        }

        private void InitializeGraphComponents(Room room)
        {
            // The shared set lives on this GameObject, and EnsureOn supplies the generator,
            // jump-link calculator and pathfinder.
            var components = PlatformNavigationBootstrap.EnsureOn(gameObject);
            platformGraphGenerator = components.GraphGenerator;
            jumpLinkCalculator = components.JumpLinkCalculator;
            platform2DPathfinder = components.Pathfinder;
            // Fills default layer masks only while GroundLayer is still empty, so masks already
            // set on the config are kept.
            ConfigureDefaultGraphLayers(platformGraphGenerator.Config);

            var playerComponents = EnsurePlayerNavigationComponents();
            playerPlatformGraphGenerator = playerComponents.GraphGenerator;
            playerJumpLinkCalculator = playerComponents.JumpLinkCalculator;
            playerPlatform2DPathfinder = playerComponents.Pathfinder;

            // Each service is bound to its own generator and pathfinder, one on this GameObject
            // and one on the player host.
            platformNavigationService = PlatformNavigationService.EnsureOn(gameObject);
            platformNavigationService.Bind(
                components.GraphGenerator,
                components.Pathfinder);
            playerPlatformNavigationService = PlatformNavigationService.EnsureOn(
                playerPlatformGraphGenerator.gameObject);
            playerPlatformNavigationService.Bind(
                playerPlatformGraphGenerator,
                playerPlatform2DPathfinder);
            // Registers both pathfinders with the backend registry, then clears any path left from
            // an earlier graph.
            PlatformNavigationBackendRegistry.Configure(platform2DPathfinder);
            PlatformNavigationBackendRegistry.Configure(playerPlatform2DPathfinder);
            platformNavigationService.ClearPath();
            playerPlatformNavigationService.ClearPath();

            // Order matters: the shared scan area must be fitted to the room before it is copied,
            // and the player layer edit must follow the copy, because the copy overwrites
            // ObstacleLayer.
            AdaptScanAreaToRoom(platformGraphGenerator, room);
            CopyGraphConfig(platformGraphGenerator.Config, playerPlatformGraphGenerator.Config);
            ConfigurePlayerGraphLayers(playerPlatformGraphGenerator.Config);
            // Player jump settings start as a copy of the shared ones; ApplyJumpPhysics later
            // overrides the fields that differ per profile.
            CopyJumpLinkConfig(jumpLinkCalculator.Config, playerJumpLinkCalculator.Config);
        }

        public async UniTask<bool> PrepareRaidRoomAsync(Room room, Func<bool> isCurrent)
        {
            // The previous call's completion is captured before cancelling so this call can wait
            // for its cleanup to finish.
            var previous = _entryCompletion;
            CancelActiveGeneration();
            // Taken after this call's own cancel; any later cancel or newer call changes it.
            int generation = _entryGeneration;
            if (previous != null)
            {
                await previous.Task;
            }
            // Returns false when superseded while waiting, when the room is gone, when this
            // component is inactive, or when the caller says the room is no longer current.
            if (generation != _entryGeneration || !room || !isActiveAndEnabled || !isCurrent())
            {
                return false;
            }

            var owner = new CancellationTokenSource();
            var completion = new UniTaskCompletionSource();
            _entryPreparation = owner;
            _entryCompletion = completion;
            var token = owner.Token;
            try
            {
                // Two attempts; the second passes isRetry to diagnostics and reinitializes
                // everything, including the scan area, before rebuilding.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    await UniTask.Yield(PlayerLoopTiming.LastFixedUpdate, token);
                    // Waits at least one frame even when scanDelayFrames is zero or negative,
                    // after the last fixed update, so colliders have synced.
                    for (int frame = 0; frame < Math.Max(1, scanDelayFrames); frame++)
                    {
                        await UniTask.NextFrame(token);
                    }
                    // Checked again after the wait, because the room may have changed during the
                    // delay.
                    if (!room || !isActiveAndEnabled || !isCurrent())
                    {
                        return false;
                    }

                    InitializeGraphComponents(room);
                    // Both timers restart so they describe only this attempt's steps.
                    lastGenerateTime = 0f;
                    lastMaximumBuildStepTime = 0f;
                    bool sharedReady = await GenerateNavigationGraphIncrementally(
                        platformGraphGenerator,
                        jumpLinkCalculator,
                        NavigationActorProfile.Shared,
                        attempt > 0,
                        token,
                        isCurrent);
                    bool playerReady = sharedReady && await GenerateNavigationGraphIncrementally(
                        playerPlatformGraphGenerator,
                        playerJumpLinkCalculator,
                        NavigationActorProfile.Player,
                        attempt > 0,
                        token,
                        isCurrent,
                        platformGraphGenerator);
                    // Cancellation is checked before the result is judged, so a cancel during the
                    // last step makes the call return false through the catch below.
                    generateCount++;
                    token.ThrowIfCancellationRequested();
                    if (!isCurrent())
                    {
                        return false;
                    }
                    // Success needs both graphs and at least one shared node; otherwise the loop
                    // tries again, then returns false.
                    if (sharedReady && playerReady && platformGraphGenerator.Nodes.Count > 0)
                    {
                        _preparedRoom = room;
                        return true;
                    }
                }
                return false;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception exception)
            {
                Debug.LogError($"[PathfindingGraphUpdater] Raid entry navigation preparation failed: {exception}");
                return false;
            }
            finally
            {
                // A newer call may already own these fields; clearing them only while this call
                // still owns them keeps that newer state intact.
                if (_entryPreparation == owner)
                {
                    _entryPreparation = null;
                    _entryCompletion = null;
                }
                owner.Dispose();
                // Always completes, so a later call awaiting this one never hangs, even after an
                // exception.
                completion.TrySetResult();
            }
        }

        private async UniTask<bool> GenerateNavigationGraphIncrementally(
            PlatformGraphGenerator graph,
            JumpLinkCalculator calculator,
            NavigationActorProfile profile,
            bool isRetry,
            CancellationToken token,
            Func<bool> isCurrent,
            PlatformGraphGenerator baseGraphSource = null)
        {
            // Both objects are Unity objects, so the implicit bool also rejects destroyed
            // components.
            if (!graph || !calculator) return false;
            bool player = profile == NavigationActorProfile.Player;
            PlatformNavigationDiagnostics.RecordGraphAttempt(player, isRetry);
            var metric = player
                ? PlatformNavigationMetricKind.PlayerGraphBuild
                : PlatformNavigationMetricKind.SharedGraphBuild;
            // Everything between BeginBuild and CommitNavigationGraph is a pending build; the
            // finally block cancels one still in progress on any early exit.
            graph.BeginBuild();
            try
            {
                long stepStart = Stopwatch.GetTimestamp();
                float player_jump_max_horizontal;
                using (PlatformNavigationDiagnostics.Measure())
                using (PlatformNavigationDiagnostics.Measure(metric))
                {
                    // With a base graph, the player graph is derived from the shared graph's nodes
                    // instead of rescanning colliders.
                    if (baseGraphSource)
                    {
                        graph.GeneratePlatformGraphFromBase(baseGraphSource);
                    }
                    else
                    {
                        graph.GeneratePlatformGraph();
                    }
                    // Jump physics must be applied before links are generated, and the returned
                    // horizontal reach feeds the player step-up pass below.
                    player_jump_max_horizontal = ApplyJumpPhysics(calculator, profile);
                }
                RecordBuildStep(stepStart);
                // Link generation is split into slices; each MoveNext runs one timed slice, and a
                // frame is awaited between slices so the build does not stall one frame.
                using (var enumerator = calculator.GenerateJumpLinksIncrementally(16d))
                {
                    while (true)
                    {
                        // Checked before every slice, so a cancel or a room change stops the build
                        // within one slice.
                        token.ThrowIfCancellationRequested();
                        if (!isCurrent()) return false;
                        stepStart = Stopwatch.GetTimestamp();
                        bool next;
                        using (PlatformNavigationDiagnostics.Measure())
                        using (PlatformNavigationDiagnostics.Measure(metric))
                        {
                            next = enumerator.MoveNext();
                        }
                        RecordBuildStep(stepStart);
                        if (!next) break;
                        await UniTask.NextFrame(token);
                    }
                }
                token.ThrowIfCancellationRequested();
                if (!isCurrent()) return false;
                stepStart = Stopwatch.GetTimestamp();
                using (PlatformNavigationDiagnostics.Measure())
                using (PlatformNavigationDiagnostics.Measure(metric))
                {
                    // Only the player graph gets step-up links, which use the wall-jump height and
                    // the jump's horizontal reach.
                    if (player)
                    {
                        PlatformNavigationStepUpLinkPostProcessor.AddPlayerStepUpLinks(
                            graph,
                            calculator,
                            ResolvePlayerWallJumpHeight(calculator),
                            player_jump_max_horizontal);
                    }
                    CommitNavigationGraph(graph);
                }
                RecordBuildStep(stepStart);
                PlatformNavigationDiagnostics.RecordGraphCompleted(
                    player, graph.Nodes.Count, graph.Links.Count, false);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Rethrown unlogged so PrepareRaidRoomAsync treats the cancel as a plain false
                // result.
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure is recorded and logged, and false lets the caller retry or
                // give up.
                PlatformNavigationDiagnostics.RecordGraphFaulted(player);
                Debug.LogError($"[PathfindingGraphUpdater] {profile} incremental graph failed: {exception}");
                return false;
            }
            finally
            {
                if (graph && graph.IsBuildInProgress) graph.CancelBuild();
            }
        }

        private void RecordBuildStep(long startTimestamp)
        {
            // Converts Stopwatch ticks to milliseconds; for example, 50,000 ticks at a frequency
            // of 10,000,000 is 5 ms.
            float milliseconds = (float)((Stopwatch.GetTimestamp() - startTimestamp) *
                1000d / Stopwatch.Frequency);
            lastGenerateTime += milliseconds;
            lastMaximumBuildStepTime = Mathf.Max(lastMaximumBuildStepTime, milliseconds);
        }

        private IEnumerator RetryGenerate()
        {
            yield return new WaitForFixedUpdate();
            yield return null;
            yield return null;

            // No room is passed, so the scan area is fitted to POBSceneManager.CurrentRoom at
            // retry time.
            AdaptScanAreaToRoom(platformGraphGenerator);

            // Recreates the player components only if one reference is missing, and keeps them
            // otherwise.
            if (playerPlatformGraphGenerator == null || playerJumpLinkCalculator == null || playerPlatform2DPathfinder == null)
            {
                var playerComponents = EnsurePlayerNavigationComponents();
                playerPlatformGraphGenerator = playerComponents.GraphGenerator;
                playerJumpLinkCalculator = playerComponents.JumpLinkCalculator;
                playerPlatform2DPathfinder = playerComponents.Pathfinder;
            }

            // Config is copied again so the player graph follows the newly fitted scan area.
            CopyGraphConfig(platformGraphGenerator.Config, playerPlatformGraphGenerator.Config);
            ConfigurePlayerGraphLayers(playerPlatformGraphGenerator.Config);
            CopyJumpLinkConfig(jumpLinkCalculator.Config, playerJumpLinkCalculator.Config);
            bool success;
            bool playerSuccess;
            using (PlatformNavigationDiagnostics.Measure())
            {
                success = GenerateNavigationGraph(platformGraphGenerator, jumpLinkCalculator, NavigationActorProfile.Shared, true);
                playerSuccess = success && GenerateNavigationGraph(
                    playerPlatformGraphGenerator,
                    playerJumpLinkCalculator,
                    NavigationActorProfile.Player,
                    true,
                    platformGraphGenerator);
            }
            generateCount++;

            // After this failure nothing more is scheduled; pathfinding stays unusable until the
            // next room init or a manual call.
            if (!success || !playerSuccess || platformGraphGenerator.Nodes.Count == 0)
            {
                Debug.LogError(
                    "[PathfindingGraphUpdater] 重试后平台图仍未就绪，寻路将保持安全不可用状态。"
                );
            }

            // Clears the handle unconditionally, since this coroutine is the last step of the
            // coroutine path.
            _activeCoroutine = null;
        }

        private PlatformNavigationComponents EnsurePlayerNavigationComponents()
        {
            var host = GetOrCreatePlayerNavigationHost();
            return PlatformNavigationBootstrap.EnsureOn(host);
        }

        private GameObject GetOrCreatePlayerNavigationHost()
        {
            // Finds only a direct child with this name; repeated calls reuse it instead of
            // stacking new hosts.
            var existing = transform.Find("PlayerPlatformNavigation");
            if (existing != null)
            {
                return existing.gameObject;
            }

            var playerNavigationHost = new GameObject("PlayerPlatformNavigation");
            // worldPositionStays false keeps the new host's local transform at its default values
            // under this object.
            playerNavigationHost.transform.SetParent(transform, false);
            return playerNavigationHost;
        }

        private bool GenerateNavigationGraph(
            PlatformGraphGenerator graphGenerator,
            JumpLinkCalculator calculator,
            NavigationActorProfile actorProfile,
            bool isRetry,
            PlatformGraphGenerator baseGraphSource = null)
        {
            // Unlike the incremental path, a missing calculator is not a failure here; the graph
            // is committed without jump links.
            if (graphGenerator == null) return false;
            bool player = actorProfile == NavigationActorProfile.Player;
            PlatformNavigationDiagnostics.RecordGraphAttempt(player, isRetry);
            var metric = actorProfile == NavigationActorProfile.Player
                ? PlatformNavigationMetricKind.PlayerGraphBuild
                : PlatformNavigationMetricKind.SharedGraphBuild;
            // Paired with the catch below, which cancels a build left in progress when generation
            // throws.
            graphGenerator.BeginBuild();
            try
            {
                using (PlatformNavigationDiagnostics.Measure(metric))
                {
                    if (baseGraphSource != null)
                    {
                        graphGenerator.GeneratePlatformGraphFromBase(baseGraphSource);
                    }
                    else
                    {
                        graphGenerator.GeneratePlatformGraph();
                    }

                    if (calculator != null)
                    {
                        // Jump limits are set from player data before links are generated, since
                        // GenerateJumpLinks reads them from the calculator config.
                        var player_jump_max_horizontal = ApplyJumpPhysics(calculator, actorProfile);
                        calculator.GenerateJumpLinks();
                        if (actorProfile == NavigationActorProfile.Player)
                        {
                            PlatformNavigationStepUpLinkPostProcessor.AddPlayerStepUpLinks(
                                graphGenerator,
                                calculator,
                                ResolvePlayerWallJumpHeight(calculator),
                                player_jump_max_horizontal);
                        }
                        // Committing also has the pathfinder on the same GameObject rebuild its
                        // search backend for the new graph.
                        CommitNavigationGraph(graphGenerator);
                        PlatformNavigationDiagnostics.RecordGraphCompleted(
                            player, graphGenerator.Nodes.Count, graphGenerator.Links.Count, false);
                        return true;
                    }

                    if (!hasWarnedMissingJumpLinkCalculator)
                    {
                        hasWarnedMissingJumpLinkCalculator = true;
                    }

                    // 平台图本身可用；缺少计算器只影响跳跃边，防止错误地永久禁用寻路。
                    CommitNavigationGraph(graphGenerator);
                    PlatformNavigationDiagnostics.RecordGraphCompleted(
                        player, graphGenerator.Nodes.Count, graphGenerator.Links.Count, true);
                    return true;
                }
            }
            catch (Exception exception)
            {
                if (graphGenerator.IsBuildInProgress)
                {
                    graphGenerator.CancelBuild();
                }
                PlatformNavigationDiagnostics.RecordGraphFaulted(player);
                Debug.LogError($"[PathfindingGraphUpdater] {(player ? "Player" : "Shared")} 平台图生成失败: {exception}");
                return false;
            }
        }

        private static void CommitNavigationGraph(PlatformGraphGenerator graphGenerator)
        {
            graphGenerator.CommitBuild();
            // The pathfinder is looked up on the generator's own GameObject, which matches how
            // EnsureOn places the components.
            graphGenerator.GetComponent<Platform2DPathfinder>()?.PrepareSearchBackend();
        }

        /// <summary>
        /// Derives jump limits from player data; for example, JumpVelocity 10, gravity 9.81 times
        /// InitialGravity 2 equals 19.62, so one jump rises 100/39.24, about 2.55, and
        /// AmountOfJumps 2 lifts the player total to about 5.10.
        /// </summary>
        private static float ApplyJumpPhysics(JumpLinkCalculator calculator, NavigationActorProfile actorProfile)
        {
            if (calculator == null)
            {
                return 0f;
            }

            var runtimePhysics = ConfigInitSingleton<POBAssetsData>.Current?.PlayerData;
            var coreConfig = ConfigInitSingleton<CoreSystem.CoreCompConfig>.Current;
            // Without player data or core config the calculator keeps its current settings and no
            // reach is reported.
            if (runtimePhysics == null || coreConfig == null)
            {
                return 0f;
            }

            var initialJumpSpeed = Mathf.Max(0f, runtimePhysics.JumpVelocity);
            var jumpMaxHorizontal = Mathf.Max(0f, runtimePhysics.MoveVelocity);
            // The 0.01 floor keeps gravity positive unless Physics2D gravity itself is zero, which
            // falls back to the configured height.
            var gravityScale = Mathf.Max(0.01f, coreConfig.InitialGravity);
            var actualGravity = Mathf.Abs(Physics2D.gravity.y) * gravityScale;
            var singleJumpHeight = actualGravity > 0f
                ? (initialJumpSpeed * initialJumpSpeed) / (2f * actualGravity)
                : calculator.Config.MaxJumpHeight;
            var extraJumpCount = Mathf.Max(0, runtimePhysics.AmountOfJumps - 1);
            var airJumpSpeed = initialJumpSpeed;

            float playerMaxJumpHeight = actorProfile == NavigationActorProfile.Player
                ? singleJumpHeight + extraJumpCount * (actualGravity > 0f
                    ? airJumpSpeed * airJumpSpeed / (2f * actualGravity)
                    : 0f)
                : singleJumpHeight;
            // Time up and back down for one jump; with speed 10 and gravity 19.62 it is about 1.02
            // s, so MoveVelocity 8 gives about 8.15 units of reach.
            float airTimeSeconds = actualGravity > 0f
                ? (2f * initialJumpSpeed) / actualGravity
                : 0f;
            var maxHorizontalTravel = jumpMaxHorizontal * airTimeSeconds;

            calculator.Config.MaxJumpVelocity = initialJumpSpeed;
            calculator.Config.GravityScale = gravityScale;
            // Min means the existing config can only lower the limit, so repeated calls on the
            // same config never raise it back.
            calculator.Config.MaxJumpHeight = Mathf.Min(
                calculator.Config.MaxJumpHeight,
                playerMaxJumpHeight
            );
            // A zero reach, from zero speed or zero gravity, keeps the configured horizontal
            // distance rather than setting it to zero.
            if (maxHorizontalTravel > 0f)
            {
                calculator.Config.MaxHorizontalDistance = Mathf.Min(
                    calculator.Config.MaxHorizontalDistance,
                    maxHorizontalTravel
                );
            }
            if (actorProfile == NavigationActorProfile.Player)
            {
                // A fall may exceed one generation-owner height when the floors
                // between landings are close together. Use the scan volume as
                // the non-arbitrary ceiling for that multi-segment edge budget.
                calculator.Config.MaxFallHeight = Mathf.Max(
                    calculator.Config.MaxFallHeight,
                    ResolveGraphFallHeight(calculator));
            }
            calculator.Config.AirJumpCount = actorProfile == NavigationActorProfile.Player
                ? extraJumpCount
                : 0;
            calculator.Config.AirJumpVelocity = actorProfile == NavigationActorProfile.Player
                ? airJumpSpeed
                : 0f;
            // Shared actors get one smart jump with no air jumps or steering, and wall traversal
            // needs both a wall-jump speed and a vertical component in its angle.
            calculator.Config.UseSingleSmartJump = actorProfile == NavigationActorProfile.Shared;
            calculator.Config.SupportsMidairHorizontalSteering =
                actorProfile == NavigationActorProfile.Player;
            calculator.Config.EnableWallTraversal = actorProfile == NavigationActorProfile.Player &&
                runtimePhysics.WallJumpVelocity > 0f &&
                Mathf.Abs(runtimePhysics.WallJumpAngle.y) > 0.01f;
            // Copies move speed into an optional config field if the calculator's config type has
            // one.
            ApplyOptionalMaxAirHorizontalSpeed(calculator, jumpMaxHorizontal);

            // Only the player profile returns its reach, which the step-up link pass uses.
            return actorProfile == NavigationActorProfile.Player
                ? maxHorizontalTravel
                : 0f;
        }

        private static float ResolvePlayerWallJumpHeight(JumpLinkCalculator calculator)
        {
            var runtimePhysics = ConfigInitSingleton<POBAssetsData>.Current?.PlayerData;
            var coreConfig = ConfigInitSingleton<CoreSystem.CoreCompConfig>.Current;
            if (calculator == null || runtimePhysics == null || coreConfig == null)
            {
                return 0f;
            }

            // Same gravity as in ApplyJumpPhysics; only the vertical part of the wall-jump
            // direction lifts the player.
            var actualGravity = Mathf.Abs(Physics2D.gravity.y) * Mathf.Max(0.01f, coreConfig.InitialGravity);
            if (actualGravity <= 0f || runtimePhysics.WallJumpVelocity <= 0f)
            {
                return 0f;
            }

            var normalizedDirection = runtimePhysics.WallJumpAngle.normalized;
            var verticalSpeed = runtimePhysics.WallJumpVelocity * Mathf.Abs(normalizedDirection.y);
            // Height is v²/2g; for example, WallJumpVelocity 12 at angle (1,1) gives a vertical
            // speed of about 8.49, so about 72/39.24, roughly 1.83.
            return verticalSpeed * verticalSpeed / (2f * actualGravity);
        }

        private static float ResolveGraphFallHeight(JumpLinkCalculator calculator)
        {
            // Uses the generator on the calculator's own GameObject, and returns its scan height,
            // or 0 when there is none.
            PlatformGraphGenerator graph = calculator != null
                ? calculator.GetComponent<PlatformGraphGenerator>()
                : null;
            return graph != null ? graph.Config.ScanSize.y : 0f;
        }

        private static void ApplyOptionalMaxAirHorizontalSpeed(
            JumpLinkCalculator calculator,
            float maxHorizontalSpeed)
        {
            // Found through reflection, so it works with config types that may or may not declare
            // this field; anything other than a float field is left untouched.
            var field = calculator.Config.GetType().GetField(
                "MaxAirHorizontalSpeed",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && field.FieldType == typeof(float))
            {
                field.SetValue(calculator.Config, maxHorizontalSpeed);
            }
        }

        private static void CopyGraphConfig(PlatformGraphConfig source, PlatformGraphConfig target)
        {
            if (source == null || target == null)
            {
                return;
            }

            // Copies scan area, node layout, layer masks and character size, so both graphs see
            // the same geometry.
            target.ScanCenter = source.ScanCenter;
            target.ScanSize = source.ScanSize;
            target.NodeSpacing = source.NodeSpacing;
            target.EdgeInset = source.EdgeInset;
            target.MinPlatformWidth = source.MinPlatformWidth;
            target.UseDenseNodes = source.UseDenseNodes;
            target.DenseNodeSpacing = source.DenseNodeSpacing;
            target.SpatialGridCellSize = source.SpatialGridCellSize;
            target.GroundLayer = source.GroundLayer;
            target.OneWayPlatformLayer = source.OneWayPlatformLayer;
            target.ObstacleLayer = source.ObstacleLayer;
            target.CharacterRadius = source.CharacterRadius;
            target.CharacterHeight = source.CharacterHeight;
        }

        private static void ConfigurePlayerGraphLayers(PlatformGraphConfig config)
        {
            if (config == null)
            {
                return;
            }

            // A missing AirPlatform layer leaves the mask as it is.
            int airLayer = LayerMask.NameToLayer("AirPlatform");
            if (airLayer < 0)
            {
                return;
            }

            // Clears only the AirPlatform bit; if that layer is 9, bit 512 is removed and every
            // other obstacle layer is kept.
            int excludedLayers = config.ObstacleLayer.value & ~(1 << airLayer);
            config.ObstacleLayer = excludedLayers;
        }

        private static bool ConfigureDefaultGraphLayers(PlatformGraphConfig config)
        {
            // Returns false and changes nothing when GroundLayer already has any bit set.
            if (config == null || config.GroundLayer.value != 0)
            {
                return false;
            }

            config.GroundLayer = LayerMask.GetMask("Platform");
            config.OneWayPlatformLayer = LayerMask.GetMask("OneWayPlatform");
            config.ObstacleLayer = LayerMask.GetMask("AirPlatform");
            return true;
        }

        private static void CopyJumpLinkConfig(JumpLinkConfig source, JumpLinkConfig target)
        {
            if (source == null || target == null)
            {
                return;
            }

            target.MaxJumpVelocity = source.MaxJumpVelocity;
            target.MaxHorizontalDistance = source.MaxHorizontalDistance;
            // Carried through reflection in both directions; a source without the field passes 0.
            ApplyOptionalMaxAirHorizontalSpeed(target, ReadOptionalMaxAirHorizontalSpeed(source));
            target.MaxJumpHeight = source.MaxJumpHeight;
            target.GravityScale = source.GravityScale;
            target.MaxFallHeight = source.MaxFallHeight;
            target.MaxFallHorizontalDistance = source.MaxFallHorizontalDistance;
            target.SurfaceNodeVerticalFallMaxHorizontal = source.SurfaceNodeVerticalFallMaxHorizontal;
            target.TrajectoryCheckRadius = source.TrajectoryCheckRadius;
            target.Overshoot = source.Overshoot;
            target.MinLinkDistance = source.MinLinkDistance;
            target.EnableOverhangBypass = source.EnableOverhangBypass;
            target.OverhangDetectionHeight = source.OverhangDetectionHeight;
			target.AirJumpCount = source.AirJumpCount;
            target.AirJumpVelocity = source.AirJumpVelocity;
            target.UseSingleSmartJump = source.UseSingleSmartJump;
            target.SupportsMidairHorizontalSteering = source.SupportsMidairHorizontalSteering;
            target.EnableWallTraversal = source.EnableWallTraversal;
        }

        private static float ReadOptionalMaxAirHorizontalSpeed(JumpLinkConfig config)
        {
            if (config == null)
            {
                return 0f;
            }

            var field = config.GetType().GetField(
                "MaxAirHorizontalSpeed",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Returns 0 when the field is absent or not a float, so callers cannot tell that apart
            // from a stored 0.
            return field != null && field.FieldType == typeof(float)
                ? (float)field.GetValue(config)
                : 0f;
        }

        private static void ApplyOptionalMaxAirHorizontalSpeed(JumpLinkConfig config, float maxHorizontalSpeed)
        {
            if (config == null)
            {
                return;
            }

            var field = config.GetType().GetField(
                "MaxAirHorizontalSpeed",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && field.FieldType == typeof(float))
            {
                field.SetValue(config, maxHorizontalSpeed);
            }
        }

        // ========== 工具方法 ==========
        
        /// <summary>
        /// 根据房间内实际碰撞体范围自动调整扫描区域
        /// </summary>
        private void AdaptScanAreaToRoom(PlatformGraphGenerator generator, Room room = null)
        {
            // A missing or destroyed room falls back to the scene's current room.
            if (!room)
            {
                room = POBSceneManager.CurrentRoom;
            }
            if (room == null) return;

            _colliderBuffer.Clear();
            // false skips inactive children, and disabled colliders are filtered in the loop.
            room.GetComponentsInChildren(false, _colliderBuffer);

            LayerMask platformLayer = generator.Config.AllPlatformLayers;
            Bounds combinedBounds = default;
            bool hasAny = false;

            for (int i = 0; i < _colliderBuffer.Count; i++)
            {
                var col = _colliderBuffer[i];
                // Keeps only enabled colliders whose layer bit is set in the generator's platform
                // layers.
                if (((1 << col.gameObject.layer) & platformLayer) == 0 || !col.enabled) continue;
                    
                if (!hasAny)
                {
                    combinedBounds = col.bounds;
                    hasAny = true;
                }
                else
                {
                    combinedBounds.Encapsulate(col.bounds);
                }
            }

            // The scan area is left as configured when the room has no matching colliders.
            if (!hasAny) return; // 没有碰撞体，保留手动配置的扫描区域

            // 用包围盒重新设置扫描区域（加 2m 边距）
            generator.Config.ScanCenter = combinedBounds.center;
            // Adds 4 units to each axis, 2 per side; for example, bounds of 20 by 10 become a scan
            // size of 24 by 14.
            generator.Config.ScanSize = (Vector2)combinedBounds.size + new Vector2(4f, 4f);
        }
        
        // ========== 公开方法 ==========
        
        /// <summary>
        /// 手动触发重新生成（用于运行时调用，如动态障碍物变化后）
        /// </summary>
        public void ManualGenerate()
        {
            // Runs the same synchronous build and single retry used for room init.
            GeneratePlatformGraph();
        }

    }
}
