/*
 * Lays out every child RectTransform in a straight diagonal line that starts at the top-left
 * corner of this object's rect, on Start and whenever ArrangeElements is called again.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public class DiagonalLayout : MonoBehaviour
    {
        public float spacing = 50f; // 對角線間距
        public Vector2 direction = new Vector2(1f, -1f); // 對角線方向

        private void Start()
        {
            ArrangeElements();
        }

        public void ArrangeElements()
        {
            RectTransform parentRect = GetComponent<RectTransform>();
            Vector2 startPos = new Vector2(parentRect.rect.xMin, parentRect.rect.yMax);

            // Equals spacing × √2: with spacing 50 and direction (1,-1), child i sits at start +
            // (70.71i, −70.71i).
            float adjustDir = Mathf.Sqrt(2 * spacing * spacing);

            for (int i = 0; i < transform.childCount; i++)
            {
                var item = transform.GetChild(i);
                RectTransform childRect = item.GetComponent<RectTransform>();
                Vector2 targetPosition = startPos + direction * adjustDir * i;
                childRect.anchoredPosition = targetPosition;
            }
        }
    }
}
