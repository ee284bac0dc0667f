using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using PixelCrushers;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Debug = UnityEngine.Debug;
using Mathf = UnityEngine.Mathf;
using Scrollbar = UnityEngine.UI.Scrollbar;

namespace DALROVO
{
    /// <summary>
    /// A collection of extension methods for common Unity types and general C# utilities.
    /// </summary>
    public static class ExtensionMethods
    {
        #region Unity Extensions - GameObject & Physics

        /// <summary>
        /// Adds a list of component types to a GameObject. Existing components are reused.
        /// </summary>
        /// <param name="go">The GameObject to modify.</param>
        /// <param name="dependencies">List of component types to add or enable.</param>
        /// <param name="existingCompsDict">Dictionary to track existing or newly added components.</param>
        public static void AddDependenciesToGO(this GameObject go, List<Type> dependencies, Dictionary<Type, Behaviour> existingCompsDict)
        {
            // Components already in the dictionary are re-enabled rather than added again. The
            // dictionary is the only record, so a component already on the GameObject but missing
            // from it is added again.
            foreach (var type in dependencies)
            {
                if (!existingCompsDict.TryGetValue(type, out var component))
                {
                    // A non-Behaviour type gives null here, and the enable line below then throws.
                    component = go.AddComponent(type) as Behaviour;
                    existingCompsDict[type] = component;
                }

                component.enabled = true;
            }
        }

        /// <summary>
        /// Disables all components in the provided dictionary.
        /// </summary>
        /// <param name="existingCompsDict">Dictionary of components to disable.</param>
        public static void DisableDependenciesToGO(this Dictionary<Type, Behaviour> existingCompsDict)
        {
            foreach (var comp in existingCompsDict.Values)
            {
                if (comp && comp.enabled)
                    comp.enabled = false;
            }
        }

        /// <summary>
        /// Attempts to retrieve a child component in the GameObject.
        /// </summary>
        public static bool TryGetComponentInChildren<T>(this GameObject gameObject, out T component)
        {
            // For interface type parameters, a missing component may not compare equal to null; it
            // is taken as found only when the result is non-null.
            component = gameObject.GetComponentInChildren<T>();
            return component != null;
        }

        /// <summary>
        /// Attempts to retrieve child components in the GameObject.
        /// </summary>
        public static bool TryGetComponentsInChildren<T>(this GameObject gameObject, out T[] components)
        {
            components = gameObject.GetComponentsInChildren<T>();
            return components.Length > 0;
        }

        /// <summary>
        /// Gets an existing component or adds it if missing.
        /// </summary>
        public static T GetOrAddComponent<T>(this GameObject self) where T : Component
        {
            T component = self.GetComponent<T>();
            if (!component)
                component = self.AddComponent<T>();
            return component;
        }

        /// <summary>
        /// Finds a sibling component with the same type as the current component.
        /// </summary>
        public static T GetSiblingComponent<T>(this Transform currentTransform) where T : Component
        {
            var parentTransform = currentTransform.parent;
            if (parentTransform == null)
                return null;

            foreach (Transform sibling in parentTransform)
            {
                // Returns the first match in sibling order, skipping this transform. With no
                // parent there are no siblings.
                if (sibling == currentTransform)
                    continue;

                var siblingScript = sibling.GetComponent<T>();
                if (siblingScript != null)
                    return siblingScript;
            }

            return null;
        }

        /// <summary>
        /// Gets or adds a component to the MonoBehaviour's GameObject.
        /// </summary>
        public static T GetOrAddComponent<T>(this MonoBehaviour self) where T : Component
        {
            return self.gameObject.GetOrAddComponent<T>();
        }

        /// <summary>
        /// Initializes a BoxCollider2D with specified bounds and optional edge radius.
        /// </summary>
        public static BoxCollider2D InitCollider(this GameObject self, Rect colliderBounds, bool trigger)
        {
            return InitCollider(self, colliderBounds, trigger, 0f);
        }

        /// <summary>
        /// Initializes a BoxCollider2D with edge radius support.
        /// </summary>
        public static BoxCollider2D InitCollider(this GameObject self, Rect colliderBounds, bool trigger, float edgeRadius)
        {
            var collider = self.GetOrAddComponent<BoxCollider2D>();

            // SIZE
            if (edgeRadius > 0f)
            {
                collider.edgeRadius = edgeRadius;
                collider.size = new Vector2(
                    colliderBounds.width  - edgeRadius * 2,
                    colliderBounds.height - edgeRadius * 2
                );
            }
            else
            {
                collider.size = colliderBounds.size;
            }

            // OFFSET (IMPORTANT: must include all provided position)
            collider.offset = colliderBounds.position;

            // TRIGGER
            collider.isTrigger = trigger;

            return collider;
        }

        /// <summary>
        /// Initializes a Rigidbody2D with gravity and basic physics settings.
        /// </summary>
        public static Rigidbody2D InitRB(this GameObject self, float gravity)
        {
            var rb = self.GetOrAddComponent<Rigidbody2D>();
            rb.bodyType = RigidbodyType2D.Dynamic;
            rb.simulated = true;
            rb.gravityScale = gravity;
            // Continuous detection stops fast bodies tunnelling through thin colliders. Rotation
            // is frozen so collisions never tip the body.
            rb.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
            rb.freezeRotation = true;
            return rb;
        }

        /// <summary>
        /// Recursively sets the layer of the GameObject and all its children.
        /// </summary>
        public static void SetLayerOnAll(this GameObject obj, int layer)
        {
            obj.layer = layer;
            foreach (Transform child in obj.transform)
            {
                SetLayerOnAll(child.gameObject, layer);
            }
        }

        #endregion

        #region Dictionary Utility

        /// <summary>
        /// Gets a value from the dictionary or adds a new one using the provided factory function.
        /// </summary>
        public static TValue GetOrAdd<TKey, TValue>(
            this IDictionary<TKey, TValue> dictionary,
            TKey key,
            Func<TValue> valueFactory)
        {
            if (dictionary.TryGetValue(key, out var value))
                return value;

            // The factory runs only on a miss, and its result is stored even when null.
            value = valueFactory();
            dictionary[key] = value;
            return value;
        }

        #endregion

        #region Transform & UI Utilities

        /// <summary>
        /// Destroys all child objects of a given transform.
        /// </summary>
        public static void DestroyChildObjects(this Transform parent)
        {
            // Children are walked in reverse because DestroyImmediate removes them at once and
            // would shift indices. In the editor the immediate path runs even in play mode.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                var child = parent.GetChild(i);
                if (Application.isEditor)
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                else
                    UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Positions a tooltip within parent bounds, aligned to a screen or world reference point.
        /// </summary>
        public static void SetTooltip(RectTransform content, RectTransform canvasRect, Vector3? reference = null, bool isWorldPos = false)
        {
            // Canvases are rebuilt first so the tooltip's rect size is current before it is
            // clamped.
            Canvas.ForceUpdateCanvases();

            Vector2 localCursor;
            if (isWorldPos && reference != null)
            {
                Vector3 screenPoint = CameraManager.Instance.MainCamera.WorldToScreenPoint(reference.Value);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenPoint, CameraManager.Instance.UICamera, out localCursor);
            }
            else
            {
                // Without a mouse device, screen point (0,0) is used, the bottom-left corner.
                Vector3 mousePos = Mouse.current != null ? (Vector3)Mouse.current.position.ReadValue() : Vector3.zero;
                Vector3 screenPoint = reference ?? mousePos;

                RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenPoint, CameraManager.Instance.UICamera, out localCursor);
            }

            // The clamp uses the content's size and pivot, but the result is applied to its
            // parent. This assumes the content sits at the parent's origin.
            Vector2 clampedPos = (Vector2)ClampInsideParent(localCursor, content, canvasRect);
            RectTransform tooltipParent = content.parent as RectTransform;

            if (tooltipParent != null)
            {
                tooltipParent.anchoredPosition = clampedPos;
            }
            else
            {
                Debug.LogWarning("[UIUtility] Tooltip content has no RectTransform parent, cannot position.");
            }
        }

        /// <summary>
        /// Clamps a tooltip position so it remains inside its parent bounds.
        /// </summary>
        public static Vector3 ClampInsideParent(Vector3 desired, RectTransform target, RectTransform parent)
        {
            Vector2 pivot = target.pivot;
            Vector2 size = target.rect.size;
            Vector2 offset = new Vector2(size.x * pivot.x, size.y * pivot.y);

            Rect selfRect = parent.rect;
            Vector2 parentHalf = selfRect.size * 0.5f;

            // Bounds are centred on the parent and allow for pivot. A 100-wide tooltip with pivot
            // 0 inside a 400-wide parent gives x in [-200, 100]. A tooltip larger than the parent
            // makes min exceed max.
            Vector2 min = new Vector2(-parentHalf.x + offset.x, -parentHalf.y + offset.y);
            Vector2 max = new Vector2(parentHalf.x - (size.x - offset.x), parentHalf.y - (size.y - offset.y));

            float x = Mathf.Clamp(desired.x, min.x, max.x);
            float y = Mathf.Clamp(desired.y, min.y, max.y);

            return new Vector3(x, y, desired.z);
        }

        /// <summary>
        /// Sets a CanvasGroup's alpha and interact state.
        /// </summary>
        public static void SetCanvas(CanvasGroup group, bool value, float alpha = 0f)
        {
            // Alpha is set independently of value. Calling with true and the default alpha gives
            // an invisible but interactable group.
            group.alpha = alpha;
            group.interactable = value;
            group.blocksRaycasts = value;
        }

        /// <summary>
        /// Adds an event to an EventTrigger, ensuring no duplicate bindings.
        /// </summary>
        public static void AddEventTrigger(this GameObject target, EventTriggerType eventType, Action action)
        {
            var trigger = target.GetOrAddComponent<EventTrigger>();

            // Entries count as duplicates when they have persistent (Inspector) listeners or
            // were added by this helper, so repeated calls do not add another entry.
            if (trigger.triggers.Any(e => e.eventID == eventType && (e.callback.GetPersistentEventCount() > 0 || e is HelperTriggerEntry)))
                return;

            var entry = new HelperTriggerEntry { eventID = eventType };
            entry.callback.AddListener((eventData) =>
            {   
                // Select events are also reported to DescriptionText with the target's
                // RectTransform before the action runs.
                if (eventType == EventTriggerType.Select)
                {
                    DescriptionText.NotifyTouchPointer(target.transform as RectTransform, eventData);
                }
                action();
            });
            
            trigger.triggers.Add(entry);
        }

        // Marks EventTrigger entries created by AddEventTrigger.
        private class HelperTriggerEntry : EventTrigger.Entry
        {
        }

        /// <summary>
        /// Forces layout recalculation for the transform.
        /// </summary>
        public static void UpdateLayout(this RectTransform transform)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform);
        }

        /// <summary>
        /// Panel-scoped directional navigation (no cross-parent), plus ScrollView-aware behavior.
        ///
        /// When navigating out of a ScrollView, the element that was last selected within that
        /// ScrollView is remembered. When the player later navigates back into that ScrollView,
        /// focus returns directly to that remembered element.
        ///
        /// IMPORTANT: Call SetCanvas(panelCanvasGroup, false, 0f) when a panel is closed so it is
        /// excluded from allSelectablesArray and cannot cause phantom wrap-around navigation.
        /// </summary>
        public static void OnMove(this AxisEventData eventData)
        {
            Selectable current = eventData.selectedObject.GetComponent<Selectable>();
            if (current == null) return;
            if (!IsNavigableSelectable(current))
                return;
            // Sliders and scrollbars keep moves along their own axis, and a focused input field
            // keeps every move, so arrow keys adjust values or text instead of changing focus.
            if (ShouldLetSelfHandleMove(current, eventData.moveDir))
                return;
            // Without a BasePanel ancestor, currentPanel is null and the filter below rejects
            // everything, so no move happens.
            var currentPanel = current.GetComponentInParent<BasePanel>();
            // This test is already covered by ShouldLetSelfHandleMove, which returns first for the
            // same scrollbar axis cases.
            if (ShouldSkipScrollbar(current, eventData.moveDir)) { return; }

            // Restrict to same root panel tree; exclude Scrollbars as standalone candidates.
            // IsNavigableSelectable is used instead of IsActive + IsInteractable to also
            // exclude elements in inactive panels (e.g. instance-managed panels that are still
            // active in the hierarchy but whose CanvasGroup has alpha=0 / interactable=false).
            Selectable[] selectables = Selectable.allSelectablesArray
                .Where(selectable =>
                    selectable != null &&
                    !(selectable is Scrollbar) &&
                    !(selectable is TMP_InputField) &&
                    IsNavigableSelectable(selectable) &&
                    currentPanel &&
                    selectable.transform.IsChildOf(currentPanel.transform)
                )
                .ToArray();

            var nextSelectable = FindClosestSelectableInDirection(current, selectables, eventData.moveDir);
            if (nextSelectable == null) return;

            // The move event fires only after a target is found, so blocked moves stay silent.
            BaseEvent<OnUIMove>.Trigger();

            // Track which element was last selected per ScrollView so we can restore it
            // when the player navigates back into that ScrollView later.
            UpdateScrollViewMemory(current, nextSelectable);
            // Memory must be recorded before Select so it reflects the element being left.
            nextSelectable.Select();
        }

        // --------------------------------------------------------------------
        // ScrollView memory helpers
        // --------------------------------------------------------------------

        // Remembers the last-selected element per ScrollView so we can restore it when the
        // player re-enters that ScrollView via inter-panel navigation.
        private static readonly Dictionary<ScrollRect, Selectable> scrollViewLastSelected = new();

        /// <summary>
        /// Records <paramref name="from"/> as the last-selected element within its ScrollView
        /// when the player is moving out of that ScrollView to elsewhere.
        /// </summary>
        private static void UpdateScrollViewMemory(Selectable from, Selectable to)
        {
            // Memory is written only when focus leaves a ScrollView, for a different one or for
            // none. Moves inside one list leave its memory untouched.
            var fromScroll = from.GetComponentInParent<ScrollRect>();
            var toScroll = to.GetComponentInParent<ScrollRect>();

            if (fromScroll != null && toScroll != fromScroll)
            {
                // Entries are keyed by ScrollRect and never cleared here. Entries whose element is
                // no longer navigable are dropped when they are next read.
                scrollViewLastSelected[fromScroll] = from;
            }
        }

        /// <summary>
        /// Returns the remembered last-selected element for the given ScrollView if one exists
        /// and is still active, otherwise returns null.
        /// </summary>
        private static Selectable TryGetScrollViewMemory(ScrollRect scrollRect)
        {
            if (scrollRect != null && scrollViewLastSelected.TryGetValue(scrollRect, out Selectable remembered))
            {
                // A remembered element that is inactive or non-interactable is discarded so focus
                // never lands on a hidden control.
                if (IsNavigableSelectable(remembered))
                {
                    return remembered;
                }

                // Stale entry — remove it
                scrollViewLastSelected.Remove(scrollRect);
            }

            return null;
        }

        // --------------------------------------------------------------------
        // Navigability helpers
        // --------------------------------------------------------------------

        /// <summary>
        /// Returns true if the selectable is truly navigable: its GameObject is active in the
        /// hierarchy AND it reports as interactable. This catches panels that rely on
        /// CanvasGroup alpha=0 / interactable=false rather than GameObject.SetActive(false)
        /// to hide themselves.
        /// </summary>
        private static bool IsNavigableSelectable(Selectable selectable)
        {
            if (selectable == null) return false;
            if (!selectable.gameObject.activeInHierarchy) return false;
            // IsInteractable also reflects parent CanvasGroups, which is why panels hidden with
            // SetCanvas(…, false) drop out here.
            return selectable.IsInteractable();
        }

        // --------------------------------------------------------------------
        // Internal helpers
        // --------------------------------------------------------------------

        private static bool ShouldSkipScrollbar(Selectable current, MoveDirection moveDir)
        {
            if (current is not Scrollbar scrollbar)
                return false;

            bool verticalScrollbar = scrollbar.direction is Scrollbar.Direction.BottomToTop or Scrollbar.Direction.TopToBottom;
            bool horizontalScrollbar = scrollbar.direction is Scrollbar.Direction.LeftToRight or Scrollbar.Direction.RightToLeft;

            if (verticalScrollbar)
            {
                switch (moveDir)
                {
                    case MoveDirection.Up:
                    case MoveDirection.Down:
                        return true;
                }
            }

            if (horizontalScrollbar)
            {
                switch (moveDir)
                {
                    case MoveDirection.Left:
                    case MoveDirection.Right:
                        return true;
                }
            }

            return false;
        }

        private static bool ShouldLetSelfHandleMove(Selectable current, MoveDirection moveDir)
        {
            switch (current)
            {
                case Scrollbar scrollbar:
                {
                    bool vertical = scrollbar.direction is Scrollbar.Direction.BottomToTop or Scrollbar.Direction.TopToBottom;
                    bool horizontal = scrollbar.direction is Scrollbar.Direction.LeftToRight or Scrollbar.Direction.RightToLeft;

                    if (vertical && moveDir is MoveDirection.Up or MoveDirection.Down)
                        return true;
                    if (horizontal && moveDir is MoveDirection.Left or MoveDirection.Right)
                        return true;

                    break;
                }
                case Slider slider:
                {
                    bool vertical = slider.direction is Slider.Direction.BottomToTop or Slider.Direction.TopToBottom;
                    bool horizontal = slider.direction is Slider.Direction.LeftToRight or Slider.Direction.RightToLeft;

                    if (vertical && moveDir is MoveDirection.Up or MoveDirection.Down)
                        return true;
                    if (horizontal && moveDir is MoveDirection.Left or MoveDirection.Right)
                        return true;

                    break;
                }
                case TMP_InputField inputField:
                {
                    return inputField.isFocused;
                }
            }

            return false;
        }

        // ------------------------------------------------------------
        // FindClosestSelectableInDirection
        //
        // When current is NOT inside a ScrollView → pick the closest
        //   element in the move direction. For left/right moves into a
        //   ScrollView, a closer element outside any ScrollView wins;
        //   otherwise the ScrollView's remembered element is restored.
        //
        // When current IS inside a ScrollView → accept the closest
        //   element, restoring the remembered element when it lies in a
        //   different ScrollView. If nothing is found, try other
        //   ScrollViews in the move direction, then wrap around.
        // ------------------------------------------------------------
        private static Selectable FindClosestSelectableInDirection(Selectable current, Selectable[] others, MoveDirection moveDir)
        {
            // ScrollView membership is decided by the nearest ScrollRect ancestor; it drives both
            // memory restore and wraparound isolation.
            ScrollRect currentScrollRect = current.GetComponentInParent<ScrollRect>();
            bool horizontalMove = moveDir == MoveDirection.Left || moveDir == MoveDirection.Right;

            if (currentScrollRect == null)
            {
                // Not in a ScrollView: use the standard nearest-direction logic.
                Selectable result = FindDirectlyClosestSelectable(current, others, moveDir);

                // Memory restore: if the best result belongs to a ScrollView, check if
                // the player last was in that same ScrollView. If so, restore it.
                if (horizontalMove && result != null)
                {
                    var resultScroll = result.GetComponentInParent<ScrollRect>();

                    if (resultScroll != null)
                    {
                        // Before restoring memory, check if a regular element exists that's
                        // closer to current. If so, prefer it over the memory restore.
                        Selectable nonScrollCandidate = FindClosestNonScrollViewElement(current, others, moveDir, null);

                        if (nonScrollCandidate != null)
                        {
                            float resultSqr = (GetWorldCenter(result) - GetWorldCenter(current)).sqrMagnitude;

                            // A closer regular element exists — use it instead of memory restore
                            if ((GetWorldCenter(nonScrollCandidate) - GetWorldCenter(current)).sqrMagnitude < resultSqr)
                                return nonScrollCandidate;
                        }

                        // Entering a ScrollView restores the last element left there instead of
                        // the geometrically closest entry. Without memory the closest entry is
                        // used.
                        Selectable memory = TryGetScrollViewMemory(resultScroll);

                        if (memory != null)
                        {
                            return memory;
                        }
                        // for other scroll view, not the last scroll view
                        return result;
                    }


                }

                // Vertical moves reach this block, and so do horizontal results outside any
                // ScrollView. Memory restore applies here without the closer-plain-element check.
                if (result != null)
                {
                    // Memory restore for vertical move as well
                    var resultScroll = result.GetComponentInParent<ScrollRect>();

                    if (resultScroll != null)
                    {
                        Selectable memory = TryGetScrollViewMemory(resultScroll);

                        if (memory != null)
                        {
                            return memory;
                        }
                    }

                    return result;
                }

                // No result — wrap around.
                return FindEdgeSelectableForWrapAround(current, others.ToList(), moveDir);
            }
            else
            {
                // Current IS inside a ScrollView: allow crossing to other ScrollViews
                // when that's the nearest option.
                Selectable directResult = FindDirectlyClosestSelectable(current, others, moveDir);

                if (directResult != null)
                {
                    // Check if the result is inside the current ScrollView
                    ScrollRect resultScroll = directResult.GetComponentInParent<ScrollRect>();

                    // Result is outside any ScrollView - always accept
                    if (resultScroll == null)
                    {
                        return directResult;
                    }

                    // Result is in the current ScrollView - accept it
                    if (resultScroll == currentScrollRect)
                    {
                        return directResult;
                    }

                    // Result is in a different ScrollView - allow it, but restore the element
                    // last remembered in that ScrollView if there is one
                    Selectable memory = TryGetScrollViewMemory(resultScroll);
                    if (memory != null)
                    {
                        return memory;
                    }

                    return directResult;
                }

                // No direct result found - check if there are other ScrollViews to navigate to
                // for cross-scroll-view navigation (e.g., left/right navigation)
                if (HasOtherScrollViewInDirection(current, currentScrollRect, others, moveDir))
                {
                    // Try to find a navigation path through other ScrollViews
                    Selectable result = TryNavigateToScrollViewMemory(current, currentScrollRect, others, moveDir);
                    if (result != null)
                    {
                        return result;
                    }
                }

                // No other options - wrap around, preferring the current ScrollView.
                return FindEdgeSelectableForWrapAround(current, others.ToList(), moveDir);
            }
        }

        // Finds the closest element outside any ScrollView in the given direction. This is used
        // to check if a regular element exists that should be preferred over ScrollView memory restore.
        private static Selectable FindClosestNonScrollViewElement(Selectable current, Selectable[] others, MoveDirection moveDir, ScrollRect excludeScrollRect)
        {
            int dirSign;
            switch (moveDir)
            {
                case MoveDirection.Up:    dirSign =  1; break;
                case MoveDirection.Down:  dirSign = -1; break;
                case MoveDirection.Right: dirSign =  1; break;
                case MoveDirection.Left:  dirSign = -1; break;
                default:                  dirSign =  0; break;
            }

            bool horizontalMove = moveDir == MoveDirection.Left || moveDir == MoveDirection.Right;
            Vector2 currentCenter = GetWorldCenter(current);
            float orthoTolerance = GetOrthoTolerance(current, horizontalMove);

            Selectable best = null;
            float bestSqr = float.MaxValue;

            foreach (var candidate in others)
            {
                if (candidate == current) continue;
                if (!IsNavigableSelectable(candidate)) continue;

                // Exclude elements inside any ScrollView
                ScrollRect candidateScrollRect = candidate.GetComponentInParent<ScrollRect>();
                if (candidateScrollRect != null) continue;

                Vector2 candidateCenter = GetWorldCenter(candidate);
                Vector2 delta = candidateCenter - currentCenter;

                // Directional gate: candidate must be in the move direction
                float alongAxis = horizontalMove ? dirSign * delta.x : dirSign * delta.y;
                const float epsAlong = 0.001f;
                if (alongAxis <= epsAlong) continue;

                float axisOverlap = AxisOverlapRatio(current, candidate, horizontalMove);
                float orthoDist = horizontalMove ? Mathf.Abs(delta.y) : Mathf.Abs(delta.x);

                // Use the same criteria as FindDirectlyClosestSelectable but simpler:
                // either good overlap, or within orthogonal tolerance
                bool acceptable = axisOverlap >= BAND_OVERLAP_MIN || orthoDist <= orthoTolerance;

                if (!acceptable) continue;

                float sqr = delta.sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = candidate;
                }
            }

            return best;
        }

        // Checks if there's another ScrollView (different from current) in the given direction
        private static bool HasOtherScrollViewInDirection(Selectable current, ScrollRect currentScrollRect, IEnumerable<Selectable> others, MoveDirection moveDir)
        {
            bool horizontalMove = moveDir == MoveDirection.Left || moveDir == MoveDirection.Right;
            int dirSign;
            switch (moveDir)
            {
                case MoveDirection.Up:    dirSign = 1; break;
                case MoveDirection.Down:  dirSign = -1; break;
                case MoveDirection.Right: dirSign = 1; break;
                case MoveDirection.Left:  dirSign = -1; break;
                default:                  dirSign = 0; break;
            }

            Vector2 currentCenter = GetWorldCenter(current);

            foreach (var candidate in others)
            {
                if (candidate == current) continue;
                if (!IsNavigableSelectable(candidate)) continue;

                var candidateScrollRect = candidate.GetComponentInParent<ScrollRect>();
                if (candidateScrollRect == null || candidateScrollRect == currentScrollRect) continue;

                // Check if candidate is in the move direction
                var candidateCenter = GetWorldCenter(candidate);
                var delta = candidateCenter - currentCenter;
                float alongAxis = horizontalMove ? dirSign * delta.x : dirSign * delta.y;

                const float epsAlong = 0.001f;
                if (alongAxis > epsAlong)
                {
                    return true; // Found a candidate in another ScrollView in the move direction
                }
            }

            return false;
        }

        // Tries to navigate through memory of other ScrollViews
        // This is used when there's no direct result but we want to allow navigation
        // to other ScrollViews based on their memory.
        private static Selectable TryNavigateToScrollViewMemory(Selectable current, ScrollRect currentScrollRect, IEnumerable<Selectable> others, MoveDirection moveDir)
        {
            bool horizontalMove = moveDir == MoveDirection.Left || moveDir == MoveDirection.Right;
            int dirSign;
            switch (moveDir)
            {
                case MoveDirection.Up:    dirSign = 1; break;
                case MoveDirection.Down:  dirSign = -1; break;
                case MoveDirection.Right: dirSign = 1; break;
                case MoveDirection.Left:  dirSign = -1; break;
                default:                  dirSign = 0; break;
            }

            Vector2 currentCenter = GetWorldCenter(current);

            // Collect all candidate ScrollViews in the move direction (excluding current ScrollView)
            var candidatesByScrollView = new Dictionary<ScrollRect, (Selectable element, float score)>();

            foreach (var candidate in others)
            {
                if (candidate == current) continue;
                if (!IsNavigableSelectable(candidate)) continue;

                var candidateScrollRect = candidate.GetComponentInParent<ScrollRect>();
                if (candidateScrollRect == null || candidateScrollRect == currentScrollRect) continue;

                // Check if candidate is in the move direction
                var candidateCenter = GetWorldCenter(candidate);
                var delta = candidateCenter - currentCenter;
                float alongAxis = horizontalMove ? dirSign * delta.x : dirSign * delta.y;

                const float epsAlong = 0.001f;
                if (alongAxis <= epsAlong) continue;

                // Prefer the nearest element per ScrollView
                float sqr = delta.sqrMagnitude;
                // Keeps only the nearest element per ScrollView. Its squared distance ranks that
                // ScrollView below.
                if (!candidatesByScrollView.ContainsKey(candidateScrollRect) || 
                    sqr < candidatesByScrollView[candidateScrollRect].score)
                {
                    candidatesByScrollView[candidateScrollRect] = (candidate, sqr);
                }
            }

            if (candidatesByScrollView.Count == 0)
            {
                return null;
            }

            // Find the nearest ScrollView with a valid remembered element
            Selectable bestCandidate = null;
            float bestScore = float.MaxValue;

            foreach (var pair in candidatesByScrollView)
            {
                var scrollRect = pair.Key;
                var memory = TryGetScrollViewMemory(scrollRect);

                // If the ScrollView has a valid remembered element, prefer it (closer to current)
                if (memory != null && pair.Value.score < bestScore)
                {
                    bestCandidate = memory;
                    bestScore = pair.Value.score;
                }
            }

            // If no ScrollView has memory, fall back to the nearest candidate
            if (bestCandidate == null)
            {
                float bestDistance = float.MaxValue;
                foreach (var pair in candidatesByScrollView)
                {
                    if (pair.Value.score < bestDistance)
                    {
                        bestDistance = pair.Value.score;
                        bestCandidate = pair.Value.element;
                    }
                }
            }

            return bestCandidate;
        }

        /// <summary>
        /// World-space center of a selectable.
        /// </summary>
        private static Vector2 GetWorldCenter(Selectable s)
        {
            if (s)
            {
                if (s.transform is RectTransform rt)
                    return rt.TransformPoint(rt.rect.center);
            }

            // An unreadable RectTransform falls back to the pivot position. A destroyed selectable
            // still reaches this line.
            return s.transform.position;
        }

        private static Rect GetWorldRect(RectTransform rt)
        {
            Vector3[] corners = new Vector3[4];
            // Corners 0 and 2 span the whole rect, so the Rect is axis-aligned in world space.
            // This assumes no rotation.
            rt.GetWorldCorners(corners); // bottom-left, top-left, top-right, bottom-right
            Vector3 bl = corners[0];
            Vector3 tr = corners[2];
            return new Rect(bl, tr - bl);
        }

        /// <summary>
        /// Overlap ratio on the axis perpendicular to move direction:
        ///   left/right (horizontal) moves use Y overlap; up/down use X overlap.
        /// </summary>
        private static float AxisOverlapRatio(Selectable a, Selectable b, bool horizontalMove)
        {
            var rtA = a ? a.transform as RectTransform : null;
            var rtB = b ? b.transform as RectTransform : null;
            // Without RectTransforms on both sides overlap is reported as full, so the overlap
            // test never excludes them.
            if (!rtA || !rtB) return 1f; // conservative if unknown

            Rect ra = GetWorldRect(rtA);
            Rect rb = GetWorldRect(rtB);

            if (horizontalMove)
            {
                float top = Mathf.Min(ra.yMax, rb.yMax);
                float bottom = Mathf.Max(ra.yMin, rb.yMin);
                float overlap = Mathf.Max(0f, top - bottom);
                float denom = Mathf.Min(ra.height, rb.height);
                // The ratio is relative to the smaller element, so a small button fully beside a
                // tall panel scores 1. Zero-size elements score 0.
                return denom > 0f ? overlap / denom : 0f;
            }
            else
            {
                float right = Mathf.Min(ra.xMax, rb.xMax);
                float left = Mathf.Max(ra.xMin, rb.xMin);
                float overlap = Mathf.Max(0f, right - left);
                float denom = Mathf.Min(ra.width, rb.width);
                return denom > 0f ? overlap / denom : 0f;
            }
        }

        private static float GetOrthoTolerance(Selectable current, bool horizontalMove)
        {
            if (current)
            {
                if (current.transform is RectTransform rt)
                {
                    float size = horizontalMove ? rt.rect.height : rt.rect.width;
                    // Tolerance is 40% of the current element's perpendicular size, never below 8
                    // units. A 30-unit-tall button moving sideways gets 12; a non-RectTransform
                    // gets 16.
                    return Mathf.Max(8f, size * 0.4f);
                }
            }

            return 16f;
        }

        // ------------------------------------------------------------
        // Core: pick the closest candidate in a strict direction
        //
        //   1. Candidates with enough axis overlap, within orthogonal tolerance
        //      and a dot product of at least 0.7 are preferred.
        //   2. Otherwise candidates with a dot product of at least 0.5 are used,
        //      sorted by along-axis distance, orthogonal distance, dot product
        //      and finally raw distance.
        // ------------------------------------------------------------
        private static Selectable FindDirectlyClosestSelectable(
            Selectable current,
            IEnumerable<Selectable> others,
            MoveDirection moveDir)
        {
            bool horizontalMove = moveDir == MoveDirection.Left || moveDir == MoveDirection.Right;

            int dirSign;
            switch (moveDir)
            {
                case MoveDirection.Up:    dirSign = 1; break;
                case MoveDirection.Down:  dirSign = -1; break;
                case MoveDirection.Right: dirSign = 1; break;
                case MoveDirection.Left:  dirSign = -1; break;
                default:                  dirSign = 0; break;
            }

            Vector2 currentCenter = GetWorldCenter(current);
            float orthoTolerance = GetOrthoTolerance(current, horizontalMove);

            Vector2 preferredDir = horizontalMove
                ? (Vector2)Vector3.right * dirSign
                : (Vector2)Vector3.up    * dirSign;

            var candidatesWithOverlap = new List<(Selectable s, float along, float ortho, float sqr)>();
            var candidatesWithoutOverlap = new List<(Selectable s, float along, float ortho, float sqr, float dot)>();

            foreach (var candidate in others)
            {
                if (candidate == current) continue;
                if (!IsNavigableSelectable(candidate)) continue;

                Vector2 center = GetWorldCenter(candidate);
                Vector2 delta = center - currentCenter;

                float alongAxis = horizontalMove ? dirSign * delta.x : dirSign * delta.y;

                const float epsAlong = 0.001f;
                // Strict gate: an element must lie at least 0.001 units ahead along the move axis.
                // Elements level with or behind the current one are never chosen here, and
                // wraparound handles those.
                if (alongAxis <= epsAlong) continue;

                // Orthogonal distance: y-axis for horizontal moves, x-axis for vertical moves.
                float orthoDist = horizontalMove
                    ? Mathf.Abs(delta.y)
                    : Mathf.Abs(delta.x);

                // Overlap, orthogonal tolerance and a direction dot of at least 0.7 (roughly
                // within 45°) together mark a strict in-line candidate. Anything else with a dot
                // of at least 0.5 (roughly within 60°) only serves as a fallback.
                float overlap = AxisOverlapRatio(current, candidate, horizontalMove);
                float sqr = delta.sqrMagnitude;

                bool decentOverlap = overlap >= BAND_OVERLAP_MIN;
                bool nearlyAligned = orthoDist <= orthoTolerance;

                float dot = Vector2.Dot(delta.normalized, preferredDir);

                if (decentOverlap && nearlyAligned && dot >= 0.7f)
                {
                    candidatesWithOverlap.Add((candidate, alongAxis, orthoDist, sqr));
                }
                else if (dot >= 0.5f)
                {
                    candidatesWithoutOverlap.Add((candidate, alongAxis, orthoDist, sqr, dot));
                }
            }

            // Any strict candidate beats every fallback, even a much closer one.
            if (candidatesWithOverlap.Count > 0)
            {
                if (horizontalMove)
                {
                    // Horizontal move: prefer smaller along (closer in that direction), then smaller ortho
                    candidatesWithOverlap.Sort((a, b) =>
                    {
                        int c = a.along.CompareTo(b.along);   // ascending
                        if (c != 0) return c;
                        c = a.ortho.CompareTo(b.ortho);       // ascending (prefer row-aligned)
                        if (c != 0) return c;
                        return a.sqr.CompareTo(b.sqr);
                    });
                }
                else
                {
                    // Vertical move: prefer smaller ortho (aligned in x), then smaller along (closer in y)
                    candidatesWithOverlap.Sort((a, b) =>
                    {
                        int c = a.ortho.CompareTo(b.ortho);   // ascending (column-aligned first)
                        if (c != 0) return c;
                        c = a.along.CompareTo(b.along);       // ascending (closer in y direction)
                        if (c != 0) return c;
                        return a.sqr.CompareTo(b.sqr);
                    });
                }

                return candidatesWithOverlap[0].s;
            }

            if (candidatesWithoutOverlap.Count == 0) return null;

            // Fallback: prefer smaller along, then smaller ortho, then stronger direction, then nearest
            candidatesWithoutOverlap.Sort((a, b) =>
            {
                int c = a.along.CompareTo(b.along);           // ascending
                if (c != 0) return c;
                c = a.ortho.CompareTo(b.ortho);               // ascending
                if (c != 0) return c;
                c = b.dot.CompareTo(a.dot);                   // descending: prefer stronger directional alignment
                if (c != 0) return c;
                return a.sqr.CompareTo(b.sqr);
            });

            return candidatesWithoutOverlap[0].s;
        }

        private static Selectable FindEdgeSelectableForWrapAround(
            Selectable current,
            List<Selectable> others,
            MoveDirection dir)
        {
            bool horizontal = (dir == MoveDirection.Left || dir == MoveDirection.Right);

            // Up and Right are positive, because Unity world y grows upward.
            int dirSign = (dir == MoveDirection.Left || dir == MoveDirection.Down) ? -1 : 1;

            // current axes
            Vector2 cur = GetWorldCenter(current);

            bool IsValid(Selectable candidate)
            {
                return candidate != current && IsNavigableSelectable(candidate);
            }

            // Keeps only the elements on the opposite side of the move direction.
            List<Selectable> FilterOppositeSide(List<Selectable> list)
            {
                var filtered = new List<Selectable>();
                foreach (var candidate in list)
                {
                    Vector2 cc = GetWorldCenter(candidate);
                    // Wrapping looks for elements behind the move. Moving left picks from the
                    // right side, moving up picks from below, with a 0.001 dead zone so elements
                    // level with the current one are skipped.
                    bool opposite = horizontal
                        ? (dirSign < 0 ? cc.x > cur.x + 0.001f : cc.x < cur.x - 0.001f)
                        : (dirSign > 0 ? cc.y < cur.y - 0.001f : cc.y > cur.y + 0.001f);
                    if (opposite)
                        filtered.Add(candidate);
                }
                return filtered;
            }

            // The wraparound overlap threshold also serves as the tie tolerance when comparing
            // distances during the final pick.
            const float eps = BAND_OVERLAP_MIN_WRAPAROUND;

            float orthoTolEarly = GetOrthoTolerance(current, horizontal);

            ScrollRect currentScroll = current.GetComponentInParent<ScrollRect>();
            bool useScrollIsolation = currentScroll != null;

            var wrapBand = new List<Selectable>();

            // Inside a ScrollView, wrapping stays within that same ScrollView. Outside one, only
            // elements outside every ScrollView that share the current row or column are kept.
            if (useScrollIsolation)
            {
                foreach (var s in others)
                {
                    if (!IsValid(s)) continue;
                    if (s.GetComponentInParent<ScrollRect>() != currentScroll) continue;
                    wrapBand.Add(s);
                }
            }
            else
            {
                foreach (var s in others)
                {
                    if (!IsValid(s)) continue;
                    if (s.GetComponentInParent<ScrollRect>() != null)
                        continue;
                    if (AxisOverlapRatio(current, s, horizontal) < BAND_OVERLAP_MIN_WRAPAROUND)
                        continue;
                    Vector2 sc = GetWorldCenter(s);
                    float o = horizontal ? Mathf.Abs(sc.y - cur.y) : Mathf.Abs(sc.x - cur.x);
                    if (o <= orthoTolEarly)
                        wrapBand.Add(s);
                }
            }

            var wrapToUse = FilterOppositeSide(wrapBand);

            // If nothing in the current ScrollView lies behind the move, the band is dropped and
            // any element of the same ScrollView on the opposite side is allowed.
            if (wrapToUse.Count == 0 && useScrollIsolation)
            {
                var allSameScroll = new List<Selectable>();
                foreach (var s in others)
                {
                    if (!IsValid(s)) continue;
                    if (s.GetComponentInParent<ScrollRect>() != currentScroll) continue;
                    allSameScroll.Add(s);
                }
                wrapToUse = FilterOppositeSide(allSameScroll);
            }

            // Last resort, crossing ScrollView boundaries: keep overlapping elements whose
            // perpendicular offset is within tolerance of the smallest offset found, i.e. the
            // nearest row or column band.
            if (wrapToUse.Count == 0)
            {
                float smallestOrtho = float.MaxValue;

                var allPotential = new List<Selectable>();
                foreach (var s in others)
                {
                    if (!IsValid(s)) continue;
                    if (AxisOverlapRatio(current, s, horizontal) < BAND_OVERLAP_MIN_WRAPAROUND)
                        continue;
                    Vector2 sc = GetWorldCenter(s);
                    float o = horizontal ? Mathf.Abs(sc.y - cur.y) : Mathf.Abs(sc.x - cur.x);
                    if (o < smallestOrtho) smallestOrtho = o;
                }

                var nearestBand = new List<Selectable>();
                foreach (var s in others)
                {
                    if (!IsValid(s)) continue;
                    if (AxisOverlapRatio(current, s, horizontal) < BAND_OVERLAP_MIN_WRAPAROUND)
                        continue;
                    Vector2 sc = GetWorldCenter(s);
                    float o = horizontal ? Mathf.Abs(sc.y - cur.y) : Mathf.Abs(sc.x - cur.x);
                    if (Mathf.Abs(o - smallestOrtho) <= orthoTolEarly)
                        nearestBand.Add(s);
                }

                wrapToUse = FilterOppositeSide(nearestBand);
            }

            if (wrapToUse.Count == 0)
                return null;

            Selectable best = null;

            if (horizontal)
            {
                float bestOrtho = float.MaxValue; // prefer same y
                // A horizontal wrap picks the most aligned row first, then the far edge. Moving
                // left keeps the largest x, the rightmost element; moving right keeps the smallest
                // x.
                float bestX     = dirSign < 0 ? float.NegativeInfinity : float.PositiveInfinity;

                foreach (var s in wrapToUse)
                {
                    Vector2 sc = GetWorldCenter(s);
                    float o = Mathf.Abs(sc.y - cur.y);
                    float x = sc.x;

                    bool better =
                        (o < bestOrtho - eps) ||
                        (Mathf.Abs(o - bestOrtho) < eps &&
                            ((dirSign < 0 && x > bestX) || (dirSign > 0 && x < bestX)));

                    if (better) { bestOrtho = o; bestX = x; best = s; }
                }
            }
            else
            {
                float bestY     = dirSign > 0 ? float.PositiveInfinity : float.NegativeInfinity;
                float bestOrtho = float.MaxValue; // prefer same x

                foreach (var s in wrapToUse)
                {
                    Vector2 sc = GetWorldCenter(s);
                    float o = Mathf.Abs(sc.x - cur.x);
                    float y = sc.y;

                    bool better;

                    // A vertical wrap picks the far edge first (moving up keeps the lowest y) and
                    // uses column alignment only to break ties within eps.
                    if (dirSign > 0 && y < bestY - eps)
                        better = true;
                    else if (dirSign < 0 && y > bestY + eps)
                        better = true;
                    else
                        better = Mathf.Abs(y - bestY) < eps && (o < bestOrtho - eps);

                    if (better) { bestY = y; bestOrtho = o; best = s; }
                }
            }

            return best;
        }
        public static void CheckScrollBar(float scrollValue)
        {
            GameObject currentSelected = EventSystem.current.currentSelectedGameObject;
            if (!currentSelected) return;

            // This searches the selected object and its children only. Elements inside a list have
            // the ScrollRect above them, so they usually fall through to the nearest-scrollbar
            // fallback.
            var foundScroll = currentSelected.GetComponentInChildren<ScrollRect>();

            if (!foundScroll)
            {
                // Try a closest scrollbar as a fallback
                var scrollbar = Selectable.allSelectablesArray
                    .OfType<Scrollbar>()
                    .Where(IsNavigableSelectable)
                    .OrderBy(s => Vector3.Distance(currentSelected.transform.position, s.transform.position));

                var template = scrollbar.FirstOrDefault();
                foundScroll = template ? template.GetComponentInParent<ScrollRect>() : null;
            }

            if (!foundScroll) return;

            // Normalized positions run 0 to 1 and are clamped. Vertical scrolling wins when both
            // axes are enabled, and a ScrollRect without an assigned scrollbar is not moved.
            if (foundScroll.vertical && foundScroll.verticalScrollbar != null)
            {
                foundScroll.verticalNormalizedPosition = Mathf.Clamp01(
                    foundScroll.verticalNormalizedPosition + scrollValue
                );
            }
            else if (foundScroll.horizontal && foundScroll.horizontalScrollbar != null)
            {
                foundScroll.horizontalNormalizedPosition = Mathf.Clamp01(
                    foundScroll.horizontalNormalizedPosition + scrollValue
                );
            }
        }
        #endregion

        #region Gameplay Utilities

        public static bool CheckStatCondition(this Core target, StatType statType, ComparisonType comparisonType, float threshold, bool isPercentage)
        {
            var stats = target.GetCoreComponent<Stats>();

            float currentValue = stats.GetStat(statType).CurrentValue;
            float maxValue = stats.GetStat(statType).MaxValue;

            // isPercentage treats threshold as a fraction of MaxValue: 0.25 on a max of 200
            // compares against 50.
            float comparisonValue = isPercentage ? threshold * maxValue : threshold;

            return CheckThreshold(currentValue, comparisonType, comparisonValue);
        }

        /// <summary>
        /// Evaluates a float comparison between a value and threshold
        /// </summary>
        /// <param name="currentValue">Value to check</param>
        /// <param name="comparisonType">Type of comparison to perform</param>
        /// <param name="threshold">Threshold value to compare against</param>
        /// <returns>True if condition is met, false otherwise</returns>
        public static bool CheckThreshold(this float currentValue, ComparisonType comparisonType, float threshold)
        {
            return comparisonType switch
            {
                ComparisonType.GreaterThan => currentValue > threshold,
                ComparisonType.LessThan => currentValue < threshold,
                ComparisonType.GreaterThanOrEqualTo => currentValue >= threshold,
                ComparisonType.LessThanOrEqualTo => currentValue <= threshold,
                ComparisonType.EqualTo => Mathf.Approximately(currentValue, threshold),
                _ => false
            };
        }

        /// <summary>
        /// Evaluates an integer comparison between a value and threshold
        /// </summary>
        /// <param name="currentValue">Value to check</param>
        /// <param name="type">Type of comparison to perform</param>
        /// <param name="threshold">Threshold value to compare against</param>
        /// <returns>True if condition is met, false otherwise</returns>
        public static bool CheckThreshold(this int currentValue, ComparisonType type, int threshold)
        {
            return type switch
            {
                ComparisonType.GreaterThan => currentValue > threshold,
                ComparisonType.LessThan => currentValue < threshold,
                ComparisonType.GreaterThanOrEqualTo => currentValue >= threshold,
                ComparisonType.LessThanOrEqualTo => currentValue <= threshold,
                ComparisonType.EqualTo => currentValue == threshold,
                _ => false
            };
        }

        /// <summary>
        /// Checks if a value is between two bounds (inclusive)
        /// </summary>
        public static bool CheckBetweenInclusive(this int value, int min, int max)
        {
            // Reversed bounds are swapped, so (5, 10, 1) is true just like (5, 1, 10).
            if (min > max)
            {
                // Swap if min is greater than max
                (min, max) = (max, min);
            }
            return value >= min && value <= max;
        }

        /// <summary>
        /// Calculates different resource price
        /// </summary>
        /// <param name="core">Core whose stats provide the purchase multiplier</param>
        /// <param name="resources">Base price of resource in dictionary</param>
        /// <param name="increaseRefresh">Use the refresh price increase per wave in endless rooms</param>
        /// <param name="useEndlessWaveIncrease">Use the endless per-wave increase when in an endless room</param>
        /// <returns>A copy of the resources with the coin price increased per room count and scaled by the purchase multiplier</returns>
        public static Dictionary<ResourceType, int> CalculatePrice(
            this Core core,
            Dictionary<ResourceType, int> resources,
            bool increaseRefresh = false,
            bool useEndlessWaveIncrease = true)
        {
            // The copy leaves the caller's dictionary untouched. Every early return hands back the
            // copy unchanged, so non-coin resources are never scaled.
            var adjusted = new Dictionary<ResourceType, int>(resources);

            // Without a Coin entry there is nothing to adjust, and the stats lookup is skipped.
            if (!resources.TryGetValue(ResourceType.Coin, out int coinBase))
                return adjusted;

            if (!core.TryGetCoreComponent(out Stats stats))
            {
                Debug.LogError("Stats null");
                return adjusted;
            }
            
            float multiplier = stats.PurchaseVector;

            int perStepIncrease = 0;
            // The endless table is used only when both conditions hold. With
            // useEndlessWaveIncrease false, an endless room falls through to the per-room pickup
            // table.
            if (POBSceneManager.CurrentRoomType == RoomType.EndlessRoom && useEndlessWaveIncrease)
            {
                var perWave = increaseRefresh ? endlessConfig.IncreaseRefreshPricePerWave : endlessConfig.IncreasePricePerWave;
                if (perWave.TryGetValue(ResourceType.Coin, out int endlessPerWave))
                    perStepIncrease = endlessPerWave;
            }
            else
            {
                if (pickupConfig.IncreasePricePerRoom.TryGetValue(ResourceType.Coin, out int normalPerRoom))
                    perStepIncrease = normalPerRoom;
            }

            // The per-step increase always multiplies TotalRoomCount, in endless rooms too; no
            // wave count is read here. With a zero room count the price stays at the base times
            // the multiplier.
            int totalIncrease = perStepIncrease * POBSceneManager.TotalRoomCount;
            // Worked example: coin base 50, per-step increase 5, TotalRoomCount 4, PurchaseVector
            // 1.2 gives (50 + 20) * 1.2 = 84. The multiplier scales the room increase as well as
            // the base, and the result is rounded to the nearest int.
            adjusted[ResourceType.Coin] = Mathf.RoundToInt((coinBase + totalIncrease) * multiplier);

            return adjusted;
        }
        
        /// <summary>
        /// Sets each current price to its base price plus the increase amount multiplied by increaseTimes.
        /// Keys only present in increaseAmount are set to the increase amount multiplied by increaseTimes.
        /// </summary>
        /// <param name="basePrice">The base price per resource</param>
        /// <param name="currentPrice">The dictionary to be modify</param>
        /// <param name="increaseAmount">The increase per step for each resource</param>
        /// <param name="increaseTimes">Number of increase steps</param>
        public static void IncreaseResource(this Dictionary<ResourceType, int> basePrice, Dictionary<ResourceType, int> currentPrice, Dictionary<ResourceType, int> increaseAmount, int increaseTimes)
        {
            // The first pass covers every base key; the second adds keys found only in
            // increaseAmount. Keys already in currentPrice but in neither input are kept
            // unchanged.
            foreach (var (type, baseAmt) in basePrice)
            {
                int inc = increaseAmount.TryGetValue(type, out var perStep) ? perStep * increaseTimes : 0;
                currentPrice[type] = baseAmt + inc;
            }

            foreach (var (key, perStep) in increaseAmount)
            {
                if (!basePrice.ContainsKey(key))
                    currentPrice[key] = perStep * increaseTimes;
            }
        }
        
        public static void IncreaseResource(this Dictionary<ResourceType, int> currentPrice, Dictionary<ResourceType, int> increaseAmount)
        {
            // TryAdd inserts new keys as they are. Existing keys are summed in place.
            foreach (var (key, value) in increaseAmount)
                if (!currentPrice.TryAdd(key, value))
                    currentPrice[key] += value;
        }

        public static bool Meets<TKey>(this IReadOnlyDictionary<TKey, int> have,
                                       IReadOnlyDictionary<TKey, int> need)
        {
            foreach (var (type, cost) in need)
            {
                // A missing key leaves owned at 0, so any positive cost for an absent resource
                // fails, and a zero or negative cost always passes. An empty need always returns
                // true.
                have.TryGetValue(type, out int owned);
                if (owned < cost) return false;
            }
            return true;
        }

        /// <summary>
        /// Fraction of the smaller element's perpendicular extent that must overlap for a candidate
        /// to count as in the same row or column. Wraparound uses a much looser 0.01 so that barely
        /// touching rows still qualify.
        /// </summary>
        private const float BAND_OVERLAP_MIN = 0.1f;
        private const float BAND_OVERLAP_MIN_WRAPAROUND = 0.01f;
        
        private static EndlessConfig endlessConfig => ConfigInitSingleton<EndlessConfig>.Current;
        private static PickupConfig pickupConfig => POBAssets.PickupConfig;
        #endregion
    }
}
