using System.Diagnostics;
using Vigia.Agent.Native;

namespace Vigia.Agent.Sampling;

/// <summary>
/// Los procesos vivos con su consumo. CPU y disco son ritmos: salen de la diferencia con la
/// lectura anterior, así que la primera llamada sólo fija la base y los da a cero.
/// </summary>
public sealed class ProcessSampler
{
    private const double Mb = 1024 * 1024;

    /// <summary>Lo que no cambia en la vida de un proceso: se lee una vez por (pid, arranque).</summary>
    private sealed record Fijo(DateTime? Arranque, string Exe, string App, string? Ruta, string Editor);

    private Dictionary<int, (TimeSpan Cpu, ulong Io, DateTime Marca)> _previo = new();
    private Dictionary<int, Fijo> _fijos = new();

    public IReadOnlyList<ProcessSample> Sample()
    {
        var padres = new Dictionary<int, int>();
        foreach (var (pid, ppid) in Toolhelp.Padres()) padres[pid] = ppid;

        var ahora = DateTime.UtcNow;
        var actual = new Dictionary<int, (TimeSpan, ulong, DateTime)>();
        var fijos = new Dictionary<int, Fijo>();
        var salida = new List<ProcessSample>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    // El pid 0 es el proceso inactivo del sistema: no consume, espera.
                    if (p.Id == 0) continue;
                    var fijo = _fijos.TryGetValue(p.Id, out var f) && f.Arranque == Arranque(p) ? f : Leer(p);
                    fijos[p.Id] = fijo;
                    var cpu = TiempoCpu(p);
                    var io = Io(p.Id);
                    actual[p.Id] = (cpu, io, ahora);
                    double cpuPct = 0, discoMbs = 0;
                    if (_previo.TryGetValue(p.Id, out var antes) && (ahora - antes.Marca).TotalSeconds > 0)
                    {
                        var segundos = (ahora - antes.Marca).TotalSeconds;
                        cpuPct = Math.Clamp((cpu - antes.Cpu).TotalSeconds / segundos / Environment.ProcessorCount * 100, 0, 100);
                        discoMbs = io >= antes.Io ? (io - antes.Io) / segundos / Mb : 0;
                    }
                    salida.Add(new ProcessSample(
                        p.Id, padres.GetValueOrDefault(p.Id), fijo.Exe, fijo.App, "",
                        cpuPct, p.WorkingSet64 / Mb, discoMbs, null, fijo.Ruta, fijo.Editor, fijo.Arranque));
                }
                catch { /* salió entre la lista y la lectura */ }
            }
        }
        _previo = actual;
        _fijos = fijos;
        return salida;
    }

    private static Fijo Leer(Process p)
    {
        string? ruta = null, descripcion = null, editor = null;
        try
        {
            ruta = p.MainModule?.FileName;
            if (ruta is not null)
            {
                var v = FileVersionInfo.GetVersionInfo(ruta);
                descripcion = v.FileDescription;
                editor = v.CompanyName;
            }
        }
        catch { /* protegido o de otra sesión: sin ruta */ }
        var exe = p.ProcessName + ".exe";
        return new Fijo(Arranque(p), exe, string.IsNullOrWhiteSpace(descripcion) ? p.ProcessName : descripcion!.Trim(), ruta, editor?.Trim() ?? "");
    }

    private static DateTime? Arranque(Process p)
    {
        try { return p.StartTime; }
        catch { return null; }
    }

    private static TimeSpan TiempoCpu(Process p)
    {
        try { return p.TotalProcessorTime; }
        catch { return TimeSpan.Zero; }
    }

    /// <summary>Bytes leídos y escritos desde que arrancó; 0 si no se deja abrir.</summary>
    private static ulong Io(int pid)
    {
        var h = Kernel32.OpenProcess(0x1000, false, pid);
        if (h == IntPtr.Zero) return 0;
        try { return Kernel32.GetProcessIoCounters(h, out var c) ? c.ReadTransferCount + c.WriteTransferCount : 0; }
        finally { Kernel32.CloseHandle(h); }
    }
}
