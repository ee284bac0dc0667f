/*
 * Immutable result handed back by the registered resume handler, holding a success flag, the route
 * actually resolved and an analytics entry context. Because it is a struct, its default value has
 * Success false and a null ResolvedRoute, which is what TryPrepare sets before any handler runs.
 */
using DALROVO;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>撤离 Resume 运行时处理结果。</summary>
    public readonly struct ExtractionResumeRuntimeResult
    {
        public ExtractionResumeRuntimeResult(
            bool success,
            ExtractionRoomRoute resolvedRoute,
            DALROVO.POBRunEntryAnalyticsContext analyticsEntryContext)
        {
            Success = success;
            ResolvedRoute = resolvedRoute;
            AnalyticsEntryContext = analyticsEntryContext;
        }

        /// <summary>Resume 房间解析与 Block 应用是否成功。</summary>
        public bool Success { get; }

        /// <summary>物理解析后的实际继续房间路由。失败时保持为空。</summary>
        public ExtractionRoomRoute ResolvedRoute { get; }

        /// <summary>撤离基地恢复入口统一 Run 入口上下文。</summary>
        public DALROVO.POBRunEntryAnalyticsContext AnalyticsEntryContext { get; }
    }
}
