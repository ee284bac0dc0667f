/*
 * Runs a tarot reading. Setup stores the core, deck and pick count in a shared presentation
 * holder, and OnEnter takes them into static fields. The deck is shuffled and up to nine face-down
 * cards are laid out, with each button bound to its index in the shuffled list. Each pick rolls
 * the card's orientation from the player's luck, then shows it with accept and reverse choices.
 * Reversing changes coins at once, while card rewards are only granted together after the last
 * pick. The panel then closes and the game returns to Gameplay.
 */
using System.Collections.Generic;
using DG.Tweening;
using DALROVO.CoreSystem;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;
using Random = System.Random;

namespace DALROVO
{
    /// <summary>
    /// 塔罗牌算卦面板。玩家在此选牌、翻牌、对正逆位做出决定。
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime")]
    public class TarotPanel : BasePanel
    {
        [SerializeField] private Transform cardPickingArea;
        [SerializeField] private GameObject cardBackPrefab;

        [SerializeField] private Transform revealArea;
        [SerializeField] private TMP_Text cardNameText;
        [SerializeField] private Image cardImage;
        [SerializeField] private Button acceptButton;
        [SerializeField] private Button reverseButton;
        [SerializeField] private TMP_Text reverseCostText;

        /// <summary>
        /// Static and shared by every instance. They are filled only from the presentation holder
        /// on enter.
        /// </summary>
        private static Core _core;
        private static TarotCardSO[] _deck;
        private static int _pickCount;

        private readonly List<TarotCardSO> _shuffledDeck = new List<TarotCardSO>();
        private readonly List<TarotResult> _results = new List<TarotResult>();

        /// <summary>
        /// Counts completed picks, not a position in the deck. Reaching _pickCount ends the
        /// reading.
        /// </summary>
        private int _currentCardIndex;
        /// <summary>
        /// Counts every reversal in this session, across cards, so each one raises the next
        /// reversal's price.
        /// </summary>
        private int _reverseCount;
        private TarotCardSO _currentCard;
        private bool _currentIsUpright;

        public static void Setup(Core core, TarotCardSO[] deck, int pickCount)
        {
            POBDivinationPresentation.SetTarot(core, deck, pickCount);
        }

        public override void OnEnter()
        {
            base.OnEnter();

            POBDivinationPresentation.TryTakeTarot(out _core, out _deck, out _pickCount);

            _results.Clear();
            _reverseCount = 0;
            _currentCardIndex = 0;

            ShuffleDeck();
            EnterCardPicking();
        }

        public override void OnExit()
        {
            base.OnExit();
            ClearUI();

            _core = null;
            _deck = null;
            POBDivinationPresentation.ClearTarot();
        }

        /// <summary>
        /// Fisher–Yates shuffle. Each index from the end swaps with a random index at or below it,
        /// so every order is equally likely. Without a generator the deck keeps its given order.
        /// </summary>
        private void ShuffleDeck()
        {
            _shuffledDeck.Clear();
            if (_deck == null)
            {
                return;
            }

            _shuffledDeck.AddRange(_deck);

            var rng = RngUtility.BlockRandomRng;
            if (rng == null)
            {
                return;
            }

            for (int i = _shuffledDeck.Count - 1; i > 0; i--)
            {
                int j = rng.Next(0, i + 1);
                (_shuffledDeck[i], _shuffledDeck[j]) = (_shuffledDeck[j], _shuffledDeck[i]);
            }
        }

        private void EnterCardPicking()
        {
            SetGroupActive(cardPickingArea, true);
            SetGroupActive(revealArea, false);

            if (!cardPickingArea)
            {
                return;
            }

            // Destroy takes effect at the end of the frame, so old cards are gone before the first
            // click can reach OnCardPicked.
            foreach (Transform child in cardPickingArea)
            {
                Destroy(child.gameObject);
            }

            if (!cardBackPrefab)
            {
                return;
            }

            // Only the first nine shuffled cards can be picked. Each button's index maps directly
            // into _shuffledDeck.
            int displayCount = Mathf.Min(_shuffledDeck.Count, 9);
            for (int i = 0; i < displayCount; i++)
            {
                var card = Instantiate(cardBackPrefab, cardPickingArea);
                // The loop variable is shared by every iteration of a for loop, so it is copied
                // here. Without the copy, every listener would see the final index.
                int capturedIndex = i;
                var button = card.GetComponent<Button>();
                if (button)
                {
                    button.onClick.AddListener(() => OnCardPicked(capturedIndex));
                }
            }
        }

        /// <summary>
        /// The cards are laid out only once per session. A picked card stays disabled and faded
        /// when the picking area is shown again, so it cannot be chosen twice. With a pick count of
        /// zero or less, every click is ignored.
        /// </summary>
        private void OnCardPicked(int index)
        {
            if (_currentCardIndex >= _pickCount)
            {
                return;
            }

            if (index < 0 || index >= _shuffledDeck.Count)
            {
                return;
            }

            var rng = RngUtility.BlockRandomRng;

            // 根据幸运值计算正位概率
            float uprightChance = 0.5f;
            if (_core != null)
            {
                var stats = _core.GetCoreComponent<Stats>();
                if (stats != null)
                {
                    // Without stats the chance stays 0.5. Missing selector config falls back to a
                    // luck scale of 300 and a strength of 1.5.
                    float luck = stats.GetMax(StatType.Luck);
                    var selectorConfig = ConfigInitSingleton<SelectorConfig>.Current;
                    float scale = selectorConfig ? selectorConfig.LuckScale : 300f;
                    float strength = selectorConfig ? selectorConfig.LuckStrength : 1.5f;
                    uprightChance = DivinationUtility.ComputeUprightChance(luck, scale, strength);
                }
            }

            // With no generator the card is always reversed.
            _currentIsUpright = rng != null && DivinationUtility.RollUpright(rng, uprightChance);

            _currentCard = _shuffledDeck[index];

            if (cardPickingArea && index < cardPickingArea.childCount)
            {
                var cardObj = cardPickingArea.GetChild(index);
                var button = cardObj.GetComponent<Button>();
                if (button)
                {
                    button.interactable = false;
                }

                var canvasGroup = cardObj.GetComponent<CanvasGroup>();
                if (canvasGroup)
                {
                    canvasGroup.DOFade(0.3f, 0.3f).SetUpdate(true);
                }
            }

            EnterCardReveal();
        }

        private void EnterCardReveal()
        {
            SetGroupActive(revealArea, true);
            SetGroupActive(cardPickingArea, false);

            if (cardImage)
            {
                cardImage.sprite = _currentCard.CardSprite;
                cardImage.transform.rotation = _currentIsUpright
                    ? Quaternion.identity
                    : Quaternion.Euler(0f, 0f, 180f);
            }

            string posText = _currentIsUpright ? "【正位】" : "【逆位】";
            if (cardNameText)
            {
                cardNameText.text = $"{_currentCard.CardNameCN} {posText}";
            }

            // The cost shown here matches the one charged in ReverseCard, because _reverseCount
            // does not change in between.
            int cost = CalculateReverseCost();
            if (reverseCostText)
            {
                // An upright card shows the cost as a gain and a reversed card shows it as a
                // charge, matching the increase and decrease events in ReverseCard.
                reverseCostText.text = _currentIsUpright ? $"献祭 (+{cost} 金币)" : $"消灾 (-{cost} 金币)";
            }

            if (acceptButton)
            {
                acceptButton.gameObject.SetActive(true);
                acceptButton.onClick.RemoveAllListeners();
                acceptButton.onClick.AddListener(AcceptCard);
            }

            if (reverseButton)
            {
                reverseButton.gameObject.SetActive(true);
                reverseButton.onClick.RemoveAllListeners();
                reverseButton.onClick.AddListener(ReverseCard);
            }

            PlayRevealAnimation();
        }

        private void PlayRevealAnimation()
        {
            if (!cardImage)
            {
                return;
            }

            // Starting at zero width, the card opens over 0.4 s, and OutBack makes it overshoot
            // slightly before it settles.
            var rect = cardImage.GetComponent<RectTransform>();
            rect.localScale = new Vector3(0f, 1f, 1f);
            rect.DOScaleX(1f, 0.4f).SetEase(Ease.OutBack).SetUpdate(true);
        }

        /// <summary>
        /// Each earlier reversal adds 25. For example, a base of 50 after two reversals costs 100.
        /// </summary>
        private int CalculateReverseCost()
        {
            return _currentCard.ReverseCost + _reverseCount * 25;
        }

        private void AcceptCard()
        {
            var rewards = _currentIsUpright ? _currentCard.UprightRewards : _currentCard.ReversedRewards;
            _results.Add(new TarotResult
            {
                Card = _currentCard,
                IsUpright = _currentIsUpright,
                Rewards = rewards,
                WasReversed = false
            });

            AdvanceToNextCard();
        }

        /// <summary>
        /// Turning upright to reversed pays the player. Turning reversed to upright charges them,
        /// and a failed charge returns early so the same card can still be accepted. Only a
        /// completed flip raises the count, and the result records the new orientation.
        /// </summary>
        private void ReverseCard()
        {
            int cost = CalculateReverseCost();
            var spendResources = new Dictionary<ResourceType, int>
            {
                { ResourceType.Coin, cost }
            };

            if (_currentIsUpright)
            {
                SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(_core, spendResources);
                _currentIsUpright = false;
            }
            else
            {
                bool? success = SubjectFuncEvent<DecreaseResourceEvent, Core, Dictionary<ResourceType, int>, bool>.Trigger(_core, spendResources);
                if (!success.GetValueOrDefault())
                {
                    return;
                }
                _currentIsUpright = true;
            }

            _reverseCount++;

            var rewards = _currentIsUpright ? _currentCard.UprightRewards : _currentCard.ReversedRewards;
            _results.Add(new TarotResult
            {
                Card = _currentCard,
                IsUpright = _currentIsUpright,
                Rewards = rewards,
                WasReversed = true
            });

            AdvanceToNextCard();
        }

        /// <summary>
        /// The accept and reverse buttons are hidden whichever way the reading goes. They are shown
        /// again only when EnterCardReveal runs for the next card.
        /// </summary>
        private void AdvanceToNextCard()
        {
            _currentCardIndex++;

            if (acceptButton) acceptButton.gameObject.SetActive(false);
            if (reverseButton) reverseButton.gameObject.SetActive(false);

            if (_currentCardIndex >= _pickCount)
            {
                FinishDivination();
            }
            else
            {
                SetGroupActive(revealArea, false);
                SetGroupActive(cardPickingArea, true);
            }
        }

        /// <summary>
        /// Rewards are granted in pick order, one resolver call per card, before the panel closes.
        /// </summary>
        private void FinishDivination()
        {
            foreach (var result in _results)
            {
                DivinationRewardResolver.Resolve(_core, result.Rewards);
            }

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

        /// <summary>
        /// Only the lists are emptied here. _pickCount keeps its value until the next OnEnter
        /// overwrites it.
        /// </summary>
        private void ClearUI()
        {
            _results.Clear();
            _shuffledDeck.Clear();
        }
    }
}
