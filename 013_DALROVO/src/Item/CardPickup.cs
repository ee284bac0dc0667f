/*
 * Turns a world pickup into a request for the card selection panel, in one of two ways chosen by
 * the serialized select type. In the fixed mode, each interaction first resolves the configured
 * card ids against the card catalog into a cached list, and the request reads that list back
 * through a callback; every other mode sends a random-card request. When resolution or opening the
 * panel fails, the pickup disables itself. The cached list is emptied on enable and disable, so it
 * only holds cards between a successful resolve and the next lifecycle change.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO.Item
{
    /// <summary>
    /// 卡牌拾取物：交互时请求询问面板的几选一卡牌选择界面。
    /// </summary>
    public class CardPickup : POBPickup
    {
        [SerializeField] private CardSelectType cardSelectType;
        [SerializeField, SearchableString(nameof(GetFixedCardIdOptions))]
        private string[] fixedCardIds;

        /// <summary>
        /// Filled only by ResolveFixedCards and exposed through FixedCards; it holds distinct card
        /// assets in the order their ids first appear.
        /// </summary>
        private readonly List<CardDataSO> resolvedFixedCards = new List<CardDataSO>();

        protected override bool IsPhysicalItemPickup => true;
        public IReadOnlyList<CardDataSO> FixedCards => resolvedFixedCards;
        private bool IsFixed => cardSelectType == CardSelectType.Fixed;

        protected override POBPickup.InteractionPurchaseTiming PurchaseTiming => POBPickup.InteractionPurchaseTiming.BeforeInteractNoDeferredConsume;
        protected override bool PrecheckPurchaseWhenDeferred => true;

        protected override void OnEnable()
        {
            base.OnEnable();

            resolvedFixedCards.Clear();
            SpawnLootParticle(ItemRarity.V);
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            resolvedFixedCards.Clear();
        }

        public override void HandleInteract(CoreSystem.Core core)
        {
            if (cardSelectType == CardSelectType.Fixed)
            {
                // The && short-circuits, so no panel is requested when any fixed id fails to
                // resolve; either failure ends in Disable.
                bool opened = ResolveFixedCards() && DispatchInteract(core);

                if (!opened)
                    Disable();
                return;
            }

            if (!DispatchInteract(core))
                Disable();
        }

        /// <summary>
        /// 根据卡牌询问类型请求询问面板的几选一协议；没有可用卡牌时返回 false。
        /// </summary>
        private bool DispatchInteract(CoreSystem.Core core)
        {
            if (cardSelectType == CardSelectType.Fixed)
                return GameplaySelectionPanelRouter.TryOpenCardSelection(
                    CardSelectionRequest.ForExactCards(
                        core,
                        cardSelectType,
                        this,
                        _ => resolvedFixedCards));

            return GameplaySelectionPanelRouter.TryOpenCardSelection(
                CardSelectionRequest.ForRandomCards(core, cardSelectType, this));
        }

        private bool ResolveFixedCards()
        {
            resolvedFixedCards.Clear();

            // A missing or empty id array fails rather than opening an empty panel.
            if (fixedCardIds == null || fixedCardIds.Length == 0)
            {
                Debug.LogWarning($"[CardPickup] Fixed card pickup has no card ids: {name}", this);
                return false;
            }

            // An empty catalog is read as not yet loaded; otherwise every id would be reported as
            // unregistered.
            if (!CardDataProvider.GetAllCards().Any())
            {
                Debug.LogWarning($"[CardPickup] Card catalog is not initialized for fixed card pickup: {name}", this);
                return false;
            }

            foreach (string cardId in fixedCardIds)
            {
                if (string.IsNullOrWhiteSpace(cardId))
                {
                    Debug.LogWarning($"[CardPickup] Fixed card pickup has an empty card id: {name}", this);
                    // One bad entry discards the whole set, so the panel never opens with a
                    // partial list.
                    resolvedFixedCards.Clear();
                    return false;
                }

                if (!CardDataProvider.TryGetCard(cardId, out CardDataSO cardData) || !cardData)
                {
                    Debug.LogWarning($"[CardPickup] Fixed card id is not registered in the card catalog: {cardId}", this);
                    resolvedFixedCards.Clear();
                    return false;
                }

                // Duplicates collapse by asset, e.g. ids "a", "a", "b" give two cards.
                if (!resolvedFixedCards.Contains(cardData))
                    resolvedFixedCards.Add(cardData);
            }

            return resolvedFixedCards.Count > 0;
        }

        private static IEnumerable<ValueDropdownItem<string>> GetFixedCardIdOptions()
        {
            return CardIdSelection.GetCardIdDropdownOptions();
        }
    }
}
