/*
 * Offers CatBar drink options through the card selection panel as a fixed-card request whose
 * options are built on demand. Item assets are warmed up when the pickup is enabled and awaited
 * again on interaction, so options are only generated after loading has finished. A load failure
 * logs and leaves the pickup active, while a refused panel disables it.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Item
{
    /// <summary>
    /// CatBar 饮品拾取物：交互时使用卡牌选择面板展示
    /// CatBarItem 派生出的牌面数据。
    /// </summary>
    public class CatBarItemPickup : POBPickup
    {
        private const int DefaultOptionCount = 3;

        [SerializeField, Min(1)] private int optionCount = DefaultOptionCount;

        protected override bool IsPhysicalItemPickup => true;

        protected override POBPickup.InteractionPurchaseTiming PurchaseTiming => POBPickup.InteractionPurchaseTiming.BeforeInteractNoDeferredConsume;
        protected override bool PrecheckPurchaseWhenDeferred => true;

        protected override void OnEnable()
        {
            base.OnEnable();

            // Fire-and-forget preload; HandleInteractAsync awaits this loader again before
            // building options.
            POBAssets.EnsureCatBarItemAssetsReadyAsync().Forget();
            SpawnLootParticle(ItemRarity.V);
        }

        public override void HandleInteract(CoreSystem.Core core)
        {
            HandleInteractAsync(core).Forget();
        }

        private async Cysharp.Threading.Tasks.UniTaskVoid HandleInteractAsync(CoreSystem.Core core)
        {
            try
            {
                await POBAssets.EnsureCatBarItemAssetsReadyAsync();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[CatBarItemPickup] Failed to load CatBar item assets before interaction: {ex.Message}\n{ex.StackTrace}");
                return;
            }

            if (!GameplaySelectionPanelRouter.TryOpenCardSelection(
                CardSelectionRequest.ForExactCards(
                    core,
                    CardSelectType.Fixed,
                    this,
                    optionCount => GetRandomOptions(core, optionCount),
                    "OutOfAlcohol")))
            {
                Disable();
            }
        }

        public CardDataSO[] GetRandomOptions(CoreSystem.Core core, int maxCount)
        {
            var providerItems = POBAssets.GetAllCatBarItems();
            if (providerItems == null)
                return Array.Empty<CardDataSO>();

            CardDataSO[] items = providerItems
                .Where(item => item != null)
                .ToArray();

            if (items.Length == 0)
                return Array.Empty<CardDataSO>();

            // Both limits are floored at 1 and the smaller wins: with optionCount 3, a request for
            // 5 gives 3 and a request for 0 gives 1.
            int effectiveCount = Mathf.Min(Mathf.Max(1, optionCount), Mathf.Max(1, maxCount));
            return items.GetNegativeCards(core, effectiveCount);
        }
    }
}
