/*
 * Shows the list of past match records with a summary line and lets the player open the inventory
 * view of one match. OnEnter clears the UI selection, subscribes to language changes, fills the
 * localized texts and rebuilds the rows from MatchHistoryManager. The rows come from a pool that
 * grows to the largest record count seen and never shrinks. OnExit unsubscribes and hides every
 * row. Clicking a row calls ShowDetail, which preloads weapon and weapon-mod data asynchronously
 * and then opens the inventory panel with a HistoryInventoryProvider for that record. It opens the
 * panel only if this panel still exists and that record is still the selected one.
 */
using Cysharp.Threading.Tasks;
using DALROVO.POBUtilities;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// 对局记录面板
    /// 展示玩家历史对局列表与统计信息
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class MatchHistoryPanel : BasePanel
    {
        [Header("UI 引用")]
        [SerializeField] Transform contentParent;
        [SerializeField] GameObject recordItemPrefab;
        [SerializeField] TMP_Text titleText;
        [SerializeField] TMP_Text summaryText;
        [SerializeField] ScrollRect scrollRect;
        [SerializeField] TMP_Text closeButtonText;

        [Header("列表空状态")]
        [SerializeField] GameObject listEmptyState;
        [SerializeField] TMP_Text listEmptyText;

        /// <summary>
        /// Pool of row components. Entry i shows record i while i is below _activeCount, and
        /// entries past that are hidden but kept for reuse.
        /// </summary>
        readonly List<MatchHistoryRecordItem> _pool = new List<MatchHistoryRecordItem>();
        /// <summary>
        /// Number of rows now showing records. RefreshLocalizedTexts touches only this many rows.
        /// </summary>
        int _activeCount;
        // 前往详情时需要在异步预加载之后再次确认当前选中项，避免刷新竞态。
        MatchHistoryRecord _selectedRecord;

        /// <summary>
        /// Also unsubscribes here in case the panel is destroyed without OnExit. Removing a handler
        /// that is not attached leaves a C# event unchanged.
        /// </summary>
        protected override void OnDestroy()
        {
            SettingPanel.OnLanguageChange -= HandleLanguageChanged;
            base.OnDestroy();
        }

        public override void OnEnter()
        {
            // 清除上一个面板或 HUD 残留的选中框，避免 UGUI 选中状态错误保留。
            lastSelected = null;
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);

            base.OnEnter();
            // Paired with the removals in OnExit and OnDestroy.
            SettingPanel.OnLanguageChange += HandleLanguageChanged;
            RefreshLocalizedTexts();
            RefreshList();
        }

        public override void OnExit()
        {
            SettingPanel.OnLanguageChange -= HandleLanguageChanged;
            base.OnExit();
            ClearList();
        }

        /// <summary>
        /// Example: with 3 records and 5 pooled rows, rows 0 to 2 are set up and shown, rows 3 and
        /// 4 are hidden, and _activeCount becomes 3. With 7 records, 2 new rows are instantiated
        /// and added to the pool.
        /// </summary>
        private void RefreshList()
        {
            var records = MatchHistoryManager.GetAllRecords();
            var summary = MatchHistoryManager.GetSummary();
            UpdateSummary(summary);

            // 对象池复用
            for (int i = 0; i < records.Count; i++)
            {
                MatchHistoryRecordItem item;
                if (i < _pool.Count)
                {
                    item = _pool[i];
                    item.gameObject.SetActive(true);
                }
                else
                {
                    GameObject go = Instantiate(recordItemPrefab, contentParent);
                    go.SetActive(true);
                    item = go.GetComponent<MatchHistoryRecordItem>();
                    _pool.Add(item);
                }

                item.Setup(records[i], ShowDetail);
            }

            // 回收多余项
            for (int i = records.Count; i < _pool.Count; i++)
            {
                // Unity's overloaded null check skips rows whose objects have already been
                // destroyed.
                if (_pool[i] != null && _pool[i].gameObject)
                {
                    _pool[i].gameObject.SetActive(false);
                }
            }

            _activeCount = records.Count;

            if (listEmptyState != null)
            {
                // The empty state shows only when there are no records, and the scroll view is
                // hidden at the same time.
                listEmptyState.SetActive(_activeCount == 0);
            }

            if (scrollRect != null)
            {
                scrollRect.gameObject.SetActive(_activeCount > 0);
            }

            if (scrollRect != null && scrollRect.content != null)
            {
                // Rebuilds the layout right away so that scrolling to the top uses the new content
                // size in this frame.
                LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRect.content);
                scrollRect.verticalNormalizedPosition = 1f;
            }
        }

        private void ClearList()
        {
            for (int i = 0; i < _pool.Count; i++)
            {
                if (_pool[i] != null && _pool[i].gameObject)
                {
                    _pool[i].gameObject.SetActive(false);
                }
            }

            _activeCount = 0;
            // Clearing the selection makes a ShowDetail call that is still waiting stop after its
            // preloads, because its record no longer matches.
            _selectedRecord = null;
        }

        private void UpdateSummary(MatchHistorySummary summary)
        {
            if (summaryText == null)
            {
                return;
            }

            summaryText.text = MatchHistoryTextBuilder.BuildSummary(summary);
        }

        /// <summary>
        /// Stores the record before awaiting. If another row is clicked during the preload,
        /// _selectedRecord changes and this earlier call returns without opening anything.
        /// </summary>
        private async void ShowDetail(MatchHistoryRecord record)
        {
            if (record == null)
            {
                return;
            }

            _selectedRecord = record;

            // 与背包面板保持一致：进入详情前先批量预加载武器及词条配置。
            await WeaponDataProvider.PreloadWeaponsAsync(
                MatchHistoryRecordWeaponIds.Get(record));
            await WeaponModDataProvider.PreloadWeaponModsAsync(
                MatchHistoryRecordWeaponModIds.Get(record));

            // this == null uses Unity's check to detect that the panel was destroyed while
            // awaiting.
            if (this == null || _selectedRecord != record)
            {
                return;
            }

            // The callback hands the opened inventory panel a provider built from the record.
            PanelManager.Instance.OpenRegisteredPanel<InventoryUIPanel>(
                POBPanelKey.InventoryPanel,
                panel => panel.SetProvider(new HistoryInventoryProvider(record)));
        }

        private void HandleLanguageChanged()
        {
            RefreshLocalizedTexts();
        }

        private void RefreshLocalizedTexts()
        {
            // Fetches the summary again so that its text is rebuilt in the new language.
            UpdateSummary(MatchHistoryManager.GetSummary());

            if (titleText != null)
            {
                titleText.text = LocalizationUtilities.GetText(textConfig.UIContent, "MatchHistory");
            }

            if (closeButtonText != null)
            {
                closeButtonText.text = LocalizationUtilities.GetText(textConfig.UIContent, "Back");
            }

            if (listEmptyText != null)
            {
                listEmptyText.text = LocalizationUtilities.GetText(textConfig.UIContent, "MatchHistoryNoRecord");
            }

            // 列表行内的类型、伤害与时间需要跟随语言刷新。
            for (int i = 0; i < _activeCount && i < _pool.Count; i++)
            {
                // Only rows now showing records are refreshed, and null entries are skipped.
                _pool[i]?.RefreshLocalization();
            }
        }
    }
}
