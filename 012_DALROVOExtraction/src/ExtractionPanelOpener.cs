/*
 * A pickup that opens a panel and, each time it is enabled, reparents its interaction prompt
 * canvas under itself while keeping the prompt's authored local scale.
 */
using Cysharp.Threading.Tasks;
using DALROVO.Item;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    [MovedFrom(true, null, "POB.Runtime")]
    public sealed class ExtractionPanelOpener : PanelPickup
    {
        protected override void OnEnable()
        {
            base.OnEnable();
            NormalizeInteractionPromptScale();
        }

        private void NormalizeInteractionPromptScale()
        {
            if (!interactiveCanvas)
            {
                return;
            }

            var promptTransform = interactiveCanvas.transform;
            var authoredScale = promptTransform.localScale;
            // Keeping world position changes localScale under a scaled parent, so the saved scale
            // is written back on the next line.
            promptTransform.SetParent(transform, true);
            promptTransform.localScale = authoredScale;
        }
    }
}
