using Vigia.Agent.Storage;

namespace Vigia.Agent.Sampling;

/// <summary>
/// Decides what is alerting right now from the current samples and the user's thresholds.
/// Remembers when each condition started and the recent samples, so a momentary spike
/// doesn't trigger an alert.
/// </summary>
public sealed class AlertEngine
{
    /// <summary>
    /// CPU has to stay above the threshold for this long before alerting.
    /// </summary>
    private static readonly TimeSpan CpuSostenida = TimeSpan.FromMinutes(2);

    /// <summary>Ventana en la que se mide el desvío respecto del perfil.</summary>
    private static readonly TimeSpan VentanaDesviacion = TimeSpan.FromMinutes(3);

    /// <summary>Muestras seguidas por debajo del umbral que cortan la racha de CPU alta.</summary>
    private const int MuestrasParaCortar = 5;

    /// <summary>Puertos que Windows ocupa él solo. No avisar de ninguno cuesta poco.</summary>
    private static readonly Dictionary<int, string[]> DeFabrica = new()
    {
        [135] = ["svchost.exe"],
        [137] = ["System"],
        [138] = ["System"],
        [139] = ["System"],
        [445] = ["System"],
        [1900] = ["svchost.exe"],
        [3702] = ["svchost.exe"],
        [5353] = ["svchost.exe"],
        [5355] = ["svchost.exe"],
    };

    /// <summary>Cuándo empezó cada condición. Al recuperarse se olvida.</summary>
    private readonly Dictionary<string, DateTimeOffset> _desde = [];

    /// <summary>
    /// Ventanas de persistencia del desvío respecto del perfil. Son por clave ("cpu",
    /// "ram"): mientras la desviación cumpla estarán vivas, y la primera vez que no
    /// cumple arrancan de cero.
    /// </summary>
    private readonly Dictionary<string, Racha> _rachas = [];

    /// <summary>Desde cuándo la CPU está por encima del umbral.</summary>
    private DateTimeOffset? _cpuAltaDesde;

    /// <summary>Muestras seguidas por debajo del umbral mientras dura la racha de CPU alta.</summary>
    private int _cpuBajas;

    /// <summary>
    /// Cada vez que analiza, devuelve todo lo que está avisando ahora mismo.
    /// Las alertas que ya no cumplen desaparecen solas.
    /// </summary>
    /// <param name="perfil">
    /// Base de referencia. Solo añade avisos cuando una métrica se desvía
    /// de lo habitual a esta hora; los umbrales de arriba mandan siempre.
    /// </param>
    public IReadOnlyList<AlertSample> Evaluate(CpuSample cpu, MemorySample memoria,
        IReadOnlyList<DiskSample> discos, IReadOnlyList<SensorSample> termico,
        IReadOnlyList<PortSample> puertos, Settings settings, DockerSampler? docker = null,
        PerfilEquipo? perfil = null)
    {
        var ahora = DateTimeOffset.Now;
        var activas = new List<AlertSample>();
        var vistas = new HashSet<string>();

        var hora = ahora.Hour;
        var pCpu = perfil?.Fiable(Metrica.Cpu, hora);
        var pMem = perfil?.Fiable(Metrica.Memoria, hora);
        var pDisco = perfil?.Fiable(Metrica.Disco, hora);

        void Alertar(string id, string severidad, string titulo, string detalle, string categoria,
            string huella = "", bool silenciable = false)
        {
            // Un aviso marcado como esperado calla mientras lo mantenga el mismo proceso o
            // contenedor. Si ahora lo mantiene otro, vuelve como Crítica y dice quién era antes.
            if (huella.Length > 0)
            {
                var excepcion = settings.ExcepcionDe(id);
                if (excepcion is not null)
                {
                    // A matching fingerprint returns before the id is recorded as seen. Its start
                    // time is then dropped at the end of the pass, so if the holder later changes,
                    // the alert's "since" begins at that moment.
                    if (string.Equals(excepcion.Huella, huella, StringComparison.OrdinalIgnoreCase)) return;
                    // Only alerts that pass a non-empty fingerprint get this check. A different
                    // holder overrides whatever severity the caller chose.
                    severidad = "Crítica";
                    detalle = $"{detalle} Se marcó como esperado cuando lo mantenía «{excepcion.Huella}», " +
                              $"y ahora lo mantiene «{huella}».";
                }
            }

            vistas.Add(id);
            // The start time is kept across calls while the id keeps alerting. That is why "Desde"
            // reflects when the condition began, not this pass.
            if (!_desde.TryGetValue(id, out var desde))
            {
                desde = ahora;
                _desde[id] = desde;
            }
            activas.Add(new AlertSample(id, severidad, titulo, detalle, desde, categoria, huella, silenciable));
        }

        // CPU sostenida por encima del umbral.
        var cpuAlta = cpu.Uso >= settings.UmbralCpu;
        if (cpuAlta)
        {
            _cpuBajas = 0;
            // `??=` keeps the original start of the streak. Later high samples never push it
            // forward.
            _cpuAltaDesde ??= ahora;
        }
        else if (_cpuAltaDesde is not null && ++_cpuBajas >= MuestrasParaCortar)
        {
            _cpuAltaDesde = null;
            _cpuBajas = 0;
        }

        // El perfil avisa de lo que se sale de lo habitual a esta hora, pero no manda:
        // mientras no cruce el umbral la alerta es "Baja".
        var cpuAtipica = Desviada("cpu", cpu.Uso, pCpu, Metrica.Cpu, ahora);
        var ramAtipica = Desviada("ram", memoria.UsoPct, pMem, Metrica.Memoria, ahora);

        // A streak that has been cut never reaches this branch. Once CPU is sustained above the
        // threshold, the deviation alert below is not raised even if it is also atypical.
        if (_cpuAltaDesde is { } desde && ahora - desde >= CpuSostenida)
        {
            // With no reliable profile point, `tipica` is false and the threshold alert is always
            // Critical. Only a value at or under the hour's P90 downgrades it to Low.
            var tipica = pCpu is { } && cpu.Uso <= pCpu.P90;
            Alertar("cpu", tipica ? "Baja" : "Crítica", "CPU sobre el umbral",
                $"Uso sostenido por encima del {settings.UmbralCpu} % durante más de 2 minutos " +
                $"(ahora {cpu.Uso:0} %).{Contexto(pCpu, cpu.Uso, cpuAtipica, "%", "0")}",
                "cpu");
        }
        else if (cpuAtipica && pCpu is not null)
        {
            Alertar("desviacion:cpu", "Baja", "CPU inusual para esta hora",
                $"Lleva más de 3 minutos por encima del {PerfilEquipo.Techo(pCpu, PerfilEquipo.Margen(Metrica.Cpu)):0} % " +
                $"(ahora {cpu.Uso:0} %), y a las {hora:00} h este equipo suele estar en " +
                $"{pCpu.P50:0} % y rara vez pasa de {pCpu.P90:0} % ({pCpu.Dias} días de historial). " +
                $"No cruza el umbral del {settings.UmbralCpu} %, pero no es lo que hace normalmente a esta hora.",
                "cpu");
        }

        // RAM: salta en cuanto pasa del umbral.
        if (memoria.UsoPct >= settings.UmbralRam)
        {
            var tipica = pMem is { } && memoria.UsoPct <= pMem.P90;
            Alertar("ram", tipica ? "Baja" : "Crítica", "Memoria casi agotada",
                $"{memoria.UsoPct:0} % de {memoria.TotalGb:0.0} GB en uso, quedan {memoria.DisponibleGb:0.0} GB " +
                $"disponibles (umbral {settings.UmbralRam} %).{Contexto(pMem, memoria.UsoPct, ramAtipica, "%", "0")}",
                "memoria");
        }
        else if (ramAtipica && pMem is not null)
        {
            Alertar("desviacion:ram", "Baja", "Memoria inusual para esta hora",
                $"Lleva más de 3 minutos por encima del {PerfilEquipo.Techo(pMem, PerfilEquipo.Margen(Metrica.Memoria)):0} % " +
                $"(ahora {memoria.UsoPct:0} %), y a las {hora:00} h este equipo suele estar en " +
                $"{pMem.P50:0} % y rara vez pasa de {pMem.P90:0} % ({pMem.Dias} días de historial). " +
                "Suele significar que algo se quedó abierto o que hay una fuga.",
                "memoria");
        }

        // Commit: la memoria confirmada (RAM + paginación) de verdad, no la RAM libre, que engaña
        // en cuanto Windows se pone agresivo cacheando. En el límite deja de poder reservar memoria
        // y las apps empiezan a fallar, por más que el medidor de RAM diga que aún queda.
        if (memoria.LimiteConfirmadoGb > 0 &&
            memoria.ConfirmadaGb / memoria.LimiteConfirmadoGb * 100 >= 95)
        {
            Alertar("commit", "Crítica", "Memoria confirmada al límite",
                $"{memoria.ConfirmadaGb:0.0} GB confirmados de un límite de {memoria.LimiteConfirmadoGb:0.0} GB. " +
                "Windows empezará a rechazar reservas de memoria.",
                "memoria");
        }

        // Disco lleno: avisa mientras el uso pase del umbral. En el disco del sistema se añade
        // dónde estaba a esta misma hora según el perfil.
        foreach (var disco in discos)
        {
            // A disk reporting zero total size is treated as 0 % used and does not alert under any
            // positive threshold.
            var usoPct = disco.TotalGb > 0 ? disco.UsadoGb / disco.TotalGb * 100 : 0;
            if (usoPct >= settings.UmbralDisco)
            {
                // The profile context goes only to the drive whose letter starts with the system
                // drive letter. Other drives get an empty suffix.
                var contextoDisco = disco.Letra.StartsWith(Collector.SystemDriveLetter, StringComparison.OrdinalIgnoreCase)
                    ? pDisco : null;
                // Solo el disco del sistema. Sin perfil, no se dice nada.
                var contextoLento = contextoDisco is { } dp
                    ? $" Hace unos días, a esta misma hora, estaba en el {dp.P50:0} % ({dp.Dias} días de historial)."
                    : "";
                // Usage of 95 % or more is Critical regardless of the user threshold. Below that,
                // it is Medium.
                Alertar($"disco:{disco.Letra}", usoPct >= 95 ? "Crítica" : "Media",
                    $"Poco espacio en {disco.Letra}",
                    $"{usoPct:0} % ocupado, quedan {(disco.TotalGb - disco.UsadoGb):0} GB libres " +
                    $"(umbral {settings.UmbralDisco} %).{contextoLento}",
                    "disco");
            }
        }

        // Temperaturas.
        foreach (var s in termico.Where(s => s.Valor >= settings.UmbralTemp))
        {
            Alertar($"temp:{s.Etiqueta}", "Media", "Temperatura elevada",
                $"{s.Etiqueta} a {s.Valor:0} °C (umbral {settings.UmbralTemp} °C).", "temperatura");
        }

        // Puertos de riesgo alto escuchando y expuestos a la red.
        foreach (var p in puertos.Where(p => p.Riesgo == "alto" && p.Estado == "Escuchando"))
        {
            // Windows abre estos puertos nada más arrancar (`svchost`/`System`) y sin ellos el
            // equipo pierde descubrimiento de red o compartir impresora entre máquinas.
            // Un puerto fuera de la lista sigue avisando aunque lo abra la misma app.
            if (EsDeFabrica(p)) continue;

            var contenedor = docker?.PorPuerto(p.Puerto, p.Protocolo);
            var quien = contenedor is not null
                ? $"Lo publica el contenedor {contenedor.Nombre} ({contenedor.Imagen})."
                : $"Lo mantiene abierto {p.App} ({p.Exe}, PID {p.Pid}).";
            // The fingerprint must be built the same way each pass for the stored exception to
            // keep matching.
            var huella = HuellaDe(p, contenedor);

            // Una excepción por puerto, atada a quién lo ocupa: si cambia, el aviso
            // vuelve como Crítica.
            Alertar($"puerto:{p.Puerto}/{p.Protocolo}",
                "Media", $"Puerto {p.Puerto}/{p.Protocolo} expuesto a la red",
                $"{p.RiesgoMotivo}. {quien}", "seguridad", huella, silenciable: true);
        }

        // Conexiones establecidas que el sensor marcó de riesgo alto.
        foreach (var p in puertos.Where(p => p.Riesgo == "alto" && p.Estado == "Establecida"))
        {
            // The id includes PID and remote destination, so each connection is tracked and timed
            // separately.
            var id = $"conexion:{p.Pid}:{p.DestinoRemoto}";
            Alertar(id, "Baja", $"Sesión remota activa",
                $"{p.App} mantiene una conexión con {p.DestinoRemoto}.", "seguridad");
        }

        // Se olvida de lo que ya no avisa, para que el siguiente aviso empiece su contador.
        foreach (var k in _desde.Keys.Where(k => !vistas.Contains(k)).ToList())
        {
            _desde.Remove(k);
        }

        // Critical alerts come first, then Medium, then anything else. Within a severity, the
        // oldest start comes first.
        return activas
            .OrderBy(a => a.Severidad switch { "Crítica" => 0, "Media" => 1, _ => 2 })
            .ThenBy(a => a.Desde)
            .ToList();
    }

    /// <summary>
    /// Un puerto que Windows abre de fábrica, ocupado por el proceso de sistema que le
    /// corresponde. Un svchost que abriera otro puerto (3389, por ejemplo) no coincide,
    /// porque hay que coincidir también con el puerto.
    /// </summary>
    public static bool EsDeFabrica(PortSample p) =>
        DeFabrica.TryGetValue(p.Puerto, out var procesos) &&
        procesos.Contains(p.Exe, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The executable name is lowercased, so the same program yields the same fingerprint whatever
    /// casing the sampler reports.
    /// </summary>
    private static string HuellaDe(PortSample p, Contenedor? contenedor) =>
        contenedor is null
            ? "exe:" + p.Exe.ToLowerInvariant()
            : "docker:" + contenedor.Nombre;

    /// <summary>
    /// At one sample per second, 20 samples is well under a three-minute window. The coverage check
    /// in Racha is what actually enforces the duration.
    /// </summary>
    private const int MinimoMuestrasDesviacion = 20;

    /// <summary>
    /// Comprueba el desvío respecto del perfil sobre una ventana deslizante.
    /// El contador <see cref="_cpuBajas"/> no sirve aquí: exige 5 muestras seguidas por
    /// debajo del umbral y el desvío oscilaría entre muestras.
    /// </summary>
    private bool Desviada(string clave, double valor, PuntoPerfil? baseHora, Metrica metrica, DateTimeOffset ahora)
    {
        // Windows are created lazily and live for the engine's lifetime, one per key. "cpu" and
        // "ram" never share samples.
        if (!_rachas.TryGetValue(clave, out var racha)) _rachas[clave] = racha = new Racha();
        // Without a profile point the sample still enters the window as non-compliant. The window
        // therefore keeps sliding, and a profile that appears later needs a fresh majority.
        var cumple = baseHora is not null && valor > PerfilEquipo.Techo(baseHora, PerfilEquipo.Margen(metrica));
        return racha.Sostenida(ahora, cumple, VentanaDesviacion, MinimoMuestrasDesviacion);
    }

    /// <summary>
    /// Cifras y veredicto del perfil para el detalle de la alerta.
    /// Sin punto en la franja no se inventa nada: solo la línea de siempre.
    /// </summary>
    private static string Contexto(PuntoPerfil? punto, double valor, bool fuera, string unidad, string formato)
    {
        // With no profile point, the detail gets no extra text at all.
        if (punto is null) return "";
        var hora = punto.Hora;
        var tipico = punto.P50.ToString(formato);
        var alto = punto.P90.ToString(formato);
        if (fuera)
        {
            return $" Además está muy por encima de lo habitual: a las {hora:00} h este equipo suele " +
                   $"estar en {tipico} {unidad} y rara vez pasa de {alto} {unidad} ({punto.Dias} días de historial).";
        }

        // When the value is not atypical, wording depends only on whether it sits at or under P90.
        return valor <= punto.P90
            ? $" Aun así es lo corriente en este equipo a esta hora: a las {hora:00} h lo habitual " +
              $"va de {tipico} a {alto} {unidad} ({punto.Dias} días de historial)."
            : $" A las {hora:00} h lo habitual en este equipo va de {tipico} a {alto} {unidad} " +
              $"({punto.Dias} días de historial).";
    }

    /// <summary>
    /// Ventana deslizante: cuenta, de las muestras de los últimos minutos, qué proporción
    /// cumple. Da por sostenido el desvío si más de la mitad cumple, hay muestras suficientes
    /// y la ventana cubre ese tiempo; deja de estarlo en cuanto la proporción cae a la mitad o
    /// menos, así una mínima reducción del uso no reinicia el cómputo.
    /// La holgura evita quedarse a medio camino cuando el bucle avanza de segundo en segundo.
    /// </summary>
    private sealed class Racha
    {
        private static readonly TimeSpan Holgura = TimeSpan.FromSeconds(5);
        private readonly Queue<(DateTimeOffset Cuando, bool Cumple)> _ventana = new();

        public bool Sostenida(DateTimeOffset ahora, bool cumple, TimeSpan ventana, int minimo)
        {
            _ventana.Enqueue((ahora, cumple));
            while (_ventana.Count > 0 && ahora - _ventana.Peek().Cuando > ventana) _ventana.Dequeue();

            // Fewer than the minimum count, 20 from the caller, never counts as sustained, however
            // many of them comply.
            if (_ventana.Count < minimo) return false;
            // The oldest kept sample must be at least 2 min 55 s old for a 3-minute window, so a
            // window that has only just filled up is not judged yet. The five seconds of slack
            // stop a one-second loop from never quite reaching the full three minutes.
            if (ahora - _ventana.Peek().Cuando < ventana - Holgura) return false;

            var ok = 0;
            foreach (var m in _ventana) if (m.Cumple) ok++;
            // Integer division means a strict majority is required. With 21 samples, 21 / 2 = 10,
            // so 11 must comply. With 20 samples, exactly 10 complying is not enough.
            return ok > _ventana.Count / 2;
        }
    }
}
