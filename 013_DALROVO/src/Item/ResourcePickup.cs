/*
 * Grants resources to the interacting core, either as fixed amounts or as amounts rolled within
 * per-resource ranges. Fixed amounts are resolved on enable and shown as the interaction text.
 * Random amounts are rolled only when collected, weighted by the core's maximum Luck, while the
 * pickup shows a description listing just the resource icons. A collected flag ensures a single
 * grant, whether through interaction or the automatic collection of free pickups when the player
 * leaves the room.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO.Item
{
    public class ResourcePickup : POBPickup
    {
        private const string RandomResourcePickupDescriptionKey = "RandomResourcePickupDescription";
        /// <summary>
        /// Fallback prefix used when localization returns no text for the description key.
        /// </summary>
        private const string RandomResourcePickupDescriptionFallback = "获得一定量的";

        [SerializeField]
        protected Dictionary<ResourceType, int> resource = new();
        [SerializeField]
        private ResourcePickupAmountMode amountMode = ResourcePickupAmountMode.Fixed;
        [SerializeField]
        private Dictionary<ResourceType, Vector2Int> randomResourceRange = new();
        [SerializeField]
        protected ItemRarity particleRarity = ItemRarity.V;

        private bool hasCollected;

        protected virtual bool HideAmountMode => false;
        protected enum ResourcePickupAmountMode
        {
            Fixed = 0,
            RandomRange = 1
        }

        /// <summary>
        /// Holds the amounts to grant. It is filled on enable for Fixed mode and at interaction for
        /// RandomRange mode, because the roll needs the collecting core's Luck.
        /// </summary>
        private Dictionary<ResourceType, int> currentResource = new();
        protected virtual ResourcePickupAmountMode AmountMode => amountMode;

        private bool UseRandomRange => AmountMode == ResourcePickupAmountMode.RandomRange;

        protected override void OnEnable()
        {
            base.OnEnable();
            hasCollected = false;

            currentResource = AmountMode == ResourcePickupAmountMode.Fixed
                ? ResolveResourceForPickup(AmountMode, resource, randomResourceRange)
                : new Dictionary<ResourceType, int>();

            SpawnLootParticle(particleRarity);

            // In random mode, or when there are no fixed amounts, the text is cleared, since the
            // amounts are not known in advance.
            if (AmountMode == ResourcePickupAmountMode.Fixed && currentResource.Count > 0)
            {
                interactiveText.SetText(StringUtilities.ResourceString(currentResource));
            }
            else
            {
                interactiveText.SetText(string.Empty);
            }
        }

        protected override void OnDisable()
        {
            HidePickupDescription();
            base.OnDisable();
        }

        public override void EnableInteraction()
        {
            base.EnableInteraction();
            if (ShouldShowRandomResourceDescription())
            {
                ShowPickupDescription(BuildRandomResourceDescription());
            }
        }

        protected override void EnableInteractionAlert()
        {
            // Random-mode pickups skip the base interaction alert and rely on the description
            // shown in `EnableInteraction` instead.
            if (AmountMode == ResourcePickupAmountMode.RandomRange)
            {
                return;
            }

            base.EnableInteractionAlert();
        }

        public override void DisableInteraction()
        {
            base.DisableInteraction();
            if (AmountMode == ResourcePickupAmountMode.RandomRange)
            {
                HidePickupDescription();
            }
        }

        public override void HandleInteract(Core core)
        {
            if (hasCollected)
            {
                return;
            }

            // The flag is set before granting, so a repeated call, such as the exit-room path
            // calling `HandleInteract`, cannot grant twice.
            hasCollected = true;

            if (AmountMode == ResourcePickupAmountMode.RandomRange)
            {
                currentResource = ResolveResourceForPickup(AmountMode, resource, randomResourceRange, core);
            }

            // An empty result raises no event, but the pickup is still disabled.
            if (currentResource.Count > 0)
            {
                SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>
                    .Trigger(core, currentResource);
            }

            Disable();
        }

        /// <summary>
        /// On room exit, an uncollected pickup with no cost is collected automatically for the
        /// core. Pickups with any cost are left alone.
        /// </summary>
        protected override void HandleExitRoomWithCore(Core core)
        {
            if (core == null)
            {
                return;
            }

            if (hasCollected)
            {
                return;
            }

            if (HasAnyCost())
            {
                return;
            }

            HandleInteract(core);
        }

        private bool ShouldShowRandomResourceDescription()
        {
            return AmountMode == ResourcePickupAmountMode.RandomRange
                && randomResourceRange is not null
                && randomResourceRange.Count > 0;
        }

        private string BuildRandomResourceDescription()
        {
            string prefix = LocalizationUtilities.GetText(
                textConfig.UIContent,
                RandomResourcePickupDescriptionKey);
            if (string.IsNullOrEmpty(prefix))
            {
                prefix = RandomResourcePickupDescriptionFallback;
            }

            return prefix + " " + BuildResourceSpriteText(randomResourceRange);
        }

        /// <summary>
        /// Produces one sprite tag per resource key, separated by spaces, with the trailing space
        /// trimmed. An empty dictionary yields an empty string. Values are ignored, so ranges are
        /// never shown.
        /// </summary>
        private static string BuildResourceSpriteText<TValue>(IReadOnlyDictionary<ResourceType, TValue> resource)
        {
            string text = string.Empty;
            foreach (var pair in resource)
            {
                text += $"<sprite name={pair.Key}> ";
            }

            return text.TrimEnd();
        }

        private static Dictionary<ResourceType, int> ResolveResourceForPickup(
            ResourcePickupAmountMode amountMode,
            Dictionary<ResourceType, int> resource,
            Dictionary<ResourceType, Vector2Int> randomResourceRange,
            Core core = null)
        {
            // Fixed amounts are returned as a copy, so changes to the result do not touch the
            // serialized `resource` field.
            if (amountMode == ResourcePickupAmountMode.Fixed)
            {
                return resource == null
                    ? new Dictionary<ResourceType, int>()
                    : new Dictionary<ResourceType, int>(resource);
            }

            var resolvedResource = new Dictionary<ResourceType, int>();
            if (randomResourceRange == null)
            {
                return resolvedResource;
            }

            float luck = ResolveLuck(core);
            var selectorConfig = ConfigInitSingleton<SelectorConfig>.Current;
            // These defaults are used only when no `SelectorConfig` is current.
            float luckScale = selectorConfig != null ? selectorConfig.LuckScale : 300f;
            float luckStrength = selectorConfig != null ? selectorConfig.LuckStrength : 1.5f;

            foreach (var pair in randomResourceRange)
            {
                // The range is normalised so the order of x and y does not matter, and negatives
                // are floored at zero. For example, (5, -2) becomes min 0, max 5. A range of (-3,
                // -1) becomes (0, 0), which resolves to 0 and is then left out of the result.
                int min = Mathf.Min(pair.Value.x, pair.Value.y);
                int max = Mathf.Max(pair.Value.x, pair.Value.y);
                min = Mathf.Max(0, min);
                max = Mathf.Max(min, Mathf.Max(0, max));

                int amount = ResolveLuckBiasedAmount(min, max, luck, luckScale, luckStrength);
                if (amount > 0)
                {
                    resolvedResource[pair.Key] = amount;
                }
            }

            return resolvedResource;
        }

        /// <summary>
        /// Luck is the maximum value of the Luck stat. It is 0 when there is no core or no `Stats`
        /// component, which gives an unbiased roll.
        /// </summary>
        private static float ResolveLuck(Core core)
        {
            if (!core)
            {
                return 0f;
            }

            if (!core.TryGetCoreComponent<Stats>(out var stats))
            {
                return 0f;
            }

            return stats.GetMax(StatType.Luck);
        }

        /// <summary>
        /// The roll raises a uniform random value to a power set by luck. Positive luck gives an
        /// exponent below 1 and pushes results toward max, while negative luck pushes toward min.
        /// For example, with luck 300, scale 300 and strength 1.5, the score is ln 2 ≈ 0.693 and
        /// the exponent is exp(-1.04) ≈ 0.354. A random 0.5 becomes about 0.782, so range 2–5 gives
        /// 2 + floor(0.782 × 4) = 5.
        /// </summary>
        private static int ResolveLuckBiasedAmount(int min, int max, float luck, float luckScale, float luckStrength)
        {
            if (max <= min)
            {
                return min;
            }

            if (float.IsNaN(luck))
            {
                luck = 0f;
            }

            // Flooring the scale at a tiny positive value avoids dividing by zero or a negative
            // scale.
            float safeScale = Mathf.Max(1e-06f, luckScale);
            float signedLuckScore = Mathf.Sign(luck) * Mathf.Log(1f + Mathf.Abs(luck) / safeScale);
            float exponent = Mathf.Exp(-luckStrength * signedLuckScore);
            // If the exponent overflows or becomes NaN, positive luck uses exponent 0, which gives
            // 1 and so the max. Other cases use a huge exponent, which drives values below 1 to
            // zero and so gives the min.
            if (float.IsNaN(exponent) || float.IsInfinity(exponent))
            {
                exponent = luck > 0f ? 0f : float.MaxValue;
            }
            float biasedUnit = Mathf.Pow(Random.value, exponent);
            // Multiplying by max − min + 1 makes every integer in the range reachable. The clamp
            // catches a random value of exactly 1, which would otherwise land one past max.
            return Mathf.Clamp(min + Mathf.FloorToInt(biasedUnit * (max - min + 1)), min, max);
        }
    }
}
