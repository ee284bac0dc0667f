/*
 * Runs a gacha machine pickup. On enable it resets the animator and copies each configured entry's
 * Quantity into a per-index remaining-count table. An interaction starts a draw only when none is
 * running and the purchase succeeds. UpdateRemainingPrizesText sums what is left of the prize
 * entries and, once that reaches zero, either refills the table or disables the pickup.
 * ResolveSelectedItem turns a chosen entry into an item prefab or an asynchronously loaded entity
 * prefab and reports it through a callback, and SpawnResolvedItem places that result above the
 * machine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.Item;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DALROVO
{
    /// <summary>
    /// Gacha machine pickup that spawns a configured item or entity when the player
    /// interacts with it, tracking the remaining quantity of each gacha entry.
    /// </summary>
    public partial class GachaPickup : POBPickup
    {
        /// <summary>
        /// Hashed once, so animator calls do not look up parameter names as strings each time.
        /// </summary>
        private static readonly int Enable = Animator.StringToHash("Enable");
        private static readonly int GachaTrigger = Animator.StringToHash("Gacha");
        private static readonly int Success = Animator.StringToHash("Success");
        private static readonly int Fail = Animator.StringToHash("Fail");

        /// <summary>
        /// Offset from the machine where results spawn and where the editor gizmo is drawn; the
        /// default is two units up.
        /// </summary>
        [SerializeField]
        private Vector3 gachaOffset = new(0, 2, 0);

        [SerializeField]
        private List<GachaItem> gachaItems = new();

        /// <summary>
        /// When true, an exhausted prize pool is restored to its configured quantities instead of
        /// disabling the pickup.
        /// </summary>
        [SerializeField]
        private bool refillAfterEmpty = false;

        /// <summary>
        /// Remaining count keyed by index into gachaItems, so it only stays valid while that list
        /// keeps its order; Init and the refill path rebuild it.
        /// </summary>
        private readonly Dictionary<int, int> currentItemQuantities = new();

        /// <summary>
        /// Non-null while a draw runs; HandleInteract treats it as a lock against overlapping
        /// draws.
        /// </summary>
        private Coroutine gachaCoroutine;
        private Animator anim;

        protected override bool UsesInteractionSpawnSeparation => true;

        protected override InteractionPurchaseTiming PurchaseTiming => InteractionPurchaseTiming.Immediate;

        protected override bool UseEndlessWavePriceIncrease => false;

        protected override void Awake()
        {
            base.Awake();
            // The Animator may be absent on the graphics object, which is why every animator call
            // uses the null-conditional operator.
            anim = graphics.GetComponent<Animator>();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Init();
        }

        private void Init()
        {
            anim?.SetBool(Enable, false);
            // Stopping coroutines and clearing the handle on re-enable keeps an interrupted draw
            // from leaving the machine locked.
            StopAllCoroutines();
            gachaCoroutine = null;

            // With no entries, the method returns before the interact trigger is set, so the
            // machine stays unusable.
            if (gachaItems == null || gachaItems.Count == 0)
            {
                Debug.LogError("Gacha items list is empty or null");
                return;
            }

            currentItemQuantities.Clear();
            // Example: entries with Quantity 3, 1 and 5 give the table {0:3, 1:1, 2:5}.
            for (var i = 0; i < gachaItems.Count; i++)
            {
                currentItemQuantities[i] = gachaItems[i].Quantity;
            }

            SetInteractTrigger(true);
            UpdateRemainingPrizesText();
        }

        public override void EnableInteraction()
        {
            base.EnableInteraction();
            anim?.SetBool(Enable, true);
        }

        public override void DisableInteraction()
        {
            base.DisableInteraction();
            anim?.SetBool(Enable, false);
        }

        public override void HandleInteract(CoreSystem.Core core)
        {
            // This check runs before TryPurchase, so interacting during a draw charges nothing.
            if (gachaCoroutine != null)
            {
                return;
            }

            // Only a successful purchase starts the draw coroutine.
            if (!TryPurchase(this, core))
            {
                return;
            }

            gachaCoroutine = StartCoroutine(Gacha(core));
        }

        private void UpdateRemainingPrizesText()
        {
            // Only prize entries count. Example: prize entries with 0 and 2 left plus a non-prize
            // entry with 4 left sum to 2.
            var remainingPrizeQuantity = gachaItems
                .Select((item, index) => (Item: item, Index: index))
                .Where(entry => entry.Item.IsPrize && currentItemQuantities.ContainsKey(entry.Index))
                .Sum(entry => currentItemQuantities[entry.Index]);

            if (refillAfterEmpty)
            {
                if (remainingPrizeQuantity <= 0)
                {
                    // The refill restores every entry, non-prizes included, to its configured
                    // Quantity.
                    for (var i = 0; i < gachaItems.Count; i++)
                    {
                        currentItemQuantities[i] = gachaItems[i].Quantity;
                    }
                }

                RefreshPriceDisplay();
                return;
            }

            // Without refill, an empty prize pool disables the pickup, and the price display is
            // not refreshed.
            if (remainingPrizeQuantity <= 0)
            {
                DisablePickupCompletely();
                return;
            }

            RefreshPriceDisplay();
        }

        private IEnumerator ResolveSelectedItem(GachaItem selectedConfig, Action<ResolvedGachaItem> onResolved)
        {
            // An entry with no entity name resolves at once to its item prefab, without yielding.
            if (string.IsNullOrWhiteSpace(selectedConfig.EntityName))
            {
                onResolved?.Invoke(new ResolvedGachaItem(selectedConfig.Item, null));
                yield break;
            }

            var loadTask = EntityUtility.LoadPrefabFromEntityNameAsync(selectedConfig.EntityName);
            // Polls the load task each frame, so the result is handled inside the coroutine.
            yield return new WaitUntil(() => loadTask.IsCompleted);

            // A faulted or canceled load reports Missing, which carries no prefab and a false
            // Success.
            if (loadTask.IsFaulted || loadTask.IsCanceled)
            {
                if (loadTask.Exception != null)
                {
                    Debug.LogException(loadTask.Exception, this);
                }

                onResolved?.Invoke(ResolvedGachaItem.Missing);
                yield break;
            }

            onResolved?.Invoke(new ResolvedGachaItem(null, loadTask.Result));
        }

        private void SpawnResolvedItem(ResolvedGachaItem resolveResult)
        {
            var spawnPos = transform.position + gachaOffset;
            // Depth is forced to -0.1, whatever the machine's own z is.
            spawnPos.z = -0.1f;

            // An entity prefab takes precedence over an item prefab.
            if (resolveResult.EntityPrefab)
            {
                BattleManager.SpawnExtraEntity(resolveResult.EntityPrefab, spawnPos, EntityType.Player);
            }
            else if (resolveResult.ItemPrefab)
            {
                // If BattleManager does not accept the item prefab, it is spawned from the item
                // pool instead, inside a scope that tags the spawn with a Gacha source named after
                // the prefab.
                if (!BattleManager.SpawnExtraEntity(resolveResult.ItemPrefab, spawnPos, EntityType.Player))
                {
                    using var source = PickupSpawnRegistry.WithSource(
                        PickupSpawnSource.Named(PickupSpawnSourceKind.Gacha, resolveResult.ItemPrefab.name));
                    AssetsManager.Spawn(resolveResult.ItemPrefab, spawnPos, PoolType.Item);
                }
            }
        }

        protected override void OnDrawGizmosSelected()
        {
            base.OnDrawGizmosSelected();
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(transform.position + gachaOffset, 0.3f);
        }

        private readonly struct ResolvedGachaItem
        {
            /// <summary>
            /// Left at its default value: both prefabs null and Success false.
            /// </summary>
            public static readonly ResolvedGachaItem Missing;

            public bool Success { get; }
            public GameObject ItemPrefab { get; }
            public EntityBase EntityPrefab { get; }

            public ResolvedGachaItem(GameObject itemPrefab, EntityBase entityPrefab)
            {
                ItemPrefab = itemPrefab;
                EntityPrefab = entityPrefab;
                // Success is true when at least one prefab is a live Unity object.
                Success = itemPrefab || entityPrefab;
            }
        }
    }
}
