// Stand-in for Unity's engine (UnityEngine.Profiling, Unity.Profiling): markers mark nothing here; the
// memory figures are the .NET runtime's own.
using System;
using System.Diagnostics;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        // Native sizes of engine objects: the stand-in's objects hold no native memory.
        public static long GetRuntimeMemorySizeLong(Object o) => 0;
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => Process.GetCurrentProcess().WorkingSet64;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public void Begin() { }
        public void End() { }
        public AutoScope Auto() => default;
        public readonly struct AutoScope : IDisposable { public void Dispose() { } }
    }
}
