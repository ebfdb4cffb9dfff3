/*
 * Starts the sampling engine on the real machine and checks one snapshot against /proc. The checks
 * cover a loopback port this process opened, its resident memory and parent PID, the process
 * count, total memory, the CPU range and the logical core count. Foto starts the collector and
 * polls Latest until a caller-given predicate accepts a snapshot.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Vigia.Agent.Sampling;
using Vigia.Agent.Storage;
using Xunit;

namespace Vigia.Tests;

public class MotorTests
{
    /// <summary>Arranca el motor como lo hace Program y espera a una foto con procesos y puertos.</summary>
    public static Snapshot Foto(Collector collector, Func<Snapshot, bool> lista)
    {
        collector.Start();
        // Sleep sits in the increment, so the first check runs at once and the wait tops out at
        // 300 polls of 100 ms, about 30 s.
        for (int i = 0; i < 300; i++, Thread.Sleep(100))
            if (collector.Latest is { } s && lista(s)) return s;
        throw new TimeoutException("el motor no dio la foto esperada");
    }

    [Fact]
    public void LaFotoDelMotorCuadraConProc()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        var puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        var yo = Process.GetCurrentProcess();
        using var history = new HistoryStore(Path.Combine(Entorno.Temporal(), "historial.db"));
        using var collector = new Collector(new Settings(), history);
        try
        {
            var s = Foto(collector, s => s.Puertos.Any(p => p.Puerto == puerto));

            var p = s.Puertos.Single(p => p.Puerto == puerto);
            Assert.Equal((yo.Id, yo.ProcessName + ".exe", "Escuchando"), (p.Pid, p.Exe, p.Estado));
            var mio = s.Procesos.Single(x => x.Pid == yo.Id);
            // VmRSS is in kB, so dividing by 1024 gives MB. The engine's figure may differ by 20%,
            // since memory moves between the two reads.
            var rss = double.Parse(File.ReadLines($"/proc/{yo.Id}/status").First(l => l.StartsWith("VmRSS")).Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)[1]) / 1024;
            Assert.InRange(mio.MemoriaMb, rss * 0.8, rss * 1.2);
            var stat = File.ReadAllText($"/proc/{yo.Id}/stat");
            // The command name in /proc/pid/stat can contain spaces, so parsing starts two
            // characters past the last ')'. After that, field [0] is the state and field [1] is
            // the parent PID.
            Assert.Equal(int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]), mio.PidPadre);

            var pids = Directory.GetDirectories("/proc").Count(d => int.TryParse(Path.GetFileName(d), out _));
            Assert.InRange(s.Procesos.Count, pids - 20, pids + 20);
            // The first meminfo line is MemTotal in kB. Dividing by 1 << 20 gives GiB, which is
            // compared to three decimals.
            var total = double.Parse(File.ReadLines("/proc/meminfo").First().Split([' '], StringSplitOptions.RemoveEmptyEntries)[1]) / (1 << 20);
            Assert.Equal(total, s.Memoria.TotalGb, 3);
            Assert.InRange(s.Cpu.Uso, 0, 100);
            Assert.Equal(Environment.ProcessorCount, s.Maquina.NucleosLogicos);
        }
        finally { escucha.Stop(); }
    }
}
