// Stand-in of Unity's profiler API (UnityEngine.Profiling): the switch and the memory figures, read from this process.
using System;
using System.Diagnostics;

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static bool enabled { get; set; }
        public static bool supported => true;
        public static long maxUsedMemory { get; set; } = 512L * 1024 * 1024;
        public static long usedHeapSizeLong => GC.GetTotalMemory(false);

        /// <summary>
        /// Reserved memory is this process's working set and allocated memory its managed heap, not
        /// Unity's native figures.
        /// </summary>
        public static long GetTotalReservedMemoryLong() => Process.GetCurrentProcess().WorkingSet64;
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalUnusedReservedMemoryLong() => Math.Max(0, GetTotalReservedMemoryLong() - GetTotalAllocatedMemoryLong());
        public static long GetMonoHeapSizeLong() => Math.Max(GC.GetGCMemoryInfo().HeapSizeBytes, GetMonoUsedSizeLong());
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static uint GetTempAllocatorSize() => 4 * 1024 * 1024;
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;
    }
}
