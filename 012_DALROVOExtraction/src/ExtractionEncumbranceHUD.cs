/*
 * Shows the player's carried weight against capacity and colours it by encumbrance tier, and hides
 * its root whenever the runtime service can't give a HUD view. Tick runs every frame but rewrites
 * the text only when weight or capacity changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public sealed class ExtractionEncumbranceHUD : MonoBehaviour
    {
        [SerializeField] private GameObject root;
        [SerializeField] private TMP_Text weightText;
        [SerializeField] private Color noPenaltyColor = Color.white;
        [SerializeField] private Color midPenaltyColor = new Color(1f, 0.75f, 0.15f);
        [SerializeField] private Color heavyPenaltyColor = new Color(0.95f, 0.25f, 0.2f);

        /// <summary>
        /// int.MinValue marks the cache as empty, so the first shown frame always writes the text.
        /// </summary>
        private int lastTotalWeight = int.MinValue;
        private int lastCapacity = int.MinValue;

        private void Update() => Tick();

        internal void Tick()
        {
            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service) ||
                !service.TryGetEncumbranceHudView(
                    out int totalWeight, out int capacity,
                    out ExtractionEncumbranceTierDefinition tier))
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);
            // With no text assigned the root is still shown, but nothing is written.
            if (weightText == null) return;

            if (totalWeight != lastTotalWeight || capacity != lastCapacity)
            {
                weightText.SetText("{0}/{1}", totalWeight, capacity);
                lastTotalWeight = totalWeight;
                lastCapacity = capacity;
            }
            Color targetColor = ResolveColor(tier);
            if (weightText.color != targetColor) weightText.color = targetColor;
        }

        private Color ResolveColor(ExtractionEncumbranceTierDefinition tier)
        {
            // Heavy outranks mid: a tier that disables double jump is heavy whatever its movement
            // modifier, a negative movement modifier alone is mid, and no tier or a non-negative
            // modifier shows no penalty.
            if (tier == null) return noPenaltyColor;
            if (tier.DisablesDoubleJump) return heavyPenaltyColor;
            if (tier.MovementPercentModifier < 0f) return midPenaltyColor;
            return noPenaltyColor;
        }

        private void SetVisible(bool visible)
        {
            if (root != null && root.activeSelf != visible) root.SetActive(visible);
            if (!visible)
            {
                // Clearing the cache while hidden forces a rewrite when the view returns, even if
                // the numbers have not changed.
                lastTotalWeight = int.MinValue;
                lastCapacity = int.MinValue;
            }
        }
    }
}
