namespace DALROVO.Extraction
{
    /// <summary>
    /// 新撤离暴露在主壳外的唯一业务态。
    /// 底层 Unity 场景和 ResourceMode 暂不再分裂成三套。
    /// </summary>
    public enum ExtractionRouteState
    {
        /// <summary>
        /// MainBase is zero, the default state.
        /// </summary>
        MainBase,
        ExtractionBase,
        ExtractionRaid
    }
}
