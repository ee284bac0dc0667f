/*
 * Groups the renderers of one object and its children under a layer tag, so a controller can
 * switch them on or off together. The list is gathered from the children when the component is
 * reset. It is gathered again on wake, on validation or before a visibility change whenever it is
 * null or empty.
 */
using UnityEngine;

namespace TelnoLio.WorldShift
{
    [DisallowMultipleComponent]
    public sealed class WorldShiftParticipant : MonoBehaviour
    {
        [SerializeField] private WorldShiftLayer layer;
        /// <summary>
        /// Passed to GetComponentsInChildren; when true, renderers on inactive child objects are
        /// collected too.
        /// </summary>
        [SerializeField] private bool includeInactiveChildren = true;
        [SerializeField] private Renderer[] renderers;

        public WorldShiftLayer Layer
        {
            get => layer;
            set => layer = value;
        }

        public Renderer[] Renderers => renderers;

        private void Reset()
        {
            RebuildRenderers();
        }

        private void Awake()
        {
            if (renderers == null || renderers.Length == 0)
            {
                RebuildRenderers();
            }
        }

        private void OnValidate()
        {
            if (renderers == null || renderers.Length == 0)
            {
                RebuildRenderers();
            }
        }

        public void RebuildRenderers()
        {
            renderers = GetComponentsInChildren<Renderer>(includeInactiveChildren);
        }

        public bool HasRenderable()
        {
            if (renderers == null)
            {
                return false;
            }

            // Returns true at the first non-null entry; destroyed renderers compare equal to null
            // in Unity, so a list of only destroyed ones counts as having nothing to render.
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    return true;
                }
            }

            return false;
        }

        public void SetRenderersVisible(bool visible)
        {
            // Only an empty list is rebuilt; a filled list whose entries were all destroyed is
            // kept, and its null entries are skipped.
            if (renderers == null || renderers.Length == 0)
            {
                RebuildRenderers();
            }

            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].enabled = visible;
                }
            }
        }
    }
}
