using System.Diagnostics;

namespace Vigia.Agent.Sampling;

/// <summary>
/// Explica por qué un puesto va lento, no solo cuánto está usado.
///
/// <para>La aportación no es un contador más, sino una conclusión con causa a ella.
/// El caso que lo motivó lo pone en sobre el papel: un equipo con el 10 % de la CPU
/// Y el 10 % de la memoria libres que el usuario describe como «injugable». El monitor
/// habitual no puede decir nada porque no hay nada alto, y el propio sondeo de latencia
/// no lo confirma —da ~30 ms limpios— porque el procesador no está parado, está
/// <b>esperando al disco duro a rojo vivo</b>. Eso, y no otra cosa, es lo que tuerce a
/// cualquier app que en algún momento lee o escribe: el protector de pantalla, el
/// ratón, el navegador. Y el mismo síntoma con el reverso del bloqueo sale justo al revés:
/// el procesador «se come el disco» pero arrastra a todos los demás. Saber cuál de los dos
/// palos toca es saber qué arreglar.</para>
///
/// <para><b>De síntoma a causa.</b> Cada contador, por sí solo, no dice nada decisivo; la
/// evidencia está en <i>combinados</i>:</para>
/// <list type="bullet">
///   <item>Mucha espera de disco (ms por lectura) <i>y</i> cola alta: el disco no da
///         abasto. Es la prueba directa de cuello de botella de entrada/salida.</item>
///   <item>Páginas traídas del disco altas: la memoria virtual está trabajando a tope.
///         Es <i>pagefile trashing</i>. Las traídas TRAS un fallo de página se cuentan
///         aparte porque son las que bloquean; las «resueltas» completas son poco
///         fiables, ver <see cref="Sintomas.FallosDuros"/>.</item>
///   <item>Poca memoria libre <i>junto con</i> lo anterior: no falta RAM en abstracto,
///         falta RAM para esto. Distinguirlo evita el clásico «añade memoria», que en
///         un equipo con disco saturado no arregla nada.</item>
///   <item>Carga de CPU alta: suele ser el síntoma <i>secundario</i> del disco anterior
///         (reintentos, paginación). Por eso va detrás, no delante.</item>
///   <item>Rendimiento bajo: la CPU <i>se está frenando</i>. Es la única causa del
///         síntoma «se para» que ningún contador de carga ni de disco explica.</item>
/// </list>
///
/// <para><b>Por qué muestrea él y no lee del mapa.</b> Los contadores del
/// <see cref="PerfSampler"/> están pensados para histórico: cada muestra debe durar al
/// menos medio segundo y los de rendimiento dan lo que gastaron <b>entre dos lecturas</b>.
/// Una decisión que tiene que actualizarse cada pocos segundos no se apoya en eso. Aquí
/// todo se lee <i>instantáneo</i> y se guarda la serie en memoria —efímera, la misma
/// política que el resto del buffer—: detectar «pico sostenido» pide mirar varias muestras
/// recientes, no una sola.</para>
/// </summary>
public sealed class Diagnostico : IDisposable
{
    // Umbrales. En equipos sanos la espera por disco anda por debajo de 5 ms, así que
    // 20 ms ya es entrar en zona de avería. «Sostenido» se calcula sobre ~15 s con
    // muestreo continuo, no sobre una muestra puntual.
    private readonly Queue<(DateTime At, Sintomas S)> _historia = new();
    private readonly object _candado = new();
    private readonly CancellationTokenSource _propio = new();
    private static readonly TimeSpan Ventana = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan Cadencia = TimeSpan.FromSeconds(1.5);
    private const int MinimoMuestras = 5;       // sin esto «pico durante todo el periodo» no existe
    private const double DiscoEsperaAlta = 20;  // ms por operación
    private const double DiscoColaAlta = 2;
    private const double DiscoAhogado = 15;     // % ocioso
    private const double FallosDurosAltos = 150;// páginas/s traídas del disco *tras* un fallo de página
    private const double CpuSaturada = 92;      // % de uso
    private const double RendimientoFrenado = 70; // % de los MHz nominales
    private const double CpuDestacada = 20;     // % de uso de una App para nombrarla
    private Task? _bucle;

    // Los contadores se leen por sondeo, a la cadencia del bucle.
    private PerformanceCounter? _inactivo, _espera, _cola, _fallos, _colaCpu, _rendimiento, _uso;

    // «No disponible» no es un booleano de usar y tirar. Los contadores de rendimiento
    // fallan por dos razones muy distintas: porque este equipo no los tiene (entonces
    // no hay nada que hacer, jamás) y porque se han descargado o el repositorio está a
    // medio regenerar (y entonces se va solo, sin reiniciar nada). Por eso hay un
    // presupuesto de fallos seguidos y un tiempo de espera antes de volver a intentarlo,
    // que crece mientras no llegue una lectura buena.
    private const int FallosParaRendirse = 5;
    private int _fallosSeguidos;
    private TimeSpan _esperaReintento = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan TopeReintento = TimeSpan.FromMinutes(5);
    private DateTime _reintento = DateTime.MinValue;
    private bool Disponible => _fallosSeguidos < FallosParaRendirse;

    /// <summary>Lo último leído y guardado en la serie.</summary>
    public Sintomas Ultimos { get; private set; } = Sintomas.Vacio;

    /// <summary>True cuando ya hay ventana con datos de verdad. Antes el veredicto se
    /// apoya en la <i>apariencia</i> de todo bajo mínimos, que también se da recién
    /// arrancado y antes de tener nada que explicar.</summary>
    public bool Listo { get { lock (_candado) return Recientes().Count >= MinimoMuestras; } }

    /// <summary>Arranca el muestreo en segundo plano de la serie para <see cref="Evaluar"/>.
    /// Todos los umbrales se juzgan sobre esta serie, así que sin arrancar no hay
    /// diagnóstico.</summary>
    public void Arrancar()
    {
        // A second call does nothing, so only one sampling loop is ever started.
        if (_bucle is not null) return;
        _bucle = Task.Run(async () =>
        {
            // Rate counters give 0 on their first NextValue. This unsaved read primes them so the
            // first stored sample carries a real value.
            Muestrear(guardar: false);
            while (!_propio.IsCancellationRequested)
            {
                try { await Task.Delay(Cadencia, _propio.Token); } catch (OperationCanceledException) { break; }
                // Muestrear ya traga las excepciones; esto es por no perder el bucle.
                Muestrear(guardar: true);
            }
        });
    }

    /// <summary>Monta los contadores si aún no están. Puede fallar (no existir, estar
    /// descargados, o el read-only del sistema) y no es un problema: <see cref="Evaluar"/>
    /// dice entonces que no puede diagnosticar, en vez de inventárselo.</summary>
    private void Preparar()
    {
        // All seven are created together or nulled together by Soltar, so checking one is enough.
        if (_inactivo is not null) return;
        try
        {
            // Mono no lanza con una categoría que no tiene: la lee siempre a cero. Es un fallo igual.
            if (!PerformanceCounterCategory.Exists("PhysicalDisk")) throw new InvalidOperationException("Sin contadores de disco.");
            _inactivo = new PerformanceCounter("PhysicalDisk", "% Idle Time", "_Total", readOnly: true);
            _espera = new PerformanceCounter("PhysicalDisk", "Avg. Disk sec/Read", "_Total", readOnly: true);
            _cola = new PerformanceCounter("PhysicalDisk", "Avg. Disk Queue Length", "_Total", readOnly: true);
            _fallos = new PerformanceCounter("Memory", "Pages Input/sec", readOnly: true);
            _colaCpu = new PerformanceCounter("System", "Processor Queue Length", readOnly: true);
            // El procesador que <i>de verdad usa</i> cada núcleo = CPU nominal × ESTE
            // valor. Es el único contador que ve el frenado térmico; lo demás son cargas.
            _rendimiento = new PerformanceCounter("Processor Information", "% Processor Performance", "_Total", readOnly: true);
            _uso = new PerformanceCounter("Processor Information", "% Processor Time", "_Total", readOnly: true);
        }
        catch (Exception)
        {
            AnotarFallo();
            // The partly built counters must be discarded. If _inactivo stayed non-null, the next
            // Preparar would return early and never rebuild.
            Soltar();
        }
    }

    private void Soltar()
    {
        _inactivo?.Dispose(); _espera?.Dispose(); _cola?.Dispose(); _fallos?.Dispose(); _colaCpu?.Dispose(); _rendimiento?.Dispose(); _uso?.Dispose();
        _inactivo = _espera = _cola = _fallos = _colaCpu = _rendimiento = _uso = null;
    }

    private void AnotarFallo()
    {
        // The back-off grows only once five failures in a row are reached. The 15 s start is
        // doubled before first use, so the pauses run 30 s, 60 s, 120 s, 240 s, then stay at the 5
        // min cap.
        if (++_fallosSeguidos < FallosParaRendirse) return;
        // Si tras la espera tampoco vuelven, se espera más la próxima vez: un contador roto
        // de forma definitiva no debe convertirse en un reintento cada pocos segundos.
        _esperaReintento = TimeSpan.FromTicks(Math.Min(_esperaReintento.Ticks * 2, TopeReintento.Ticks));
        _reintento = DateTime.UtcNow + _esperaReintento;
    }

    /// <summary>Blindada, porque su único trabajo es alimentar a <see cref="Evaluar"/>
    /// y una excepción aquí se llevaría el bucle entero por delante.</summary>
    private Sintomas Muestrear(bool guardar)
    {
        if (!Disponible)
        {
            // While waiting out the back-off, nothing is read and readers see Sintomas.Vacio, not
            // a stale sample.
            if (DateTime.UtcNow < _reintento) return Ultimos = Sintomas.Vacio;
            // Segundo intento: a lo mejor el fallo fue pasajero y merece la pena volver a
            // mirar de verdad.
            _fallosSeguidos = 0;
            // The failure count is reset and the counters released so Preparar rebuilds all seven
            // from scratch. Otherwise it would keep reusing ones that already failed.
            Soltar();
        }
        Preparar();
        if (!Disponible || _inactivo is null) return Ultimos = Sintomas.Vacio;
        try
        {
            var s = new Sintomas(
                Math.Clamp(_inactivo.NextValue(), 0, 100),
                _espera!.NextValue() * 1000,
                _cola!.NextValue(),
                _fallos!.NextValue(),
                _colaCpu!.NextValue(),
                Math.Clamp(_uso!.NextValue(), 0, 100),
                _rendimiento!.NextValue()
            );
            if (guardar)
            {
                lock (_candado)
                {
                    _historia.Enqueue((DateTime.UtcNow, s));
                    while (_historia.Count > 0 && DateTime.UtcNow - _historia.Peek().At > Ventana) _historia.Dequeue();
                }
                // Ultimos is published only for stored samples, so the priming read never shows up
                // as "last".
                Ultimos = s;
            }
            _fallosSeguidos = 0;
            return s;
        }
        catch (Exception)
        {
            AnotarFallo();
            // Under the failure budget the previous reading stays visible. Once it is exhausted,
            // Vacio is published so stale numbers are not shown as current.
            return Disponible ? Ultimos : Ultimos = Sintomas.Vacio;
        }
    }

    private List<Sintomas> Recientes()
    {
        var corte = DateTime.UtcNow - Ventana;
        // The queue is trimmed only on enqueue, so if sampling stops, old entries linger. This
        // second cut by time keeps them out. Callers must hold _candado.
        return _historia.Where(h => h.At >= corte).Select(h => h.S).ToList();
    }

    /// <summary>True si la condición se cumple en más de la mitad de las muestras recientes.
    /// «Sostenido» en vez de «ahora»: un pico de un segundo es lo normal y decir «la CPU
    /// va saturada» en cada arranque sería una alarma sin valor.</summary>
    private bool Sostenido(Func<Sintomas, bool> condicion)
    {
        lock (_candado)
        {
            var recientes = Recientes();
            if (recientes.Count < MinimoMuestras) return false;
            // This needs a strict majority: 6 of 10 samples, 3 of 5. A tie counts as not
            // sustained.
            return recientes.Count(condicion) > recientes.Count / 2;
        }
    }

    /// <summary>
    /// Da la conclusión del puesto. El orden de prioridad es deliberado: el <b>disco</b>
    /// va antes que la <b>CPU</b> porque en un equipo saturado casi siempre el disco es
    /// la <i>causa</i> y la carga de CPU es el <i>efecto</i> —el procesador está a tope
    /// esperando al disco, no trabajando—. La CPU solo se acusa a sí misma cuando el
    /// disco, la memoria y el rendimiento están tranquilos.
    /// </summary>
    public Veredicto Evaluar(Snapshot s, Settings ajustes)
    {
        if (!Disponible)
            return new Veredicto(Culpa.Ninguna, "No se puede diagnosticar",
                "Los contadores de rendimiento han fallado varias veces seguidas, así que no se puede decir por qué va lento. Se sigue reintentando por si era algo pasajero; si no vuelven, suele arreglarse reconstruyéndolos con «lodctr /R» desde una consola de administrador.",
                null,
                "contadores de rendimiento no disponibles",
                null);
        // The verdict is decided on the window, but the figures quoted are this single last
        // sample. Before any stored read it is Sintomas.Vacio.
        var instante = Ultimos; // condiciones de un instante: no necesitan llenar la ventana

        // Disk goes first because a busy CPU is usually waiting on it. Either slow queued reads or
        // an almost never idle disk is enough.
        if (Sostenido(x => x.DiscoEsperaMs > DiscoEsperaAlta && x.DiscoCola > DiscoColaAlta)
            || Sostenido(x => x.DiscoInactivoPct < DiscoAhogado))
        {
            var culpable = s.Procesos.OrderByDescending(p => p.DiscoMbs).FirstOrDefault();
            // Processes under 0.5 MB/s are not named, so an idle process is never blamed just for
            // being first.
            var contexto = culpable is { DiscoMbs: > 0.5 } ? $"{culpable.App} ({culpable.DiscoMbs:0.0} MB/s)" : null;
            return new Veredicto(Culpa.Disco, "El disco no da abasto",
                "El disco está ocupado casi todo el tiempo, así que cualquier cosa que necesite leer o escribir se queda esperando. Es la causa más frecuente de que un equipo con CPU y memoria de sobra se sienta lentísimo.",
                contexto,
                $"disco inactivo solo el {instante.DiscoInactivoPct:0} % del tiempo · " +
                $"espera {instante.DiscoEsperaMs:0} ms por lectura · cola {instante.DiscoCola:0.0}",
                contexto is not null
                    ? $"Mira qué está haciendo {culpable!.App}. Si es una copia, un antivirus o una actualización, lo normal es esperar a que acabe."
                    : "Ordena la tabla de procesos por disco para ver quién lo tiene ocupado.");
        }

        // Sustained paging alone is not enough. Less than 2 GB must also be free, to tell paging
        // from memory pressure apart from ordinary file reads.
        if (Sostenido(x => x.FallosDuros > FallosDurosAltos) && s.Memoria.DisponibleGb < 2)
        {
            var culpable = s.Procesos.OrderByDescending(p => p.MemoriaMb).FirstOrDefault();
            return new Veredicto(Culpa.Memoria, "Falta memoria y el equipo está paginando",
                "No es que la memoria esté llena —Windows la usa toda a propósito— sino que ya no cabe lo que hace falta y hay que ir a buscarlo al disco constantemente. Eso es cientos de veces más lento que la RAM, y se nota en todo a la vez.",
                culpable is not null ? $"{culpable.App} ({culpable.MemoriaMb / 1024.0:0.0} GB)" : null,
                $"{instante.FallosDuros:0} páginas/s traídas del disco · quedan {s.Memoria.DisponibleGb:0.0} GB " +
                $"de {s.Memoria.TotalGb:0.0} GB",
                culpable is not null
                    ? $"Cierra lo que no estés usando; {culpable.App} es lo que más ocupa ahora mismo."
                    : "Cierra programas que no estés usando.");
        }

        if (Sostenido(x => x.RendimientoCpuPct < RendimientoFrenado))
        {
            // The hottest temperature sensor is quoted. With no such sensor the advice points to
            // the power plan.
            var pico = s.Termico.Where(t => t.Tipo == SensorType.Temperature).OrderByDescending(t => t.Valor).FirstOrDefault();
            return new Veredicto(Culpa.Termico, "El procesador está corriendo frenado",
                "La CPU va muy por debajo de su velocidad nominal. Casi siempre es temperatura: cuando el procesador se acerca a su límite, se frena solo para no dañarse. También puede ser un plan de energía de ahorro o, en un portátil, estar sin enchufar.",
                null,
                $"rindiendo al {instante.RendimientoCpuPct:0} % de lo nominal" +
                (pico?.Valor is double t ? $" · {pico.Etiqueta} a {t:0} °C" : ""),
                pico is not null
                    ? "Si la temperatura está alta, toca limpiar ventiladores o revisar la pasta térmica."
                    : "Comprueba el plan de energía en Windows: puede estar en «Ahorro de energía».");
        }

        if (Sostenido(x => x.CpuPct >= CpuSaturada))
        {
            // Processes are summed by App, so a program split into many processes is weighed as
            // one.
            var top = s.Procesos.GroupBy(p => p.App).Select(g => (App: g.Key, Cpu: g.Sum(p => p.CpuPct), N: g.Count()))
                .OrderByDescending(x => x.Cpu).FirstOrDefault();
            // Processes at 2 % or more count as working. These explain saturation when no single
            // App stands out.
            var muchos = s.Procesos.Count(p => p.CpuPct >= 2);
            var contexto = top.Cpu >= CpuDestacada
                ? $"{top.App} ({top.Cpu:0} %" + (top.N > 1 ? $" repartido en {top.N} procesos)" : ")")
                : muchos > 1 ? $"nadie en concreto: {muchos} procesos trabajando a la vez" : null;
            return new Veredicto(Culpa.Cpu, "La CPU lleva rato al tope",
                "El procesador está prácticamente saturado de forma sostenida, así que lo demás compite por lo que sobra y la interfaz responde a tirones. Ojo: si estás compilando, renderizando o exportando algo, esto es exactamente lo que tiene que pasar y no hay nada que arreglar.",
                contexto,
                $"{instante.CpuPct:0} % de uso sostenido sobre {s.Maquina.NucleosLogicos} núcleos",
                top.Cpu >= CpuDestacada ? $"Si {top.App} no debería estar trabajando ahora, la tabla de procesos permite finalizarlo." : "Ordena la tabla de procesos por CPU para ver el reparto.");
        }

        return new Veredicto(Culpa.Ninguna, "Nada indica que el equipo vaya lento",
            "Los cuatro cuellos de botella habituales están despejados. Si aun así notas algo pesado, suele estar en la conexión más que en el equipo: mira la sección Red.",
            null,
            $"disco inactivo el {instante.DiscoInactivoPct:0} % · espera {instante.DiscoEsperaMs:0.0} ms · " +
            $"cola de disco {instante.DiscoCola:0.0} · {instante.FallosDuros:0} páginas/s del disco · " +
            $"CPU al {instante.CpuPct:0} % · rindiendo al {instante.RendimientoCpuPct:0} % de lo nominal",
            null);
    }

    public void Dispose()
    {
        // Cancelling first ends the Delay and the loop. The bounded wait keeps the loop from
        // reading while the counters are released. If it does not finish in 2 s, disposal
        // continues anyway.
        _propio.Cancel();
        // Wait reports a failed or cancelled task as an exception, which is swallowed here so
        // Dispose always completes.
        try { _bucle?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _propio.Dispose();
        Soltar();
    }
}
