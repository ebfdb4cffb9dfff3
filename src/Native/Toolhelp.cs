/*
 * Lists each process with its parent's id by taking a Toolhelp process snapshot and walking it
 * with Process32FirstW and then Process32NextW. The snapshot handle is closed in a finally block
 * once the walk ends.
 */
using System.Runtime.InteropServices;

namespace Vigia.Agent.Native;

/// <summary>El árbol de procesos del sistema, de una instantánea de Toolhelp.</summary>
public static class Toolhelp
{
    /// <summary>
    /// This flag asks the snapshot for processes only, without threads, modules or heaps.
    /// </summary>
    private const uint Th32csSnapProcess = 2;
    /// <summary>
    /// On failure CreateToolhelp32Snapshot returns INVALID_HANDLE_VALUE, which is -1 and not zero,
    /// so the handle is checked against this value.
    /// </summary>
    private static readonly IntPtr HandleInvalido = new(-1);

    /// <summary>PROCESSENTRY32W.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint Size, Usage, ProcessId;
        public IntPtr DefaultHeapId;
        public uint ModuleId, Threads, ParentProcessId;
        public int PriClassBase;
        public uint Flags;
        /// <summary>
        /// The name is a fixed buffer of 260 UTF-16 characters inside the native entry, so the
        /// struct size must include it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [DllImport(Kernel32.Dll, SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);

    [DllImport(Kernel32.Dll, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32FirstW(IntPtr instantanea, ref ProcessEntry32 entrada);

    [DllImport(Kernel32.Dll, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32NextW(IntPtr instantanea, ref ProcessEntry32 entrada);

    /// <summary>(pid, pid del padre) de cada proceso; vacío si no hay instantánea.</summary>
    public static List<(int Pid, int Ppid)> Padres()
    {
        var lista = new List<(int, int)>();
        var h = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
        if (h == HandleInvalido) return lista;
        try
        {
            // Size must hold the real struct size before the first call, or Windows rejects the
            // entry.
            var e = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
            // The loop stops as soon as a call returns false, whether at the end of the list or on
            // an error. The pairs read up to then are kept.
            for (var hay = Process32FirstW(h, ref e); hay; hay = Process32NextW(h, ref e))
                lista.Add(((int)e.ProcessId, (int)e.ParentProcessId));
        }
        finally { Kernel32.CloseHandle(h); }
        return lista;
    }
}
