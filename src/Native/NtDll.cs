using System.Runtime.InteropServices;

namespace Vigia.Agent.Native;

/// <summary>Tiempos acumulados de cada procesador lógico.</summary>
public static class NtDll
{
    /// <summary>SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION, en intervalos de 100 ns. KernelTime incluye IdleTime.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessorPerformance
    {
        public long IdleTime, KernelTime, UserTime, DpcTime, InterruptTime;
        public uint InterruptCount;
    }

    private const int SystemProcessorPerformanceInformation = 8;

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int clase, [Out] ProcessorPerformance[] datos, int tamano, out int devuelto);

    /// <summary>Uno por procesador lógico; vacío si la consulta falla.</summary>
    public static ProcessorPerformance[] GetPerCoreTimes(int nucleos)
    {
        var datos = new ProcessorPerformance[nucleos];
        var fila = Marshal.SizeOf<ProcessorPerformance>();
        return NtQuerySystemInformation(SystemProcessorPerformanceInformation, datos, nucleos * fila, out var devuelto) == 0
            ? datos.Take(devuelto / fila).ToArray() : [];
    }
}
