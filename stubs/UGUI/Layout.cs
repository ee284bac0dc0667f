// Stand-in for Unity's UI package (UnityEngine.UI): layout groups, layout elements and content size
// fitters, with the layout pass that sizes and places children as Unity's layout system does.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unity's ILayoutElement also declares CalculateLayoutInputHorizontal and
    /// CalculateLayoutInputVertical, which each element gets before its sizes are read; here the
    /// sizes are read straight from the properties.
    /// </summary>
    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        public int layoutPriority { get; set; } = 1;
    }

    /// <summary>Base of the layout groups: the sizes computed for the group (as an element of its parent) and
    /// the placement of its children, as Unity's layout system does them.</summary>
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        private readonly Vector2[] totals = new Vector2[3]; // min, preferred, flexible per axis (x, y)
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public TextAnchor childAlignment { get; set; }
        protected RectTransform rectTransform => transform as RectTransform;
        protected override void OnEnable() => LayoutRebuilder.Register(this);
        protected override void OnDisable() => LayoutRebuilder.Unregister(this);

        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                for (int i = 0; i < transform.childCount; i++)
                {
                    if (transform.GetChild(i) is not RectTransform rt || !rt.gameObject.activeInHierarchy) continue;
                    var ignore = rt.GetComponent<LayoutElement>();
                    if (ignore != null && ignore.isActiveAndEnabled && ignore.ignoreLayout) continue;
                    list.Add(rt);
                }
                return list;
            }
        }

        public abstract void CalculateLayoutInputHorizontal();
        public abstract void CalculateLayoutInputVertical();
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        public float minWidth => totals[0].x;
        public float preferredWidth => totals[1].x;
        public float flexibleWidth => totals[2].x;
        public float minHeight => totals[0].y;
        public float preferredHeight => totals[1].y;
        public float flexibleHeight => totals[2].y;
        public int layoutPriority => 0;

        protected float GetTotalMinSize(int axis) => axis == 0 ? totals[0].x : totals[0].y;
        protected float GetTotalPreferredSize(int axis) => axis == 0 ? totals[1].x : totals[1].y;
        protected float GetTotalFlexibleSize(int axis) => axis == 0 ? totals[2].x : totals[2].y;

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            if (axis == 0) { totals[0].x = totalMin; totals[1].x = totalPreferred; totals[2].x = totalFlexible; }
            else { totals[0].y = totalMin; totals[1].y = totalPreferred; totals[2].y = totalFlexible; }
        }

        protected float GetAlignmentOnAxis(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;

        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float requiredSpace = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            float available = axis == 0 ? rectTransform.rect.width : rectTransform.rect.height;
            return (axis == 0 ? padding.left : padding.top) + (available - requiredSpace) * GetAlignmentOnAxis(axis);
        }

        protected static float Get(Vector2 v, int axis) => axis == 0 ? v.x : v.y;
        protected static Vector2 With(Vector2 v, int axis, float value) { if (axis == 0) v.x = value; else v.y = value; return v; }

        /// <summary>Anchors the child to the top-left and places it pos from that edge (with a size when given).</summary>
        protected static void SetChildAlongAxis(RectTransform rect, int axis, float pos, float? size = null)
        {
            if (rect == null) return;
            rect.anchorMin = Vector2.up;
            rect.anchorMax = Vector2.up;
            float s = size ?? Get(rect.sizeDelta, axis);
            if (size.HasValue) rect.sizeDelta = With(rect.sizeDelta, axis, s);
            float p = axis == 0 ? pos + s * rect.pivot.x : -pos - s * (1f - rect.pivot.y);
            rect.anchoredPosition = With(rect.anchoredPosition, axis, p);
        }
    }

    /// <summary>
    /// Unity's groups also have childScaleWidth and childScaleHeight, which multiply child sizes by
    /// the child's scale; here scale never enters the sizes.
    /// </summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool reverseArrangement { get; set; }

        private void GetChildSizes(RectTransform child, int axis, bool controlSize, bool forceExpand, out float min, out float preferred, out float flexible)
        {
            if (!controlSize) { min = Get(child.sizeDelta, axis); preferred = min; flexible = 0f; }
            else { min = LayoutUtility.GetMinSize(child, axis); preferred = LayoutUtility.GetPreferredSize(child, axis); flexible = LayoutUtility.GetFlexibleSize(child, axis); }
            if (forceExpand) flexible = Mathf.Max(flexible, 1f);
        }

        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float combinedPadding = axis == 0 ? padding.horizontal : padding.vertical;
            bool controlSize = axis == 0 ? childControlWidth : childControlHeight;
            bool forceExpand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float totalMin = combinedPadding, totalPreferred = combinedPadding, totalFlexible = 0f;
            bool alongOtherAxis = isVertical ^ (axis == 1);
            var children = rectChildren;
            foreach (var child in children)
            {
                GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                if (alongOtherAxis)
                {
                    totalMin = Mathf.Max(min + combinedPadding, totalMin);
                    totalPreferred = Mathf.Max(preferred + combinedPadding, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + spacing;
                    totalPreferred += preferred + spacing;
                    totalFlexible += flexible;
                }
            }
            if (!alongOtherAxis && children.Count > 0) { totalMin -= spacing; totalPreferred -= spacing; }
            SetLayoutInputForAxis(totalMin, Mathf.Max(totalMin, totalPreferred), totalFlexible, axis);
        }

        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float size = axis == 0 ? rectTransform.rect.width : rectTransform.rect.height;
            bool controlSize = axis == 0 ? childControlWidth : childControlHeight;
            bool forceExpand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float alignment = GetAlignmentOnAxis(axis);
            bool alongOtherAxis = isVertical ^ (axis == 1);
            var children = rectChildren;
            if (reverseArrangement) children.Reverse();
            if (alongOtherAxis)
            {
                float innerSize = size - (axis == 0 ? padding.horizontal : padding.vertical);
                foreach (var child in children)
                {
                    GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                    float required = Mathf.Clamp(innerSize, min, flexible > 0 ? size : preferred);
                    float start = GetStartOffset(axis, required);
                    if (controlSize) SetChildAlongAxis(child, axis, start, required);
                    else SetChildAlongAxis(child, axis, start + (required - Get(child.sizeDelta, axis)) * alignment);
                }
                return;
            }
            float pos = axis == 0 ? padding.left : padding.top;
            float flexibleMultiplier = 0f;
            float surplus = size - GetTotalPreferredSize(axis);
            if (surplus > 0f)
            {
                if (GetTotalFlexibleSize(axis) == 0f) pos = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? padding.horizontal : padding.vertical));
                else flexibleMultiplier = surplus / GetTotalFlexibleSize(axis);
            }
            float minMaxLerp = GetTotalMinSize(axis) != GetTotalPreferredSize(axis)
                ? Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis))) : 0f;
            foreach (var child in children)
            {
                GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                float childSize = Mathf.Lerp(min, preferred, minMaxLerp) + flexible * flexibleMultiplier;
                if (controlSize) SetChildAlongAxis(child, axis, pos, childSize);
                else SetChildAlongAxis(child, axis, pos + (childSize - Get(child.sizeDelta, axis)) * alignment);
                pos += childSize + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() => CalcAlongAxis(0, false);
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() => CalcAlongAxis(0, true);
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    /// <summary>Cells of a fixed size, filled row by row (or column by column) from the start corner.</summary>
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        private int Columns(int count)
        {
            if (constraint == Constraint.FixedColumnCount) return Mathf.Max(1, constraintCount);
            if (constraint == Constraint.FixedRowCount) return Mathf.Max(1, Mathf.CeilToInt(count / (float)Mathf.Max(1, constraintCount) - 0.001f));
            float width = rectTransform.rect.width;
            return Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
        }

        public override void CalculateLayoutInputHorizontal()
        {
            int count = rectChildren.Count;
            int min = 1, preferred;
            if (constraint == Constraint.FixedColumnCount) min = preferred = Mathf.Max(1, constraintCount);
            else if (constraint == Constraint.FixedRowCount) min = preferred = Mathf.Max(1, Mathf.CeilToInt(count / (float)Mathf.Max(1, constraintCount) - 0.001f));
            else preferred = Mathf.CeilToInt(Mathf.Sqrt(count));
            SetLayoutInputForAxis(padding.horizontal + (cellSize.x + spacing.x) * min - spacing.x,
                padding.horizontal + (cellSize.x + spacing.x) * preferred - spacing.x, -1f, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            int count = rectChildren.Count;
            int rows = Mathf.CeilToInt(count / (float)Columns(count) - 0.001f);
            float size = padding.vertical + (cellSize.y + spacing.y) * rows - spacing.y;
            SetLayoutInputForAxis(size, size, -1f, 1);
        }

        public override void SetLayoutHorizontal() => SetCells(0);
        public override void SetLayoutVertical() => SetCells(1);

        /// <summary>
        /// With a Flexible constraint the cell counts here come from the rect's width alone.
        /// Unity's grid also counts how many rows fit the rect's height and limits the rows by it.
        /// When starting on the vertical axis, Unity fills columns of that height-based row count,
        /// where this stub takes the rows from the child count and the width-based column count.
        /// </summary>
        private void SetCells(int axis)
        {
            var children = rectChildren;
            int count = children.Count;
            if (count == 0) return;
            int cols = Columns(count), rows = Mathf.CeilToInt(count / (float)cols - 0.001f);
            if (startAxis == Axis.Vertical) { rows = constraint == Constraint.FixedRowCount ? Mathf.Max(1, constraintCount) : Mathf.CeilToInt(count / (float)cols - 0.001f); cols = Mathf.CeilToInt(count / (float)rows - 0.001f); }
            int cellsX = Mathf.Min(cols, count), cellsY = Mathf.Min(rows, Mathf.CeilToInt(count / (float)cols - 0.001f));
            if (startAxis == Axis.Vertical) { cellsY = Mathf.Min(rows, count); cellsX = Mathf.CeilToInt(count / (float)rows - 0.001f); }
            float startX = GetStartOffset(0, cellsX * cellSize.x + (cellsX - 1) * spacing.x);
            float startY = GetStartOffset(1, cellsY * cellSize.y + (cellsY - 1) * spacing.y);
            int cornerX = (int)startCorner % 2, cornerY = (int)startCorner / 2;
            for (int i = 0; i < count; i++)
            {
                int x = startAxis == Axis.Horizontal ? i % cellsX : i / cellsY;
                int y = startAxis == Axis.Horizontal ? i / cellsX : i % cellsY;
                if (cornerX == 1) x = cellsX - 1 - x;
                if (cornerY == 1) y = cellsY - 1 - y;
                if (axis == 0) SetChildAlongAxis(children[i], 0, startX + (cellSize.x + spacing.x) * x, cellSize.x);
                else SetChildAlongAxis(children[i], 1, startY + (cellSize.y + spacing.y) * y, cellSize.y);
            }
        }
    }

    /// <summary>Sizes its rect to its min or preferred size on each axis that is not Unconstrained.</summary>
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
        protected override void OnEnable() => LayoutRebuilder.Register(this);
        protected override void OnDisable() => LayoutRebuilder.Unregister(this);

        internal void Fit(int axis)
        {
            var fit = axis == 0 ? horizontalFit : verticalFit;
            if (fit == FitMode.Unconstrained || transform is not RectTransform rect) return;
            float size = fit == FitMode.MinSize ? LayoutUtility.GetMinSize(rect, axis) : LayoutUtility.GetPreferredSize(rect, axis);
            rect.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }
    }

    /// <summary>Lays out a subtree at once: sizes are gathered from the leaves up and set from the root down,
    /// widths first, then heights, as Unity's layout rebuild does. The enabled layout controllers are also laid
    /// out before each frame is drawn (after LateUpdate) and on Canvas.ForceUpdateCanvases, as Unity's canvases do.</summary>
    public static class LayoutRebuilder
    {
        private static readonly List<UIBehaviour> controllers = new List<UIBehaviour>();
        private static bool hooked;

        internal static void Register(UIBehaviour controller)
        {
            if (!controllers.Contains(controller)) controllers.Add(controller);
            if (!hooked) { hooked = true; EngineLoop.AfterLateUpdate += RebuildAll; }
        }

        internal static void Unregister(UIBehaviour controller) => controllers.Remove(controller);

        /// <summary>Rebuilds each layout root once: the topmost rect above a controller whose parents hold enabled layout groups.</summary>
        internal static void RebuildAll()
        {
            var roots = new List<RectTransform>();
            foreach (var c in controllers.ToArray())
            {
                if (c == null || !c.isActiveAndEnabled || c.transform is not RectTransform root) continue;
                while (root.parent is RectTransform parent && System.Array.Exists(parent.GetComponents<LayoutGroup>(), g => g.isActiveAndEnabled)) root = parent;
                if (!roots.Contains(root)) roots.Add(root);
            }
            foreach (var root in roots) ForceRebuildLayoutImmediate(root);
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            for (int axis = 0; axis < 2; axis++)
            {
                Calculate(layoutRoot, axis);
                Set(layoutRoot, axis);
            }
        }

        /// <summary>As in Unity, a marked layout is rebuilt by the next pass, after this frame's LateUpdate (every enabled
        /// controller is laid out there).</summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }

        private static bool Active(Component c) => c is not Behaviour b || b.isActiveAndEnabled;

        /// <summary>
        /// Unity enters a rect's children only where the rect holds an enabled layout element or
        /// group, and calls CalculateLayoutInput on every layout element, such as images and text.
        /// This stub walks every active RectTransform below the root and calculates only layout
        /// groups.
        /// </summary>
        private static void Calculate(RectTransform rect, int axis)
        {
            if (!rect.gameObject.activeInHierarchy) return;
            for (int i = 0; i < rect.childCount; i++)
                if (rect.GetChild(i) is RectTransform child) Calculate(child, axis);
            foreach (var group in rect.GetComponents<LayoutGroup>())
                if (Active(group)) { if (axis == 0) group.CalculateLayoutInputHorizontal(); else group.CalculateLayoutInputVertical(); }
        }

        /// <summary>
        /// Only content size fitters and layout groups are driven here. Unity runs every enabled
        /// layout controller on the rect, self-controllers such as fitters first, and enters the
        /// children only when the rect holds one; this stub always enters them.
        /// </summary>
        private static void Set(RectTransform rect, int axis)
        {
            if (!rect.gameObject.activeInHierarchy) return;
            foreach (var fitter in rect.GetComponents<ContentSizeFitter>())
                if (Active(fitter)) fitter.Fit(axis);
            foreach (var group in rect.GetComponents<LayoutGroup>())
                if (Active(group)) { if (axis == 0) group.SetLayoutHorizontal(); else group.SetLayoutVertical(); }
            for (int i = 0; i < rect.childCount; i++)
                if (rect.GetChild(i) is RectTransform child) Set(child, axis);
        }
    }

    /// <summary>The layout sizes of a rect: of its enabled layout elements, the highest priority's value wins.</summary>
    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);
        public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0f);
        public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0f);
        public static float GetPreferredWidth(RectTransform rect) => Mathf.Max(GetMinWidth(rect), GetLayoutProperty(rect, e => e.preferredWidth, 0f));
        public static float GetPreferredHeight(RectTransform rect) => Mathf.Max(GetMinHeight(rect), GetLayoutProperty(rect, e => e.preferredHeight, 0f));
        public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0f);
        public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0f);

        public static float GetLayoutProperty(RectTransform rect, System.Func<ILayoutElement, float> property, float defaultValue)
        {
            if (rect == null) return 0f;
            float value = defaultValue;
            int maxPriority = int.MinValue;
            foreach (var c in rect.GetComponents<Component>())
            {
                if (c is not ILayoutElement e || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                int priority = e.layoutPriority;
                if (priority < maxPriority) continue;
                float v = property(e);
                if (v < 0f) continue;
                if (priority > maxPriority) { value = v; maxPriority = priority; }
                else if (v > value) value = v;
            }
            return value;
        }
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }

    /// <summary>Stand-in for Unity's RectOffset (the layout groups' padding): four edges and their sums.</summary>
    [System.Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - bottom, rect.width + horizontal, rect.height + vertical);
        public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + bottom, rect.width - horizontal, rect.height - vertical);
        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }
}
