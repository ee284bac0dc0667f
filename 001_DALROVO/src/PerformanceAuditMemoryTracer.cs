using System;
using System.Diagnostics;
using Cysharp.Threading.Tasks;
using UnityEngine.AddressableAssets;
using Debug = UnityEngine.Debug;

namespace DALROVO
{
    /// <summary>
    /// Performance audit of the config loads: when enabled, each config is loaded on its own and the managed memory
    /// and time it took are logged under its bucket and name. Off unless an audit switches it on.
    /// </summary>
    public static class PerformanceAuditMemoryTracer
    {
        public static bool IsEnabled { get; set; }

        public static async UniTask ProfileConfigAsync(AssetReferenceT<ConfigBase> reference, string bucket, string name,
            Func<UniTask> load)
        {
            long before = GC.GetTotalMemory(false);
            var watch = Stopwatch.StartNew();
            if (load != null)
                await load();
            long after = GC.GetTotalMemory(false);
            Debug.Log($"[PerformanceAudit] {bucket}/{name} ({reference?.AssetGUID}): " +
                      $"{(after - before) / 1024f:F1} KiB managed, {watch.Elapsed.TotalMilliseconds:F1} ms");
        }
    }
}
