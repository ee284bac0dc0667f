/*
 * Builds and runs a pachinko board: RebuildBoard clears the old board through Reset, then Generate
 * asks boardConfig for a layout and parameters and spawns pegs, walls, slot triggers and one spawn
 * point from them. Each selection on the selector launches a ball from the spawn point, and
 * CheckScore settles a landed ball by paying coins or starting the jackpot path. A jackpot picks a
 * random reward config, refunds balls in play and shows the Animator, and pays out only when the
 * Animator's JackpotReward event arrives. jackpotHit compared with gameEndJackpotHit decides
 * whether launching reopens.
 */
using System;
using System.Collections.Generic;
using DALROVO;
using DALROVO.AssetsSystem;
using DALROVO.POBUtilities;
using UnityEngine;

namespace TALVOLIX
{
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "POB.Runtime")] // 之前在Scene中被引用
    public class PachinkoGame : MonoBehaviour
    {
        /// <summary>
        /// Supplies the layout, ball cost, colours, physics materials, feedbacks and jackpot
        /// settings; OnEnable also subscribes RebuildBoard to its BuildOnce event.
        /// </summary>
        public PachinkoBoardConfig boardConfig;
        public GameObject ballPrefab;
        public GameObject pegPrefab;
        public GameObject wallPrefab;
        public GameObject slotTriggerPrefab;
        public GameObject spawnPointPrefab;


        // 棋盘运行时只读引用
        [SerializeField] private Transform pegContainer;

        [SerializeField] private Transform wallContainer;
        [SerializeField] private Transform slotContainer;
        [SerializeField] private Transform ballContainer;

        /// <summary>
        /// This is the player's launch input: its OnSelect launches a ball and its price feeds the
        /// HUD cost text. Deactivating its GameObject closes launching during a jackpot and after
        /// the last jackpot.
        /// </summary>
        [SerializeField] private DALROVO.Item.SelectorPickup selectorPickup;

        /// <summary>
        /// Jackpot 动画：游戏中唯一的 Animator（常态隐藏）
        /// </summary>
        [SerializeField] private Animator animator;

        /// <summary>
        /// 挂在 Animator 根节点上的事件通道
        /// </summary>
        [SerializeField] private AnimationEventHandler animationEventHandler;

        // 每个棋盘只保留一个 SpawnPoint
        private Transform spawnPoint;

        // 运行时动态生成的盘面对象，Reset/Generate 全部统一从这里清理
        private readonly List<PachinkoBall> _activeBalls = new List<PachinkoBall>();
        /// <summary>
        /// Filled by BuildSpawnPoint, BuildPegsFromLayout and CreateWall. Balls are kept apart in
        /// _activeBalls so that a landing or a refund can remove one ball at a time.
        /// </summary>
        private readonly List<GameObject> _staticObjects = new List<GameObject>();

        /// <summary>
        /// Running total of coin rewards on this board. It changes only through SetScore, so the
        /// HUD always shows the same value.
        /// </summary>
        private int score;

        /// <summary>
        /// Counts the balls launched this round and is shown through SetCost; each ball refunded in
        /// RefundAndClearBalls counts it back down by one.
        /// </summary>
        private int ballUsed;
        /// <summary>
        /// Both stay null until Generate runs. SpawnOneBallInstant uses this to decide whether a
        /// lost spawn point can be rebuilt, and ActuallySpawnBallAt falls back to fixed force and
        /// radius values while _currentParams is null.
        /// </summary>
        private PachinkoBoardLayout _layout;
        private PachinkoBoardParams _currentParams;

        /// <summary>
        /// 棋盘运行时命中 jackpot 槽的次数，达到 <see cref="PachinkoBoardConfig.gameEndJackpotHit"/> 时关闭下一轮发球入口。
        /// </summary>
        private int jackpotHit;

        /// <summary>
        /// 本轮 jackpot 后待发放的额外奖励定义（整机唯一一份）。
        /// </summary>
        private JackpotAnimRewardConfig _pendingJackpotReward;

        /// <summary>
        /// The order matters here: the base price is set before RebuildBoard, because its Reset
        /// calls SetCost. The rebuild, select and animation-event handlers are attached only after
        /// the first board exists.
        /// </summary>
        private void OnEnable()
        {
            EnsureJackpotAnimatorUsesEnvironmentTime();
            // 游戏开始时保底隐藏动画器，等触发 jackpot 再打开
            animator.gameObject.SetActive(false);
            PachinkoHUD.TriggerShow();
            selectorPickup.SetBasePrice(boardConfig.ballCost);

            //初始化棋盘

            RebuildBoard(RngUtility.GachaRng);

            // 订阅重建事件
            boardConfig.BuildOnce += RebuildBoard;

            // 玩家点击
            selectorPickup.OnSelect += HandleSelect;

            // Jackpot 奖励通过 Animator State Machine Behaviour 的 AnimationEvent 发放
            SubscribeJackpotAnimationEvents();
        }

        /// <summary>
        /// Detaches the same handlers that OnEnable attached, so a disabled board gets no rebuilds,
        /// launches or jackpot payouts.
        /// </summary>
        private void OnDisable()
        {
            boardConfig.BuildOnce -= RebuildBoard;
            selectorPickup.OnSelect -= HandleSelect;
            UnsubscribeJackpotAnimationEvents();
            PachinkoHUD.TriggerHide();
        }

        /// <summary>
        /// The selector argument is ignored; each selection launches exactly one ball.
        /// </summary>
        private void HandleSelect(DALROVO.Item.SelectorPickup obj)
        {
            SpawnOneBallInstant();
        }


        /// <summary>
        /// 重置所有与关卡状态相关的资源
        /// </summary>
        private void Reset()
        {
            foreach (var ball in _activeBalls)
            {
                // 只回收仍然激活的球，已经进入回收兜底的对象交给实例自身处理
                if (ball && ball.gameObject.activeSelf)
                {
                    AssetsManager.ReturnObjectToPool(ball.gameObject, false);
                }
            }

            _activeBalls.Clear();

            // Entries that Unity reports as destroyed are skipped rather than pooled.
            foreach (var obj in _staticObjects)
            {
                if (obj)
                {
                    AssetsManager.ReturnObjectToPool(obj, false);
                }
            }

            _staticObjects.Clear();

            // jackpot 计数随一局棋盘一起清零
            jackpotHit = 0;

            // With ballUsed back at zero, SetCost shows the cost text for a fresh round.
            ballUsed = 0;
            SetScore(0);
            SetCost();

            // Cleared so that if Generate stops early, SpawnOneBallInstant finds nothing stale to
            // rebuild the spawn point from.
            _layout = null;
            _currentParams = null;

            // 安全兜底：动画器隐藏，待奖励自然丢弃
            _pendingJackpotReward = null;
            if (animator != null)
            {
                animator.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// 根据当前 boardConfig 生成 layout + 棋盘（含出生点）
        /// </summary>
        private void Generate(System.Random rng)
        {
            // Returns before any piece is spawned, so after Reset the board stays empty and has no
            // spawn point.
            if (boardConfig == null)
            {
                Debug.LogError("PachinkoGame: boardConfig 未配置");
                return;
            }

            // 1) 算布局
            _layout = boardConfig.GenerateLayout(rng, out _currentParams);

            // 2) 实际构建 Peg/Slot/Wall
            try
            {
                // Pegs and slots share one try block, so an exception while building pegs also
                // skips the slots and walls. The error is only logged, which lets BuildSpawnPoint
                // below still run.
                BuildPegsFromLayout();
                BuildSlotsFromLayout();
            }
            catch (Exception e)
            {
                Debug.LogError($"[PachinkoGame] 构建盘面失败: {e.Message}\n{e.StackTrace}");
            }


            // 3) 创建出生点对象：充当竖直管道 + 临时管控区域
            BuildSpawnPoint();
        }

        /// <summary>
        /// 棋盘最上方的出生点，玩家点击后球从这里发出。
        /// </summary>
        private void BuildSpawnPoint()
        {
            // Parented to this object rather than to a container. It is still tracked in
            // _staticObjects, so Reset returns it to the pool.
            var obj = AssetsManager.Spawn<GameObject>(spawnPointPrefab, transform);
            _staticObjects.Add(obj);

            // 暂存到实例变量，方便之后需要时重新构建或访问
            spawnPoint = obj.transform;

            // Init reads the params and layout that the current Generate produced, so this call
            // has to come after GenerateLayout.
            var comp = obj.GetOrAddComponent<PachinkoSpawnPoint>();
            comp.Init(_currentParams, _layout);
        }

        /// <summary>
        /// 按照布局结果生成所有 Peg
        /// </summary>
        private void BuildPegsFromLayout()
        {
            // 按 layout 中记录的种类生成 Peg
            foreach (var peg in _layout.pegs)
            {
                // 生成钉子
                var pegObj = AssetsManager.Spawn<GameObject>(pegPrefab, this.pegContainer, peg.position);
                // Each peg is tracked so it can be returned to the pool; its kind decides colour,
                // material and any mover or rotator inside PachinkoPeg.Init.
                _staticObjects.Add(pegObj);

                // 初始化钉子
                var pegComp = pegObj.GetOrAddComponent<PachinkoPeg>();

                pegComp.Init(peg.kind, _currentParams);
            }
        }

        private void BuildSlotsFromLayout()
        {
            // A null slotRewards counts as zero slots, and returning here also skips the outer
            // walls that are built below.
            int slotCount = _layout.slotRewards?.Length ?? 0;
            if (slotCount <= 0)
            {
                Debug.LogWarning("BuildSlotsFromLayout: slotRewards 为空");
                return;
            }

            // 统一从当前参数取“棋盘整体尺寸”
            float halfBoardWidth = _currentParams.boardWidth * 0.5f;
            float halfBoardHeight = _currentParams.boardHeight * 0.5f;
            float ballRadius = _currentParams.ballRadius;

            // ===== 四周环形墙体 =====
            var wallThickness = ballRadius * 0.8f;
            var boardHeight = _currentParams.boardHeight;


            // Walls are 0.8 ball radii thick and sit fully outside the board rectangle. Side walls
            // are centred half a thickness beyond ±halfBoardWidth, while the top and bottom walls
            // span boardWidth plus two thicknesses so that they close the corners.
            CreateWall(
                center: new Vector2(-halfBoardWidth - wallThickness * 0.5f, 0f),
                size: new Vector2(wallThickness, boardHeight),
                angle: 0f
            );

            CreateWall(
                center: new Vector2(halfBoardWidth + wallThickness * 0.5f, 0f),
                size: new Vector2(wallThickness, boardHeight),
                angle: 0f
            );

            CreateWall(
                center: new Vector2(0f, -halfBoardHeight - wallThickness * 0.5f),
                size: new Vector2(_currentParams.boardWidth + wallThickness * 2f, wallThickness),
                angle: 0f
            );

            CreateWall(
                center: new Vector2(0f, halfBoardHeight + wallThickness * 0.5f),
                size: new Vector2(_currentParams.boardWidth + wallThickness * 2f, wallThickness),
                angle: 0f
            );

            // ===== 底部槽区域 =====
            // 槽中心高度：底边向上半个槽高再略微抬高；槽之间用竖直隔板分开。
            float slotCenterY = -halfBoardHeight + _currentParams.slotHeight * 0.5f + 0.2f;

            // Dividers are one ball radius wide and one slot height plus one radius tall. They are
            // centred on the top edge of the slots, so half of each divider stands above the slot
            // row.
            float rimSegmentLength = ballRadius * 1f;
            float rimSegmentHeight = _currentParams.slotHeight + ballRadius;

            // Insets the slot row by a quarter ball radius on each side, which makes
            // slotWidthTotal equal to boardWidth minus half a radius.
            float leftEdgeX = -halfBoardWidth + ballRadius * 0.25f;
            float rightEdgeX = halfBoardWidth - ballRadius * 0.25f;
            float slotWidthTotal = rightEdgeX - leftEdgeX;

            // 先按“基础配置”分配每个槽的基础宽度
            // 每个槽的最小宽度 = 球半径 × 对应的 MinBallScale（jackpot 槽使用 jackpotMinBallScale）
            float[] slotWidths = new float[slotCount];
            float[] slotMinWidths = new float[slotCount];
            float baseWidthSum = 0f;

            if (_layout.slotRewards != null)
            {
                for (var i = 0; i < slotCount; i++)
                {
                    // The jackpot slot gets a fixed base weight of 0.05, the smallest weight any
                    // slot can receive.
                    bool isJackpotSlot = i == _layout.jackpotIndex;
                    float baseWidth;
                    if (isJackpotSlot)
                    {
                        // jackpot 槽作为“缝隙”，基础宽度较小，主要依赖后续均分填充
                        baseWidth = 0.05f;
                    }
                    else
                    {
                        int rewardVal = _layout.slotRewards[i];

                        // A normal slot's weight is (1 − normalized reward)^2.5 + 0.05, so lower
                        // rewards get wider slots. With a reward range of 10..50, reward 10 gives
                        // 1.05, reward 30 gives about 0.177 + 0.05 = 0.227, and reward 50 gives
                        // 0.05. If the range has zero width, every normal slot gets 1.05.
                        float window = _currentParams.rewards.y - _currentParams.rewards.x;
                        float normalized = window > 0f
                            ? Mathf.InverseLerp(_currentParams.rewards.x, _currentParams.rewards.y, rewardVal)
                            : 0f;

                        normalized = Mathf.Clamp01(normalized);
                        baseWidth = Mathf.Pow(1f - normalized, 2.5f) + 0.05f;
                    }

                    slotWidths[i] = baseWidth;
                    baseWidthSum += baseWidth;

                    float minScale = isJackpotSlot ? boardConfig.jackpotMinBallScale : boardConfig.normalMinBallScale;

                    slotMinWidths[i] = ballRadius * minScale;
                }
            }

            // 根据所有槽的最小宽度之和，计算多余空间 remainingSpace
            float normalMinSum = 0f;
            for (var i = 0; i < slotCount; i++)
            {
                normalMinSum += slotMinWidths[i];
            }

            // Worked example: slotWidthTotal 9 and minimums summing to 3 leave 6 to share. A slot
            // weighing 1.05 out of a total of 2.1 then gets 3 extra on top of its minimum. If the
            // minimums exceed the row width, each slot keeps only its minimum and the row extends
            // past rightEdgeX.
            float remainingSpace = Mathf.Max(0f, slotWidthTotal - normalMinSum);

            // 在多余空间中按基础宽度比例分配，并最终保证每个槽宽度不小于最小宽度
            for (var i = 0; i < slotCount; i++)
            {
                float extra = baseWidthSum > 0f ? remainingSpace * (slotWidths[i] / baseWidthSum) : 0f;
                slotWidths[i] = slotMinWidths[i] + extra;
            }


            // cursorX walks from left to right. A divider goes at the start, and each slot is
            // centred at cursor + width/2 and followed by a divider on its right edge, giving
            // slotCount + 1 dividers in all.
            float cursorX = leftEdgeX;

            // 最左侧的隔板
            CreateWall(
                center: new Vector2(
                    cursorX,
                    slotCenterY + _currentParams.slotHeight * 0.5f
                ),
                size: new Vector2(rimSegmentLength, rimSegmentHeight),
                angle: 0f
            );

            for (var i = 0; i < slotCount; i++)
            {
                float slotWidth = slotWidths[i];
                float centerX = cursorX + slotWidth * 0.5f;

                Vector3 slotAnchorLocalPosition = new Vector3(
                    centerX,
                    slotCenterY,
                    0f);
                var slotObj = AssetsManager.Spawn<GameObject>(slotTriggerPrefab, this.slotContainer, slotAnchorLocalPosition);
                _staticObjects.Add(slotObj);

                if (_layout.slotRewards != null)
                {
                    int reward = _layout.slotRewards[i];

                    var comp = slotObj.GetOrAddComponent<PachinkoSlot>();

                    bool isJackpotSlot = i == _layout.jackpotIndex;

                    comp.Init(
                        this,
                        reward,
                        slotWidth,
                        _currentParams.slotHeight,
                        ballRadius,
                        boardConfig.lowRewardColor,
                        boardConfig.highRewardColor,
                        _currentParams.rewards.x,
                        _currentParams.rewards.y,
                        boardConfig.rewardStep,
                        isJackpotSlot,
                        boardConfig.jackpotColor
                    );
                }

                cursorX += slotWidth;

                CreateWall(
                    center: new Vector2(
                        cursorX,
                        slotCenterY + _currentParams.slotHeight * 0.5f
                    ),
                    size: new Vector2(rimSegmentLength, rimSegmentHeight),
                    angle: 0f
                );
            }
        }

        /// <summary>
        /// 在墙体容器下生成一段墙体，并按尺寸、角度和棋盘配置的物理材质初始化。
        /// </summary>
        private void CreateWall(Vector2 center, Vector2 size, float angle = 0f)
        {
            var obj = AssetsManager.Spawn<GameObject>(wallPrefab, wallContainer, center);

            var comp = obj.GetOrAddComponent<PachinkoWall>();

            comp.Init(size, angle, boardConfig.wallMaterial);

            // Tracking the wall here is what lets Reset return it to the pool.
            _staticObjects.Add(obj);
        }


        /// <summary>
        /// 球落入槽位后结算奖励（值与 HUD 数字一致）
        /// </summary>
        public void CheckScore(int reward, bool jackpot, PachinkoSlot slot, PachinkoBall rewardBall)
        {
            // The ball is pooled and removed from _activeBalls first. That way a jackpot's
            // RefundAndClearBalls further down never refunds the ball that just scored.
            OnBallSink(rewardBall);
            if (!jackpot)
            {
                // 普通落球：累加分数并发放金币
                SetScore(score + reward);
                slot.transform.SpawnPopupText(reward.CoinString());

                // Coins reach the player's Core through an IncreaseResourceEvent with a one-entry
                // Coin dictionary. The score, the popup and the event all use the same reward
                // value.
                var player = PersistentSingleton<Player>.Instance.Core;
                var deltaDict = new Dictionary<ResourceType, int>
                {
                    { ResourceType.Coin, reward }
                };
                SubjectEvent<IncreaseResourceEvent, DALROVO.CoreSystem.Core, Dictionary<ResourceType, int>>.Trigger(
                    player,
                    deltaDict
                );
                boardConfig.slotFeedBacks.FeedBackPure(
                    slot.transform.position,
                    true
                );
            }
            else
            {
                // 特殊落球：大奖视觉反馈
                boardConfig.jackpotFeedBacks.FeedBackPure(
                    slot.transform.position,
                    true
                );
                PersistentSingleton<EffectManager>.Instance.FinishEffect(0.2f, 0, "Jackpot", 2);
                // The animation starts before jackpotHit is incremented, but the payout happens
                // later in GrantJackpotAnimReward, which sees the incremented count when it
                // decides whether to reopen the selector.
                TryTriggerJackpotAnimation();

                // 命中 Jackpot 触发的额外奖励推迟到动画中的 AnimationEvent 回调中发放（见 OnJackpotAnimationEvent）；
                // 达到结束次数后禁用发球入口。
                jackpotHit++;
                POBAchievements.Unlock(SpecialAchievementType.PachinkoJackpot);

                // Example: with gameEndJackpotHit set to 3, the third jackpot closes the selector
                // here, and GrantJackpotAnimReward leaves it closed. Only RebuildBoard reopens it.
                if (jackpotHit >= boardConfig.gameEndJackpotHit)
                {
                    this.selectorPickup.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// 大奖动画播到奖励事件时回调，发放本轮抽中的大奖奖励。
        /// </summary>
        private void OnJackpotAnimationEvent(AnimationEventType eventType)
        {
            // Acts only on JackpotReward events and only while a reward is pending, so a repeated
            // event after the payout does nothing.
            if (eventType != AnimationEventType.JackpotReward)
            {
                return;
            }

            if (_pendingJackpotReward == null)
            {
                return;
            }

            GrantJackpotAnimReward();
        }

        private void OnBallSink(PachinkoBall ball)
        {
            // 落入槽位后，这颗球的生命周期结束，回收到对象池
            AssetsManager.ReturnObjectToPool(ball.gameObject, false);
            // Remove has no effect if the ball is no longer in the list.
            _activeBalls.Remove(ball);
        }

        // ===== 重建接口 =====

        /// <summary>
        /// 使用外部 rng 重建棋盘
        /// 用于确保生成过程以及关卡配置都是可复现的
        /// </summary>
        private void RebuildBoard(System.Random rng)
        {
            // Reactivated first because a jackpot or the end-of-game limit may have hidden it;
            // Reset then brings jackpotHit back to zero.
            selectorPickup.gameObject.SetActive(true);
            Reset();
            Generate(rng);
        }

        // ===== 发球相关 =====

        /// <summary>
        /// 使用当前参数和布局立即发一颗球。
        /// </summary>
        private void SpawnOneBallInstant()
        {
            // A rebuild is attempted only after Generate has produced params and a layout.
            // Otherwise the second check logs an error and no ball is launched.
            if (spawnPoint == null)
            {
                Debug.LogWarning("[PachinkoGame] SpawnPoint 丢失，尝试重建");
                if (_currentParams != null && _layout != null)
                {
                    BuildSpawnPoint();
                }
            }

            if (spawnPoint == null)
            {
                Debug.LogError("[PachinkoGame] SpawnPoint 重建失败，无法发射球");
                return;
            }

            // The spawn point's local position is reused as the ball's local position under
            // ballContainer.
            ActuallySpawnBallAt(spawnPoint.localPosition);
        }

        private void RebuildBoard()
        {
            // Seeds a new System.Random from Unity's global random state, so each parameterless
            // rebuild produces a different board.
            var rng = new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue));
            RebuildBoard(rng);
        }

        /// <summary>
        /// 在指定位置生成一颗球并开始下落。
        /// </summary>
        private void ActuallySpawnBallAt(Vector3 position)
        {
            var ball = AssetsManager.Spawn<GameObject>(ballPrefab, this.ballContainer, position, default, true).GetOrAddComponent<PachinkoBall>();
            // Fallbacks used while no params exist: a horizontal spread of ±0.5, a vertical
            // velocity of −2 and a radius of 0.2.
            float forceX = _currentParams?.initialForceX ?? 0.5f;
            float forceY = _currentParams?.initialForceY ?? -2f;
            float ballRadius = _currentParams?.ballRadius ?? 0.2f;

            ball.Init(ballRadius, boardConfig.ballMaterial);

            // 水平初速度在 ±forceX 内随机
            float rX = UnityEngine.Random.Range(-forceX, forceX);

            // 竖直分量固定，保证球向下落
            ball.SetInitialVelocity(new Vector2(rX, forceY));

            // Registering the ball lets Reset, OnBallSink and RefundAndClearBalls find it later.
            // Each launch raises ballUsed and the cost text by one.
            _activeBalls.Add(ball);
            ballUsed += 1;
            SetCost();
            boardConfig.ballSpawnFeedBacks.FeedBackPure(position, true);
        }

        /// <summary>
        /// 刷新 HUD 上的发球消耗显示（按选择器当前价格与已发球数）。
        /// </summary>
        private void SetCost()
        {
            // Builds the cost string from the selector's current price and ballUsed, with red
            // passed as the colour argument.
            PachinkoHUD.TriggerCostChanged(selectorPickup.GetCurrentPrice().ResourceString(ballUsed, Color.red));
        }

        private void SetScore(int value)
        {
            score = value;

            // Every score change, including the reset to 0, passes through here, so the HUD text
            // matches score.
            PachinkoHUD.TriggerScoreChanged(score.CoinString());
        }


        // ================================================================
        //   Jackpot 动画 + AnimationEvent 发奖
        // ================================================================

        /// <summary>
        /// 注册事件处理器回调（<see cref="AnimationEventType.JackpotReward"/> 由 Jackpot 动画触发）。
        /// </summary>
        private void SubscribeJackpotAnimationEvents()
        {
            if (animationEventHandler != null)
            {
                animationEventHandler.OnAnimationEvent += OnJackpotAnimationEvent;
            }
        }

        private void UnsubscribeJackpotAnimationEvents()
        {
            if (animationEventHandler != null)
            {
                animationEventHandler.OnAnimationEvent -= OnJackpotAnimationEvent;
            }
        }

        /// <summary>
        /// 随机抽 jackpot 奖励配置表里本轮要执行的奖励项，记录其 animatorValue 装配给 Animator 参数，并激活动画器。
        /// </summary>
        private void TryTriggerJackpotAnimation()
        {
            // With no configs or no Animator, nothing is picked, no balls are refunded and no
            // payout follows; the selector is also not closed here.
            var configs = boardConfig.jackpotAnimRewardConfigs;
            if (configs == null || configs.Count == 0)
            {
                return;
            }

            if (animator == null)
            {
                return;
            }

            // Unity's integer Range excludes its maximum, so the index stays within 0..Count−1.
            int index = UnityEngine.Random.Range(0, configs.Count);
            _pendingJackpotReward = configs[index];
            
            // 一撒花，把场上的球全还回代币
            RefundAndClearBalls();
            EnsureJackpotAnimatorUsesEnvironmentTime();
            // Launching stays closed until the JackpotReward event reaches GrantJackpotAnimReward.
            this.selectorPickup.gameObject.SetActive(false);
            // 激活动画器并设置本轮动画参数
            animator.gameObject.SetActive(true);
            // The chosen config's AnimatorValue is written to the integer parameter named in
            // boardConfig.
            animator.SetInteger(boardConfig.jackpotAnimatorIntParam, _pendingJackpotReward.AnimatorValue);
        }

        /// <summary>
        /// 复用棋盘内 Animator 对象上的专用组件，让动画按 Environment 时间域运行。
        /// </summary>
        private void EnsureJackpotAnimatorUsesEnvironmentTime()
        {
            if (animator == null)
            {
                return;
            }

            // Runs from OnEnable and again before each jackpot activation; GetOrAdd means repeated
            // calls reuse the same component.
            TimeAwareAnimator timeAwareAnimator = animator.gameObject.GetOrAddComponent<TimeAwareAnimator>();
            timeAwareAnimator.Configure(DALROVO.CoreSystem.TimeDomain.Environment);
        }

        private void RefundAndClearBalls()
        {
            foreach (var ball in _activeBalls)
            {
                // Destroyed or missing entries are skipped.
                if (ball == null)
                {
                    continue;
                }

                // 只回收仍然激活的球，已经进入回收兜底的对象交给实例自身处理
                if (ball.gameObject.activeSelf)
                {
                    ball.transform.SpawnPopupText(boardConfig.ballCost.ResourceString());
                    SubjectEvent<IncreaseResourceEvent, DALROVO.CoreSystem.Core, Dictionary<ResourceType, int>>.Trigger(
                        PersistentSingleton<Player>.Instance.Core,
                        boardConfig.ballCost
                    );
                    // Each refunded ball pays boardConfig.ballCost back to the player and lowers
                    // ballUsed by one, so SetCost after the loop shows the reduced count.
                    ballUsed--;
                    AssetsManager.ReturnObjectToPool(ball.gameObject, false);
                }
            }

            // Inactive balls leave the list here without a refund and without being pooled.
            _activeBalls.Clear();
            SetCost();
        }

        /// <summary>
        /// Animation Event（jackpot 动画）分发的奖励出口。
        /// 首先隐藏唯一的 Animator 根对象，随后发放本轮抽中的大奖奖励。
        /// </summary>
        private void GrantJackpotAnimReward()
        {
            if (animator != null)
            {
                // The Animator is hidden before anything else, so even an early return for an
                // empty reward list closes the animation.
                animator.gameObject.SetActive(false);
            }
            // CheckScore incremented jackpotHit after starting the animation, so on the final
            // jackpot this check fails and launching stays closed.
            if (jackpotHit < boardConfig.gameEndJackpotHit )
            {
                this.selectorPickup.gameObject.SetActive(true);
            }

            // The pending reward is cleared on every path, so a second JackpotReward event finds
            // nothing left to grant.
            if (_pendingJackpotReward?.Rewards == null || _pendingJackpotReward.Rewards.Count == 0)
            {
                _pendingJackpotReward = null;
                return;
            }

            SpawnJackpotRewards(_pendingJackpotReward.Rewards);

            _pendingJackpotReward = null;
        }

        private void SpawnJackpotRewards(List<JackpotRewardEntry> rewards)
        {
            foreach (var entry in rewards)
            {
                // Entries without candidates are skipped. For the others, the pick uses
                // RngUtility.ExtraRewardRng rather than the GachaRng used for the first board.
                if (entry.Prefabs == null || entry.Prefabs.Count == 0)
                {
                    continue;
                }

                // 每个奖励条目可配置多份候选，按权重只抽中一个生成
                var selectedPrefab =
                    RandomHelper.SelectRandom(entry.Prefabs, static item => item.Chance, RngUtility.ExtraRewardRng);

                if (selectedPrefab.Prefab != null)
                {
                    // Spawned into the Item pool at the entry's configured position, shifted 0.1
                    // along −Z. It is not added to _staticObjects, so Reset does not return it.
                    AssetsManager.Spawn<GameObject>(
                        selectedPrefab.Prefab,
                        entry.SpawnPosition + Vector3.back * 0.1f,
                        PoolType.Item,
                        false
                    );
                }
            }
        }
    }
}
