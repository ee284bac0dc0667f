using System;
using DALROVO;

namespace DALROVO.Extraction
{
    /// <summary>
    /// 撤离运行时路由状态的门面类。
    /// 维护 <see cref="Current"/> 静态属性，并提供 2 个事件：
    ///   OnCharacterProjectionRequested —— 请求角色投影
    ///   OnCharacterProjectionClearRequested —— 清除先前的角色投影
    /// 所有写操作保持 internal，外部消费方通过事件订阅。
    /// </summary>
    public static class ExtractionRouteRuntime
    {
        /// <summary>当前撤离路由状态。</summary>
        public static ExtractionRouteState Current { get; private set; } = ExtractionRouteState.MainBase;

        /// <summary>便捷属性：当前是否处于撤离路线中。</summary>
        public static bool IsExtractionRoute => Current != ExtractionRouteState.MainBase;

        /// <summary>布尔门闸：当前是否应阻止主线相关的加载请求。
        /// 在已进入撤离路线，或当前 Run 模式为 Extraction 时为 true。</summary>
        public static bool BlocksMainOwnership =>
            IsExtractionRoute
            || POBSceneManager.CurrentRunMode == GameRunMode.Extraction;

        /// <summary>请求角色投影的事件。</summary>
        public static event System.Action<Player> OnCharacterProjectionRequested;

        /// <summary>请求清除先前角色投影的事件。</summary>
        public static event System.Action<Player> OnCharacterProjectionClearRequested;

        /// <summary>
        /// 标记主菜单候选入口已被确认、但路由状态尚未切换的中间态。
        /// 由 <see cref="PrepareMainEntry"/> 写入；<see cref="TryEnterExtractionBase"/>、
        /// <see cref="TryEnterExtractionRaid"/>、<see cref="ReturnToMainBase"/> 与
        /// <see cref="RestoreForTransitionRollback"/> 会将其清零或按参数恢复。
        /// </summary>
        internal static bool MainEntryPrepared { get; private set; }

        /// <summary>
        /// 把本次即将发起的主菜单候选入口标记为已知。
        /// 仅在 Current==MainBase 时允许写入（防止撤离路线上误写）。
        /// </summary>
        internal static void PrepareMainEntry()
        {
            // Ignored off the main base, so a flag cannot be left armed while on an extraction
            // route.
            if (Current != ExtractionRouteState.MainBase) { return; }
            MainEntryPrepared = true;
        }

        /// <summary>
        /// 取消"主菜单候选入口已确认"标记。
        /// </summary>
        internal static void CancelMainEntryPreparation()
        {
            MainEntryPrepared = false;
        }

        /// <summary>
        /// 切换到 ExtractionBase（撤离基地入口）。
        /// 当前处于 MainBase 且未调用 <see cref="PrepareMainEntry"/> 时返回 false。
        /// 成功后同步清零 <see cref="MainEntryPrepared"/>。
        /// </summary>
        internal static bool TryEnterExtractionBase()
        {
            // Leaving the main base requires a prior PrepareMainEntry; re-entering from the raid
            // or the base itself needs no flag.
            if (Current == ExtractionRouteState.MainBase && !MainEntryPrepared) { return false; }
            Current = ExtractionRouteState.ExtractionBase;
            MainEntryPrepared = false;
            return true;
        }

        /// <summary>
        /// 从 ExtractionBase 切换到 ExtractionRaid（撤离外出）。
        /// 同步清零 <see cref="MainEntryPrepared"/>。
        /// </summary>
        internal static bool TryEnterExtractionRaid()
        {
            // A raid can only start from the extraction base, never directly from the main base.
            if (Current != ExtractionRouteState.ExtractionBase) { return false; }
            Current = ExtractionRouteState.ExtractionRaid;
            MainEntryPrepared = false;
            return true;
        }

        /// <summary>
        /// 从任意状态返回 MainBase。
        /// 同步清零 <see cref="MainEntryPrepared"/>。
        /// </summary>
        internal static void ReturnToMainBase()
        {
            // Unconditional, so any state (including a half-prepared entry) is fully reset.
            Current = ExtractionRouteState.MainBase;
            MainEntryPrepared = false;
        }

        /// <summary>
        /// 恢复路由与候选入口标记。仅当 <paramref name="routeState"/> 为 MainBase 时，
        /// <paramref name="restoreMainEntryPrepared"/> 才会被保留。
        /// </summary>
        internal static void RestoreForTransitionRollback(
            ExtractionRouteState routeState,
            bool restoreMainEntryPrepared)
        {
            Current = routeState;
            // The prepared flag survives only when restoring to MainBase; for any other state it
            // is forced to false, matching the rule in PrepareMainEntry.
            MainEntryPrepared = routeState == ExtractionRouteState.MainBase && restoreMainEntryPrepared;
        }

        /// <summary>触发角色投影请求。</summary>
        internal static void RequestCharacterProjection(Player player)
        {
            OnCharacterProjectionRequested?.Invoke(player);
        }

        /// <summary>触发角色投影清除请求。</summary>
        internal static void RequestCharacterProjectionClear(Player player)
        {
            OnCharacterProjectionClearRequested?.Invoke(player);
        }

        /// <summary>
        /// 清零静态状态，同步清零 <see cref="MainEntryPrepared"/>。
        /// </summary>
        internal static void ResetForTests()
        {
            Current = ExtractionRouteState.MainBase;
            MainEntryPrepared = false;
        }
    }
}
