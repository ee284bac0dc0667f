/*
 * Records which tilemap renderers under this object are enabled in Awake and writes that state
 * back in Start. Execution order -1000 makes it run early, and any enable changes made to those
 * renderers between Awake and Start are reset.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    [DefaultExecutionOrder(-1000)]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public sealed class ExtractionRaidEnvironmentVisibility : MonoBehaviour
    {
        private UnityEngine.Tilemaps.TilemapRenderer[] renderers;
        private bool[] authoredVisibility;

        private void Awake()
        {
            CaptureRendererVisibility();
        }

        private void Start()
        {
            RestoreRendererVisibility();
        }

        internal void CaptureRendererVisibility()
        {
            renderers = GetComponentsInChildren<UnityEngine.Tilemaps.TilemapRenderer>(true);
            authoredVisibility = new bool[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
                authoredVisibility[i] = renderers[i] && renderers[i].enabled;
        }

        internal void RestoreRendererVisibility()
        {
            // The renderers are captured again if the arrays are missing or their lengths differ,
            // so the loop always indexes arrays of equal size.
            if (renderers == null || authoredVisibility == null || renderers.Length != authoredVisibility.Length)
                CaptureRendererVisibility();
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i]) renderers[i].enabled = authoredVisibility[i];
        }
    }
}
