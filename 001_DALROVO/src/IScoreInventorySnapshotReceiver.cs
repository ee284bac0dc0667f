namespace DALROVO
{
    /// <summary>
    /// 要求实现类（如终章结算 UI）绑定当前 Score 快照；由 Host（如比赛线控制器）调用。
    /// </summary>
    public interface IScoreInventorySnapshotReceiver
    {
        /// <summary>
        /// The host passes the snapshot to show, and the receiver displays that record instead of
        /// reading live state.
        /// </summary>
        void SetScoreInventorySnapshot(MatchHistoryRecord snapshot);
    }
}
