/*
 * Runs a coin-flip gamble on a block. Once battle has started, a collider whose parents hold a
 * Core enters while the block is idle, and the heads and tails selectors appear. A pick starts a
 * delayed random flip. A loss ends the round. A win raises the streak and then either offers take
 * and double selectors or, on reaching maxStreakCount, pays out at once. The payout doubles with
 * each streak step. The state field gates every selector callback, so a choice made in the wrong
 * phase is ignored. SettleRound ends the battle and returns everything to Idle.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Sirenix.Serialization;
using Sirenix.OdinInspector;
using UnityEngine;
using DALROVO.POBUtilities;
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    /// <summary>
    /// 抛硬币宝箱。
    /// 猜中正反面后可选择领取奖励或支付基础金币加倍继续；
    /// 连胜达到 maxStreakCount 次后自动结算奖励。
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class CoinFlipBlock : BlockBase
    {
        /// <summary>
        /// Settlement is set only inside SettleRound, and ResetState moves the block back to Idle
        /// before that method returns.
        /// </summary>
        private enum CoinFlipState
        {
            Idle,
            Choosing,        // 玩家选择正反面
            Flipping,        // 硬币翻转动画
            Deciding,        // 连续获胜后，选择领取或加倍
            Settlement       // 结算
        }

        [SerializeField] private SelectorPickup headsSelector;
        [SerializeField] private SelectorPickup tailsSelector;
        [SerializeField] private SelectorPickup takeSelector;
        [SerializeField] private SelectorPickup doubleSelector;
        /// <summary>
        /// The streak at which OnWin pays out by itself. With 5 and a base of 50 coins, the fifth
        /// straight win pays 50 × 16 = 800.
        /// </summary>
        [SerializeField] private int maxStreakCount = 5;
        /// <summary>
        /// The payout unit for CalculatePayoutStatic and also the price put on the double selector.
        /// </summary>
        [SerializeField] private Dictionary<ResourceType, int> baseBet = new() { { ResourceType.Coin, 50 } };
        [SerializeField] private SpriteRenderer coinRenderer;
        [SerializeField] private Sprite headsSprite;
        [SerializeField] private Sprite tailsSprite;
        [SerializeField] private AlertInfo winAlertInfo;
        [SerializeField] private AlertInfo loseAlertInfo;
        [SerializeField] private AlertInfo jackpotAlertInfo;
        /// <summary>
        /// Range in seconds for the random wait before the result is shown.
        /// </summary>
        [SerializeField] private MinMaxFloat suspenseDelay = new(0.8f, 1.5f);

        private CoinFlipState state = CoinFlipState.Idle;
        private int streakCount = 0;
        private Core playerCore;
        private bool playerChoice;
        /// <summary>
        /// Raised once per flip, so a flip that finds a newer value after its delay knows it has
        /// been superseded.
        /// </summary>
        private int flipRunToken;

        /// <summary>
        /// 根据连胜次数计算当前可领取的金币数。
        /// 1 连胜=基础金币，每多一次连胜翻倍。
        /// </summary>
        private Dictionary<ResourceType, int> CalculatePayout(int streak) => CalculatePayoutStatic(baseBet, streak);

        /// <summary>
        /// Each resource is multiplied by 2^(streak-1). With base {Coin:50}, streak 1 gives 50,
        /// streak 3 gives 50 × 4 = 200.
        /// </summary>
        internal static Dictionary<ResourceType, int> CalculatePayoutStatic(Dictionary<ResourceType, int> baseBet, int streak)
        {
            // A streak of zero or less yields an empty payout rather than a fractional multiplier.
            if (streak <= 0) return new();
            var result = new Dictionary<ResourceType, int>();
            foreach (var kv in baseBet)
            {
                result[kv.Key] = kv.Value * (1 << (streak - 1));
            }
            return result;
        }

        /// <summary>
        /// The round is cleared first, so selectors are bound against a clean Idle state;
        /// BindSelectors then hides them until a player enters.
        /// </summary>
        public override void InitBlock()
        {
            base.InitBlock();
            ResetState();
            BindSelectors();
        }

        /// <summary>
        /// Removes the handlers that BindSelectors added and drops any round in progress, so a
        /// disabled block keeps no player or streak.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            UnbindSelectors();
            ResetState();
        }

        /// <summary>
        /// 玩家 Core 被禁用时触发，隐藏选项并重置当前回合。
        /// </summary>
        protected override void HandleCoreDisable(Core core)
        {
            // Only the Core that started the round can cancel it, and an idle block has nothing to
            // hide.
            if (core != playerCore) return;
            if (state == CoinFlipState.Idle) return;
            HideAllSelectors();
            ResetState();
        }

        // ─── UI 绑定 ─────────────────────────────────────────────────────────

        private void BindSelectors()
        {
            if (headsSelector) headsSelector.OnSelect += OnHeadsSelected;
            if (tailsSelector) tailsSelector.OnSelect += OnTailsSelected;
            if (takeSelector) takeSelector.OnSelect += OnTakeWinnings;
            if (doubleSelector) doubleSelector.OnSelect += OnDoubleDown;
            // Every selector starts hidden; only StartChoosingPhase and OnWin show them.
            HideAllSelectors();
        }

        private void UnbindSelectors()
        {
            if (headsSelector) headsSelector.OnSelect -= OnHeadsSelected;
            if (tailsSelector) tailsSelector.OnSelect -= OnTailsSelected;
            if (takeSelector) takeSelector.OnSelect -= OnTakeWinnings;
            if (doubleSelector) doubleSelector.OnSelect -= OnDoubleDown;
            HideAllSelectors();
        }

        private void HideAllSelectors()
        {
            SetSelectorVisible(headsSelector, false);
            SetSelectorVisible(tailsSelector, false);
            SetSelectorVisible(takeSelector, false);
            SetSelectorVisible(doubleSelector, false);
        }

        /// <summary>
        /// Skips unassigned selectors; the sprite, which may be null, is passed through to
        /// SetSelector.
        /// </summary>
        private static void SetSelectorVisible(SelectorPickup selector, bool value, Sprite sprite = null)
        {
            if (selector) selector.SetSelector(value, sprite);
        }

        // ─── 触发 ─────────────────────────────────────────────────────────────

        protected override void OnTriggerEnter2D(Collider2D collision)
        {
            base.OnTriggerEnter2D(collision);

            // startBattle comes from the base block; before it is set, entering does nothing.
            if (!startBattle) return;
            // Ignoring entries mid-round stops a second collider from restarting the game or
            // replacing playerCore.
            if (state != CoinFlipState.Idle) return;

            // The Core is looked up in the collider's parents. Without one, the state stays Idle
            // and nothing is shown.
            playerCore = collision.GetComponentInParent<Core>();
            if (playerCore == null) return;

            // 猜正反面本身免费，加倍时由加倍选项收取基础金币
            StartChoosingPhase(isFree: true);
            POBAnalytics.LogTimeline("CoinFlip-Start", "free:true");
        }

        /// <summary>
        /// 开启猜正反面阶段。
        /// </summary>
        /// <param name="isFree">是否免费（免费时正反面选项不设价格，否则使用基础金币）</param>
        private void StartChoosingPhase(bool isFree)
        {
            state = CoinFlipState.Choosing;

            // Free mode gives an empty price dictionary, otherwise baseBet. Every call in this
            // file passes true.
            var bet = isFree ? new Dictionary<ResourceType, int>() : baseBet;

            if (headsSelector)
            {
                headsSelector.SetBasePrice(bet);
                SetSelectorVisible(headsSelector, true, headsSprite);
            }
            if (tailsSelector)
            {
                tailsSelector.SetBasePrice(bet);
                SetSelectorVisible(tailsSelector, true, tailsSprite);
            }
        }

        // ─── 选择正反 ─────────────────────────────────────────────────────────

        private void OnHeadsSelected(SelectorPickup _) => OnCoinSideSelected(true);
        private void OnTailsSelected(SelectorPickup _) => OnCoinSideSelected(false);

        private void OnCoinSideSelected(bool isHeads)
        {
            // The state check drops a second pick, or any pick made outside the Choosing phase.
            if (state != CoinFlipState.Choosing) return;
            playerChoice = isHeads;

            // Both sides are hidden before the flip, so the other option cannot fire during the
            // delay.
            SetSelectorVisible(headsSelector, false);
            SetSelectorVisible(tailsSelector, false);

            POBAnalytics.LogTimeline("CoinFlip-Choice", $"heads:{isHeads}");
            FlipCoin().Forget();
        }

        // ─── 翻转动画 + 结果判定 ─────────────────────────────────────────────

        private async UniTaskVoid FlipCoin()
        {
            // Flipping is set before the await; the check after the delay depends on it still
            // being Flipping.
            state = CoinFlipState.Flipping;

            // If the round was reset and a new flip started during this delay, the token no longer
            // matches and this older flip returns without a result.
            int runToken = ++flipRunToken;

            // 悬念等待
            float delay = Random.Range(suspenseDelay.Min, suspenseDelay.Max);
            // Converts seconds to milliseconds, so 1.2 s becomes 1200 ms. The wait is tied to the
            // object's destroy token, so it is cancelled when the object is destroyed.
            await UniTask.Delay((int)(delay * 1000f), cancellationToken: destroyCancellationToken);

            // 等待期间 state 可能已被外部重置。
            if (runToken != flipRunToken || state != CoinFlipState.Flipping || playerCore == null) return;

            // 决定结果
            bool isHeads = Random.value >= 0.5f;
            // Random.value lies in [0,1], and values at 0.5 or above count as heads, giving a
            // near-even split.
            if (coinRenderer)
                coinRenderer.sprite = isHeads ? headsSprite : tailsSprite;

            bool isWin = playerChoice == isHeads;
            // This logs the streak from before OnWin increments it.
            POBAnalytics.LogTimeline("CoinFlip-Result", $"win:{isWin}, streak:{streakCount}");

            if (isWin)
                OnWin();
            else
                OnLose();
        }

        // ─── 结果处理 ─────────────────────────────────────────────────────────

        private void OnWin()
        {
            // The streak is raised before the comparison, so with a maximum of 5 the fifth
            // consecutive win takes the jackpot branch.
            streakCount++;

            if (streakCount >= maxStreakCount)
            {
                // 连胜达到最大次数，自动结算，不再提供加倍选项
                var payout = CalculatePayout(streakCount);
                // Credits the payout to the player's Core through the resource-increase event.
                SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(playerCore, payout);
                LocalizationUtilities.ShowAlert(jackpotAlertInfo);
                // The coin amount is read only for the analytics line; a payout without coins logs
                // 0.
                int finalGold = payout.GetValueOrDefault(ResourceType.Coin, 0);
                POBAnalytics.LogTimeline("CoinFlip-End", $"finalWin:true, totalGold:{finalGold}, streak:{streakCount}");
                SettleRound(isWin: true);
            }
            else
            {
                // 连续获胜，进入决策阶段：领取 or 加倍
                state = CoinFlipState.Deciding;

                // The streak is kept here; it is paid out only by OnTakeWinnings or by the jackpot
                // branch.
                LocalizationUtilities.ShowAlert(winAlertInfo);

                if (takeSelector)
                {
                    // Taking costs nothing, so it gets an empty price.
                    takeSelector.SetBasePrice(new Dictionary<ResourceType, int>());
                    SetSelectorVisible(takeSelector, true);
                }
                if (doubleSelector)
                {
                    // Doubling is priced at baseBet, whatever the current streak.
                    doubleSelector.SetBasePrice(baseBet);
                    SetSelectorVisible(doubleSelector, true);
                }
            }
        }

        private void OnLose()
        {
            // A loss credits nothing, so any accumulated streak is forfeited.
            LocalizationUtilities.ShowAlert(loseAlertInfo);
            POBAnalytics.LogTimeline("CoinFlip-End", $"finalWin:false, totalGold:0, streak:{streakCount}");
            SettleRound(isWin: false);
        }

        // ─── 领取奖励 ─────────────────────────────────────────────────────────

        private void OnTakeWinnings(SelectorPickup _)
        {
            // The state check means only one of take or double can act per decision.
            if (state != CoinFlipState.Deciding) return;

            SetSelectorVisible(takeSelector, false);
            SetSelectorVisible(doubleSelector, false);

            // Pays for the current streak, e.g. streak 2 with a base of 50 gives 100.
            var payout = CalculatePayout(streakCount);
            SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(playerCore, payout);
            int gold = payout.GetValueOrDefault(ResourceType.Coin, 0);
            POBAnalytics.LogTimeline("CoinFlip-Decision", "take");
            POBAnalytics.LogTimeline("CoinFlip-End", $"finalWin:true, totalGold:{gold}, streak:{streakCount}");
            SettleRound(isWin: true);
        }

        // ─── 加倍继续 ─────────────────────────────────────────────────────────

        private void OnDoubleDown(SelectorPickup _)
        {
            // streakCount is kept, so the next win raises it further and the payout doubles again.
            if (state != CoinFlipState.Deciding) return;

            SetSelectorVisible(takeSelector, false);
            SetSelectorVisible(doubleSelector, false);

            POBAnalytics.LogTimeline("CoinFlip-Decision", "double");
            // 基础金币已由加倍选项收取，再次猜正反面免费
            StartChoosingPhase(isFree: true);
        }

        // ─── 结算 ─────────────────────────────────────────────────────────────

        private void SettleRound(bool isWin)
        {
            // The selectors are hidden and the battle ended with its result before ResetState
            // clears playerCore and the streak.
            state = CoinFlipState.Settlement;
            HideAllSelectors();
            EndBattle(isWin);
            ResetState();
        }

        /// <summary>
        /// playerChoice and flipRunToken are left as they are; a flip still pending after this
        /// reset fails its state or token check.
        /// </summary>
        private void ResetState()
        {
            state = CoinFlipState.Idle;
            streakCount = 0;
            playerCore = null;
        }
    }
}
