/*
 * Applies the movement and jump penalties of the current encumbrance tier and keeps them in step
 * every frame. TryApplyCurrentTier clears everything when the feature, service or tier is absent,
 * and does nothing while the same tier object stays applied. Otherwise it removes the old
 * modifiers before adding those of the new tier. All modifiers carry one static source object, so
 * removal by that source takes them all off together.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class ExtractionEncumbranceController : MonoBehaviour
    {
        private const float DisableDoubleJumpFlatModifier = -20f;
        /// <summary>
        /// Shared by every instance, so removal by source also strips modifiers that any other
        /// instance of this class added.
        /// </summary>
        private static readonly object ModifierSource = new object();

        private ExtractionEncumbranceTierDefinition appliedTier;
        private bool hasAppliedModifiers;

        private void OnDisable() => ClearAppliedModifiers();
        private void Update() => TryApplyCurrentTier();

        internal void TryApplyCurrentTier()
        {
            if (!ExtractionFeatureSwitch.Enabled ||
                !ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service) ||
                service == null ||
                !service.TryGetEncumbranceTier(out ExtractionEncumbranceTierDefinition tier) || tier == null)
            {
                ClearAppliedModifiers();
                return;
            }
            // Tiers are compared by reference, so a different object with equal values is still
            // cleared and applied again.
            if (hasAppliedModifiers && ReferenceEquals(appliedTier, tier)) return;
            ClearAppliedModifiers();
            ApplyTier(tier);
            appliedTier = tier;
            hasAppliedModifiers = true;
        }

        private static void ApplyTier(ExtractionEncumbranceTierDefinition tier)
        {
            Core core = Player.Instance ? Player.Instance.Core : null;
            // A zero movement modifier adds nothing; any other value is added as a PercentAdd
            // modifier on MovementVectorPercent.
            if (core != null && tier.MovementPercentModifier != 0f &&
                core.TryGetCoreComponent(out Stats stats))
            {
                Dictionary<StatType, List<StatModifier>> modifiers = new Dictionary<StatType, List<StatModifier>>
                {
                    [StatType.MovementVectorPercent] = new List<StatModifier>
                    {
                        new StatModifier(tier.MovementPercentModifier, StatModType.PercentAdd)
                    }
                };
                stats.AddStatModifier(modifiers, ModifierSource);
            }

            PlayerParamCollection playerParams = Player.Instance ? Player.Instance.PlayerParams : null;
            // A tier that disables double jump adds DisableDoubleJumpFlatModifier to the jump
            // count as a flat modifier.
            if (playerParams != null && tier.DisablesDoubleJump)
                playerParams.Add(new PlayerParamModifier(
                        PlayerParamType.AmountOfJumps,
                        DisableDoubleJumpFlatModifier,
                        PlayerParamModifierMode.Flat),
                    ModifierSource);
        }

        private void ClearAppliedModifiers()
        {
            // appliedTier is reset even when nothing was applied; removal runs only while
            // modifiers are flagged as applied.
            appliedTier = null;
            if (!hasAppliedModifiers) return;
            hasAppliedModifiers = false;

            Core core = Player.Instance ? Player.Instance.Core : null;
            if (core != null && core.TryGetCoreComponent(out Stats stats))
                stats.RemoveAllModifierFromSource(ModifierSource);

            PlayerParamCollection playerParams = Player.Instance ? Player.Instance.PlayerParams : null;
            playerParams?.RemoveAllFromSource(ModifierSource);
        }
    }
}
