using UnityEngine;

namespace TelnoLio.UI.Toast
{
    /// <summary>
    /// Holds the views of one anchor, stacked from the anchor point in the order they were shown.
    /// </summary>
    public sealed class ToastContainer : MonoBehaviour
    {
        [SerializeField] private ToastAnchor anchor;
        [SerializeField] private RectTransform root;
        [SerializeField] private ToastItemView itemPrefab;

        public ToastAnchor Anchor => anchor;

        public void Configure(ToastAnchor toastAnchor, RectTransform rootTransform, ToastItemView prefab)
        {
            anchor = toastAnchor;
            root = rootTransform;
            itemPrefab = prefab;
        }

        public ToastItemView CreateView()
        {
            if (!itemPrefab)
                return null;
            var parent = root ? root : (RectTransform)transform;
            var view = Instantiate(itemPrefab, parent, false);
            view.gameObject.SetActive(true);
            return view;
        }

        /// <summary>
        /// Top anchors stack downwards and the others upwards, each view one height plus spacing
        /// from the previous.
        /// </summary>
        public void Layout(System.Collections.Generic.IReadOnlyList<ToastItemView> views, float spacing)
        {
            var direction = anchor == ToastAnchor.TopCenter || anchor == ToastAnchor.TopRight ? -1f : 1f;
            var offset = 0f;
            for (var i = 0; i < views.Count; i++)
            {
                var rect = views[i].transform as RectTransform;
                if (!rect)
                    continue;
                rect.anchoredPosition = new Vector2(0f, direction * offset);
                offset += rect.sizeDelta.y + spacing;
            }
        }
    }
}
