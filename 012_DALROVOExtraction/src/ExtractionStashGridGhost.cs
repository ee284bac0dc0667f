/*
 * Previews an item's footprint on a cell grid by moving, sizing and tinting a UI rectangle.
 * SetPlacement turns cell coordinates into a local anchored position and size and picks a color
 * from the validity flag, while SetVisible shows or hides the whole object.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Preview ghost that marks where an item would land on the stash grid.
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime")]
    public class ExtractionStashGridGhost : MonoBehaviour
    {
        [SerializeField] private RectTransform ghostRectTransform;
        [SerializeField] private Image ghostImage;
        [SerializeField] private Color validColor = new Color(0.2f, 0.9f, 0.2f, 0.5f);
        [SerializeField] private Color invalidColor = new Color(0.9f, 0.2f, 0.2f, 0.5f);

        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }

        public void SetPlacement(Vector2 gridOriginLocalPosition, Vector2 cellSize, Vector2 spacing, int x, int y, int width, int height, bool valid)
        {
            // With no rect assigned the call returns early, so the color is not updated either.
            if (ghostRectTransform == null)
                return;

            Vector2 stride = cellSize + spacing;
            float posX = gridOriginLocalPosition.x + x * stride.x;
            // Rows go downward, so y subtracts: with cell height 40, spacing 4 and y = 2, posY is
            // origin.y minus 88.
            float posY = gridOriginLocalPosition.y - y * stride.y;
            ghostRectTransform.anchoredPosition = new Vector2(posX, posY);
            // Size uses cell extents only, without the spacing between cells: a width of 3 with
            // 40-wide cells gives 120.
            ghostRectTransform.sizeDelta = new Vector2(width * cellSize.x, height * cellSize.y);

            if (ghostImage != null)
                ghostImage.color = valid ? validColor : invalidColor;
        }
    }
}
