using System.Runtime.InteropServices;

namespace Vigia.Agent.Native;

/// <summary>Cifras globales del sistema: memoria comprometida y en caché, procesos, hilos y handles.</summary>
public static class Psapi
{
    /// <summary>PERFORMANCE_INFORMATION. Las cifras de memoria van en páginas de <see cref="PageSize"/> bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PerformanceInformation
    {
        public uint Cb;
        private UIntPtr commitTotal, commitLimit, commitPeak, physicalTotal, physicalAvailable,
            systemCache, kernelTotal, kernelPaged, kernelNonpaged, pageSize;
        public uint HandleCount, ProcessCount, ThreadCount;

        public ulong CommitTotal => (ulong)commitTotal;
        public ulong CommitLimit => (ulong)commitLimit;
        public ulong SystemCache => (ulong)systemCache;
        public ulong PageSize => (ulong)pageSize;
    }

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool GetPerformanceInfo(out PerformanceInformation info, uint tamano);

    /// <summary>Null si la llamada falla.</summary>
    public static PerformanceInformation? GetPerformanceInfo() =>
        GetPerformanceInfo(out var pi, (uint)Marshal.SizeOf<PerformanceInformation>()) ? pi : null;
}
