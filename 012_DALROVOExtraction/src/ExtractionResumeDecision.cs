/*
 * Holds an immutable resume decision: which kind of resume applies, the active raid's id, map id
 * and room name, and a fallback reason.
 */
namespace DALROVO.Extraction
{

    /// <summary>
    /// 将恢复存档中的提取基地与残局数据整理为单一入口判定，避免主界面按钮和
    /// 启动协调器分别依赖显示文本或散落的布尔状态。
    /// </summary>
    public sealed class ExtractionResumeDecision
    {
        /// <summary>
        /// Null strings become empty strings, so readers never see null; the fallback reason
        /// defaults to None.
        /// </summary>
        public ExtractionResumeDecision(
            ExtractionResumeDecisionKind kind,
            string activeRaidId,
            string activeRaidMapId,
            string raidRoomName,
            ExtractionResumeFallbackReason fallbackReason = ExtractionResumeFallbackReason.None)
        {
            Kind = kind;
            ActiveRaidId = activeRaidId ?? string.Empty;
            ActiveRaidMapId = activeRaidMapId ?? string.Empty;
            RaidRoomName = raidRoomName ?? string.Empty;
            FallbackReason = fallbackReason;
        }

        public ExtractionResumeDecisionKind Kind { get; }

        public ExtractionResumeFallbackReason FallbackReason { get; }

        public string ActiveRaidId { get; }

        public string ActiveRaidMapId { get; }

        public string RaidRoomName { get; }

        /// <summary>
        /// True only for the ContinueActiveRaid kind.
        /// </summary>
        public bool CanContinueActiveRaid => Kind == ExtractionResumeDecisionKind.ContinueActiveRaid;
    }
}
