/*
 * Builds and refreshes a talent-tree UI inside a container. It decides which talents are visible
 * (discovered earlier, or with a visibility requirement met now) and which appear as previews one
 * step beyond them, then creates or reuses element instances at grid or custom positions and draws
 * lines and arrows between each talent and its displayed prerequisites. InitializeTalentUI drives
 * a rebuild and skips it when elements exist and the sorted signature of displayed keys is
 * unchanged. Talents newly revealed by the activated source talents, and their connections, are
 * queued in two pending lists that PlayQueuedUnlockAnimations then plays and empties. Discovered
 * talent IDs are loaded lazily and persisted when new ones appear, and all runtime state is
 * dropped when the current save slot is switched or deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using DALROVO.CoreSystem;
using DALROVO.Item;
using DALROVO.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DALROVO.Talent
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class TalentUIGenerator : MonoBehaviour
    {
        /// <summary>
        /// Elements for visible talents, keyed by talent asset; a preview element moves from
        /// PreviewTalentUIElements into this dictionary when its talent becomes visible, keeping
        /// the same GameObject.
        /// </summary>
        public readonly Dictionary<TalentDataSO, TalentUIElement> TalentUIElements = new();
        /// <summary>
        /// Elements for preview talents: hidden TalentOwned talents that have at least one reveal
        /// source already visible.
        /// </summary>
        public readonly Dictionary<TalentDataSO, TalentUIElement> PreviewTalentUIElements = new();
        [SerializeField] TalentUIElement talentPrefab;
        [SerializeField] RectTransform talentContainer;
        /// <summary>
        /// Grid cell spacing in container units, used only by CalculateGridPosition.
        /// </summary>
        [SerializeField] private float horizontalSpacing = 200f;
        [SerializeField] private float verticalSpacing = 200f;
        [SerializeField] Sprite lineSprite;
        /// <summary>
        /// Becomes the line's height in sizeDelta, so it is in the same units as the container's
        /// anchored positions.
        /// </summary>
        [SerializeField] private float lineWidth = 0.03f;
        /// <summary>
        /// Arrow side length for one-way links, and the upper bound for two-way arrows, which
        /// shrink to fit the gap between elements.
        /// </summary>
        [SerializeField] private float arrowWidth;
        [SerializeField] Sprite arrowSprite;
        /// <summary>
        /// Distance pulled in from each element centre on one-way links; two-way links do not use
        /// it and measure to the rect edges instead.
        /// </summary>
        [SerializeField] private float arrowOffset;
        [SerializeField] bool useShadow = true;
        [SerializeField] float shadowDistance = 8;
        [SerializeField] float shadowAngle = 90;
        [SerializeField] float shadowSize = 10;
        [SerializeField] Color shadowColor = new (0, 0, 0, 0.5f);
        /// <summary>
        /// Base colour of every line and arrow; the reveal animation fades back to whatever colour
        /// an image had when the animation started.
        /// </summary>
        readonly Color startColor = Color.grey;
        /// <summary>
        /// Minimum gap left between the two arrows of a two-way link.
        /// </summary>
        private const float BidirectionalArrowSpacing = 6f;
        private static readonly Color TechRevealColor = new(0.25f, 0.95f, 1f, 1f);
        /// <summary>
        /// These delegates are read only after a null check; when null, stacks come from the
        /// player's inventory and discovered IDs from SaveUtilities.
        /// </summary>
        private Func<string, int> talentStackResolver;
        private Func<HashSet<string>> discoveredTalentIdsLoader;
        private Action<HashSet<string>> discoveredTalentIdsSaver;
        /// <summary>
        /// Trimmed IDs of talents revealed through a TalentOwned requirement; a talent in this set
        /// stays visible even if its sources later lose their stacks.
        /// </summary>
        private HashSet<string> discoveredTalentIds = new();
        /// <summary>
        /// Guards the lazy load so the saved set is read once per reset.
        /// </summary>
        private bool hasLoadedDiscoveredTalentIds;
        private readonly HashSet<string> previousVisibleTalentKeys = new();
        private readonly HashSet<string> previousPreviewTalentKeys = new();
        /// <summary>
        /// Filled while building and emptied by PlayQueuedUnlockAnimations or by the next
        /// InitializeTalentUI.
        /// </summary>
        private readonly List<TalentUIElement> pendingRevealedElements = new();
        private readonly List<ConnectionRevealAnimation> pendingConnectionRevealAnimations = new();
        /// <summary>
        /// Sorted signature of the last built display; InitializeTalentUI compares against it to
        /// skip a rebuild.
        /// </summary>
        private string lastVisibleTalentSignature;
        /// <summary>
        /// False until the first build after a reset, so that first build queues no reveal
        /// animations.
        /// </summary>
        private bool hasInitializedVisibility;
        static IReadOnlyDictionary<string, TalentDataSO> allTalents => POBAssets.TalentById;

        private void OnEnable()
        {
            // OnDisable removes the same handler, so a disabled generator stops reacting to slot
            // changes.
            SlotSwitchedEvent.Register(HandleSlotVisibilityChanged);
            SlotDeletedEvent.Register(HandleSlotVisibilityChanged);
        }

        private void OnDisable()
        {
            SlotSwitchedEvent.Unregister(HandleSlotVisibilityChanged);
            SlotDeletedEvent.Unregister(HandleSlotVisibilityChanged);
        }


        /// <summary>
        /// Rebuilds the tree for the current state. activatedSourceTalents are the talents just
        /// activated; only TalentOwned targets revealed through them, and their connections, are
        /// queued for animation, and PlayQueuedUnlockAnimations should be called afterwards to play
        /// that queue.
        /// </summary>
        public void InitializeTalentUI(IEnumerable<TalentDataSO> activatedSourceTalents = null)
        {
            LoadDiscoveredTalentIds();
            HashSet<string> activatedTalentKeys = BuildTalentKeySet(activatedSourceTalents);
            // Runs before the visible list is built, so talents discovered here already count as
            // visible in this same build.
            HashSet<string> newlyDiscoveredTalentKeys = DiscoverCurrentlySatisfiedTalentOwnedTargets(activatedTalentKeys);
            var visibleTalents = BuildVisibleTalents();
            var previewTalents = BuildPreviewTalents(visibleTalents);
            var visibleTalentKeys = BuildTalentKeySet(visibleTalents);
            var previewTalentKeys = BuildTalentKeySet(previewTalents);
            var displayedTalentSignature = BuildDisplayedTalentSignature(visibleTalentKeys, previewTalentKeys);
            // A rebuild is skipped only when elements already exist and the displayed set matches,
            // e.g. "real:id:a|preview:id:b" both times; the discovery above was still saved, and
            // any stale queued animations are dropped.
            if (TalentUIElements.Count > 0 || PreviewTalentUIElements.Count > 0)
            {
                if (lastVisibleTalentSignature == displayedTalentSignature)
                {
                    pendingRevealedElements.Clear();
                    pendingConnectionRevealAnimations.Clear();
                    return;
                }
            }

            // On the first build after a reset nothing animates, even if discoveries happened,
            // because the whole tree appears at once.
            var revealedTalentKeys = hasInitializedVisibility
                ? newlyDiscoveredTalentKeys
                : new HashSet<string>();
            pendingRevealedElements.Clear();
            pendingConnectionRevealAnimations.Clear();
            lastVisibleTalentSignature = displayedTalentSignature;
            previousVisibleTalentKeys.Clear();
            foreach (var key in visibleTalentKeys)
                previousVisibleTalentKeys.Add(key);
            previousPreviewTalentKeys.Clear();
            foreach (var key in previewTalentKeys)
                previousPreviewTalentKeys.Add(key);
            hasInitializedVisibility = true;
            // With the container at zero, the container offset that CreateLine and CreateArrow
            // subtract is zero, so connection coordinates match the element positions.
            talentContainer.anchoredPosition = Vector2.zero;
            // Order matters: elements are synced, old connections destroyed and element references
            // cleared, untracked children removed, and only then are new lines drawn, since
            // DestroyUntrackedChildren would also remove freshly drawn lines and arrows.
            SyncTalentUIElements(visibleTalents, previewTalents, revealedTalentKeys);
            ClearGeneratedConnections();
            ClearElementConnectionReferences();
            DestroyUntrackedChildren();
            DrawPrerequisiteLinesInternal(revealedTalentKeys, activatedTalentKeys);
        }

        /// <summary>
        /// Forgets loaded discoveries, signatures and every generated child, so the next
        /// InitializeTalentUI reloads from the save and rebuilds without reveal animations.
        /// </summary>
        public void ResetVisibilityRuntimeState()
        {
            discoveredTalentIds = new HashSet<string>();
            hasLoadedDiscoveredTalentIds = false;
            previousVisibleTalentKeys.Clear();
            previousPreviewTalentKeys.Clear();
            pendingRevealedElements.Clear();
            pendingConnectionRevealAnimations.Clear();
            lastVisibleTalentSignature = null;
            hasInitializedVisibility = false;
            ClearAllGeneratedChildren();
            TalentUIElements.Clear();
            PreviewTalentUIElements.Clear();
        }

        private void HandleSlotVisibilityChanged(int slotIndex)
        {
            // Dry-run switches and events for any slot other than the current one leave the
            // display as it is.
            if (SaveUtilities.SlotSwitchDryRun || slotIndex != SaveUtilities.CurrentSlotIndex)
                return;

            ResetVisibilityRuntimeState();
        }

        /// <summary>
        /// Real elements are synced before previews: a preview whose talent became visible is
        /// promoted first, which takes it out of PreviewTalentUIElements, so the later
        /// stale-preview sweep does not destroy it. Elements that still match are kept in place,
        /// and new ones are created in layout order.
        /// </summary>
        private void SyncTalentUIElements(IReadOnlyCollection<TalentDataSO> visibleTalents,
            IReadOnlyCollection<TalentDataSO> previewTalents, HashSet<string> revealedTalentKeys)
        {
            // The Unity bool conversion drops null and destroyed talent assets.
            var visibleTalentSet = visibleTalents.Where(talent => talent).ToHashSet();
            var previewTalentSet = previewTalents.Where(talent => talent).ToHashSet();

            RemoveStaleElements(TalentUIElements, visibleTalentSet);
            foreach (var talent in SortForLayout(visibleTalentSet))
            {
                if (TalentUIElements.ContainsKey(talent)) continue;
                // A promoted preview keeps its current position; only newly created elements are
                // placed with GetTalentPosition.
                var element = PromotePreviewToReal(talent, ShouldPlayReveal(talent, revealedTalentKeys)) ?? CreateTalentUI(
                    talent,
                    GetTalentPosition(talent),
                    ShouldPlayReveal(talent, revealedTalentKeys));
                TalentUIElements[talent] = element;
            }

            RemoveStaleElements(PreviewTalentUIElements, previewTalentSet);
            foreach (var talent in SortForLayout(previewTalentSet))
            {
                // A talent that already has a real element gets no preview.
                if (TalentUIElements.ContainsKey(talent) || PreviewTalentUIElements.ContainsKey(talent))
                    continue;

                PreviewTalentUIElements[talent] =
                    CreatePreviewTalentUI(talent, GetTalentPosition(talent));
            }
        }

        /// <summary>
        /// Fresh real element; if its talent is in the revealed set it joins the pending reveal
        /// queue.
        /// </summary>
        private TalentUIElement CreateTalentUI(TalentDataSO talentData, Vector2 position, bool playRevealAnimation)
        {
            var newInstance =
                Instantiate(talentPrefab, talentContainer);
            newInstance.transform.localPosition = position;
            newInstance.Init(talentData);
            if (playRevealAnimation)
                pendingRevealedElements.Add(newInstance);
            return newInstance;
        }

        /// <summary>
        /// Same as CreateTalentUI but initialised as a preview and never queued for a reveal.
        /// </summary>
        private TalentUIElement CreatePreviewTalentUI(TalentDataSO talentData, Vector2 position)
        {
            var newInstance = Instantiate(talentPrefab, talentContainer);
            newInstance.transform.localPosition = position;
            newInstance.InitPreview(talentData);
            return newInstance;
        }

        /// <summary>
        /// Returns null when the talent has no preview element, letting the caller fall back to
        /// CreateTalentUI.
        /// </summary>
        private TalentUIElement PromotePreviewToReal(TalentDataSO talentData, bool playRevealAnimation)
        {
            if (!PreviewTalentUIElements.TryGetValue(talentData, out var element))
                return null;

            // Removed before Init so the preview dictionary no longer tracks an element that is
            // now real.
            PreviewTalentUIElements.Remove(talentData);
            element.Init(talentData);
            if (playRevealAnimation)
                pendingRevealedElements.Add(element);
            return element;
        }
        
        /// <summary>
        /// Redraws connections without queuing any reveal, since null sets make ShouldPlayReveal
        /// return false.
        /// </summary>
        private void DrawPrerequisiteLines()
        {
            DrawPrerequisiteLinesInternal(null, null);
        }

        /// <summary>
        /// Draws one connection per displayed talent and displayed prerequisite, previews included.
        /// A pair that lists each other is drawn once as a two-way link: for IDs A and B the key
        /// "id:A|id:B" is added on the first visit, and the visit from the other side is skipped.
        /// </summary>
        private void DrawPrerequisiteLinesInternal(HashSet<string> revealedTalentKeys,
            HashSet<string> activatedTalentKeys)
        {
            var drawnPairs = new HashSet<string>();
            var displayedElements = GetDisplayedElements();
            foreach (var talent in displayedElements.Keys.ToList())
            {
                // Talents without prerequisites draw nothing themselves, though they can still be
                // the far end of another talent's line.
                if (talent.PrerequisiteTalents == null || talent.PrerequisiteTalents.Length == 0)
                    continue;
                if (!displayedElements.TryGetValue(talent, out var element))
                    continue;

                foreach (var preTalent in talent.PrerequisiteTalents)
                {
                    // Prerequisites that are null or not displayed get no line.
                    if (!preTalent || !displayedElements.TryGetValue(preTalent, out var preElement))
                        continue;

                    // A link counts as two-way when the prerequisite also lists this talent as its
                    // own prerequisite.
                    var isBidirectional = preTalent.PrerequisiteTalents != null &&
                                          preTalent.PrerequisiteTalents.Contains(talent);
                    if (isBidirectional && !drawnPairs.Add(GetTalentPairKey(talent, preTalent)))
                        continue;
                    var connectionRevealRequested =
                        ShouldPlayConnectionReveal(talent, preTalent, revealedTalentKeys, activatedTalentKeys);

                    DrawLineBetweenTalents(element, preElement, isBidirectional, connectionRevealRequested);
                }
            }
        }


        /// <summary>
        /// start is the dependent talent's element and end its prerequisite's. One-way links run
        /// between centres pulled in by arrowOffset, with a single arrow at the start end rotated
        /// along the start-to-end direction; two-way links run edge to edge with an arrow near each
        /// end, rotated along the direction and its opposite.
        /// </summary>
        private void DrawLineBetweenTalents(TalentUIElement start, TalentUIElement end, bool isBidirectional = false,
            bool playConnectionReveal = false)
        {
            if (isBidirectional)
            {
                var layout = CalculateConnectionLayout(start.GetComponent<RectTransform>(), end.GetComponent<RectTransform>());
                var line = CreateLine(layout.LineStart, layout.LineEnd);

                var arrow1 = CreateArrow(layout.Direction, layout.StartArrowPosition, layout.BidirectionalArrowSize);
                var arrow2 = CreateArrow(-layout.Direction, layout.EndArrowPosition, layout.BidirectionalArrowSize);

                start.AddPrerequisite(end, line, new Image[] { arrow1, arrow2 });
                if (playConnectionReveal)
                    QueueConnectionReveal(line, arrow1, arrow2);
            }
            else
            {
                var startPos = start.GetComponent<RectTransform>().anchoredPosition;
                var endPos = end.GetComponent<RectTransform>().anchoredPosition;
                // Coincident centres give a zero vector here, so Atan2 in CreateArrow yields an
                // angle of 0.
                var direction = (endPos - startPos).normalized;
                var linestart = startPos + direction * arrowOffset;
                var lineEnd = endPos - direction * arrowOffset;

                var line = CreateLine(linestart, lineEnd);
                var arrow = CreateArrow(direction, linestart, arrowWidth);

                start.AddPrerequisite(end, line, new Image[] { arrow });
                if (playConnectionReveal)
                    QueueConnectionReveal(line, arrow);
            }
        }

        /// <summary>
        /// Geometry for a two-way link: unit direction from start to end, the segment clipped to
        /// both rect edges, and arrow centres set in by half the arrow size so each arrow sits
        /// inside the segment.
        /// </summary>
        private readonly struct ConnectionLayout
        {
            public readonly Vector2 Direction;
            public readonly Vector2 LineStart;
            public readonly Vector2 LineEnd;
            public readonly Vector2 StartArrowPosition;
            public readonly Vector2 EndArrowPosition;
            public readonly float BidirectionalArrowSize;

            public ConnectionLayout(
                Vector2 direction,
                Vector2 lineStart,
                Vector2 lineEnd,
                Vector2 startArrowPosition,
                Vector2 endArrowPosition,
                float bidirectionalArrowSize)
            {
                Direction = direction;
                LineStart = lineStart;
                LineEnd = lineEnd;
                StartArrowPosition = startArrowPosition;
                EndArrowPosition = endArrowPosition;
                BidirectionalArrowSize = bidirectionalArrowSize;
            }
        }

        /// <summary>
        /// A line and its arrows queued for the reveal animation; a null arrow list becomes empty
        /// so playback can iterate it without a check.
        /// </summary>
        private readonly struct ConnectionRevealAnimation
        {
            public readonly Image Line;
            public readonly IReadOnlyList<Image> Arrows;

            public ConnectionRevealAnimation(Image line, IReadOnlyList<Image> arrows)
            {
                Line = line;
                Arrows = arrows ?? Array.Empty<Image>();
            }
        }

        /// <summary>
        /// Clips the centre-to-centre segment to both rects and sizes the arrows to fit. Example:
        /// 100x100 elements 200 apart give edge offsets 50 and 50 and a clear distance of 100; with
        /// arrowWidth 40 the size is min(40, (100-6)/2 = 47) = 40. With a clear distance of 50 the
        /// size drops to 22, so 22 + 6 + 22 fills the gap. Coincident positions use Vector2.down to
        /// avoid dividing by zero.
        /// </summary>
        private ConnectionLayout CalculateConnectionLayout(RectTransform start, RectTransform end)
        {
            var startPos = start.anchoredPosition;
            var endPos = end.anchoredPosition;
            var direction = endPos - startPos;
            var distance = direction.magnitude;
            var normalizedDirection = distance > Mathf.Epsilon ? direction / distance : Vector2.down;
            var startEdgeOffset = GetRectEdgeDistance(start, normalizedDirection);
            var endEdgeOffset = GetRectEdgeDistance(end, -normalizedDirection);
            var clearDistance = Mathf.Max(0f, distance - startEdgeOffset - endEdgeOffset);
            var segmentStart = startPos + normalizedDirection * startEdgeOffset;
            var segmentEnd = endPos - normalizedDirection * endEdgeOffset;
            var bidirectionalArrowSize = Mathf.Min(arrowWidth, Mathf.Max(0f, (clearDistance - BidirectionalArrowSpacing) * 0.5f));
            // This local shadows the arrowOffset field; it is half the two-way arrow size, not the
            // serialized offset.
            var arrowOffset = bidirectionalArrowSize * 0.5f;

            return new ConnectionLayout(
                normalizedDirection,
                segmentStart,
                segmentEnd,
                segmentStart + normalizedDirection * arrowOffset,
                segmentEnd - normalizedDirection * arrowOffset,
                bidirectionalArrowSize);
        }

        /// <summary>
        /// Distance from the rect centre to its border along a unit direction, taking whichever
        /// side is hit first. For a 100x60 rect and direction (0.6, 0.8): 50/0.6 ≈ 83.3 and 30/0.8
        /// = 37.5, so 37.5. A zero direction makes both candidates infinite and returns 0.
        /// </summary>
        private static float GetRectEdgeDistance(RectTransform rectTransform, Vector2 direction)
        {
            var rectSize = rectTransform.rect.size;
            // A rect that reports zero size falls back to the absolute sizeDelta on that axis.
            if (Mathf.Approximately(rectSize.x, 0f))
                rectSize.x = Mathf.Abs(rectTransform.sizeDelta.x);
            if (Mathf.Approximately(rectSize.y, 0f))
                rectSize.y = Mathf.Abs(rectTransform.sizeDelta.y);

            var halfWidth = rectSize.x * 0.5f;
            var halfHeight = rectSize.y * 0.5f;
            var horizontalDistance = Mathf.Abs(direction.x) > Mathf.Epsilon
                ? halfWidth / Mathf.Abs(direction.x)
                : float.PositiveInfinity;
            var verticalDistance = Mathf.Abs(direction.y) > Mathf.Epsilon
                ? halfHeight / Mathf.Abs(direction.y)
                : float.PositiveInfinity;
            var edgeDistance = Mathf.Min(horizontalDistance, verticalDistance);
            return float.IsInfinity(edgeDistance) ? 0f : edgeDistance;
        }

        /// <summary>
        /// Orders the two keys ordinally so (A, B) and (B, A) give the same pair key, e.g.
        /// "id:a|id:b" both ways.
        /// </summary>
        private static string GetTalentPairKey(TalentDataSO first, TalentDataSO second)
        {
            var firstKey = GetTalentKey(first);
            var secondKey = GetTalentKey(second);
            return string.CompareOrdinal(firstKey, secondKey) > 0
                ? secondKey + "|" + firstKey
                : firstKey + "|" + secondKey;
        }

        /// <summary>
        /// Keys take the form "id:" plus the raw ID, a format
        /// DiscoverCurrentlySatisfiedTalentOwnedTargets rebuilds by hand; talents without an ID
        /// fall back to the instance ID.
        /// </summary>
        private static string GetTalentKey(TalentDataSO talent)
        {
            return string.IsNullOrEmpty(talent.ID)
                ? $"instance:{talent.GetInstanceID()}"
                : "id:" + talent.ID;
        }

        /// <summary>
        /// Builds a line as a stretched Image centred on the midpoint, as long as the distance
        /// between the ends, lineWidth tall, and rotated to the end-minus-start angle. From (0,0)
        /// to (100,100) it sits at (50,50), is about 141.4 long, and is rotated 45 degrees.
        /// </summary>
        private Image CreateLine(Vector2 start, Vector2 end)
        {
            var line = new GameObject("Line");
            var lineImage = line.AddComponent<Image>();
            lineImage.sprite = lineSprite;
            lineImage.color = startColor;
            lineImage.raycastTarget = false; // 线条不接收点击事件

            // 设置父物体
            line.transform.SetParent(talentContainer, false);

            // 设置 RectTransform 属性
            var rt = line.GetComponent<RectTransform>();
            rt.anchoredPosition = Vector3.zero;

            var localStart = start - talentContainer.anchoredPosition;
            var localEnd = end - talentContainer.anchoredPosition;

            // 计算线条的位置、大小和旋转
            var midPoint = (localStart + localEnd) / 2;
            rt.anchoredPosition += midPoint;
            var distance = Vector2.Distance(localStart, localEnd);
            rt.sizeDelta = new Vector2(distance, lineWidth); // lineWidth 是线条宽度
            var angle = Mathf.Atan2(localEnd.y - localStart.y, localEnd.x - localStart.x) * Mathf.Rad2Deg;
            rt.transform.rotation = Quaternion.Euler(0, 0, angle);
            // UGUI draws earlier siblings first, so moving lines and arrows to index 0 puts them
            // behind the talent elements.
            rt.SetSiblingIndex(0);
            return lineImage;
        }

        /// <summary>
        /// endPosition is used as the arrow's centre. The rotation subtracts 90 degrees so the
        /// image's local up axis, rather than its right axis, lies along direction.
        /// </summary>
        private Image CreateArrow(Vector3 direction, Vector2 endPosition, float width)
        {
            var arrow = new GameObject("Arrow");

            // 添加 Image 组件
            var arrowImage = arrow.AddComponent<Image>();
            arrowImage.sprite = arrowSprite; // 设置箭头 Sprite
            arrowImage.color = startColor;
            arrowImage.raycastTarget = false; // 箭头不接收点击事件

            // 设置父物体
            arrow.transform.SetParent(talentContainer, false);

            // 设置 RectTransform 属性
            var rt = arrow.GetComponent<RectTransform>();
            rt.anchoredPosition = endPosition - talentContainer.anchoredPosition;
            rt.sizeDelta = new Vector2(width, width);
            var angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            rt.transform.rotation = Quaternion.Euler(0, 0, angle - 90);
            rt.SetSiblingIndex(0);
            if (useShadow)
            {
                AddTrueShadow(arrow);
            }

            return arrowImage;
        }
        
        /// <summary>
        /// Configures the TrueShadow component from the serialized shadow settings; only arrows
        /// receive it, lines do not.
        /// </summary>
        void AddTrueShadow(GameObject obj)
        {
            var tsh = obj.AddComponent<LeTai.TrueShadow.TrueShadow>();
            tsh.OffsetDistance = shadowDistance;
            tsh.OffsetAngle = shadowAngle;
            tsh.Size = shadowSize;
            tsh.Color = shadowColor;
        }


        private Vector2 GetTalentPosition(TalentDataSO talent)
        {
            if (!talent.UseCustomPosition)
                return CalculateGridPosition(talent);

            return talent.CustomPosition;
        }

        /// <summary>
        /// Returns a new dictionary holding real and preview elements; for the same talent, a
        /// preview entry would overwrite a real one.
        /// </summary>
        private Dictionary<TalentDataSO, TalentUIElement> GetDisplayedElements()
        {
            var displayedElements =
                new Dictionary<TalentDataSO, TalentUIElement>(TalentUIElements);
            foreach (var kvp in PreviewTalentUIElements)
                displayedElements[kvp.Key] = kvp.Value;
            return displayedElements;
        }

        /// <summary>
        /// Keys are copied to a list first because removing from a Dictionary while enumerating its
        /// keys throws.
        /// </summary>
        private static void RemoveStaleElements(Dictionary<TalentDataSO, TalentUIElement> elements,
            HashSet<TalentDataSO> expectedTalents)
        {
            foreach (var talent in elements.Keys.ToList())
            {
                if (expectedTalents.Contains(talent)) continue;
                DestroyGeneratedChild(elements[talent].gameObject);
                elements.Remove(talent);
            }
        }

        /// <summary>
        /// Finds connections by the names CreateLine and CreateArrow give them, walking backwards
        /// so indices stay valid when DestroyImmediate removes children at once.
        /// </summary>
        private void ClearGeneratedConnections()
        {
            for (var i = talentContainer.childCount - 1; i >= 0; i--)
            {
                var child = talentContainer.GetChild(i);
                if (child.name == "Line" || child.name == "Arrow")
                    DestroyGeneratedChild(child.gameObject);
            }
        }

        /// <summary>
        /// Paired with ClearGeneratedConnections, which destroys the graphics these elements were
        /// given through AddPrerequisite.
        /// </summary>
        private void ClearElementConnectionReferences()
        {
            foreach (var element in TalentUIElements.Values)
                element.ClearPrerequisiteConnections();
            foreach (var element in PreviewTalentUIElements.Values)
                element.ClearPrerequisiteConnections();
        }

        /// <summary>
        /// Removes every container child that is not the root of a tracked element, including
        /// leftover lines, arrows, and elements no longer in either dictionary.
        /// </summary>
        private void DestroyUntrackedChildren()
        {
            var trackedElementObjects = TalentUIElements.Values
                .Concat(PreviewTalentUIElements.Values)
                .Where(element => element)
                .Select(element => element.transform)
                .ToHashSet();
            for (var i = talentContainer.childCount - 1; i >= 0; i--)
            {
                var child = talentContainer.GetChild(i);
                if (!trackedElementObjects.Contains(child))
                    DestroyGeneratedChild(child.gameObject);
            }
        }

        /// <summary>
        /// Returns early when the container is missing or destroyed.
        /// </summary>
        private void ClearAllGeneratedChildren()
        {
            if (!talentContainer)
                return;

            for (var i = talentContainer.childCount - 1; i >= 0; i--)
                DestroyGeneratedChild(talentContainer.GetChild(i).gameObject);
        }

        /// <summary>
        /// Pipe-joined sorted keys of visible talents only, without the real/preview prefixes that
        /// BuildDisplayedTalentSignature adds.
        /// </summary>
        private string BuildVisibleTalentSignature()
        {
            return string.Join("|", BuildVisibleTalentKeys());
        }

        /// <summary>
        /// Example: visible {"id:b","id:a"} and preview {"id:c"} give
        /// "real:id:a|real:id:b|preview:id:c". The prefixes ensure that a talent moving from
        /// preview to visible changes the signature.
        /// </summary>
        private static string BuildDisplayedTalentSignature(
            HashSet<string> visibleTalentKeys,
            HashSet<string> previewTalentKeys)
        {
            var realKeys = visibleTalentKeys.OrderBy(key => key).Select(key => "real:" + key);
            var previewKeys = previewTalentKeys.OrderBy(key => key).Select(key => "preview:" + key);
            return string.Join("|", realKeys.Concat(previewKeys));
        }

        private List<string> BuildVisibleTalentKeys()
        {
            return BuildVisibleTalents()
                .Select(GetTalentKey)
                .OrderBy(key => key)
                .ToList();
        }

        private List<TalentDataSO> BuildVisibleTalents()
        {
            // Through IsTalentVisible, this also loads the discovered IDs if they have not been
            // loaded yet.
            return SortForLayout(allTalents.Values.Where(IsTalentVisible)).ToList();
        }

        private List<string> BuildPreviewTalentKeys()
        {
            return BuildPreviewTalents(BuildVisibleTalents())
                .Select(GetTalentKey)
                .OrderBy(key => key)
                .ToList();
        }

        /// <summary>
        /// Collects trimmed IDs of visible talents, and a candidate matches if any of its reveal
        /// source IDs is in that set; visible talents with blank IDs cannot act as sources.
        /// </summary>
        private List<TalentDataSO> BuildPreviewTalents(IReadOnlyCollection<TalentDataSO> visibleTalents)
        {
            var visibleTalentIds = visibleTalents
                .Where(talent => talent)
                .Select(talent => talent.ID)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .ToHashSet();
            return SortForLayout(allTalents.Values
                .Where(candidate => IsDirectPreviewTalent(candidate, visibleTalentIds)))
                .ToList();
        }

        /// <summary>
        /// Previews extend only one step past what is visible, because a candidate must itself be
        /// hidden while one of its sources is visible.
        /// </summary>
        private bool IsDirectPreviewTalent(TalentDataSO candidate, HashSet<string> visibleTalentIds)
        {
            if (!candidate || IsTalentVisible(candidate))
                return false;

            if (candidate.VisibilityRequirement.Mode != QuestUnlockMode.TalentOwned)
                return false;

            return GetTalentOwnedRevealSourceIds(candidate).Any(visibleTalentIds.Contains);
        }

        /// <summary>
        /// A discovered talent stays visible even when its requirement no longer holds.
        /// </summary>
        private bool IsTalentVisible(TalentDataSO talent)
        {
            if (!talent)
                return false;

            LoadDiscoveredTalentIds();
            return IsTalentDiscovered(talent) || IsVisibilityRequirementSatisfied(talent);
        }

        /// <summary>
        /// Non-TalentOwned modes defer to the requirement itself, passing this class's stack
        /// lookup; TalentOwned needs at least one reveal source with a positive stack count.
        /// </summary>
        private bool IsVisibilityRequirementSatisfied(TalentDataSO talent)
        {
            if (talent.VisibilityRequirement.Mode != QuestUnlockMode.TalentOwned)
                return talent.VisibilityRequirement.IsSatisfied(GetTalentStackCount, false);
            return GetTalentOwnedRevealSourceIds(talent).Any(sourceTalentId => GetTalentStackCount(sourceTalentId) > 0);
        }


        /// <summary>
        /// Centres the grid on the origin using all grid-positioned talents. With spacing 200,
        /// columns 0–2 and rows 0–1: horizontalOffset = -3*200/2 + 100 = -200 and verticalOffset =
        /// 2*200/2 - 100 = 100, so column 0 row 0 lands at (-200, 100) and column 2 row 1 at (200,
        /// -100); rows grow downward.
        /// </summary>
        private Vector2 CalculateGridPosition(TalentDataSO talent)
        {
            var gridTalents = allTalents.Values.Where(t => t && !t.UseCustomPosition).ToList();
            if (!talent || gridTalents.Count == 0)
                return Vector2.zero;

            // maxRows holds the largest Column and feeds the horizontal offset.
            int maxRows = gridTalents.Max(t => t.Column);
            var verticalOffset = (gridTalents.Max(t => t.Row) + 1) * verticalSpacing / 2 - verticalSpacing / 2;
            var horizontalOffset = -(maxRows + 1) * horizontalSpacing / 2 + horizontalSpacing / 2;

            var x = talent.Column * horizontalSpacing + horizontalOffset;
            var y = -talent.Row * verticalSpacing + verticalOffset;

            return new Vector2(x, y);
        }

        private static bool ShouldPlayReveal(TalentDataSO talent, HashSet<string> revealedTalentKeys)
        {
            // True only when the set is non-null and holds this talent's key.
            return talent && revealedTalentKeys != null && revealedTalentKeys.Contains(GetTalentKey(talent));
        }

        private void LoadDiscoveredTalentIds()
        {
            if (hasLoadedDiscoveredTalentIds)
                return;

            // The loader delegate wins; otherwise the permanent save key is read with an empty
            // default, and the final fallback covers a null from either source.
            discoveredTalentIds = discoveredTalentIdsLoader?.Invoke() ??
                                  SaveUtilities.LoadPermKey(SaveUtilities.TalentVisibilityKey, new HashSet<string>()) ??
                                  new HashSet<string>();
            hasLoadedDiscoveredTalentIds = true;
        }

        private void SaveDiscoveredTalentIds()
        {
            if (discoveredTalentIdsSaver != null)
            {
                // The saver receives a copy, so it cannot change or keep a reference to the live
                // set.
                discoveredTalentIdsSaver(new HashSet<string>(discoveredTalentIds));
                return;
            }

            SaveUtilities.AddPermKeyAndFlush(SaveUtilities.TalentVisibilityKey, discoveredTalentIds);
        }

        private bool IsTalentDiscovered(TalentDataSO talent)
        {
            // IDs are trimmed before lookup, matching how they are stored.
            return talent
                && !string.IsNullOrWhiteSpace(talent.ID)
                && discoveredTalentIds.Contains(talent.ID.Trim());
        }

        /// <summary>
        /// Marks each undiscovered TalentOwned talent with an owned reveal source as discovered,
        /// and saves once if any were added. It returns only the keys of talents whose source is
        /// among the activated ones, so other discoveries become visible without an animation.
        /// Example: target T with sources {A}, A owned and "id:A" activated: T's ID is saved and
        /// "id:T" is returned.
        /// </summary>
        private HashSet<string> DiscoverCurrentlySatisfiedTalentOwnedTargets(HashSet<string> activatedTalentKeys)
        {
            LoadDiscoveredTalentIds();
            var hasNewDiscovery = false;
            var newlyRevealedTalentKeys = new HashSet<string>();
            foreach (var talent in allTalents.Values)
            {
                if (!talent || string.IsNullOrWhiteSpace(talent.ID))
                    continue;
                if (talent.VisibilityRequirement.Mode != QuestUnlockMode.TalentOwned || IsTalentDiscovered(talent))
                    continue;

                var sourceTalentIds = GetTalentOwnedRevealSourceIds(talent).ToList();
                if (sourceTalentIds.Count == 0)
                    continue;
                if (!sourceTalentIds.Any(sourceTalentId => GetTalentStackCount(sourceTalentId) > 0))
                    continue;

                var revealedTalentId = talent.ID.Trim();
                if (!discoveredTalentIds.Add(revealedTalentId))
                    continue;

                hasNewDiscovery = true;
                // Builds "id:" plus the source ID by hand to match GetTalentKey's format for
                // talents that have an ID.
                if (activatedTalentKeys != null &&
                    sourceTalentIds.Any(sourceTalentId => activatedTalentKeys.Contains("id:" + sourceTalentId)))
                {
                    newlyRevealedTalentKeys.Add(GetTalentKey(talent));
                }
            }

            // At most one save per call, however many talents were discovered.
            if (hasNewDiscovery)
                SaveDiscoveredTalentIds();

            return newlyRevealedTalentKeys;
        }

        /// <summary>
        /// Plays what the last InitializeTalentUI queued: a pulse on each activated source that has
        /// a real element, the connection reveals, then the promote animation on each revealed
        /// element. Both queues are then emptied so each animation plays once.
        /// </summary>
        public void PlayQueuedUnlockAnimations(IEnumerable<TalentDataSO> activatedSourceTalents)
        {
            foreach (var sourceTalent in activatedSourceTalents ?? Enumerable.Empty<TalentDataSO>())
            {
                if (!sourceTalent)
                    continue;
                if (TalentUIElements.TryGetValue(sourceTalent, out var sourceElement))
                    sourceElement.PlayActivationPulse();
            }

            foreach (var connection in pendingConnectionRevealAnimations)
                PlayConnectionRevealAnimation(connection);

            foreach (var revealedElement in pendingRevealedElements)
            {
                // Elements destroyed since they were queued are skipped.
                if (revealedElement)
                    revealedElement.PlayPreviewPromoteAnimation(0.08f);
            }

            pendingConnectionRevealAnimations.Clear();
            pendingRevealedElements.Clear();
        }

        private static HashSet<string> BuildTalentKeySet(IEnumerable<TalentDataSO> talents)
        {
            // Null input gives an empty set, and null or destroyed talents are dropped.
            return talents != null
                ? talents.Where(talent => talent).Select(GetTalentKey).ToHashSet()
                : new HashSet<string>();
        }

        /// <summary>
        /// Only connections into a revealed target animate. With no activated keys, every such
        /// connection animates; otherwise only the one from an activated prerequisite does, so
        /// revealing T through A does not flash a line from another prerequisite B.
        /// </summary>
        private static bool ShouldPlayConnectionReveal(
            TalentDataSO targetTalent,
            TalentDataSO prerequisiteTalent,
            HashSet<string> revealedTalentKeys,
            HashSet<string> activatedTalentKeys)
        {
            if (!ShouldPlayReveal(targetTalent, revealedTalentKeys) || !prerequisiteTalent)
                return false;

            return activatedTalentKeys == null ||
                   activatedTalentKeys.Count == 0 ||
                   activatedTalentKeys.Contains(GetTalentKey(prerequisiteTalent));
        }

        private void QueueConnectionReveal(Image line, params Image[] arrows)
        {
            pendingConnectionRevealAnimations.Add(new ConnectionRevealAnimation(line, arrows));
        }

        private static void PlayConnectionRevealAnimation(ConnectionRevealAnimation connection)
        {
            AnimateConnectionGraphic(connection.Line);
            foreach (var arrow in connection.Arrows)
                AnimateConnectionGraphic(arrow);
        }

        /// <summary>
        /// Flashes a line or arrow. The image starts at the reveal colour with zero alpha and fades
        /// in over 0.12 s while a 0.24 s punch scale runs alongside; it then fades back to its
        /// starting colour over 0.24 s, beginning after the punch at 0.24 s, for 0.48 s in total.
        /// </summary>
        private static void AnimateConnectionGraphic(Image image)
        {
            if (!image)
                return;

            var originalColor = image.color;
            var imageTransform = image.transform;
            var targetScale = imageTransform.localScale;
            // The flash alpha is at least 0.9, or the image's own alpha if that is higher.
            var revealColor = new Color(TechRevealColor.r, TechRevealColor.g, TechRevealColor.b,
                Mathf.Max(originalColor.a, 0.9f));
            // Killing first makes a repeated reveal restart instead of stacking tweens on the same
            // image.
            image.DOKill();
            imageTransform.DOKill();
            imageTransform.localScale = targetScale;
            image.color = new Color(revealColor.r, revealColor.g, revealColor.b, 0f);
            // SetUpdate(true) runs on unscaled time, and SetTarget lets DOKill on the transform
            // stop the whole sequence.
            DOTween.Sequence()
                .SetUpdate(true)
                .SetTarget(imageTransform)
                .Append(image.DOColor(revealColor, 0.12f))
                .Join(imageTransform.DOPunchScale(Vector3.one * 0.12f, 0.24f, vibrato: 4, elasticity: 0.45f))
                .Append(image.DOColor(originalColor, 0.24f))
                .OnComplete(() => imageTransform.localScale = targetScale);
        }

        /// <summary>
        /// Reveal sources are the trimmed IDs of the target's prerequisites; the requirement's own
        /// talent ID is used only when no prerequisite has a usable ID. Example: prerequisites with
        /// IDs " x " and "y" give {"x","y"}. Talents that are not TalentOwned have no sources.
        /// </summary>
        private static IEnumerable<string> GetTalentOwnedRevealSourceIds(TalentDataSO targetTalent)
        {
            if (!targetTalent || targetTalent.VisibilityRequirement.Mode != QuestUnlockMode.TalentOwned)
                return Enumerable.Empty<string>();

            var sourceTalentIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var prerequisiteTalent in targetTalent.PrerequisiteTalents ?? Array.Empty<TalentDataSO>())
            {
                if (prerequisiteTalent)
                    AddTalentOwnedRevealSourceId(sourceTalentIds, prerequisiteTalent.ID);
            }

            if (sourceTalentIds.Count == 0)
                AddTalentOwnedRevealSourceId(sourceTalentIds, targetTalent.VisibilityRequirement.RequiredTalentIdOrDefault);

            return sourceTalentIds;
        }

        private static void AddTalentOwnedRevealSourceId(HashSet<string> sourceTalentIds, string talentId)
        {
            if (string.IsNullOrWhiteSpace(talentId))
                return;
            sourceTalentIds.Add(talentId.Trim());
        }

        /// <summary>
        /// Stack count for a trimmed ID, never negative. A resolver delegate takes precedence;
        /// otherwise the talent asset with that ID is looked up in the player's TalentInventory,
        /// and a missing player, inventory, asset or status all give 0.
        /// </summary>
        private int GetTalentStackCount(string talentId)
        {
            if (string.IsNullOrWhiteSpace(talentId))
                return 0;

            var id = talentId.Trim();
            if (talentStackResolver != null)
                return Mathf.Max(0, talentStackResolver(id));

            var talentInventory = Player.Instance ? Player.Instance.Inventory?.TalentInventory : null;
            if (talentInventory == null)
                return 0;

            if (!allTalents.TryGetValue(id, out var talent) || !talent)
                return 0;

            return talentInventory.CurrentTalentStatus.TryGetValue(talent, out var talentStatus)
                ? Mathf.Max(0, talentStatus.Stacks)
                : 0;
        }

        /// <summary>
        /// Kills tweens on the whole hierarchy before destroying it, so no tween keeps running on
        /// destroyed objects; Destroy is used in play mode and DestroyImmediate in the editor,
        /// where Destroy is not allowed.
        /// </summary>
        private static void DestroyGeneratedChild(GameObject child)
        {
            if (!child)
                return;

            KillGeneratedTweens(child);
            if (Application.isPlaying)
                Destroy(child);
            else
                DestroyImmediate(child);
        }

        private static void KillGeneratedTweens(GameObject child)
        {
            // The true argument includes inactive descendants.
            foreach (var transform in child.GetComponentsInChildren<Transform>(true))
                transform.DOKill();
            foreach (var graphic in child.GetComponentsInChildren<Graphic>(true))
                graphic.DOKill();
            foreach (var canvasGroup in child.GetComponentsInChildren<CanvasGroup>(true))
                canvasGroup.DOKill();
        }

        /// <summary>
        /// Grid talents come before custom-positioned ones, then they are ordered by Row and
        /// Column; the key breaks ties, so the order, and with it element creation order, is
        /// stable.
        /// </summary>
        static IEnumerable<TalentDataSO> SortForLayout(IEnumerable<TalentDataSO> talents)
        {
            return talents
                .Where(talent => talent)
                .OrderBy(talent => talent.UseCustomPosition ? 1 : 0)
                .ThenBy(talent => talent.Row)
                .ThenBy(talent => talent.Column)
                .ThenBy(GetTalentKey);
        }
    }
}
