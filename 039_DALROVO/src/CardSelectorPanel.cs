/*
 * Runs a three-option pick panel for cards or stat forge results. A router hands it a request, and
 * HandleCardSelectionRequest fills option slots that were created once at init. The panel opens
 * only when at least one option exists. Clicks arrive through static events that are subscribed
 * only between OnEnter and OnExit. A pick charges the source pickup if there is one, grants the
 * card or forge result, closes the panel and tells the router the request is finished. Leaving
 * without a pick completes the request one frame later. Reroll count comes from talents, and a
 * paid reroll is charged only after a new roll succeeds.
 */
using DALROVO.CoreSystem;
using DALROVO.Item;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public class CardSelectorPanel : BasePanel
    {
        /// <summary>
        /// Cloned three times at init. Those clones are reused for every request, and cards beyond
        /// the slot count are never shown.
        /// </summary>
        [SerializeField] private CardSelectorInfo cardTemplate;
        [SerializeField] private Transform cardLayout;
        private readonly List<CardSelectorInfo> cardUI = new();

        /// <summary>
        /// Optional. Without both template and layout no forge slots exist, and the forge path
        /// reports no options.
        /// </summary>
        [SerializeField] private StatForgeSelectorInfo forgeTemplate;
        [SerializeField] private Transform forgeLayout;
        private readonly List<StatForgeSelectorInfo> forgeUI = new();

        [SerializeField] private Button reRollButton;
        [SerializeField] private Button sellButton;
        [SerializeField] private Button inventoryButton;

        private Core currentCore;
        private POBPickup currentPickup;
        private CardSelectType currentSelectType;
        /// <summary>
        /// Holds the last forge roll. A forge pick is accepted only if it is one of these options.
        /// </summary>
        private ForgeRollSet currentForgeRollSet;
        private TextMeshProUGUI reRollText;
        /// <summary>
        /// Empty-pool alert key taken from the request. Null falls back to a key chosen by select
        /// type.
        /// </summary>
        private string currentEmptyTextKey;
        /// <summary>
        /// True from a successful open until the router is told the request is done. It keeps
        /// completion from reaching the router twice.
        /// </summary>
        private bool hasActiveCardSelectionRequest;
        /// <summary>
        /// Set just before a pick or sell closes the panel, so the OnExit check does not also
        /// schedule a deferred completion.
        /// </summary>
        private bool isClosingActiveCardSelectionRequest;
        /// <summary>
        /// Keeps OnExit from scheduling more than one deferred completion while one is pending.
        /// </summary>
        private bool completeCardSelectionAfterExitScheduled;

        /// <summary>
        /// Both are reset together in UpdateButton. For example, with both reroll talents max is 2,
        /// and after one reroll usedTimes is 1.
        /// </summary>
        private int remainingReRolls;
        private int maxReRolls;
        private bool hasReRoll1;
        private bool hasReRoll2;

        private static SelectorConfig selectorConfig => POBAssets.SelectorConfig;
        private static TalentConfig talentConfig => ConfigInitSingleton<TalentConfig>.Current;

        // 当前是第几次 reroll（已用次数）
        private int usedTimes => maxReRolls - remainingReRolls;

        /// <summary>
        /// Creates the slot pools once. The router handler registered here stays until OnDestroy,
        /// unlike the click listeners, which follow OnEnter and OnExit.
        /// </summary>
        protected override UniTask OnInitAsync()
        {
            for (int i = 0; i < 3; i++)
            {
                cardUI.Add(Instantiate(cardTemplate, cardLayout));
                cardUI[i].gameObject.SetActive(false);
            }

            if (forgeTemplate && forgeLayout)
            {
                for (int i = 0; i < 3; i++)
                {
                    forgeUI.Add(Instantiate(forgeTemplate, forgeLayout));
                    forgeUI[i].gameObject.SetActive(false);
                }
            }

            if (reRollText == null)
            {
                // Cached once. RefreshReRollButton writes the paid-cost label into it.
                reRollText = reRollButton.GetComponentInChildren<TextMeshProUGUI>();
            }

            GameplaySelectionPanelRouter.RegisterCardSelectionHandler(HandleCardSelectionRequest);
            return base.OnInitAsync();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            GameplaySelectionPanelRouter.UnregisterCardSelectionHandler(HandleCardSelectionRequest);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // These static events are shared by every option instance, so subscribing only while
            // entered routes clicks here only while the panel is open.
            CardSelectorInfo.OnSelected += HandleSelected;
            StatForgeSelectorInfo.OnForgeSelected += HandleForgeSelected;
            reRollButton.onClick.AddListener(HandleReRoll);
            sellButton.onClick.AddListener(HandleSell);
            inventoryButton.onClick.AddListener(HandleInventory);
        }

        public override void OnExit()
        {
            base.OnExit();
            CardSelectorInfo.OnSelected -= HandleSelected;
            StatForgeSelectorInfo.OnForgeSelected -= HandleForgeSelected;
            reRollButton.onClick.RemoveListener(HandleReRoll);
            sellButton.onClick.RemoveListener(HandleSell);
            inventoryButton.onClick.RemoveListener(HandleInventory);
            // Leaving by any route other than a pick or sell still finishes the router's request,
            // deferred by one frame.
            if (hasActiveCardSelectionRequest && !isClosingActiveCardSelectionRequest)
                CompleteActiveCardSelectionRequestAfterExitAsync().Forget();
        }

        /// <summary>
        /// Returns false without opening when nothing can be shown, and no active request is
        /// recorded. The core, type, pickup and empty key are stored either way.
        /// </summary>
        private bool HandleCardSelectionRequest(CardSelectionRequest request)
        {
            if (request.ClosePanelsBeforeOpen && MonoSingleton<PanelManager>.Instance)
            {
                MonoSingleton<PanelManager>.Instance.CloseAllPanel();
            }

            currentCore = request.Core;
            currentSelectType = request.SelectType;
            currentPickup = request.SourcePickup;
            currentEmptyTextKey = request.EmptyTextKey;
            // Both buttons start hidden. Only paths that call UpdateButton reveal them, according
            // to talents.
            reRollButton.gameObject.SetActive(false);
            sellButton.gameObject.SetActive(false);

            bool hasOptions;
            if (request.SelectType == CardSelectType.StatForge)
            {
                hasOptions = UpdateForgeUI();
                if (hasOptions)
                {
                    UpdateButton();
                }
            }
            else if (request.ResolveCards != null)
            {
                // 自定义卡池：直接交给外部业务（如转职）按自己的规则决定展示哪些卡。
                IReadOnlyList<CardDataSO> preferred = request.ResolveCards(cardUI.Count);
                // Null entries are dropped. A null list reaches UpdateCardUI as null and falls
                // back to the type's default pool.
                CardDataSO[] exact = preferred?
                    .Where(c => c)
                    .ToArray();
                hasOptions = UpdateCardUI(exact, request.UseExactCards);
            }
            else
            {
                // CheckCards gets the source pickup, so a Fixed request shows its pre-generated
                // cards.
                hasOptions = CheckCards(request.SelectType, currentPickup as CardPickup);
                // Only Cards requests get talent buttons here, so Fixed picks keep reroll and sell
                // hidden.
                if (hasOptions &&
                    (request.SelectType == CardSelectType.Cards ||
                     request.SelectType == CardSelectType.StatForge))
                {
                    UpdateButton();
                }
            }

            if (!hasOptions)
                return false;

            hasActiveCardSelectionRequest = true;
            isClosingActiveCardSelectionRequest = false;
            // The request is marked active before opening, so an exit during or after opening will
            // complete it.
            MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(POBPanelKey.CardSelectorPanel);
            return true;
        }

        /// <summary>
        /// 检查并生成卡牌选项
        /// </summary>
        private bool CheckCards(CardSelectType selectType, CardPickup pickup)
        {
            // 锻造属性走 Forge 通路，复用 reroll + selector 的 UI
            if (selectType == CardSelectType.StatForge)
                return UpdateForgeUI();

            // Nulls and duplicates are removed. No pickup, or no fixed cards, ends in the empty
            // alert and a false result.
            if (selectType == CardSelectType.Fixed)
            {
                // 固定额外三选一：直接呈现拾取物预生成的三张卡，绕开原有抽奖/可解锁池。
                CardDataSO[] fixedCards = pickup?.FixedCards?
                    .Where(c => c)
                    .Distinct()
                    .ToArray();
                return UpdateCardUI(fixedCards, asExactList: true);
            }

            return UpdateCardUI();
        }

        private void UpdateButton()
        {
            // Relies on currentCore, which the request handler assigns before this runs.
            TalentInventory talentInventory = currentCore.GetCoreComponent<PlayerInventory>().TalentInventory;

            bool hasSell = talentInventory.ContainTalent(talentConfig.SellCardTalent);
            sellButton.gameObject.SetActive(hasSell);

            // reroll 次数取决于天赋
            hasReRoll1 = talentInventory.ContainTalent(talentConfig.ReRollTalent);
            hasReRoll2 = talentInventory.ContainTalent(talentConfig.ReRollTalent_2);
            // One reroll per owned talent, so the total is 0, 1 or 2.
            maxReRolls = remainingReRolls = (hasReRoll1 ? 1 : 0) + (hasReRoll2 ? 1 : 0);

            RefreshReRollButton();
        }

        private void RefreshReRollButton()
        {
            // At zero the button is hidden, disabled and its cost label cleared.
            if (remainingReRolls <= 0)
            {
                reRollButton.gameObject.SetActive(false);
                reRollButton.interactable = false;
                reRollText.text = string.Empty;
                return;
            }

            reRollButton.gameObject.SetActive(true);
            reRollButton.interactable = true;

            // 下一次是不是要扣费
            bool isPaidReRoll = NextReRollIsPaid();
            // The cost label appears only when the next reroll will charge.
            reRollText.text = isPaidReRoll
                ? POBUtilities.StringUtilities.ResourceString(selectorConfig.ReRollCard_2_Resource)
                : string.Empty;
        }

        /// <summary>
        /// 下一次点击 reroll 是否需要扣费
        /// </summary>
        private bool NextReRollIsPaid()
        {
            // Trace: with only the second talent, every reroll is paid. With both talents, the
            // first is free and the second, at usedTimes 1, is paid. With only the first talent,
            // no reroll is paid.
            if (!hasReRoll2)
                return false;

            if (!hasReRoll1)
                return true;

            // 已经用过 1 次免费了 → 下一次才扣费
            return usedTimes >= 1;
        }

        private void HandleReRoll()
        {
            if (remainingReRolls <= 0)
                return;

            bool isPaidReRoll = NextReRollIsPaid();

            // 价格写在 SelectorConfig 里
            Dictionary<ResourceType, int> cost = selectorConfig.ReRollCard_2_Resource;

            // 1) 先检查能不能付（不扣费）
            if (isPaidReRoll && !CanPayReRoll(cost))
                return;

            // 2) 试着重新抽卡（抽到空池也不扣钱，也不占次数）
            bool success = currentSelectType == CardSelectType.StatForge
                ? UpdateForgeUI()
                : UpdateCardUI();
            if (!success) return;

            // 3) 抽卡成功后，再真正扣费
            if (isPaidReRoll)
            {
                bool? ok = SubjectFuncEvent<DecreaseResourceEvent, Core, Dictionary<ResourceType, int>, bool>
                    .Trigger(currentCore, cost);
                // If deduction fails, the freshly rolled options stay on screen but no reroll is
                // consumed.
                if (ok != true) return;
            }

            // 4) 一切就绪才消耗次数
            remainingReRolls--;

            // Reaching zero hides the button. Otherwise the label is recomputed for the next
            // reroll.
            RefreshReRollButton();
        }

        /// <summary>
        /// Missing inventory means the player cannot pay, and a null cost means free. Each positive
        /// cost entry is compared with held amounts, with missing types counted as 0. For example,
        /// a cost of 5 with 3 held fails. Zero or negative entries are skipped.
        /// </summary>
        private bool CanPayReRoll(Dictionary<ResourceType, int> resource)
        {
            var resources = currentCore.GetCoreComponent<PlayerInventory>()?.ResourceInventory?.CurrentResources;
            if (resources == null)
                return false;

            if (resource == null)
                return true;

            foreach (var kv in resource)
            {
                if (kv.Value <= 0)
                    continue;

                if (resources.GetValueOrDefault(kv.Key, 0) < kv.Value)
                    return false;
            }

            return true;
        }

        private void HandleSell()
        {
            // Hidden first, so the button cannot be pressed again in this request. A failed
            // purchase below leaves the panel open without it.
            sellButton.gameObject.SetActive(false);

            // 卖牌只在关卡 pickup 流程里有意义——此时付钱买的正是 pickup 上的那张卡。
            // 若是 pickup 之外的选牌来源（如转职抽牌）误触发了卖牌，静默跳过即可。
            if (currentPickup != null)
            {
                if (!POBPickup.TryPurchase(currentPickup, currentCore)) return;
                currentPickup.Disable();
                currentPickup = null;
            }

            // Sell pays out the configured resources instead of granting a card.
            SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(currentCore, selectorConfig.SellCardResource);
            BaseEvent<SFXEvent, AudioInfo>.Trigger(pickupConfig.GoldAudio);

            // Set before closing, so if OnExit runs it skips the deferred path. This method
            // completes the request itself.
            isClosingActiveCardSelectionRequest = true;
            MonoSingleton<PanelManager>.Instance.ClosePanel();
            CompleteActiveCardSelectionRequest();
        }

        private void HandleInventory()
        {
            MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(POBPanelKey.InventoryPanel);
        }

        /// <summary>
        /// 三选一卡牌UI生成
        /// </summary>
        private bool UpdateCardUI(CardDataSO[] cards = null, bool asExactList = false)
        {
            // Without a core nothing can be rolled. Returns false with no alert.
            if (!currentCore)
                return false;

            HideForgeUI();
            CardDataSO[] showCards;
            if (cards != null)
            {
                // Exact lists are shown as given, up to the slot count. Otherwise the given cards
                // go through CardUtility.GetNegativeCards with that count.
                showCards = asExactList
                    ? cards
                        .Where(c => c)
                        .Take(cardUI.Count)
                        .ToArray()
                    : CardUtility.GetNegativeCards(cards, currentCore, cardUI.Count);
            }
            else if (currentSelectType == CardSelectType.Cards)
            {
                // Only the Cards type draws from the general pool when no list is given. Other
                // types end up empty.
                showCards = CardUtility.GetCards(currentCore);
            }
            else
            {
                showCards = null;
            }

            if (showCards == null || showCards.Length < 1)
            {
                // The request's key wins. Cards and Fixed fall back to OutOfCards, and other types
                // pass null.
                string emptyTextKey = currentEmptyTextKey ?? currentSelectType switch
                {
                    CardSelectType.Cards => "OutOfCards",
                    CardSelectType.Fixed => "OutOfCards",
                    _ => null
                };
                POBAlert.ShowUITable(emptyTextKey, 2f);
                return false;
            }

            // Slots beyond the shown count are hidden. For example, two cards leave the third slot
            // off.
            for (int i = 0; i < cardUI.Count; i++)
            {
                if (i < showCards.Length)
                {
                    cardUI[i].gameObject.SetActive(true);
                    cardUI[i].InitCardData(showCards[i]);
                }
                else
                {
                    cardUI[i].gameObject.SetActive(false);
                }
            }

            // The first slot becomes the default focus for keyboard or controller navigation.
            SelectDefaultOption(cardUI[0].gameObject);
            return true;
        }

        private void HideForgeUI()
        {
            foreach (var info in forgeUI)
            {
                if (info)
                    info.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Hides card slots first, then rolls one forge option per slot. The roll set is stored so
        /// that a later pick can be validated against it.
        /// </summary>
        private bool UpdateForgeUI()
        {
            if (!currentCore)
                return false;

            foreach (var info in cardUI)
            {
                if (info)
                    info.gameObject.SetActive(false);
            }

            if (!forgeTemplate || !forgeLayout || forgeUI.Count < 1)
                return false;

            StatForgeInventory forgeInv = currentCore.GetCoreComponent<PlayerInventory>()?.StatForgeInventory;
            currentForgeRollSet = StatForgeService.RollOptions(forgeInv, forgeUI.Count);
            var rolled = currentForgeRollSet.Options;
            // An empty roll hides all forge slots and shows the generic empty alert, ignoring the
            // request's key.
            if (rolled == null || rolled.Count < 1)
            {
                HideForgeUI();
                POBAlert.ShowUITable("OutOfCards", 2f);
                return false;
            }

            for (int i = 0; i < forgeUI.Count; i++)
            {
                if (i < rolled.Count)
                {
                    forgeUI[i].gameObject.SetActive(true);
                    forgeUI[i].InitForgeData(rolled[i]);
                }
                else
                {
                    forgeUI[i].gameObject.SetActive(false);
                }
            }

            SelectDefaultOption(forgeUI[0].gameObject);
            return true;
        }

        private void SelectDefaultOption(GameObject target)
        {
            // While the panel is inactive, focus cannot be set on the event system. The target is
            // kept in lastSelected unless a still-active selection is already stored there.
            if (!gameObject.activeInHierarchy)
            {
                if (!lastSelected || !lastSelected.activeSelf)
                    lastSelected = target;
                return;
            }

            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(target);
        }

        /// <summary>
        /// A failed purchase leaves the panel open and the request active. The card is granted
        /// after the close, and the router is told last.
        /// </summary>
        private void HandleSelected(CardDataSO card)
        {
            // 有 pickup 才需要确认/扣费购买；战后等无 pickup 的来源必须照常发卡。
            if (currentPickup)
            {
                if (!POBPickup.TryPurchase(currentPickup, currentCore)) return;
                currentPickup.Disable();
                currentPickup = null;
            }

            isClosingActiveCardSelectionRequest = true;
            MonoSingleton<PanelManager>.Instance.ClosePanel();
            // Add the selected card to the collection
            SubjectEvent<AddCardEvent, Core, CardMutationContext>.Trigger(
                currentCore,
                new CardMutationContext(card, CardMutationReason.Runtime));
            CompleteActiveCardSelectionRequest();
        }

        private void HandleForgeSelected(ForgeOption option)
        {
            // Validation runs before any purchase, so a stale or foreign option never charges the
            // pickup.
            if (!TryValidateForgeOption(option, out StatForgeInventory inv))
                return;

            // 有 pickup 才需要确认/扣费购买；战后等无 pickup 的来源必须照常发放锻造结果。
            if (currentPickup && !POBPickup.TryPurchase(currentPickup, currentCore))
                return;

            StatForgeConfig cfg = ConfigInitSingleton<StatForgeConfig>.Current;
            // Without a forge config, the pity counter carries over unchanged.
            int nextPity = cfg != null
                ? StatForgeService.CalculateNextPityCounter(
                    inv.PityCounter,
                    cfg.PityThresholdRarity,
                    option)
                : inv.PityCounter;

            // The result goes into the inventory before the pickup is disabled, matching the order
            // in which the purchase was already taken.
            inv.Add(option.Rolled, nextPity, false);

            if (currentPickup)
            {
                currentPickup.Disable();
                currentPickup = null;
            }

            isClosingActiveCardSelectionRequest = true;
            MonoSingleton<PanelManager>.Instance.ClosePanel();
            CompleteActiveCardSelectionRequest();
        }

        /// <summary>
        /// Clears both flags and notifies the router only while a request is active, so repeated
        /// calls notify at most once.
        /// </summary>
        private void CompleteActiveCardSelectionRequest()
        {
            if (!hasActiveCardSelectionRequest)
                return;

            hasActiveCardSelectionRequest = false;
            isClosingActiveCardSelectionRequest = false;
            GameplaySelectionPanelRouter.CompleteCardSelection();
        }

        /// <summary>
        /// Waits one frame. It completes only if no pick finished the request meanwhile and the
        /// panel object still exists.
        /// </summary>
        private async UniTaskVoid CompleteActiveCardSelectionRequestAfterExitAsync()
        {
            if (completeCardSelectionAfterExitScheduled)
                return;

            completeCardSelectionAfterExitScheduled = true;
            await UniTask.Yield();
            completeCardSelectionAfterExitScheduled = false;

            if (!this)
                return;

            CompleteActiveCardSelectionRequest();
        }

        /// <summary>
        /// Fails when there is no core, no definition or rolled data, or no forge inventory. The
        /// last check can fail with inv already set.
        /// </summary>
        private bool TryValidateForgeOption(ForgeOption option, out StatForgeInventory inv)
        {
            inv = null;
            if (!currentCore)
                return false;

            if (!option.Def || option.Rolled == null)
                return false;

            inv = currentCore.GetCoreComponent<PlayerInventory>()?.StatForgeInventory;
            if (inv == null)
                return false;

            // 必须出自本次 roll 的三个选项，防止 UI 状态过期后伪造奖励。
            return currentForgeRollSet.Options != null && currentForgeRollSet.Options.Contains(option);
        }
    }
}
