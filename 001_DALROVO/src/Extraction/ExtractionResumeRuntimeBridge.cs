/*
 * Stores a single handler that turns a saved extraction room route into a resume result, and lets
 * callers run it through TryPrepare. Register replaces any earlier handler. ResetStaticState
 * clears the handler at SubsystemRegistration, so no handler carries over between play sessions.
 * TryPrepare returns false while no handler is registered.
 */
using System;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>
    /// 撤离 Resume 房间解析与 Block 应用的显式运行时桥接。
    /// 具体实现通过 Register 注册，调用方只消费结构化结果。
    /// </summary>
    public static class ExtractionResumeRuntimeBridge
    {
        private static Func<ExtractionRoomRoute, ExtractionResumeRuntimeResult> prepareResume;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            prepareResume = null;
        }

        internal static void Register(Func<ExtractionRoomRoute, ExtractionResumeRuntimeResult> prepareResumeHandler)
        {
            prepareResume = prepareResumeHandler;
        }

        internal static bool TryPrepare(ExtractionRoomRoute savedRoute, out ExtractionResumeRuntimeResult result)
        {
            result = default;
            if (prepareResume == null) { return false; }

            result = prepareResume(savedRoute);
            // True only when a handler exists, reports Success and gives a non-null ResolvedRoute;
            // result still holds the handler's output even when this returns false.
            return result.Success && result.ResolvedRoute != null;
        }

        internal static void ResetForTests()
        {
            prepareResume = null;
        }
    }
}
