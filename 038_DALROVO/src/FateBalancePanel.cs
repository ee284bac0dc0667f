/*
 * Runs a one-round gamble between two hidden reward sides. A static Setup call hands the core and
 * config to the shared presentation holder, and OnEnter takes them from there into static fields.
 * OnEnter then rolls one reward per side and binds the buttons. Each add-gold click deducts coins
 * and shifts the left-win chance toward the side that was paid. Sealing rolls against that chance,
 * grants the winning side's reward, locks the buttons and closes the panel after a short unscaled
 * delay. OnExit clears the shared state, so Setup must run again before the next open.
 */
using System.Collections.Generic;
using DG.Tweening;
using DALROVO.CoreSystem;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// 命运天平面板。玩家左右投入金币影响成功率，最后封印命运结算。
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime")]
    public class FateBalancePanel : BasePanel
    {
        [SerializeField] private Transform balanceGroup;
        [SerializeField] private TMP_Text leftEffectText;
        [SerializeField] private TMP_Text rightEffectText;
        [SerializeField] private Image leftEffectIcon;
        [SerializeField] private Image rightEffectIcon;
        [SerializeField] private Slider probabilitySlider;
        [SerializeField] private TMP_Text leftChanceText;
        [SerializeField] private TMP_Text rightChanceText;
        [SerializeField] private TMP_Text goldSpentText;
        [SerializeField] private Button addGoldLeftButton;
        [SerializeField] private Button addGoldRightButton;
        [SerializeField] private Button sealFateButton;
        [SerializeField] private TMP_Text addGoldCostText;

        [SerializeField] private Transform resultGroup;
        [SerializeField] private TMP_Text resultText;

        /// <summary>
        /// Static, so every instance shares them. They are filled only from the presentation holder
        /// in OnEnter and cleared in OnExit.
        /// </summary>
        private static Core _core;
        private static FateBalanceConfig _config;

        /// <summary>
        /// Each side holds at most one reward. It is an empty array when the matching pool is null
        /// or empty, and null when rolling was skipped.
        /// </summary>
        private DivinationReward[] _leftRewards;
        private DivinationReward[] _rightRewards;
        /// <summary>
        /// Coins paid toward each side this round. They only grow after a successful deduction and
        /// reset on each enter.
        /// </summary>
        private int _goldSpentLeft;
        private int _goldSpentRight;
        private bool _isLeftGood;
        private bool _isRightGood;

        public static void Setup(Core core, FateBalanceConfig config)
        {
            POBDivinationPresentation.SetFateBalance(core, config);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // The out values overwrite the statics even when nothing is stored. In that case _core
            // and _config stay unset, and the gold and seal handlers return early.
            POBDivinationPresentation.TryTakeFateBalance(out _core, out _config);

            _goldSpentLeft = 0;
            _goldSpentRight = 0;

            _leftRewards = null;
            _rightRewards = null;

            SetGroupActive(resultGroup, false);
            SetGroupActive(balanceGroup, true);

            // Rolling must come before DisplayEffects, which reads the rewards chosen here.
            // UpdateProbabilityDisplay then replaces the spent text with the current total.
            RollEffectCombination();
            DisplayEffects();
            UpdateProbabilityDisplay();
            BindButtons();

            if (addGoldCostText && _config)
            {
                addGoldCostText.text = $"{_config.GoldIncrement}💰";
            }
        }

        public override void OnExit()
        {
            base.OnExit();
            UnbindButtons();

            _leftRewards = null;
            _rightRewards = null;
            _core = null;
            _config = null;
            POBDivinationPresentation.ClearFateBalance();
        }

        /// <summary>
        /// Draws the good/bad pattern by weight. With GoodGood 1, GoodBad 2, BadBad 1 the total is
        /// 4: a roll of 0.5 makes both sides good, 2.0 gives one good side chosen by a coin flip,
        /// and 3.5 makes both bad. If every weight is zero, the roll is 0, both comparisons fail,
        /// and both sides come out bad.
        /// </summary>
        private void RollEffectCombination()
        {
            if (_config == null)
            {
                return;
            }

            var rng = RngUtility.BlockRandomRng;
            if (rng == null)
            {
                return;
            }

            // 按权重随机效果组合
            float totalWeight = _config.GoodGoodWeight + _config.GoodBadWeight + _config.BadBadWeight;
            float roll = (float)(rng.NextDouble() * totalWeight);

            if (roll < _config.GoodGoodWeight)
            {
                _isLeftGood = true;
                _isRightGood = true;
            }
            else if (roll < _config.GoodGoodWeight + _config.GoodBadWeight)
            {
                bool isLeftGood = rng.NextDouble() < 0.5;
                _isLeftGood = isLeftGood;
                _isRightGood = !isLeftGood;
            }
            else
            {
                _isLeftGood = false;
                _isRightGood = false;
            }

            // 从奖池中随机选择
            _leftRewards = PickRewardFromPool(_isLeftGood ? _config.GoodRewardPool : _config.BadRewardPool, rng);
            _rightRewards = PickRewardFromPool(_isRightGood ? _config.GoodRewardPool : _config.BadRewardPool, rng);
        }

        /// <summary>
        /// Picks one entry uniformly and wraps it in a one-element array, matching the array form
        /// the resolver takes. The same entry can land on both sides.
        /// </summary>
        private DivinationReward[] PickRewardFromPool(DivinationReward[] pool, System.Random rng)
        {
            if (pool == null || pool.Length == 0)
            {
                return System.Array.Empty<DivinationReward>();
            }

            int idx = rng.Next(0, pool.Length);
            return new[] { pool[idx] };
        }

        private void DisplayEffects()
        {
            DisplaySide(_leftRewards, leftEffectText, leftEffectIcon);
            DisplaySide(_rightRewards, rightEffectText, rightEffectIcon);

            if (goldSpentText)
            {
                goldSpentText.text = "已投入: 0💰";
            }
        }

        /// <summary>
        /// Shows only the first reward. It falls back to the enum name when there is no
        /// description, and hides the icon unless the reward's buff has a sprite.
        /// </summary>
        private void DisplaySide(DivinationReward[] rewards, TMP_Text text, Image icon)
        {
            if (rewards == null || rewards.Length == 0)
            {
                if (text)
                {
                    text.text = "";
                }
                if (icon)
                {
                    icon.gameObject.SetActive(false);
                }
                return;
            }

            var reward = rewards[0];
            if (text)
            {
                text.text = string.IsNullOrEmpty(reward.Description)
                    ? reward.Type.ToString()
                    : reward.Description;
            }

            if (icon)
            {
                if (reward.BuffRef != null && reward.BuffRef.BuffIcon != null)
                {
                    icon.sprite = reward.BuffRef.BuffIcon;
                    icon.gameObject.SetActive(true);
                }
                else
                {
                    icon.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// The slider always spans 0 to 1 and shows the left chance. Each side's percentage is
        /// rounded on its own.
        /// </summary>
        private void UpdateProbabilityDisplay()
        {
            float leftChance = CalculateLeftChance();

            if (probabilitySlider)
            {
                probabilitySlider.minValue = 0f;
                probabilitySlider.maxValue = 1f;
                probabilitySlider.value = leftChance;
            }

            if (leftChanceText)
            {
                leftChanceText.text = $"{Mathf.RoundToInt(leftChance * 100f)}%";
            }

            if (rightChanceText)
            {
                rightChanceText.text = $"{Mathf.RoundToInt((1f - leftChance) * 100f)}%";
            }

            int totalSpent = _goldSpentLeft + _goldSpentRight;
            if (goldSpentText)
            {
                goldSpentText.text = $"已投入: {totalSpent}💰";
            }
        }

        /// <summary>
        /// Each side's bonus is its balance chance minus the neutral 0.5. The right bonus is
        /// subtracted from the left one. For example, excesses of 0.2 left and 0.05 right give
        /// 0.65. Equal spending cancels out to 0.5, and the result is clamped to 15–85%, so neither
        /// side is ever certain. A non-positive ScaleFactor falls back to 100.
        /// </summary>
        private float CalculateLeftChance()
        {
            if (_config == null)
            {
                return 0.5f;
            }

            float scale = _config.ScaleFactor > 0 ? _config.ScaleFactor : 100f;
            float maxBonus = _config.MaxBonus;
            float leftExcess = DivinationUtility.ComputeBalanceChance(_goldSpentLeft, scale, maxBonus) - 0.5f;
            float rightExcess = DivinationUtility.ComputeBalanceChance(_goldSpentRight, scale, maxBonus) - 0.5f;
            return Mathf.Clamp(0.5f + leftExcess - rightExcess, 0.15f, 0.85f);
        }

        /// <summary>
        /// Old listeners are removed first so that re-entering the panel does not stack duplicate
        /// handlers. Interactable is restored here because SealFate turns it off.
        /// </summary>
        private void BindButtons()
        {
            if (addGoldLeftButton)
            {
                addGoldLeftButton.interactable = true;
                addGoldLeftButton.onClick.RemoveAllListeners();
                addGoldLeftButton.onClick.AddListener(() => AddGoldToSide(true));
            }

            if (addGoldRightButton)
            {
                addGoldRightButton.interactable = true;
                addGoldRightButton.onClick.RemoveAllListeners();
                addGoldRightButton.onClick.AddListener(() => AddGoldToSide(false));
            }

            if (sealFateButton)
            {
                sealFateButton.interactable = true;
                sealFateButton.onClick.RemoveAllListeners();
                sealFateButton.onClick.AddListener(SealFate);
            }
        }

        private void UnbindButtons()
        {
            if (addGoldLeftButton)
            {
                addGoldLeftButton.onClick.RemoveAllListeners();
            }
            if (addGoldRightButton)
            {
                addGoldRightButton.onClick.RemoveAllListeners();
            }
            if (sealFateButton)
            {
                sealFateButton.onClick.RemoveAllListeners();
            }
        }

        /// <summary>
        /// The side's total only grows after the coin deduction reports success. A null or false
        /// result leaves both totals and the display unchanged.
        /// </summary>
        private void AddGoldToSide(bool favorLeft)
        {
            if (!_core || !_config)
            {
                return;
            }

            int goldCost = _config.GoldIncrement;

            // 扣除金币
            var resources = new Dictionary<ResourceType, int>
            {
                { ResourceType.Coin, goldCost }
            };

            bool? success = SubjectFuncEvent<DecreaseResourceEvent, Core, Dictionary<ResourceType, int>, bool>.Trigger(_core, resources);
            if (!success.GetValueOrDefault())
            {
                return;
            }

            // 增加投入
            if (favorLeft)
            {
                _goldSpentLeft += goldCost;
            }
            else
            {
                _goldSpentRight += goldCost;
            }

            UpdateProbabilityDisplay();
        }

        /// <summary>
        /// A roll in [0,1) below the current left chance picks left; for instance, a chance of 0.65
        /// and a roll of 0.4 give left. With no config the chance is 0.5.
        /// </summary>
        private void SealFate()
        {
            if (!_core)
            {
                return;
            }

            var rng = RngUtility.BlockRandomRng;
            if (rng == null)
            {
                return;
            }

            // 随机决定左右哪个胜出
            float roll = (float)rng.NextDouble();
            float leftChance = CalculateLeftChance();

            bool leftWins = roll < leftChance;
            var rewards = leftWins ? _leftRewards : _rightRewards;
            string sideName = leftWins ? "左" : "右";

            // 发放奖励
            if (rewards != null && rewards.Length > 0)
            {
                DivinationRewardResolver.Resolve(_core, rewards);
            }

            // 禁用按钮
            if (addGoldLeftButton)
            {
                addGoldLeftButton.interactable = false;
            }
            if (addGoldRightButton)
            {
                addGoldRightButton.interactable = false;
            }
            if (sealFateButton)
            {
                sealFateButton.interactable = false;
            }

            ShowResult(rewards, sideName);
        }

        private void ShowResult(DivinationReward[] rewards, string sideName)
        {
            SetGroupActive(resultGroup, true);

            if (resultText)
            {
                if (rewards != null && rewards.Length > 0)
                {
                    string desc = string.IsNullOrEmpty(rewards[0].Description)
                        ? rewards[0].Type.ToString()
                        : rewards[0].Description;
                    resultText.text = $"命运抉择：{sideName}侧胜出\n{desc}";
                }
                else
                {
                    resultText.text = $"命运抉择：{sideName}侧胜出";
                }
            }

            // SetUpdate(true) lets the delay run on unscaled time, so the panel still closes if
            // the game's time scale is zero.
            DOVirtual.DelayedCall(1.5f, CloseFateBalance).SetUpdate(true);
        }

        /// <summary>
        /// The panel is closed before control is handed back to the Gameplay state.
        /// </summary>
        private void CloseFateBalance()
        {
            CloseCurrentPanel();
            GameStateEvent.RaiseChangeGameStateEvent(this, GameState.Gameplay);
        }

        private void SetGroupActive(Transform group, bool active)
        {
            if (group)
            {
                group.gameObject.SetActive(active);
            }
        }
    }
}
