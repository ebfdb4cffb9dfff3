using System.Diagnostics;

namespace Vigia.Agent.Sampling;

// GPU por contadores de rendimiento de Windows. «GPU Engine» entrega cada
// instancia con su «engtype_*»; se suma por tipo de motor y se toma el más
// cargado.
public sealed class GpuSampler : IDisposable {
    private const string EngineCategory = "GPU Engine";
    private const string MemoryCategory = "GPU Process Memory";
    /// <summary>
    /// After five consecutive read failures the sampler stops reading and reports the GPU as
    /// unsupported for good.
    /// </summary>
    private const int FallosParaRendirse = 5;

    private readonly CancellationTokenSource _cancel = new();
    private readonly Task _loop;
    private readonly object _gate = new();
    private readonly Dictionary<string, CounterSample> _previas = [];

    /// <summary>
    /// Starts as supported with no values, so readers before the first sample don't see
    /// "unsupported".
    /// </summary>
    private GpuSample _latest = new(null, null, null, null, true);
    private bool _soportado = true;
    private double _memoriaTotalGb;

    public GpuSampler() {
        _loop = Task.Run(() => LoopAsync(_cancel.Token));
    }

    public GpuSample Current {
        get {
            lock (_gate) return _latest;
        }
    }

    public bool Soportado {
        get {
            lock (_gate) return _soportado;
        }
    }

    public double MemoriaTotalGb {
        get {
            lock (_gate) return _memoriaTotalGb;
        }
        set {
            lock (_gate) _memoriaTotalGb = value;
        }
    }

    private async Task LoopAsync(CancellationToken token) {
        // Checked once; if the category is missing the loop only idles every 10 s until cancelled.
        bool disponible = PerformanceCounterCategory.Exists(EngineCategory);
        lock (_gate) _soportado = disponible;
        int fallos = 0;
        while (!token.IsCancellationRequested) {
            if (!disponible) {
                lock (_gate) _latest = new GpuSample(null, null, null, null, false);
                try {
                    await Task.Delay(10_000, token);
                } catch (OperationCanceledException) {
                    break; // finalización limpia al apagar
                }
                continue;
            }
            try {
                var s = Read();
                // Only consecutive failures count; a good read resets the counter.
                fallos = 0;
                lock (_gate) _latest = s;
            } catch {
                if (++fallos >= FallosParaRendirse) {
                    disponible = false;
                    lock (_gate) {
                        _soportado = false;
                        _latest = new GpuSample(null, null, null, null, false);
                    }
                }
            }
            try {
                await Task.Delay(2000, token);
            } catch (OperationCanceledException) {
                break; // finalización limpia al apagar
            }
        }
    }

    private GpuSample Read() {
        double? util = ReadUtilization();
        // VRAM dedicada en GB; el porcentaje solo si se conoce el total.
        double memoria = ReadDedicatedMemory() / 1_073_741_824.0;
        double totalGb = MemoriaTotalGb;
        // Without a known total (set by whoever fills MemoriaTotalGb), the percentage stays null
        // while the GB figure is still reported.
        double? memPct = totalGb > 0
            ? Math.Clamp(memoria / totalGb * 100, 0, 100)
            : null;
        // A successful read always marks the sample as supported.
        return new GpuSample(util, memPct, memoria, null, true);
    }

    // Utilización del motor más cargado: delta entre muestras sumado por tipo
    // de motor, acotado a 0–100. null mientras no hay muestra previa.
    private double? ReadUtilization() {
        var categoria = new PerformanceCounterCategory(EngineCategory);
        var porInstancia = categoria.ReadCategory()["Utilization Percentage"];
        if (porInstancia is null) return null;

        var motores = new Dictionary<string, double>();
        var vistas = new HashSet<string>(porInstancia.Count);
        bool huboPrevia = false;
        foreach (System.Collections.DictionaryEntry entrada in porInstancia) {
            string nombre = (string)entrada.Key;
            var actual = ((InstanceData)entrada.Value!).Sample;
            vistas.Add(nombre);
            if (_previas.TryGetValue(nombre, out var previa)) {
                // The counter is a rate, so a value needs two samples of the same instance; the
                // first pass only stores baselines.
                double delta = CounterSample.Calculate(previa, actual);
                if (double.IsFinite(delta) && delta > 0) {
                    int i = nombre.LastIndexOf("engtype_", StringComparison.Ordinal);
                    // "engtype_" has 8 characters, so for "…_engtype_3D" the engine key is "3D".
                    string motor = i < 0 ? "otro" : nombre[(i + 8)..];
                    // Instances of one engine type are summed across processes; two 3D instances
                    // at 30 and 25 give 55.
                    motores[motor] = motores.GetValueOrDefault(motor) + delta;
                }
                huboPrevia = true;
            }
            _previas[nombre] = actual;
        }
        // Olvida instancias que se fueron (adaptador, proceso) sin crecer sin
        // fin si el PC deja Vigía abierto semanas.
        foreach (string obsoleta in _previas.Keys.Where(k => !vistas.Contains(k)).ToList()) {
            _previas.Remove(obsoleta);
        }
        if (!huboPrevia) return null;
        // Previous samples existed but no instance showed a positive delta: the GPU is idle, not
        // unknown.
        if (motores.Count == 0) return 0;
        double pico = motores.Values.Max();
        return Math.Clamp(pico, 0, 100);
    }

    // VRAM dedicada vigente del sistema (bytes). 0 si el adaptador no lo da.
    private static double ReadDedicatedMemory() {
        if (!PerformanceCounterCategory.Exists(MemoryCategory)) return 0;
        var categoria = new PerformanceCounterCategory(MemoryCategory);
        var instancias = categoria.ReadCategory()["Dedicated Usage"];
        if (instancias is null) return 0;
        double total = 0;
        foreach (System.Collections.DictionaryEntry entrada in instancias) {
            // Per-process dedicated usage is summed, giving system-wide bytes in use.
            total += ((InstanceData)entrada.Value!).Sample.RawValue;
        }
        return total;
    }

    public void Dispose() {
        _cancel.Cancel();
        try {
            // Waits at most 3 s; the loop can be inside a blocking counter read that ignores the
            // token.
            _loop.Wait(TimeSpan.FromSeconds(3));
        } catch {
            // nada que rematar: el loop acaba cuando termine su espera
        }
        // Disposed after the wait so the loop never observes a disposed token source.
        _cancel.Dispose();
    }
}
