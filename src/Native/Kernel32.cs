using System.Runtime.InteropServices;

namespace Vigia.Agent.Native;

/// <summary>Tiempos de CPU del sistema, estado de la memoria física y E/S de un proceso.</summary>
public static class Kernel32
{
    // Sin «.dll», que Windows añade: Mono manda «kernel32.dll» a sus propias funciones (/etc/mono/config).
    internal const string Dll = "kernel32";

    /// <summary>Un FILETIME: intervalos de 100 ns.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FileTime
    {
        public uint Bajo, Alto;
        public ulong Ticks => (ulong)Alto << 32 | Bajo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    /// <summary>IO_COUNTERS: operaciones y bytes leídos, escritos y otros desde que arrancó el proceso.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IoCounters
    {
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
    }

    [DllImport(Dll, SetLastError = true)]
    public static extern IntPtr OpenProcess(uint acceso, bool heredar, int pid);

    [DllImport(Dll, SetLastError = true)]
    public static extern bool CloseHandle(IntPtr handle);

    [DllImport(Dll, SetLastError = true)]
    public static extern bool GetProcessIoCounters(IntPtr proceso, out IoCounters contadores);

    [DllImport(Dll, SetLastError = true)]
    public static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);

    [DllImport(Dll, SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx estado);

    /// <summary>Todo a cero si la llamada falla.</summary>
    public static MemoryStatusEx GlobalMemoryStatus()
    {
        var ms = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref ms) ? ms : default;
    }
}
