/*
 * Shows one match-history record as a list row and reports clicks on it. Setup stores the record
 * and callback, resolves the button, registers the click handler, then fills the texts through
 * RefreshLocalization. RefreshLocalization reads only the stored record and formats it with
 * MatchHistoryTextBuilder. A click hands that same record back to the callback, and OnDestroy
 * unregisters the handler.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// 历史战绩列表中的单条记录展示项。
    /// 负责显示摘要并支持点击查看详情。
    /// </summary>
    public class MatchHistoryRecordItem : MonoBehaviour
    {
        [SerializeField] private TMP_Text dateText;
        [SerializeField] private TMP_Text resultText;
        [SerializeField] private TMP_Text statsText;
        [SerializeField] private Button rootButton;

        /// <summary>
        /// Set by Setup. RefreshLocalization does nothing while this is null, so calling it before
        /// Setup leaves the texts untouched.
        /// </summary>
        private MatchHistoryRecord _record;
        private Action<MatchHistoryRecord> _onSelect;

        /// <summary>
        /// 获取当前条目绑定的战绩数据。
        /// </summary>
        public MatchHistoryRecord Record => _record;

        /// <summary>
        /// 返回当前条目可被选中的 UI 对象。
        /// </summary>
        public GameObject SelectableObject => rootButton ? rootButton.gameObject : null;

        /// <summary>
        /// 初始化条目内容，将战绩数据映射到 UI 文本控件。
        /// </summary>
        /// <param name="record">当前条目对应的战绩记录。</param>
        /// <param name="onSelect">点击条目时的回调。</param>
        public void Setup(MatchHistoryRecord record, Action<MatchHistoryRecord> onSelect)
        {
            _record = record;
            _onSelect = onSelect;

            // If the field is not wired, the code falls back to a Button on the same object. If
            // there is none, Setup returns here: the record and callback are stored, but no text
            // is filled and clicks never arrive.
            if (!rootButton)
            {
                rootButton = GetComponent<Button>();
                if (!rootButton)
                {
                    Debug.LogError($"[MatchHistoryRecordItem] {name} 缺少 Button 组件，请检查预制体配置。");
                    return;
                }
            }

            // Removing before adding keeps exactly one registration when Setup runs again on a
            // reused row, so one click never fires the callback twice.
            rootButton.onClick.RemoveListener(OnClick);
            rootButton.onClick.AddListener(OnClick);

            RefreshLocalization();
        }

        /// <summary>
        /// 根据当前语言刷新条目文本。
        /// </summary>
        public void RefreshLocalization()
        {
            if (_record == null)
            {
                return;
            }

            if (dateText)
            {
                dateText.text = MatchHistoryTextBuilder.FormatRecordTime(_record.RecordTime);
            }

            if (resultText)
            {
                resultText.text = MatchHistoryTextBuilder.GetResultText(_record);
                // The colour follows the end type: Clear is green, Death red, Tower light blue and
                // Endless yellow-orange. Any other value is white.
                resultText.color = _record.EndType switch
                {
                    MatchEndType.Clear    => Color.green,
                    MatchEndType.Death    => Color.red,
                    MatchEndType.Tower    => new Color(0.2f, 0.6f, 1f),
                    MatchEndType.Endless  => new Color(1f, 0.8f, 0.2f),
                    _                     => Color.white,
                };
            }

            if (statsText)
            {
                var diffName = MatchHistoryTextBuilder.FormatDifficulty(_record.DifficultyType, _record.DifficultyAmount);
                statsText.text = $"{diffName} · {MatchHistoryTextBuilder.BuildListStats(_record)}";
            }
        }

        private void OnDestroy()
        {
            if (rootButton)
            {
                rootButton.onClick.RemoveListener(OnClick);
            }
        }

        private void OnClick()
        {
            _onSelect?.Invoke(_record);
        }
    }
}
