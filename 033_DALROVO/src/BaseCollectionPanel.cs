/*
 * Builds a grid of UI entries, one per item returned by QueryData, by instantiating a prefab under
 * gridParent across several frames. Two flags shared by OnEnable, RefreshForCollectionSwitch and
 * PrewarmForCollectionSwitchAsync decide whether to start a build, wait for a running one, or only
 * refresh entries that already exist. While a build runs, the grid is hidden through a CanvasGroup
 * and shown again once the first entry exists. After a build finishes normally, the same refresh
 * path runs: dynamic state, localized names, per-entry visuals, then the grid is shown.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.POBUtilities;
using System;
using Cysharp.Threading.Tasks;
using System.Threading;

namespace DALROVO
{
    [MovedFrom(true, "POB.Runtime")]
    public abstract class BaseCollectionPanel<TData> : MonoBehaviour, ICollectionPanelKeepAliveOnSwitch, ICollectionLocalizationRefreshTarget
    {
        /// <summary>
        /// Container that receives every instantiated entry; when unassigned, building returns at
        /// once and the show/hide calls do nothing.
        /// </summary>
        [SerializeField] protected Transform gridParent;
        /// <summary>
        /// When unassigned, a build makes no entries but still shows the grid and counts as built.
        /// </summary>
        [SerializeField] protected GameObject entryPrefab;

        /// <summary>
        /// Set only after a build returns without cancellation; it is then also true when
        /// gridParent is missing or QueryData returned null.
        /// </summary>
        private bool _built;
        /// <summary>
        /// True while a build is in flight, so a second build is not started from OnEnable or a
        /// refresh.
        /// </summary>
        private bool _building;
        // ── 需要由子类实现的数据接口 ────────────────────────
        protected abstract IEnumerable<TData> QueryData();
        /// <summary>
        /// A null or whitespace result makes GetDisplayName fall back to GetFallbackName.
        /// </summary>
        protected abstract string LocalizeName(TData data);

        // ── 可选钩子（有默认实现） ─────────────────────────
        protected virtual bool RebuildOnEnable => false;
        /// <summary>
        /// Clearing _built is needed to force a rebuild, because BuildOnceAsync returns at once
        /// while _built is true. If a build is already running, nothing new starts here; that build
        /// refreshes and shows the grid itself when it ends.
        /// </summary>
        protected virtual void OnEnable()
        {
            if (RebuildOnEnable)
            {
                _built = false;
            }

            if (_built)
            {
                RefreshDynamicState();
                RefreshNames();
                ShowGrid();
                return;
            }

            HideGrid();
            if (!_building)
            {
                BuildAndShowAsync().Forget();
            }
        }

        /// <summary>
        /// Fire-and-forget entry point with no cancellation, used from OnEnable and
        /// RefreshForCollectionSwitch.
        /// </summary>
        private async UniTaskVoid BuildAndShowAsync()
        {
            await BuildAndShowTaskAsync(CancellationToken.None);
        }

        private async UniTask BuildAndShowTaskAsync(CancellationToken cancellationToken)
        {
            // The flag is set before the first await and cleared in finally, so a cancelled or
            // failing build cannot leave it stuck and block later builds.
            _building = true;
            try
            {
                await BuildOnceAsync(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // A cancelled build leaves _built false, so the next call starts again and
                // BuildOnceAsync discards the partial entries first.
                _built = true;
            }
            finally
            {
                _building = false;
            }

            // Runs only when the build did not throw; because _built is now true, this refreshes
            // names and state and shows the grid.
            RefreshForCollectionSwitch();
        }

        /// <summary>
        /// 若子类通过 Addressables 等采用异步加载数据，可在此预加载并缓存；
        /// 可被 <see cref="QueryData"/> 使用。
        /// </summary>
        protected virtual UniTask PreloadDataAsync(CancellationToken cancellationToken)
            => UniTask.CompletedTask;

        /// <summary>
        /// 用于在名字中暴露出错误信息
        /// </summary>
        protected virtual string GetFallbackName(TData data) => (data as UnityEngine.Object) ? ((UnityEngine.Object)(object)data).name : (data?.ToString() ?? "?");
        /// <summary>
        /// Example: if LocalizeName returns "" for a UnityEngine.Object, the object's name is
        /// shown; for null data the fallback is "?".
        /// </summary>
        private string GetDisplayName(TData data)
        {
            var text = LocalizeName(data);
            return !string.IsNullOrWhiteSpace(text) ? text : GetFallbackName(data);
        }

        private static TextMeshProUGUI FindEntryNameLabel(GameObject go)
        {
            // Prefers the selector's own text component over any other TMP text in the entry.
            if (!go) return null;

            // Selector prefabs use a prompt-style TMP on the selector core.
            // It must stay visible on each entry instead of acting as the mouse tooltip.
            var selector = go.GetComponentInChildren<POBButtonSelector>(true);
            if (selector && selector.TextComponent)
            {
                return selector.TextComponent;
            }

            return go.GetComponentInChildren<TextMeshProUGUI>(true);
        }

        /// <summary>
        /// Transform.Find checks direct children by name, or follows a slash-separated path.
        /// </summary>
        protected static Image FindEntryImage(GameObject go, string childName)
        {
            if (!go || string.IsNullOrEmpty(childName)) return null;
            var child = go.transform.Find(childName);
            return child ? child.GetComponent<Image>() : null;
        }

        /// <summary>
        /// The prefab may ship the label inactive, disabled or transparent; this undoes each of
        /// those so the name is always visible.
        /// </summary>
        private static void EnsureNameLabelVisible(GameObject go, TextMeshProUGUI label)
        {
            if (!go || !label) return;

            ActivateAncestorsToRoot(go.transform, label.transform);
            var labelObject = label.gameObject;
            labelObject.SetActive(true);
            label.enabled = true;

            var color = label.color;
            // Alpha at or below 0.01 counts as hidden and is raised to full opacity; any other
            // alpha is kept.
            if (color.a <= 0.01f)
            {
                color.a = 1f;
                label.color = color;
            }

            BringNameLabelToFront(go.transform, label.transform);
        }

        private static void ActivateAncestorsToRoot(Transform entryRoot, Transform child)
        {
            // Stops before entryRoot, so the entry root itself is never toggled here.
            for (var current = child; current && current != entryRoot; current = current.parent)
            {
                current.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Unity UI draws later siblings on top, so moving the label last puts it above the other
        /// graphics.
        /// </summary>
        private static void BringNameLabelToFront(Transform entryRoot, Transform labelTransform)
        {
            if (!entryRoot || !labelTransform) return;

            var labelLayer = labelTransform;
            // Climbs to the direct child of entryRoot that contains the label, so the whole branch
            // is reordered and not just the label among its own siblings.
            while (labelLayer.parent && labelLayer.parent != entryRoot)
            {
                labelLayer = labelLayer.parent;
            }

            if (labelLayer.parent == entryRoot)
            {
                labelLayer.SetAsLastSibling();
            }

            labelTransform.SetAsLastSibling();
        }

        // ── 子类可选钩子 ────────────────────────────────────

        /// <summary>条目获得选中时（用于 SetDescriptionTextField 等）</summary>
        protected virtual void OnItemSelected(RectTransform elementRect, TData data) { }
        protected virtual void OnItemDeselected(TData data) { }
        protected virtual void OnItemClicked(TData data) { }
        /// <summary>条目生成后的后处理（初始化 POBButtonSelector、设色等）</summary>
        protected virtual void AfterItemCreated(GameObject go, TData data, TextMeshProUGUI nameLabel) { }
        /// <summary>单个条目视觉刷新</summary>
        protected virtual void RefreshItemVisual(GameObject go, TData data, TextMeshProUGUI nameLabel) { }
        /// <summary>数据加载完毕后，当前界面显示的动态状态变化</summary>
        protected virtual void RefreshDynamicState() { }
        /// <summary>
        /// Also serves language changes; when the entries have gone missing it marks the panel
        /// unbuilt and starts a rebuild.
        /// </summary>
        public void RefreshForCollectionSwitch()
        {
            if (ShouldRebuildMissingEntries())
            {
                _built = false;
            }

            if (!_built)
            {
                if (!_building)
                {
                    BuildAndShowAsync().Forget();
                }

                return;
            }

            RefreshDynamicState();
            RefreshNames();
            ShowGrid();
        }

        public void RefreshLocalization()
        {
            RefreshForCollectionSwitch();
        }

        /// <summary>
        /// Lets a caller await a ready panel: if built it refreshes, if building it waits for that
        /// build, otherwise it runs a build with the given token. Cancellation surfaces as
        /// OperationCanceledException.
        /// </summary>
        public async UniTask PrewarmForCollectionSwitchAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (_built)
            {
                RefreshForCollectionSwitch();
                return;
            }

            if (_building)
            {
                // Polled on every Update frame until the running build clears its flag.
                await UniTask.WaitUntil(() => !_building, PlayerLoopTiming.Update, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                RefreshForCollectionSwitch();
                return;
            }

            await BuildAndShowTaskAsync(cancellationToken);
        }

        /// <summary>
        /// Returns true only for a finished build with no tracked entries and no children under
        /// gridParent while QueryData still yields at least one item. This case covers a grid that
        /// was emptied after building, and a build that ran while QueryData returned null.
        /// </summary>
        private bool ShouldRebuildMissingEntries()
        {
            if (!_built || _building || !gridParent || !entryPrefab) return false;
            if (_entries.Count > 0 || gridParent.childCount > 0) return false;

            var data = QueryData();
            return data != null && data.Any();
        }

        // ── 公共流程 ────────────────────────────────────────

        /// <summary>
        /// 生成条目；这是卡牌、箱子共享的核心生成流程
        /// </summary>
        protected async UniTask BuildOnceAsync(CancellationToken cancellationToken = default)
        {
            // Guards against building twice; callers reset _built to force a rebuild.
            if (_built) return;
            if (!gridParent) return;
            if (!entryPrefab)
            {
                // Shown so that a missing prefab does not leave the grid hidden.
                ShowGrid();
                return;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Hidden before preloading so half-built content is never shown.
            HideGrid();
            await PreloadDataAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            var hideGridDuringBuild = true;
            var gridShown = false;
            try
            {
                // Existing children and entries are discarded so the grid never holds duplicates
                // from an earlier or partial build.
                gridParent.DestroyChildObjects();
                _entries.Clear();

                var source = QueryData();
                // A null source ends the build early; the finally block still shows the grid.
                if (source == null) return;

                var counter = 0;
                foreach (var data in source)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var go = Instantiate(entryPrefab, gridParent);
                    LocalizedUIFontManager.ApplyTo(go);
                    go.SetActive(true);

                    // 名字
                    var nameLabel = FindEntryNameLabel(go);
                    if (nameLabel != null)
                        nameLabel.text = GetDisplayName(data);
                    // Safe when no label was found, because EnsureNameLabelVisible returns early
                    // on null.
                    EnsureNameLabelVisible(go, nameLabel);

                    // 选择事件
                    var rect = go.transform as RectTransform;
                    var selector = go.GetComponentInChildren<POBButtonSelector>(true);
                    if (selector != null)
                    {
                        // Each loop iteration has its own data and rect variables, so each handler
                        // reports its own item.
                        selector.OnSelected += () => OnItemSelected(rect, data);
                        selector.OnDeselected += () => OnItemDeselected(data);
                    }

                    var button = go.GetComponentInChildren<Button>(true);
                    if (button != null)
                    {
                        button.onClick.AddListener(() => OnItemClicked(data));
                    }

                    AfterItemCreated(go, data, nameLabel);
                    _entries.Add(new Entry { data = data, nameLabel = nameLabel, go = go });
                    if (!gridShown && _entries.Count > 0)
                    {
                        // Shows the grid as soon as the first entry exists, not after the whole
                        // list.
                        ShowGrid();
                        gridShown = true;
                    }

                    // Spreads the work over frames: with 60 items, the loop yields after the 25th
                    // and the 50th entry.
                    if (++counter % 25 == 0)
                    {
                        await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
                    }
                }
            }
            finally
            {
                // Runs on normal completion, early return, cancellation and exceptions alike, so
                // the grid is never left invisible.
                if (hideGridDuringBuild) ShowGrid();
            }
        }

        /// <summary>
        /// Re-reads each entry's display name and calls RefreshItemVisual in build order.
        /// </summary>
        protected void RefreshNames()
        {
            foreach (var entry in _entries)
            {
                if (entry.nameLabel != null)
                    entry.nameLabel.text = GetDisplayName(entry.data);
                RefreshItemVisual(entry.go, entry.data, entry.nameLabel);
            }
        }

        private void ShowGrid()
        {
            SetGridVisible(true);
        }

        private void HideGrid()
        {
            SetGridVisible(false);
        }

        /// <summary>
        /// Uses CanvasGroup alpha and raycast blocking instead of SetActive, so entries stay active
        /// while hidden and also ignore input.
        /// </summary>
        private void SetGridVisible(bool visible)
        {
            if (!gridParent) return;

            var canvasGroup = gridParent.gameObject.GetOrAddComponent<CanvasGroup>();
            canvasGroup.alpha = visible ? 1f : 0f;
            canvasGroup.interactable = visible;
            canvasGroup.blocksRaycasts = visible;
        }

        /// <summary>
        /// Tracks entries in build order; it is cleared together with the grid children at the
        /// start of each build.
        /// </summary>
        private readonly List<Entry> _entries = new();

        protected struct Entry
        {
            public TData data;
            public TextMeshProUGUI nameLabel;
            public GameObject go;
        }
    }
}
