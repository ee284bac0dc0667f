/*
 * Read-only inventory provider for the score screen that forwards every getter to a
 * HistoryInventoryProvider built from a match record snapshot. A null snapshot is replaced with a
 * new empty MatchHistoryRecord, so the wrapped provider always receives an object. IsReadOnly is
 * always true, and the keepsake change event drops subscriptions, so subscribers are never
 * notified.
 */
using System;
using System.Collections.Generic;
using DALROVO;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    /// <summary>
    /// ScoreUI 使用的只读背包数据提供者。
    /// 委托给离线结算快照展示当局数据，不查询当前运行时状态。
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public sealed class ScoreInventoryProvider : IInventoryDataProvider
    {
        /// <summary>
        /// Created once in the constructor and never replaced, so every getter reads the same
        /// snapshot.
        /// </summary>
        private readonly HistoryInventoryProvider historyProvider;

        public ScoreInventoryProvider(MatchHistoryRecord snapshot)
        {
            historyProvider = new HistoryInventoryProvider(snapshot ?? new MatchHistoryRecord());
        }

        public bool IsReadOnly => true;
        /// <summary>
        /// The empty add and remove accessors discard handlers, so subscribing has no effect and
        /// the event is never raised.
        /// </summary>
        public event Action KeepsakeSnapshotChanged { add { } remove { } }

        /// <summary>
        /// Each getter returns whatever the wrapped provider returns, with no copying or filtering
        /// here.
        /// </summary>
        public IReadOnlyList<WeaponDisplayData> GetWeapons()
        {
            return historyProvider.GetWeapons();
        }

        public IReadOnlyList<CardSeriesDisplayData> GetCardsBySeries()
        {
            return historyProvider.GetCardsBySeries();
        }

        public IReadOnlyList<InventoryRelicSnapshot> GetRelics()
        {
            return historyProvider.GetRelics();
        }

        public IReadOnlyList<BuffDisplayData> GetActiveBuffs()
        {
            return historyProvider.GetActiveBuffs();
        }

        public string GetClassType()
        {
            return historyProvider.GetClassType();
        }

        public int GetClassTier()
        {
            return historyProvider.GetClassTier();
        }

        public IReadOnlyList<InventoryKeepsakeDisplayData> GetKeepsakes()
        {
            return historyProvider.GetKeepsakes();
        }

        public KeepsakeInventory.EquippedKeepsakeDisplaySnapshot GetKeepsakeSnapshot()
        {
            return historyProvider.GetKeepsakeSnapshot();
        }

        public string GetKeepsakeId()
        {
            return historyProvider.GetKeepsakeId();
        }

        public Sprite GetKeepsakeIcon()
        {
            return historyProvider.GetKeepsakeIcon();
        }

        public string GetStatsText()
        {
            return historyProvider.GetStatsText();
        }

        public string GetMatchInfoText()
        {
            return historyProvider.GetMatchInfoText();
        }
    }
}
