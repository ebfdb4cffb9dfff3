/*
 * Reports total and per-core CPU usage as the share of busy time between two calls, together with
 * process, thread and handle counts. ReadTotal and ReadPerCore keep the previous cumulative
 * counters, and Sample sets _primed only after both have run, so the first call seeds the
 * baselines and returns zeros.
 */
using Vigia.Agent.Native;

namespace Vigia.Agent.Sampling;

/// <summary>
/// Uso de CPU a partir de los tiempos acumulados del sistema que entrega el kernel
/// (GetSystemTimes) y del uso por núcleo lógico (NtDll.GetPerCoreTimes). Cada lectura
/// resta contra la anterior; la primera sólo siembra los acumulados y da cero.
/// </summary>
public sealed class CpuSampler
{
    private readonly int _cores = Environment.ProcessorCount;
    private ulong _prevIdle, _prevKernel, _prevUser;
    private bool _primed;
    private NtDll.ProcessorPerformance[] _prevPerCore = [];

    public CpuSample Sample()
    {
        var total = ReadTotal();
        var cores = ReadPerCore();
        var perf = Vigia.Agent.Native.Psapi.GetPerformanceInfo();
        _primed = true;
        return new CpuSample(total, cores,
            perf is { } p ? (int)p.ProcessCount : 0,
            perf is { } q ? (int)q.ThreadCount : 0,
            perf is { } r ? (int)r.HandleCount : 0);
    }

    private double ReadTotal()
    {
        if (!Kernel32.GetSystemTimes(out var idle, out var kernel, out var user)) return 0;
        ulong idleTicks = idle.Ticks;
        ulong kernelTicks = kernel.Ticks;
        ulong userTicks = user.Ticks;
        double uso = 0;
        if (_primed)
        {
            // Kernel time includes idle time, so kernel plus user is the whole elapsed CPU time:
            // idle 600, kernel 800, user 200 gives 1 - 600/1000 = 40%.
            ulong idleDelta = idleTicks - _prevIdle;
            ulong busy = kernelTicks - _prevKernel + (userTicks - _prevUser);
            if (busy > 0) uso = Math.Clamp((1 - (double)idleDelta / busy) * 100, 0, 100);
        }
        _prevIdle = idleTicks;
        _prevKernel = kernelTicks;
        _prevUser = userTicks;
        return uso;
    }

    private double[] ReadPerCore()
    {
        var current = Vigia.Agent.Native.NtDll.GetPerCoreTimes(_cores);
        // A failed read returns ProcessorCount zeros and keeps the old baseline.
        if (current.Length == 0) return new double[_cores];
        var cores = new double[current.Length];
        // A change in core count gives zeros for this round and resets the baseline.
        if (_primed && _prevPerCore.Length == current.Length)
            for (int i = 0; i < current.Length; i++)
            {
                long idle = current[i].IdleTime - _prevPerCore[i].IdleTime;
                long busy = current[i].KernelTime - _prevPerCore[i].KernelTime + (current[i].UserTime - _prevPerCore[i].UserTime);
                cores[i] = busy > 0 ? Math.Clamp((1 - (double)idle / busy) * 100, 0, 100) : 0;
            }
        _prevPerCore = current;
        return cores;
    }
}
