/*
 * Keeps a live dashboard of the machine in step with the collector. While the control is loaded it
 * listens to the collector's Sampled event and queues each sample onto the dispatcher. Pintar then
 * rewrites every card from that one Snapshot, plus the state the collector holds: settings, hourly
 * profile, tunnels, Docker and attached hardware. The silence and reactivate buttons change the
 * exceptions in those settings, save them and repaint the exceptions and alerts at once. The
 * navigation buttons ask the hosting VentanaPrincipal to switch modes.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Vigia.Agent.Host;
using Vigia.Agent.Interfaz.Modelo;
using Vigia.Agent.Sampling;
using Vigia.Agent.Storage;

namespace Vigia.Agent.Interfaz.Modos;

/// <summary>
/// Estado del equipo en este instante: las cifras que importan, los avisos, las alertas y lo que hay
/// conectado. Se repinta con cada muestra.
/// </summary>
public partial class ModoAhora : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Shared source of the latest snapshot, the settings, the hourly profile, tunnels, Docker and
    /// hardware state; every painter reads from it.
    /// </summary>
    private readonly Collector _collector;
    /// <summary>
    /// Keeps subscribe and unsubscribe paired, so a repeated Loaded cannot attach AlMuestrear twice
    /// and paint twice per sample.
    /// </summary>
    private bool _suscrito;

    public ModoAhora(Collector collector)
    {
        _collector = collector;
        InitializeComponent();

        // Subscribing happens on Loaded rather than in the constructor, so that a control taken
        // out of the tree and put back resubscribes.
        Loaded += (_, _) =>
        {
            if (_suscrito) return;
            _collector.Sampled += AlMuestrear;
            _suscrito = true;
        };

        // Detaching on Unloaded stops the collector from calling into a control that is no longer
        // shown.
        Unloaded += (_, _) =>
        {
            if (!_suscrito) return;
            _collector.Sampled -= AlMuestrear;
            _suscrito = false;
        };

        // La ventana se minimiza al tray y se vuelve a abrir; hay que repintar al recuperar la vista.
        IsVisibleChanged += (_, e) =>
        {
            // Only the transition to visible repaints, and only once a first sample exists,
            // because samples that arrive while hidden are dropped by AlMuestrear.
            if ((bool)e.NewValue && _collector.Latest is { } ultima) Pintar(ultima);
        };

        // A snapshot may already exist when the view is built; painting it now avoids an empty
        // screen until the next sample.
        if (_collector.Latest is { } inicial) Pintar(inicial);
    }

    private void AlMuestrear(Snapshot s)
    {
        // Visibility is checked before queuing and again inside the queued action, since the view
        // can be hidden in between; dropped samples are made up for by the IsVisibleChanged
        // handler.
        if (!IsVisible) return;
        // BeginInvoke returns without waiting, and Background priority lets input and rendering go
        // first.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => { if (IsVisible) Pintar(s); });
    }

    private void Pintar(Snapshot s)
    {
        // Settings are read on every paint, so changed thresholds take effect with the next
        // sample.
        var ajustes = _collector.Settings;

        Resumen.Text = $"{s.Maquina.Nombre} · {s.Maquina.SistemaOperativo} · encendido {s.TiempoEncendido} · muestra cada {ajustes.Intervalo}";

        PintarLentitud(s);

        // Escala uses inclusive thresholds: with UmbralCpu at 90, a CPU use of 69 is Correcto, 70
        // to 89 is Aviso, and 90 or more is Critico.
        var cpu = Escala(s.Cpu.Uso, aviso: 70, critico: ajustes.UmbralCpu);
        CpuCifra.Text = Formato.Pct(s.Cpu.Uso);
        CpuCifra.Foreground = cpu;

        // Highest reading among temperature sensors that have a value; DefaultIfEmpty(NaN) keeps
        // Max from throwing on an empty list, and the NaN then drops the temperature suffix.
        var temperaturaMaxima = s.Termico
            .Where(t => t.Tipo == SensorType.Temperature && t.Valor.HasValue)
            .Select(t => t.Valor!.Value)
            .DefaultIfEmpty(double.NaN)
            .Max();
        var termico = double.IsNaN(temperaturaMaxima) ? "" : $" · {temperaturaMaxima:0} °C";
        CpuSub.Text = Formato.Entero(s.Cpu.Procesos) + " procesos" + Pico(s.Historia.CpuPico, s.Cpu.Uso) + termico;
        CpuGrafica.Serie = s.Historia.Cpu;
        CpuGrafica.SeriePico = s.Historia.CpuPico;
        CpuGrafica.Color = cpu;

        var mem = Escala(s.Memoria.UsoPct, aviso: 75, critico: ajustes.UmbralRam);
        MemCifra.Text = Formato.Pct(s.Memoria.UsoPct);
        MemCifra.Foreground = mem;
        // Used memory is the total minus what is available, shown next to the total.
        MemSub.Text = Formato.N1(s.Memoria.TotalGb - s.Memoria.DisponibleGb) + " de " + Formato.N1(s.Memoria.TotalGb) + " GB";
        MemGrafica.Serie = s.Historia.Ram;
        MemGrafica.Color = mem;

        // There are three GPU states: no counters at all, counters with a reading, and counters
        // without a reading yet. Only the second state shows the graph.
        if (!s.Gpu.Soportado)
        {
            GpuCifra.Text = "n/d";
            GpuCifra.Foreground = (Brush)FindResource("TextoDeshabilitado");
            GpuSub.Text = "sin contadores de GPU";
            GpuGrafica.Visibility = Visibility.Collapsed;
        }
        else if (s.Gpu.Uso is { } gpuUso)
        {
            var gpu = Escala(gpuUso, aviso: 70, critico: ajustes.UmbralCpu);
            GpuCifra.Text = Formato.Pct(gpuUso);
            GpuCifra.Foreground = gpu;
            // VRAM appears only when both the used GB and the percentage are present; otherwise
            // the sub-line falls back to the GPU model from the machine info.
            GpuSub.Text = (s.Gpu.MemoriaUsadaGb is { } gpuVram && s.Gpu.MemoriaPct is { } gpuVramPct
                ? Formato.N1(gpuVram) + " GB · " + Formato.Pct(gpuVramPct) + " de vídeo"
                : s.Maquina.GpuModelo)
                + Pico(s.Historia.GpuPico, gpuUso);
            GpuGrafica.Visibility = Visibility.Visible;
            GpuGrafica.Serie = s.Historia.Gpu;
            GpuGrafica.SeriePico = s.Historia.GpuPico;
            GpuGrafica.Color = gpu;
        }
        else
        {
            GpuCifra.Text = "—";
            GpuCifra.Foreground = (Brush)FindResource("TextoDeshabilitado");
            GpuSub.Text = "midiendo…";
            GpuGrafica.Visibility = Visibility.Collapsed;
        }

        // Only the first disk feeds this card; when there is none or its total is zero, the card
        // keeps whatever it showed before.
        var disco = s.Discos.FirstOrDefault();
        if (disco is not null && disco.TotalGb > 0)
        {
            // For example, 300 GB used of 500 gives 60. The clamp keeps both star widths below
            // non-negative.
            var usado = Math.Clamp(disco.UsadoGb / disco.TotalGb * 100.0, 0, 100);
            var color = Escala(usado, aviso: 80, critico: ajustes.UmbralDisco);
            DiscoTitulo.Text = "Disco " + disco.Letra;
            DiscoCifra.Text = Formato.Pct(usado);
            DiscoCifra.Foreground = color;
            DiscoSub.Text = Formato.Entero(disco.TotalGb - disco.UsadoGb) + " GB libres";
            DiscoBarra.Background = color;
            // The two star columns split the bar in proportion, so 60 and 40 fill 60% and leave
            // 40% empty.
            DiscoLleno.Width = new System.Windows.GridLength(usado, System.Windows.GridUnitType.Star);
            DiscoVacio.Width = new System.Windows.GridLength(100 - usado, System.Windows.GridUnitType.Star);
        }

        // Misma escala para las dos: bajada encima y subida debajo, no dos cajones.
        var maximo = Math.Max(1, Math.Ceiling(Math.Max(s.Historia.Bajada.DefaultIfEmpty(0).Max(),
                                                       s.Historia.Subida.DefaultIfEmpty(0).Max()) * 1.15));
        // The shared maximum computed above takes the larger peak of either series plus 15%,
        // rounded up, and is at least 1. Peaks of 8.4 and 2.0 give a scale of 10, and an idle link
        // still gets a non-zero scale.
        RedCifra.Text = Formato.N1(s.Red.BajadaMbs);
        RedSub.Text = "↑ " + Formato.N1(s.Red.SubidaMbs) + " MB/s · " + s.Red.Adaptador;
        RedBaja.Serie = s.Historia.Bajada; RedBaja.Maximo = maximo; RedBaja.Color = (Brush)FindResource("Acento");
        RedSube.Serie = s.Historia.Subida; RedSube.Maximo = maximo; RedSube.Color = (Brush)FindResource("Correcto");

        // The remaining sections are repainted from the same snapshot, so they all agree with the
        // cards above.
        PintarLineaBase(s);
        PintarAccesos(s);
        PintarTop(s);
        PintarAlertas(s);
        PintarExcepciones();
        PintarAvisos(s);
        PintarEquipo(s);
    }

    /// <summary>
    /// El pico de la ventana, que solo se nombra cuando lo que dice es que sí ha habido un momento peor:
    /// repetir la cifra que está al lado no aporta nada.
    /// </summary>
    private static string Pico(IReadOnlyList<double> serie, double actual)
    {
        // An empty series has no peak to mention.
        if (serie.Count == 0) return "";
        var pico = serie.Max();
        // The peak is shown only when it exceeds the current value by at least the CPU margin;
        // that margin is used for whichever series is passed, including the GPU one.
        return pico - actual < PerfilEquipo.Margen(Metrica.Cpu) ? "" : " · pico " + Formato.Pct(pico);
    }

    private void PintarLineaBase(Snapshot s)
    {
        // The profile is looked up by the hour of the sample's own timestamp, not the clock at
        // paint time.
        var perfil = _collector.Perfil;
        var hora = s.Marca.Hour;

        PintarBase(CpuBase, perfil.Fiable(Metrica.Cpu, hora), s.Cpu.Uso, Metrica.Cpu, v => Formato.Pct(v));
        PintarBase(MemBase, perfil.Fiable(Metrica.Memoria, hora), s.Memoria.UsoPct, Metrica.Memoria, v => Formato.Pct(v));

        var disco = s.Discos.FirstOrDefault();
        // With no disk, or a zero total, the value compared here is 0; unlike the card, this
        // percentage is not clamped.
        var usado = disco is { TotalGb: > 0 } ? disco.UsadoGb / disco.TotalGb * 100 : 0;
        PintarBase(DiscoBase, perfil.Fiable(Metrica.Disco, hora), usado, Metrica.Disco, v => Formato.Pct(v));

        // Network is compared as download plus upload together.
        PintarBase(RedBase, perfil.Fiable(Metrica.Red, hora), s.Red.BajadaMbs + s.Red.SubidaMbs, Metrica.Red, v => Formato.Mbs(v));

        // GPU always shows the placeholder, whatever the profile holds.
        GpuBase.Text = "sin línea base de GPU";
        GpuBase.Foreground = (Brush)FindResource("TextoDeshabilitado");
    }

    /// <summary>
    /// Frase de comparación con lo de esta hora. Sin un punto fiable no muestra ni el intervalo normal,
    /// porque un techo apresurado es peor que ninguno.
    /// <para>
    /// No repite la cifra de al lado: el recuadro ya dice cuánto va, y debajo solo queda lo que compara.
    /// </para>
    /// </summary>
    private void PintarBase(System.Windows.Controls.TextBlock destino, PuntoPerfil? punto, double valor,
        Metrica metrica, Func<double, string> formato)
    {
        // A null point means the profile has nothing reliable for this metric and hour yet.
        if (punto is not { } p)
        {
            destino.Text = "aún sin línea base (3 días)";
            destino.Foreground = (Brush)FindResource("TextoDeshabilitado");
            return;
        }

        // Anything above the ceiling derived from the point and the metric's margin is flagged in
        // Aviso, with the usual median as reference; everything else counts as normal.
        if (valor > PerfilEquipo.Techo(p, PerfilEquipo.Margen(metrica)))
        {
            destino.Text = "inusual · suele ir por " + formato(p.P50);
            destino.Foreground = (Brush)FindResource("Aviso");
        }
        else
        {
            destino.Text = "normal a esta hora (≈" + formato(p.P50) + ")";
            destino.Foreground = (Brush)FindResource("TextoTerciario");
        }
    }

    /// <summary>
    /// Accesos remotos y contenedores. Cada tarjeta ocupa el ancho entero cuando hay algo que mostrar y
    /// ninguna cuando no.
    /// </summary>
    private void PintarAccesos(Snapshot s)
    {
        // Both painters run first because each fills its own card and reports whether it has
        // anything; the layout below depends on both answers.
        var remoto = PintarRemoto(s);
        var contenedores = PintarContenedores();

        // Y la fila solo existe si aporta.
        TarjetaRemoto.Visibility = remoto ? Visibility.Visible : Visibility.Collapsed;
        TarjetaContenedores.Visibility = contenedores ? Visibility.Visible : Visibility.Collapsed;
        FilaAccesos.Visibility = remoto || contenedores ? Visibility.Visible : Visibility.Collapsed;

        // Star widths of 1 and 0 let a lone card take the full row width; the fixed 10-pixel gap
        // exists only when both cards are shown.
        ColRemoto.Width = new System.Windows.GridLength(remoto ? 1 : 0, System.Windows.GridUnitType.Star);
        ColContenedores.Width = new System.Windows.GridLength(contenedores ? 1 : 0, System.Windows.GridUnitType.Star);
        ColHuecoAccesos.Width = new System.Windows.GridLength(remoto && contenedores ? 10 : 0);
    }

    private bool PintarRemoto(Snapshot s)
    {
        var remoto = s.Remoto;
        var tuneles = _collector.Tuneles;
        // The card is shown if a remote service reports something or any tunnel exists, even with
        // no open sessions.
        if (!remoto.Hay && tuneles.Count == 0) return false;
        var escuchando = new List<string>();
        if (remoto.SshEscuchando) escuchando.Add("SSH");
        if (remoto.RdpEscuchando) escuchando.Add("escritorio remoto");

        // For example, with SSH and RDP listening and no sessions, Unir gives "SSH y escritorio
        // remoto" followed by " escuchando · sin sesiones abiertas.".
        RemotoResumen.Text = escuchando.Count > 0
            ? Unir(escuchando) + (remoto.Sesiones.Count == 0 ? " escuchando · sin sesiones abiertas." : " escuchando.")
            : "Sin servicios de acceso remoto escuchando.";

        var filas = new List<FilaRemota>();
        foreach (var sesion in remoto.Sesiones)
        {
            // Direction decides the arrow, the wording and the colour; the start time is optional
            // and left blank when unknown.
            filas.Add(new FilaRemota(
                sesion.Entrante ? "←" : "→",
                sesion.Entrante ? $"{sesion.Protocolo} desde {sesion.Con}" : $"{sesion.Protocolo} hacia {sesion.Con}",
                $"{sesion.Proceso} · PID {sesion.Pid}",
                sesion.Desde is { } d ? Formato.Hace(d) : "",
                (Brush)FindResource(sesion.Entrante ? "Acento" : "TextoTerciario")));
        }

        // Las VPN van al mismo cajón: en muchos puestos el único acceso que importa es el del túnel.
        foreach (var tunel in tuneles)
        {
            // Tunnels have no start time; a tunnel whose adapter is down shows that fact instead
            // of an IP, in Aviso.
            filas.Add(new FilaRemota(
                "⇄",
                $"{tunel.Producto} · {tunel.Nombre}",
                tunel.Arriba ? tunel.Ip : "el adaptador está caído",
                "",
                (Brush)FindResource(tunel.Arriba ? "Correcto" : "Aviso")));
        }

        ListaRemoto.ItemsSource = filas;
        // The card still returns true with an empty list, so the summary line alone is shown.
        ListaRemoto.Visibility = filas.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        return true;
    }

    private bool PintarContenedores()
    {
        var docker = _collector.Docker;
        // Docker not being available, or having no containers, hides the card entirely.
        if (!docker.Disponible) return false;
        var todos = docker.Contenedores;
        if (todos.Count == 0) return false;

        var cuenta = todos.Count;
        var enMarcha = todos.Count(c => c.Corriendo);
        // Probes are counted only among running containers, so a stopped container with a health
        // check is not counted in the probe summary.
        var conSonda = todos.Where(c => c.Corriendo && TieneSonda(c.Estado)).ToList();
        var sanasConSonda = conSonda.Count(c => !NoResponde(c.Estado));

        // With 5 containers and 3 running this reads "3 de 5 en marcha"; when all are running only
        // the total is given.
        ContenedoresCuenta.Text = enMarcha == cuenta ? $"{cuenta} en marcha" : $"{enMarcha} de {cuenta} en marcha";

        // Failures are stopped or unhealthy containers, sorted by name. The heading counts all of
        // them; the list shows the first 6.
        var fallos = todos.Where(c => !c.Corriendo || NoResponde(c.Estado))
            .OrderBy(c => c.Nombre, StringComparer.CurrentCulture).ToList();

        if (fallos.Count == 0)
        {
            // Wording depends on there being one container or several; the probe count is appended
            // only if at least one running container declares a probe.
            var estado = cuenta == 1 ? "El contenedor está en marcha" : "Todos en marcha";
            ContenedoresResumen.Text = conSonda.Count > 0
                ? estado + " · " + Plural(sanasConSonda, "sonda de salud responde", "sondas de salud responden") + "."
                : estado + ".";
        }
        else
        {
            ContenedoresResumen.Text = fallos.Count == 1
                ? "1 contenedor necesita atención:"
                : $"{fallos.Count} contenedores necesitan atención:";
        }

        // An empty name falls back to the short id. Running but unhealthy containers are shown in
        // Aviso, stopped ones in Critico.
        ListaContenedores.ItemsSource = fallos.Take(6)
            .Select(c => new FilaFallo(
                c.Nombre.Length > 0 ? c.Nombre : c.IdCorto,
                c.Estado + " · " + c.Imagen,
                (Brush)FindResource(c.Corriendo ? "Aviso" : "Critico")))
            .ToList();
        // This always holds when the list has entries, so the list collapses exactly when there
        // are no failures.
        ListaContenedores.Visibility = fallos.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        return true;
    }

    /// <summary>Si el contenedor declara sonda de salud en su estado.</summary>
    private static bool TieneSonda(string estado) =>
        estado.Contains("(health", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only "(unhealthy)" counts as failing, so a container whose status carries "(health:
    /// starting)" counts as having a probe and as responding.
    /// </summary>
    private static bool NoResponde(string estado) =>
        estado.Contains("(unhealthy)", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Plural(3, "unidad", "unidades") gives "3 unidades"; zero also takes the plural form.
    /// </summary>
    private static string Plural(int n, string singular, string plural) => n == 1 ? "1 " + singular : $"{n} {plural}";

    /// <summary>Dos elementos con «y»; más, con comas y «y» delante del último.</summary>
    private static string Unir(IReadOnlyList<string> partes) => partes.Count switch
    {
        0 => "",
        1 => partes[0],
        _ => string.Join(", ", partes.Take(partes.Count - 1)) + " y " + partes[^1],
    };

    /// <summary>
    /// Lo que hay conectado al equipo, en tres columnas que solo existen cuando tienen algo.
    /// </summary>
    private void PintarEquipo(Snapshot s)
    {
        // Screens and audio come from the collector's hardware inventory, while drives come from
        // the snapshot.
        var equipo = _collector.Equipo;

        var hayPantallas = equipo.Pantallas.Count > 0;
        // Text is only rewritten when there is content; otherwise the column collapses, and any
        // stale text in it stays hidden.
        if (hayPantallas)
        {
            EquipoPantallasTitulo.Text = Plural(equipo.Pantallas.Count, "pantalla", "pantallas");
            EquipoPantallas.Text = string.Join(", ",
                equipo.Pantallas.Select(p => p.Resolucion.Length > 0 ? $"{p.Nombre} ({p.Resolucion})" : p.Nombre));
        }

        var hayAudio = equipo.Audio.Count > 0;
        if (hayAudio)
        {
            // Devices whose Correcto is false switch the title to a problem count in Aviso, and
            // their state is appended to their names.
            var conProblemas = equipo.Audio.Count(a => !a.Correcto);
            EquipoAudioTitulo.Text = conProblemas == 0
                ? Plural(equipo.Audio.Count, "dispositivo de audio", "dispositivos de audio")
                : "Audio · " + Plural(conProblemas, "dispositivo con problemas", "dispositivos con problemas");
            EquipoAudioTitulo.Foreground = (Brush)FindResource(conProblemas == 0 ? "TextoTerciario" : "Aviso");
            EquipoAudio.Text = string.Join(", ",
                equipo.Audio.Select(a => a.Correcto ? a.Nombre : $"{a.Nombre} ({a.Estado})"));
        }

        var hayUnidades = s.Discos.Count > 0;
        if (hayUnidades)
        {
            EquipoUnidadesTitulo.Text = Plural(s.Discos.Count, "unidad", "unidades");
            EquipoUnidades.Text = string.Join(", ", s.Discos.Select(d => $"{d.Letra} {Formato.Entero(d.TotalGb)} GB"));
        }

        ColumnaPantallas.Visibility = hayPantallas ? Visibility.Visible : Visibility.Collapsed;
        ColumnaAudio.Visibility = hayAudio ? Visibility.Visible : Visibility.Collapsed;
        ColumnaUnidades.Visibility = hayUnidades ? Visibility.Visible : Visibility.Collapsed;

        ColPantallas.Width = new System.Windows.GridLength(hayPantallas ? 1 : 0, System.Windows.GridUnitType.Star);
        ColAudio.Width = new System.Windows.GridLength(hayAudio ? 1 : 0, System.Windows.GridUnitType.Star);
        ColUnidades.Width = new System.Windows.GridLength(hayUnidades ? 1 : 0, System.Windows.GridUnitType.Star);
        // The first 20-pixel gap follows screens when either other column exists, and the second
        // sits between audio and drives. Screens plus drives alone give gaps of 20 and 0.
        ColHueco1.Width = new System.Windows.GridLength(hayPantallas && (hayAudio || hayUnidades) ? 20 : 0);
        ColHueco2.Width = new System.Windows.GridLength(hayAudio && hayUnidades ? 20 : 0);

        // The whole card collapses only when all three columns are empty.
        TarjetaEquipo.Visibility = hayPantallas || hayAudio || hayUnidades ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PintarLentitud(Snapshot s)
    {
        var veredicto = s.Lentitud;
        // Either no verdict or a verdict blaming nothing hides the card.
        if (veredicto is null || veredicto.Causa == Culpa.Ninguna)
        {
            TarjetaLentitud.Visibility = Visibility.Collapsed;
            return;
        }

        TarjetaLentitud.Visibility = Visibility.Visible;
        LentitudTitulo.Text = veredicto.Titulo;
        LentitudDetalle.Text = veredicto.Detalle;
        LentitudEvidencia.Text = veredicto.Evidencia;

        // The culprit and action lines collapse when empty, so the card does not leave blank rows.
        LentitudCulpable.Text = string.IsNullOrEmpty(veredicto.Culpable) ? "" : "Quien lo está causando: " + veredicto.Culpable;
        LentitudCulpable.Visibility = string.IsNullOrEmpty(veredicto.Culpable) ? Visibility.Collapsed : Visibility.Visible;
        LentitudAccion.Text = veredicto.Accion ?? "";
        LentitudAccion.Visibility = string.IsNullOrEmpty(veredicto.Accion) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Los procesos se agrupan por aplicación: veinte instancias de un navegador son una entrada.
    /// </summary>
    private void PintarTop(Snapshot s)
    {
        // CPU and memory are summed per application before ranking, and only the 6 highest by CPU
        // are kept.
        var porApp = s.Procesos
            .GroupBy(p => p.App)
            .Select(g => (
                Nombre: g.Key,
                Cpu: g.Sum(p => p.CpuPct),
                Memoria: g.Sum(p => p.MemoriaMb),
                N: g.Count()))
            .OrderByDescending(g => g.Cpu)
            .Take(6)
            .ToList();

        // Bars are relative to the busiest app, with a floor of 0.1 so that a top list where every
        // app is at 0% does not divide by zero. Apps at 40 and 10 give bars full and a quarter
        // full.
        var pico = porApp.Count > 0 ? Math.Max(0.1, porApp.Max(g => g.Cpu)) : 1;

        TopApps.ItemsSource = porApp.Select(g =>
        {
            // The clamp keeps the two star widths within 0 and 1.
            var llena = Math.Clamp(g.Cpu / pico, 0, 1);
            return new FilaApp(
                g.Nombre,
                Formato.N1(g.Cpu) + " % · " + Formato.Mb(g.Memoria) + (g.N > 1 ? $" · {g.N} proc." : ""),
                new System.Windows.GridLength(llena, System.Windows.GridUnitType.Star),
                new System.Windows.GridLength(1 - llena, System.Windows.GridUnitType.Star));
        }).ToList();
    }

    private void PintarAlertas(Snapshot s)
    {
        // The count covers every active alert, while the list below shows at most the first 6.
        CuentaAlertas.Text = s.Alertas.Count == 1 ? "1 activa" : $"{s.Alertas.Count} activas";
        SinAlertas.Visibility = s.Alertas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The silence button is shown only for alerts that are silenceable and have a non-empty
        // fingerprint, which is what AlSilenciarAlerta needs.
        Alertas.ItemsSource = s.Alertas.Take(6).Select(a => new FilaAlerta(
            a.Id,
            a.Titulo,
            a.Detalle,
            Formato.Hace(a.Desde),
            (Brush)FindResource(a.Severidad switch
            {
                "Crítica" => "Critico",
                "Media" => "Aviso",
                _ => "TextoTerciario",
            }),
            a is { Silenciable: true, Huella.Length: > 0 } ? Visibility.Visible : Visibility.Collapsed)).ToList();
    }

    /// <summary>
    /// Las condiciones marcadas como esperadas, para poder reactivarlas desde aquí. Lo normal es que no
    /// haya ninguna y el bloque entero no ocupe sitio.
    /// </summary>
    private void PintarExcepciones()
    {
        // The panel visibility is set before the early return, so that reactivating the last
        // exception hides it.
        var lista = _collector.Settings.Excepciones;
        PanelExcepciones.Visibility = lista.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (lista.Count == 0) return;

        TituloExcepciones.Text = lista.Count == 1
            ? "1 condición marcada como esperada en este equipo. Si cambia de dueño, vuelve a avisar."
            : $"{lista.Count} condiciones marcadas como esperadas en este equipo. Si cambian de dueño, vuelven a avisar.";

        // Entries are sorted by title under the current culture; an empty title falls back to the
        // id.
        ListaExcepciones.ItemsSource = lista
            .OrderBy(e => e.Titulo, StringComparer.CurrentCulture)
            .Select(e => new FilaExcepcion(
                e.Id,
                e.Titulo.Length > 0 ? e.Titulo : e.Id,
                $"mientras lo mantenga «{e.Huella}» · desde {e.Desde.LocalDateTime:d MMM}"))
            .ToList();
    }

    /// <summary>
    /// Silencia la que viene en el botón. Se busca en la instantánea en lugar de fiarse del texto.
    /// </summary>
    private void AlSilenciarAlerta(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the alert id; any other sender or an empty id is ignored.
        if (sender is not System.Windows.Controls.Button { Tag: string id } || id.Length == 0) return;
        // The alert is taken from the latest snapshot, not from the button text. An alert that has
        // disappeared, or has no fingerprint, is not silenced.
        var alerta = _collector.Latest?.Alertas.FirstOrDefault(a => a.Id == id);
        if (alerta is null || alerta.Huella.Length == 0) return;

        // The exception stores the fingerprint together with the id, and the notice in
        // PintarExcepciones says the condition warns again when the fingerprint changes owner.
        _collector.Settings.Silenciar(new Excepcion
        {
            Id = alerta.Id,
            Huella = alerta.Huella,
            Titulo = alerta.Titulo,
            Nota = alerta.Detalle,
            Desde = DateTimeOffset.Now,
        });
        Guardar();
    }

    private void AlReactivarAlerta(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: string id } || id.Length == 0) return;
        // Nothing is saved when Reactivar reports that it changed nothing.
        if (!_collector.Settings.Reactivar(id)) return;
        Guardar();
    }

    /// <summary>Pintar aquí no sobra: la próxima muestra puede tardar.</summary>
    private void Guardar()
    {
        // Settings are persisted first, then the exceptions and alerts are repainted from what is
        // already in memory.
        SettingsStore.Save(_collector.Settings);
        PintarExcepciones();
        // With no snapshot yet there are no alerts to repaint.
        if (_collector.Latest is { } ultima) PintarAlertas(ultima);
    }

    private void PintarAvisos(Snapshot s)
    {
        // Every notice with an action shows its button, but only the "elevar" action gets a label,
        // and AlPulsarAviso only acts on that one.
        Avisos.ItemsSource = s.Avisos
            .Select(a => new FilaAviso(a.Texto, a.Accion ?? "", a.Accion == "elevar" ? "Reiniciar como administrador" : "",
                a.Accion is null ? Visibility.Collapsed : Visibility.Visible))
            .ToList();
    }

    /// <summary>
    /// Row shapes bound by the item templates of the lists above; the grid lengths drive each
    /// process bar's filled and empty parts.
    /// </summary>
    private sealed record FilaApp(string Nombre, string Detalle, System.Windows.GridLength Llena, System.Windows.GridLength Resto);

    private sealed record FilaAlerta(
        string Id,
        string Titulo,
        string Detalle,
        string Hace,
        Brush Color,
        Visibility VisibilidadSilenciar);

    private sealed record FilaExcepcion(string Id, string Titulo, string Nota);

    private sealed record FilaAviso(string Texto, string Accion, string EtiquetaAccion, Visibility VisibilidadAccion);

    private sealed record FilaRemota(string Marca, string Titulo, string Detalle, string Desde, Brush Color);

    private sealed record FilaFallo(string Nombre, string Detalle, Brush Color);

    /// <summary>
    /// Both thresholds are inclusive, and the critical one is checked first, so a critical value
    /// below the warning one still wins.
    /// </summary>
    private System.Windows.Media.Brush Escala(double valor, double aviso, double critico) =>
        (System.Windows.Media.Brush)FindResource(valor >= critico ? "Critico" : valor >= aviso ? "Aviso" : "Correcto");

    /// <summary>
    /// Navigation only works when the control is hosted in a VentanaPrincipal; in any other window
    /// the click does nothing.
    /// </summary>
    private void AlVerProcesos(object sender, RoutedEventArgs e) =>
        (Window.GetWindow(this) as VentanaPrincipal)?.IrA("explorar");

    private void AlVerPuertos(object sender, RoutedEventArgs e) =>
        (Window.GetWindow(this) as VentanaPrincipal)?.IrA("puertos");

    private void AlVerDocker(object sender, RoutedEventArgs e) =>
        (Window.GetWindow(this) as VentanaPrincipal)?.IrA("docker");

    /// <summary>
    /// La tarjeta aparece cuando hay una versión nueva y desaparece cuando no.
    /// </summary>
    public void MostrarActualizacion(string? version)
    {
        // A null or empty version hides the banner, and the text is only written when there is a
        // version to show.
        var hay = version is { Length: > 0 };
        BannerActualizacion.Visibility = hay ? Visibility.Visible : Visibility.Collapsed;
        if (hay) TextoActualizacion.Text = "Vigía " + version + " está disponible.";
    }

    private void AlVerActualizacion(object sender, RoutedEventArgs e) =>
        (Window.GetWindow(this) as VentanaPrincipal)?.IrA("ajustes");

    private void AlPulsarAviso(object sender, RoutedEventArgs e)
    {
        // Only the "elevar" notice is handled here; clicks on buttons with any other tag are
        // ignored.
        if (sender is not System.Windows.Controls.Button { Tag: "elevar" }) return;
        // La copia elevada espera a que esta suelte el mutex: si ya arrancó, esta se cierra.
        var r = Elevacion.Relanzar();
        // When the relaunch says this copy must close, the exit callback runs if one is set.
        // Otherwise the result message is shown in the window, marked as an error when Ok is
        // false.
        if (r.DebeCerrar) Elevacion.Salir?.Invoke();
        else (Window.GetWindow(this) as VentanaPrincipal)?.Avisar(r.Mensaje, error: !r.Ok);
    }
}
