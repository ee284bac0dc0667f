/*
 * Grants coins to the interacting core. The amount is either a random roll in the configured gold
 * range or a percentage of a recorded coin total: the shop robbery spend in endless runs, the
 * saved round coin reduction otherwise. OnEnable computes the amount for display, and
 * HandleInteract recomputes it for endless robberies before granting it once through Stats and an
 * IncreaseResourceEvent. A coroutine then plays the effect and disables the pickup. Leaving the
 * room collects it automatically unless it has a cost.
 */
using System.Collections;
using System.Collections.Generic;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using PixelCrushers;
using DALROVO.POBUtilities;
using UnityEngine;

namespace DALROVO.Item
{
    public class GoldPickup : POBPickup
    {
        /// <summary>
        /// Share of the recorded coin total granted when useRoundResource is set. For example, 0.5
        /// of 37 gives 18.5, which Mathf.RoundToInt rounds to the even value 18.
        /// </summary>
        [SerializeField] [Range(0f, 1f)] private float percentage = 0.5f;
        [SerializeField] private bool useRoundResource;
        /// <summary>
        /// Reused across enables, and only the Coin key is ever written.
        /// </summary>
        private readonly Dictionary<ResourceType, int> gold = new();
        /// <summary>
        /// Guards against a second grant from interaction or room exit, and is reset on each
        /// enable.
        /// </summary>
        private bool hasCollected;

        protected override bool IsPhysicalItemPickup => true;

        protected override void OnEnable()
        {
            base.OnEnable();
            hasCollected = false;
            SpawnLootParticle(ItemRarity.IV);

            // Without useRoundResource, a random coin count is drawn from the resource RNG between
            // the configured min and max. A missing round reduction counts as 0.
            gold[ResourceType.Coin] = useRoundResource
                ? Mathf.RoundToInt((POBSceneManager.CurrentRunMode == GameRunMode.Endless
                                       ? GameProgressManager.GetShopRobberyCoinSpend(out _)
                                       : GameProgressManager.SaveData.RoundResourceReduce.GetValueOrDefault(ResourceType.Coin, 0)) * percentage)
                : RandomHelper.NextInt(RngUtility.ResourceRng, pickupConfig.GoldRange.Min, pickupConfig.GoldRange.Max);

            // Only round-resource gold shows its amount; random gold shows empty text.
            interactiveText.SetText(useRoundResource ? StringUtilities.ResourceString(gold) : string.Empty);
        }


        public override void HandleInteract(Core core)
        {
            if (core == null) return;
            if (hasCollected) return;

            var isShopRobbery = useRoundResource && POBSceneManager.CurrentRunMode == GameRunMode.Endless;
            var spendSequence = 0;
            // Endless robberies recompute from the spend value at collection time and keep its
            // sequence number, so the claim can be recorded against that spend.
            if (isShopRobbery)
            {
                var totalSpend = GameProgressManager.GetShopRobberyCoinSpend(out spendSequence);
                gold[ResourceType.Coin] = Mathf.RoundToInt(totalSpend * percentage);
            }

            // Marked collected before granting, so any later call, including one from room exit,
            // stops at the guard above.
            hasCollected = true;
            core.GetCoreComponent<Stats>().GetModResource(gold);
            SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(core, gold);

            if (isShopRobbery)
                GameProgressManager.RecordShopRobberyClaim(spendSequence);

            var coinAmount = gold.GetValueOrDefault(ResourceType.Coin, 0);
            // A zero amount skips the popup but still plays the effect and disables the pickup.
            if (coinAmount > 0)
                POBAssetsUtilities.SpawnPopupText(
                    transform.position + Vector3.up * 0.5f,
                    StringUtilities.CoinString(coinAmount),
                    Color.yellow,
                    1.8f,
                    2f);
            StartCoroutine(PlayEffect());

            SetInteractTrigger(false);
        }

        protected override void HandleExitRoomWithCore(Core core)
        {
            if (core == null) return;
            if (hasCollected) return;
            // If the gold requires a purchase, do not collect on exit — only on explicit interact.
            if (HasAnyCost()) return;

            HandleInteract(core);
        }

        private IEnumerator PlayEffect()
        {
            SetInteractTrigger(false);
            SFXEvent.Trigger(pickupConfig.GoldAudio);

            AssetsManager.Spawn<GameObject>(pickupConfig.GoldParticles, transform.position + Vector3.up * 1f, PoolType.Generic);
            // Waits the configured duration after the sound and particles start, then disables the
            // pickup.
            yield return new WaitForSeconds(pickupConfig.GoldEffectDuration);
            Disable();
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            // Restores identity rotation and unit scale for the next reuse.
            transform.rotation = Quaternion.Euler(Vector3.zero);
            transform.localScale = Vector3.one;
        }
    }
}
