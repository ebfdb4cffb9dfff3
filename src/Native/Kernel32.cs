using System.Runtime.InteropServices;

namespace Vigia.Agent.Native;

/// <summary>Tiempos de CPU del sistema y estado de la memoria física.</summary>
public static class Kernel32
{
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

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx estado);

    /// <summary>Todo a cero si la llamada falla.</summary>
    public static MemoryStatusEx GlobalMemoryStatus()
    {
        var ms = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref ms) ? ms : default;
    }
}
