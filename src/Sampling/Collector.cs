/*
 * Runs a background loop that builds a system snapshot each cycle, stores it as the latest, and
 * hands it to each subscriber of Sampled, so one failing subscriber does not stop the rest. Each
 * cycle reads CPU, memory, disks, network, thermal sensors and GPU, appends to fixed-length live
 * queues and to the history store, then derives alerts, remote connections and a slowdown
 * diagnosis. Process and port reads happen only on heavy cycles; light cycles reuse the previous
 * reads. Tunnels, devices, the usage profile, service and startup lists, network quality and
 * Docker refresh on their own timers in fire-and-forget work, several of them behind Interlocked
 * flags that allow one run at a time. Start begins sampling, and Dispose cancels the loop and
 * waits up to three seconds for it.
 */
using System.Diagnostics;
using Vigia.Agent.Native;
using Vigia.Agent.Seguridad;
using Vigia.Agent.Storage;

namespace Vigia.Agent.Sampling;

/// <summary>
/// Muestrea el equipo en un bucle propio y publica cada <see cref="Snapshot"/> por el evento
/// <see cref="Sampled"/>. Cada ciclo anota además un punto en el historial.
///
/// Cadencias: el ciclo corre cada <see cref="Settings.IntervaloMs"/>, sin pasar de 2 s. Procesos
/// y puertos sólo se leen en el ciclo pesado (cada <c>IntervaloMs</c>); entre uno y otro se reusa
/// la lectura previa. Túneles, dispositivos, perfil, listas, calidad de red y Docker se refrescan
/// con cadencia propia en segundo plano.
/// </summary>
public sealed class Collector : IDisposable
{
    public DockerSampler Docker { get; } = new();
    public RedSampler Red { get; } = new();
    public ProyectoSampler Proyectos { get; } = new();
    private readonly CpuSampler _cpu = new();
    private readonly ProcessSampler _procesos = new();
    private readonly PortSampler _puertos = new();
    private readonly DiskSampler _discos = new();
    private readonly NetworkSampler _red = new();
    private readonly GpuSampler _gpu = new();
    private readonly ThermalSampler _termico = new();
    private readonly ServiceSampler _servicios = new();
    private readonly StartupSampler _inicio = new();
    private readonly AlertEngine _alertas = new();
    private readonly Diagnostico _diagnostico = new();
    private readonly AdaptadorSampler _adaptadores = new();
    private readonly EquipoSampler _equipo = new();
    /// <summary>
    /// Assigned in the constructor because its delegate reads _gpu.Current.Uso.
    /// </summary>
    private readonly PicoSampler _picos;

    /// <summary>Últimos 60 valores de las gráficas en vivo.</summary>
    private const int LiveWindow = 60;
    /// <summary>
    /// Upper bound on a cycle: the loop waits min(IntervaloMs, 2000) ms, so with IntervaloMs 5000 a
    /// snapshot is published every 2 s while processes and ports are reread every 5 s.
    /// </summary>
    private const int CadenciaVivaMs = 2000;
    /// <summary>
    /// Push trims each queue to LiveWindow values, so the live graphs always show the newest 60
    /// points at most.
    /// </summary>
    private readonly Queue<double> _histCpu = new(LiveWindow);
    private readonly Queue<double> _histRam = new(LiveWindow);
    private readonly Queue<double> _histDown = new(LiveWindow);
    private readonly Queue<double> _histUp = new(LiveWindow);
    private readonly Queue<double> _histGpu = new(LiveWindow);
    private readonly Queue<double> _histCpuPico = new(LiveWindow);
    private readonly Queue<double> _histGpuPico = new(LiveWindow);
    /// <summary>
    /// Guards _latest between the loop writing it and callers of Latest.
    /// </summary>
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cancel = new();
    private readonly Stopwatch _uptime = Stopwatch.StartNew();
    /// <summary>
    /// MinValue makes the first cycle's PruneIfDue check due at once.
    /// </summary>
    private DateTime _lastPrune = DateTime.MinValue;
    private Task? _loop;
    private Snapshot? _latest;
    /// <summary>
    /// Stays false until the first due inventory check, which only arms the five-minute timer, so
    /// the first comparison runs about five minutes after sampling starts.
    /// </summary>
    private bool _arranquePasado;
    /// <summary>
    /// Each of these ints is a 0/1 flag set with Interlocked.Exchange; a caller that finds it
    /// already 1 skips its run.
    /// </summary>
    private int _contrastando;
    private int _podando;
    private int _refrescandoListas;
    private int _perfilando;
    private int _leyendoTuneles;
    private int _leyendoEquipo;
    /// <summary>
    /// Every MinValue schedule field below means the matching refresh is due on the first loop
    /// pass.
    /// </summary>
    private DateTime _proximoInventario = DateTime.MinValue;
    private static readonly TimeSpan CadenciaTuneles = TimeSpan.FromSeconds(30);
    private IReadOnlyList<Tunel> _tunelesCache = [];
    private DateTime _proximosTuneles = DateTime.MinValue;
    private static readonly TimeSpan CadenciaEquipo = TimeSpan.FromMinutes(30);
    private EquipoConectado _equipoCache = EquipoConectado.Vacio;
    private DateTime _proximoEquipo = DateTime.MinValue;
    private static readonly TimeSpan CadenciaPerfil = TimeSpan.FromMinutes(10);
    private PerfilEquipo _perfil = PerfilEquipo.Vacio;
    private DateTime _proximoPerfil = DateTime.MinValue;
    private readonly object _listas = new();
    private IReadOnlyList<ServiceSample> _serviciosCache = [];
    private IReadOnlyList<StartupSample> _inicioCache = [];
    private DateTime _proximasListas = DateTime.MinValue;
    private DateTime _proximaCalidad = DateTime.MinValue;
    private DateTime _proximoDocker = DateTime.MinValue;
    /// <summary>
    /// MinValue makes the first cycle heavy, so processes and ports are read right away.
    /// </summary>
    private DateTime _proximoPesado = DateTime.MinValue;
    /// <summary>
    /// Last heavy-cycle reads, handed out unchanged on light cycles.
    /// </summary>
    private IReadOnlyList<ProcessSample> _procesosPrevios = [];
    private IReadOnlyList<PortSample> _puertosPrevios = [];

    /// <summary>
    /// Example: "C:\Windows\system32" gives root "C:\" and then "C:" after trimming; an empty
    /// directory passes null, and a null root falls back to "C:".
    /// </summary>
    internal static readonly string SystemDriveLetter =
        // Mono deja SystemDirectory vacío, y GetPathRoot("") lanza en .NET Framework.
        Path.GetPathRoot(Environment.SystemDirectory is { Length: > 0 } dir ? dir : null)?.TrimEnd('\\') ?? "C:";

    public Collector(Settings settings, HistoryStore history)
    {
        Settings = settings;
        History = history;
        Machine = StaticInfo.Read();
        _gpu.MemoriaTotalGb = StaticInfo.ReadGpuMemoryGb();
        _picos = new PicoSampler(() => _gpu.Current.Uso);
        Notificador = new Avisos.Notificador(settings, Machine);
        Sampled += Notificador.AlMuestrear;
        // Filled synchronously so Services has data before the first background refresh; the
        // startup list stays empty until RefrescarListas runs.
        _serviciosCache = _servicios.Sample();
    }

    public Diagnostico Diagnostico => _diagnostico;

    public MachineInfo Machine { get; }
    public Settings Settings { get; }
    public HistoryStore History { get; }
    public Inventario? Inventario { get; set; }
    public AuditorSeguridad? Seguridad { get; set; }
    public Avisos.Notificador Notificador { get; }

    /// <summary>Túneles detectados en el host. Los refresca una tarea aparte mientras el loop sigue.</summary>
    public IReadOnlyList<Tunel> Tuneles => Volatile.Read(ref _tunelesCache);

    /// <summary>Dispositivos conectados. Los refresca una tarea aparte cada 30 minutos.</summary>
    public EquipoConectado Equipo => Volatile.Read(ref _equipoCache);

    /// <summary>Perfil de uso aprendido del historial; se recalcula cada 10 minutos.</summary>
    public PerfilEquipo Perfil => Volatile.Read(ref _perfil);

    public event Action<Snapshot>? Sampled;

    /// <summary>Última muestra publicada, o null antes del primer ciclo.</summary>
    public Snapshot? Latest { get { lock (_gate) return _latest; } }

    /// <summary>
    /// Servicios y programas de inicio vigentes; se refrescan cada 30 segundos en segundo plano.
    /// </summary>
    public IReadOnlyList<ServiceSample> Services { get { lock (_listas) return _serviciosCache; } }
    public IReadOnlyList<StartupSample> StartupPrograms { get { lock (_listas) return _inicioCache; } }

    /// <summary>
    /// Builds one snapshot; pesado selects whether processes and ports are read fresh or reused.
    /// </summary>
    private Snapshot Take(bool pesado = true)
    {
        var ts = DateTimeOffset.Now;
        var cpu = _cpu.Sample();
        var mem = MemorySampler.Sample();
        // Procesos y puertos sólo se leen en el ciclo pesado; entre uno y otro se reusa la lectura previa.
        IReadOnlyList<ProcessSample> procesos;
        IReadOnlyList<PortSample> puertos;
        // Also reads when the previous list is empty, which covers the first cycle even if pesado
        // were false.
        if (pesado || _procesosPrevios.Count == 0)
        {
            procesos = _procesos.Sample();
            // A duplicate Pid makes ToDictionary throw; the loop's catch then drops this cycle and
            // keeps the previous snapshot.
            var porPid = procesos.ToDictionary(p => p.Pid);
            puertos = _puertos.Sample(porPid);
            _procesosPrevios = procesos;
            _puertosPrevios = puertos;
        }
        else
        {
            procesos = _procesosPrevios;
            puertos = _puertosPrevios;
        }

        var discos = _discos.Sample();
        var net = _red.Sample();
        var termico = _termico.Sample(Settings.UmbralTemp);
        // GPU usage is not sampled here; this takes the sampler's current value.
        var gpu = _gpu.Current;
        var (picoCpu, picoGpu) = _picos.Tomar();
        Push(_histCpu, cpu.Uso);
        Push(_histRam, mem.UsoPct);
        Push(_histDown, net.BajadaMbs);
        Push(_histUp, net.SubidaMbs);
        // The peak series never drops below the cycle value: CPU 40 with a peak of 85 pushes 85,
        // and a null peak pushes 40.
        Push(_histCpuPico, Math.Max(cpu.Uso, picoCpu ?? cpu.Uso));
        // GPU queues grow only when usage is known, so they can be shorter than the CPU and RAM
        // queues.
        if (gpu.Uso is double gpuUso)
        {
            Push(_histGpu, gpuUso);
            Push(_histGpuPico, Math.Max(gpuUso, picoGpu ?? gpuUso));
        }
        // Picks the disk on the system drive letter, else the first disk; with no disks system is
        // null and diskPct below is 0.
        var system = discos.FirstOrDefault(d => d.Letra.StartsWith(SystemDriveLetter, StringComparison.OrdinalIgnoreCase))
                     ?? discos.FirstOrDefault();
        // Example: 120 GB used of 480 GB gives 25; a zero TotalGb gives 0 instead of dividing by
        // zero.
        var diskPct = system is { TotalGb: > 0 } s ? s.UsadoGb / s.TotalGb * 100 : 0;
        // Network is stored as one value, download plus upload.
        History.Add(ts, cpu.Uso, mem.UsoPct, net.BajadaMbs + net.SubidaMbs, diskPct);

        var inventario = Inventario;
        if (inventario is not null && DateTime.UtcNow >= _proximoInventario)
        {
            // The next time is set before the flag check, so a skip still waits a full five
            // minutes.
            _proximoInventario = DateTime.UtcNow.AddMinutes(5);
            // Receives this cycle's port list, which on a light cycle is the reused one.
            if (_arranquePasado) ContrastarEnSegundoPlano(inventario, puertos, ts);
            _arranquePasado = true;
        }
        PruneIfDue();

        var alertas = _alertas.Evaluate(cpu, mem, discos, termico, puertos, Settings, Docker, Perfil);
        // Keeps established connections with a remote destination that is not the "—" placeholder
        // and not loopback, one per (Pid, destination), capped at 30.
        var conexiones = puertos
            .Where(p => p.Estado == "Establecida" && p.DestinoRemoto != "—" && !EsLocal(p.DestinoRemoto))
            .Select(p => new ConnectionSample(p.App, p.Pid, p.DestinoRemoto, p.Estado))
            .DistinctBy(c => (c.Pid, c.Destino))
            .Take(30)
            .ToList();
        // ToArray copies each queue, so later Push calls do not change a published snapshot.
        var history = new LiveHistory(
            _histCpu.ToArray(), _histRam.ToArray(), _histDown.ToArray(), _histUp.ToArray(), _histGpu.ToArray(),
            _histCpuPico.ToArray(), _histGpuPico.ToArray());

        // Lentitud starts null because the diagnosis needs the finished snapshot; the with
        // expression then fills it in.
        var snapshot = new Snapshot(
            ts, Machine, cpu, mem, gpu, termico, procesos, puertos, discos, net,
            conexiones, RemotoSampler.Leer(puertos, procesos), alertas,
            history, FormatUptime(), BuildWarnings(termico), null);
        return snapshot with { Lentitud = _diagnostico.Evaluar(snapshot, Settings) };
    }

    /// <summary>
    /// Only IPv4 127.x and bracketed IPv6 ::1 count as local; other loopback forms pass as remote.
    /// </summary>
    private static bool EsLocal(string destino) =>
        destino.StartsWith("127.", StringComparison.Ordinal) || destino.StartsWith("[::1]", StringComparison.Ordinal);

    private static void Push(Queue<double> q, double value)
    {
        // Example: the 61st value makes Count 61, so the oldest one is dequeued.
        q.Enqueue(value);
        while (q.Count > LiveWindow) q.Dequeue();
    }

    private void ContrastarEnSegundoPlano(Inventario inventario, IReadOnlyList<PortSample> puertos,
        DateTimeOffset marca)
    {
        // Exchange returns the old value; 1 means a comparison is still running, so this call does
        // nothing.
        if (Interlocked.Exchange(ref _contrastando, 1) == 1) return;
        _ = Task.Run(() =>
        {
            // Services and StartupPrograms take the _listas lock, so the comparison sees a matched
            // pair of lists.
            try { inventario.Contrastar(puertos, Services, StartupPrograms, marca); }
            catch (Exception) { }
            finally { Interlocked.Exchange(ref _contrastando, 0); }
        });
    }

    private void PruneIfDue()
    {
        // Checked once an hour; _lastPrune moves before the flag test, so a prune skipped because
        // one is running waits another hour.
        if (DateTime.UtcNow - _lastPrune < TimeSpan.FromHours(1)) return;
        _lastPrune = DateTime.UtcNow;
        if (Interlocked.Exchange(ref _podando, 1) == 1) return;
        // Failures are swallowed and the flag is cleared in finally, so a failing prune is retried
        // at the next hourly check.
        _ = Task.Run(() =>
        {
            try
            {
                History.Prune(Settings.RetencionDias);
                Inventario?.Podar(Settings.RetencionDias);
            }
            catch (Exception) { }
            finally { Interlocked.Exchange(ref _podando, 0); }
        });
    }

    private static string FormatUptime()
    {
        // Uses Environment.TickCount64, the time since the system started, not this agent's
        // uptime; 93,784,000 ms gives "1 d 2 h 3 min".
        var span = TimeSpan.FromMilliseconds(Environment.TickCount64);
        if (span.TotalDays >= 1) return $"{(int)span.TotalDays} d {span.Hours} h {span.Minutes} min";
        if (span.TotalHours >= 1) return $"{(int)span.TotalHours} h {span.Minutes} min";
        return $"{span.Minutes} min";
    }

    private List<Aviso> BuildWarnings(IReadOnlyList<SensorSample> termico)
    {
        var warnings = new List<Aviso>();
        // Each warning's second argument is "elevar" where elevation is involved and null
        // otherwise.
        if (!_gpu.Soportado)
        {
            warnings.Add(new Aviso("Uso de GPU: este equipo no publica contadores de GPU (requiere controlador WDDM 2.0 o superior).", null));
        }
        if (!_discos.ContadoresDisponibles)
        {
            warnings.Add(new Aviso("Actividad de disco: los contadores de rendimiento no responden, así que la columna de MB/s marca cero. Se sigue reintentando.", null));
        }
        // An empty sensor list also passes All, and then the default note is shown.
        if (termico.All(t => t.Valor is null))
        {
            warnings.Add(new Aviso(
                "Temperatura: sin lectura. " + (termico.FirstOrDefault()?.Nota ?? "Este equipo no expone sensores térmicos."),
                Machine.Elevado ? null : "elevar"));
        }
        if (!Machine.Elevado)
        {
            warnings.Add(new Aviso("Permisos: Vigía corre como usuario estándar, así que no puede crear reglas de firewall ni finalizar procesos protegidos.", "elevar"));
        }
        return warnings;
    }

    public void Start()
    {
        // The diagnosis is started before the loop task so that the first snapshot's Evaluar call
        // has it running.
        _diagnostico.Arrancar();
        // ??= keeps a second Start call from launching another loop.
        _loop ??= Task.Run(() => LoopAsync(_cancel.Token));
    }

    private async Task LoopAsync(CancellationToken token)
    {
        try
        {
            // Priming reads seed the CPU, network and process counters so the first real cycle has
            // a baseline to subtract from; the 250 ms pause gives the deltas time to build.
            _cpu.Sample();
            _red.Sample();
            _procesos.Sample();
            await Task.Delay(250, token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception) { }

        while (!token.IsCancellationRequested)
        {
            var inicio = DateTime.UtcNow;
            // Each next-run time is set before its work starts, so a slow refresh is not
            // relaunched every cycle; the work itself is not awaited.
            if (DateTime.UtcNow >= _proximaCalidad)
            {
                _proximaCalidad = DateTime.UtcNow.AddMinutes(1);
                _ = Red.MedirCalidadAsync(RedSampler.DestinosSugeridos(), 5, token);
            }
            if (DateTime.UtcNow >= _proximoDocker)
            {
                _proximoDocker = DateTime.UtcNow.AddSeconds(15);
                _ = Docker.RefrescarAsync(token);
            }
            if (DateTime.UtcNow >= _proximosTuneles)
            {
                _proximosTuneles = DateTime.UtcNow + CadenciaTuneles;
                _ = Task.Run(RefrescarTuneles, token);
            }
            if (DateTime.UtcNow >= _proximoEquipo)
            {
                _proximoEquipo = DateTime.UtcNow + CadenciaEquipo;
                _ = Task.Run(RefrescarEquipo, token);
            }
            if (DateTime.UtcNow >= _proximoPerfil)
            {
                _proximoPerfil = DateTime.UtcNow + CadenciaPerfil;
                // Called inline, but RefrescarPerfil queues its own task, so the loop does not
                // block.
                RefrescarPerfil();
            }
            if (DateTime.UtcNow >= _proximasListas)
            {
                _proximasListas = DateTime.UtcNow.AddSeconds(30);
                _ = Task.Run(RefrescarListas, token);
            }
            // Heavy cycles follow IntervaloMs; light cycles in between only refresh the live
            // values.
            var pesado = DateTime.UtcNow >= _proximoPesado;
            if (pesado) _proximoPesado = DateTime.UtcNow.AddMilliseconds(Settings.IntervaloMs);
            try
            {
                var snapshot = Take(pesado);
                lock (_gate) _latest = snapshot;
                Publicar(snapshot);
            }
            catch (Exception) { }
            var elapsed = DateTime.UtcNow - inicio;
            // Example: IntervaloMs 1000 and a 300 ms cycle wait 700 ms; a 950 ms cycle would leave
            // 50 and is raised to the 100 ms floor.
            var wait = TimeSpan.FromMilliseconds(Math.Min(Settings.IntervaloMs, CadenciaVivaMs)) - elapsed;
            if (wait < TimeSpan.FromMilliseconds(100)) wait = TimeSpan.FromMilliseconds(100);
            try { await Task.Delay(wait, token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Avisa a quien mira con <see cref="Sampled"/>; cada consumidor es independiente y un
    /// fallo suyo no corta los demás.
    /// </summary>
    private void Publicar(Snapshot snapshot)
    {
        // GetInvocationList copies the current subscribers, so each one can be called inside its
        // own try.
        var invocaciones = Sampled?.GetInvocationList();
        if (invocaciones is null) return;
        foreach (var invocacion in invocaciones)
        {
            try { ((Action<Snapshot>)invocacion)(snapshot); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Refresca las listas de servicios y programas de inicio en segundo plano, vigente la
    /// bandera anti-reentrada.
    /// </summary>
    private void RefrescarListas()
    {
        // Runs from Task.Run in the loop; a call made while a refresh is in progress returns at
        // once.
        if (Interlocked.Exchange(ref _refrescandoListas, 1) == 1) return;
        try
        {
            var servicios = _servicios.Sample();
            // Before the first snapshot the startup sampler gets an empty process list.
            var inicio = _inicio.Sample(Latest?.Procesos ?? []);
            // Both lists are replaced together under one lock, so readers never see a new service
            // list paired with an old startup list.
            lock (_listas)
            {
                _serviciosCache = servicios;
                _inicioCache = inicio;
            }
        }
        catch (Exception) { }
        finally { Interlocked.Exchange(ref _refrescandoListas, 0); }
    }

    /// <summary>Refresca la caché de túneles; vigente la bandera anti-reentrada.</summary>
    private void RefrescarTuneles()
    {
        if (Interlocked.Exchange(ref _leyendoTuneles, 1) == 1) return;
        try
        {
            var v = _adaptadores.Sample();
            // A null read keeps the previous tunnel list instead of clearing it.
            if (v is not null) Volatile.Write(ref _tunelesCache, v);
        }
        catch (Exception) { }
        finally { Interlocked.Exchange(ref _leyendoTuneles, 0); }
    }

    /// <summary>Refresca la lista de dispositivos conectados; vigente la bandera anti-reentrada.</summary>
    private void RefrescarEquipo()
    {
        if (Interlocked.Exchange(ref _leyendoEquipo, 1) == 1) return;
        // On failure the previous device list stays in place.
        try { Volatile.Write(ref _equipoCache, _equipo.Sample()); }
        catch (Exception) { }
        finally { Interlocked.Exchange(ref _leyendoEquipo, 0); }
    }

    /// <summary>
    /// Recalcula en segundo plano el perfil aprendido de los últimos 14 días; vigente la bandera
    /// anti-reentrada.
    /// </summary>
    private void RefrescarPerfil()
    {
        // The flag is set on the calling thread and cleared inside the task once the profile is
        // built.
        if (Interlocked.Exchange(ref _perfilando, 1) == 1) return;
        _ = Task.Run(() =>
        {
            try
            {
                // Each metric is profiled over the last 14 days of history, and the result is
                // published in a single write.
                var perfil = new PerfilEquipo(
                    History.Perfil(Metrica.Cpu, 14),
                    History.Perfil(Metrica.Memoria, 14),
                    History.Perfil(Metrica.Disco, 14),
                    History.Perfil(Metrica.Red, 14),
                    DateTimeOffset.Now);
                Volatile.Write(ref _perfil, perfil);
            }
            catch (Exception) { }
            finally { Interlocked.Exchange(ref _perfilando, 0); }
        });
    }

    public void Dispose()
    {
        // Cancels first so the loop's delays end, then waits up to 3 s; any exception from the
        // wait is ignored before the token source and the samplers are disposed.
        _cancel.Cancel();
        try { _loop?.Wait(TimeSpan.FromSeconds(3)); } catch { }
        _cancel.Dispose();
        Notificador.Dispose();
        _picos.Dispose();
        _gpu.Dispose();
        _diagnostico.Dispose();
        Docker.Dispose();
        Red.Dispose();
        _discos.Dispose();
    }
}
