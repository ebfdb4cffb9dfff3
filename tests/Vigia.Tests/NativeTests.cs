using System.Diagnostics;
using Vigia.Agent.Native;
using Vigia.Agent.Sampling;
using Xunit;

namespace Vigia.Tests;

/// <summary>Las llamadas Win32 de src/Native, respondidas por stubs/win32 desde /proc.</summary>
public class NativeTests
{
    [Fact]
    public void MemoriaYCpuCuadranConProc()
    {
        var m = MemorySampler.Sample();
        var info = File.ReadAllLines("/proc/meminfo").ToDictionary(l => l.Split(':')[0], l => double.Parse(l.Split(':')[1].Trim().Split(' ')[0]) / (1 << 20));
        Assert.Equal(info["MemTotal"], m.TotalGb, 6);
        Assert.InRange(m.DisponibleGb, info["MemAvailable"] - 0.5, info["MemAvailable"] + 0.5);
        Assert.InRange(m.ConfirmadaGb, info["Committed_AS"] * 0.7, info["Committed_AS"] * 1.3);

        // Los tiempos de Windows caen entre dos lecturas de /proc/stat (ticks de 10 ms = 100 000 × 100 ns).
        ulong Ocioso() => File.ReadLines("/proc/stat").First().Split([' '], StringSplitOptions.RemoveEmptyEntries)
            .Skip(4).Take(2).Aggregate(0UL, (s, v) => s + ulong.Parse(v) * 100_000);
        var antes = Ocioso();
        Assert.True(Kernel32.GetSystemTimes(out var idle, out var kernel, out _));
        Assert.InRange(idle.Ticks, antes, Ocioso());
        Assert.True(kernel.Ticks >= idle.Ticks);

        var cpu = new CpuSampler();
        cpu.Sample();
        var c = cpu.Sample();
        Assert.Equal(Environment.ProcessorCount, c.Nucleos.Length);
        var procesos = Directory.GetDirectories("/proc").Count(d => int.TryParse(Path.GetFileName(d), out _));
        Assert.InRange(c.Procesos, procesos - 20, procesos + 20);
    }
}
