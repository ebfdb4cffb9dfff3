using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Vigia.Agent.Interfaz.Modelo;
using Vigia.Agent.Router;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Interfaz.Modos;

/// <summary>
/// <para>
/// El modo Router: lo que el equipo que <i>mira</i> sabe de la red entera. No es del PC.
/// </para>
/// <para>
/// Lee el router por su API de RouterOS (el mismo protocolo que usa Winbox) y enseña tres cosas:
/// quién hay en la red y por dónde está conectado, qué caudal lleva cada interfaz y cómo está el
/// propio router (carga, memoria, almacenamiento y la señal de los clientes wifi).
/// </para>
/// <para>
/// <b>Solo lee.</b> No escribe nada ni toca la configuración del router.
/// </para>
/// </summary>
public partial class ModoRouter : UserControl
{
    private readonly DispatcherTimer _refresco;
    private readonly Collector _collector;
    private readonly SondaRouter _sonda;

    /// <summary>
    /// Set only on the UI thread, and cleared in the finally, so a timer tick, a visibility change
    /// and the button never start a second read while one is in flight; a call that finds it set
    /// simply returns.
    /// </summary>
    private bool _leyendo;
    private System.Threading.CancellationTokenSource? _cancelar;

    public ModoRouter(Collector collector)
    {
        _collector = collector;
        _sonda = new SondaRouter(collector.Settings);
        InitializeComponent();

        _refresco = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        // The tick is ignored while hidden, since the timer is only stopped on the visibility
        // change and may still fire once.
        _refresco.Tick += (_, _) => { if (IsVisible) _ = RefrescarAsync(manual: false); };

        // Unloaded cancels any read and closes the connection; the timer is stopped first so no
        // tick starts a new read after it.
        Unloaded += (_, _) => { _refresco.Stop(); Soltar(); };
        IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue)
            {
                // Lo último que se leyó se pinta ya, sin esperar a la lectura nueva.
                FotoRouter? ahora = _sonda.Ultima;
                if (ahora is not null)
                    Pintar(ahora);

                // The immediate read is what gives the first rates sooner; the timer only fires
                // ten seconds later.
                _ = RefrescarAsync(manual: false);
                _refresco.Start();
            }
            else _refresco.Stop();
        };
    }

    private async Task RefrescarAsync(bool manual)
    {
        if (_leyendo) return;

        // Sin configurar no hay nada que leer: se dice claro y se ofrece el botón de ir a Ajustes.
        if (!_collector.Settings.RouterActivo)
        {
            // Checked before _leyendo is set, so the button and its label are left untouched in
            // this case.
            SinConfigurar();
            return;
        }

        _leyendo = true;
        BotonRefrescar.IsEnabled = false;
        if (manual) BotonRefrescar.Content = "Actualizando…";

        try
        {
            // Created lazily and kept across reads; Soltar cancels it and drops it, so the first
            // read after the control is shown again gets a fresh token instead of one already
            // cancelled.
            _cancelar ??= new CancellationTokenSource();
            (FotoRouter? foto, string? falta) = await _sonda.LeerAsync(_cancelar.Token);

            if (foto is not null) Pintar(foto);
            else if (falta is not null)
            {
                // A failed read that finishes while this mode is hidden writes no notice, so
                // switching back still shows the last painted data until the next read.
                if (!IsVisible) return; // parada en segundo plano: este modo no está a la vista

                MostrarAviso(_sonda.Ultima is null
                        ? "No se pudo hablar con el router"
                        : "La última lectura falló",
                    falta, conBoton: true);

                // Sin ninguna lectura todavía no hay nada que conservar: se vuelve al aviso.
                if (_sonda.Ultima is null)
                    BloqueRouter.Visibility = Visibility.Collapsed;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { MostrarAviso("No se pudo leer el router", ex.Message, conBoton: false); }
        finally
        {
            _leyendo = false;
            BotonRefrescar.IsEnabled = true;
            BotonRefrescar.Content = "Actualizar";
        }
    }

    /// <summary>
    /// async void is needed for the Click handler signature; RefrescarAsync catches its own
    /// exceptions, so none escape into the dispatcher.
    /// </summary>
    private async void AlRefrescar(object sender, RoutedEventArgs e) =>
        await RefrescarAsync(manual: true);

    private void AlIrAAjustes(object sender, RoutedEventArgs e) =>
        (Window.GetWindow(this) as VentanaPrincipal)?.IrA("ajustes");

    /// <summary>
    /// Cancela la lectura en curso y cierra la conexión con el router.
    /// </summary>
    private void Soltar()
    {
        _cancelar?.Cancel();
        _cancelar = null;
        _sonda.Desconectar();
    }

    // --- Pintura -------------------------------------------------------------------------

    private void SinConfigurar()
    {
        BloqueRouter.Visibility = Visibility.Collapsed;
        Resumen.Text = "Vigía puede conectarse a tu router MikroTik por la misma vía que Winbox —la API de RouterOS— "
                     + "y enseñar quién hay en tu red, por dónde pasa el tráfico y cómo está el propio router. "
                     + "Solo lee: nunca escribe nada en él.";
        MostrarAviso(
            "Todavía no hay ningún router configurado",
            "En Ajustes se escriben la dirección, el usuario y la contraseña. Basta con un usuario de solo "
          + "lectura, y hay un botón para comprobar la conexión antes de darla por buena.",
            conBoton: true);
    }

    private void MostrarAviso(string titulo, string detalle, bool conBoton)
    {
        AvisoTitulo.Text = titulo;
        AvisoDetalle.Text = detalle;
        BotonAjustes.Visibility = conBoton ? Visibility.Visible : Visibility.Collapsed;
        PanelAviso.Visibility = Visibility.Visible;
    }

    private void Pintar(FotoRouter f)
    {
        PanelAviso.Visibility = Visibility.Collapsed;
        BloqueRouter.Visibility = Visibility.Visible;

        Settings s = _collector.Settings;
        EstadoRouter e = f.Estado;

        // ---- Cabecera ----
        Resumen.Text = $"{s.RouterHost}:{s.RouterPuerto} · "
                       + (s.RouterTls ? "cifrado con TLS" : "sin cifrar, dentro de la red local")
                       + " · solo lectura";

        RouterNombre.Text = e.Identidad;
        // Arquitectura may be empty; then no trailing separator is written.
        RouterModelo.Text = e.Modelo + " · RouterOS " + e.Version
                            + (e.Arquitectura.Length > 0 ? " · " + e.Arquitectura : "");
        RouterLeido.Text = "leído " + Formato.Hace(f.Momento);

        RouterEncendido.Text = e.Encendido;

        if (e.CpuPct is { } cpu)
        {
            RouterCpu.Text = Formato.Pct(cpu);
            RouterCpu.Foreground = Escala(cpu, aviso: 60, critico: 85);
        }
        else
        {
            RouterCpu.Text = "sin dato";
            // A resource reference, not a fixed brush, so the colour follows a later theme change.
            RouterCpu.SetResourceReference(TextBlock.ForegroundProperty, "TextoDeshabilitado");
        }
        RouterCpuNota.Text = e.Cpus > 0 ? $"{e.Cpus} núcleo(s)" : "";

        if (e.MemoriaTotal > 0)
        {
            // Only reached with MemoriaTotal above zero, so the division below never divides by
            // zero.
            long usada = e.MemoriaTotal - e.MemoriaLibre;
            // Example: total 256 MiB and free 64 MiB gives 192 MiB used, 75.0 %, which lands
            // exactly on the warning threshold.
            double pct = usada * 100.0 / e.MemoriaTotal;
            RouterMemoria.Text = Formato.Pct(pct);
            RouterMemoria.Foreground = Escala(pct, aviso: 75, critico: 90);
            RouterMemoriaNota.Text = Legible.Humano(usada) + " de " + Legible.Humano(e.MemoriaTotal);
        }
        else
        {
            RouterMemoria.Text = "sin dato";
            RouterMemoria.SetResourceReference(TextBlock.ForegroundProperty, "TextoDeshabilitado");
            RouterMemoriaNota.Text = "";
        }

        if (e.DiscoTotal > 0)
        {
            RouterDisco.Text = Legible.Humano(e.DiscoLibre);
            double libre = e.DiscoLibre * 100.0 / e.DiscoTotal;
            // The scale is applied to the used share: 10 % free gives 90, which is warning; 4 %
            // free gives 96, which is critical.
            RouterDisco.Foreground = Escala(100 - libre, aviso: 85, critico: 95);
            RouterDiscoNota.Text = "de " + Legible.Humano(e.DiscoTotal);
        }
        else
        {
            RouterDisco.Text = "sin dato";
            RouterDisco.SetResourceReference(TextBlock.ForegroundProperty, "TextoDeshabilitado");
            RouterDiscoNota.Text = "";
        }

        PintarDispositivos(f);
        PintarInterfaces(f);
        PintarWifi(f);
        PintarNotas(f);
    }

    private void PintarDispositivos(FotoRouter f)
    {
        int activos = f.Dispositivos.Count(d => d.Activo);
        TituloDispositivos.Text = $"Qué hay conectado · {f.Dispositivos.Count} equipos, {activos} activos ahora";

        NotaDispositivos.Text =
            "Sale de cruzar las concesiones del DHCP con la tabla ARP del router: el DHCP aporta el nombre que dio cada "
          + "equipo y el ARP ve además lo que tiene IP fija. El fabricante se deduce del principio de la MAC, así que "
          + "es una pista y no una identificación; los teléfonos modernos usan una MAC aleatoria por privacidad y ahí "
          + "no hay fabricante que deducir.";

        // Recursos del tema, no colores escritos, para que se lean igual en claro y en oscuro.
        Brush viva = (Brush)FindResource("Correcto");
        Brush apagada = (Brush)FindResource("TextoDeshabilitado");

        Dispositivos.ItemsSource = f.Dispositivos
            .Select(d => new FilaDispositivo(
                Ip: d.Ip.Length > 0 ? d.Ip : "—",
                Nombre: d.Nombre,
                Fabricante: d.Fabricante,
                Mac: d.Mac,
                Interfaz: d.Interfaz.Length > 0 ? d.Interfaz : "—",
                Estado: d.Activo ? "conectado" : "sin actividad",
                Color: d.Activo ? viva : apagada,
                Detalle: d.Detalle + " · visto por " + d.Origen))
            .ToList();
    }

    private void PintarInterfaces(FotoRouter f)
    {
        // Hasta que hay dos lecturas no se puede decir un caudal, y ponerlo a cero sería mentir.
        NotaTrafico.Text = f.HayTasas
            ? "El caudal se calcula restando los contadores de bytes del router entre dos lecturas. En la interfaz que "
              + "sale a internet, lo que entra es tu bajada."
            : "Todavía no hay dos lecturas que comparar, así que aún no se puede dar un caudal. Aparecerá en la "
              + "siguiente pasada; mientras tanto no se escribe un cero, que parecería una medida.";

        Brush viva = (Brush)FindResource("Correcto");
        Brush caida = (Brush)FindResource("Aviso");
        Brush apagada = (Brush)FindResource("TextoDeshabilitado");

        Interfaces.ItemsSource = f.Interfaces
            .Select(i =>
            {
                // Tipo always comes first; addresses and comment are added only when not empty,
                // and the accumulated counters always come last.
                var partes = new System.Collections.Generic.List<string> { i.Tipo };
                if (i.Direcciones.Length > 0) partes.Add(i.Direcciones);
                if (i.Comentario.Length > 0) partes.Add(i.Comentario);
                partes.Add($"acumulado {Legible.Humano(i.RxBytes)} ↓ / {Legible.Humano(i.TxBytes)} ↑");

                // On the internet-facing interface the router's receive direction is the user's
                // download, so the labels are renamed to match.
                string rotulo = i.EsSalidaAInternet ? "bajada ahora" : "entra ahora";
                string rotuloSalida = i.EsSalidaAInternet ? "subida ahora" : "sale ahora";

                return new FilaInterfaz(
                    Nombre: i.Nombre,
                    Detalle: string.Join(" · ", partes),
                    RotuloEntra: rotulo,
                    Entra: Caudal(i.RxBps),
                    RotuloSale: rotuloSalida,
                    Sale: Caudal(i.TxBps),
                    Color: i.Deshabilitada ? apagada : i.Activa ? viva : caida,
                    VisibilidadInternet: i.EsSalidaAInternet ? Visibility.Visible : Visibility.Collapsed);
            })
            .ToList();
    }

    private void PintarWifi(FotoRouter f)
    {
        // En un router sin radio (o sin ningún cliente conectado) el bloque no aporta: se oculta
        // en vez de dejar un encabezado con el panel vacío.
        if (!f.HayRadio || f.Wifi.Count == 0)
        {
            BloqueWifi.Visibility = Visibility.Collapsed;
            return;
        }
        BloqueWifi.Visibility = Visibility.Visible;

        NotaWifi.Text = "Ordenados de peor a mejor señal: el que está a punto de caerse es el que hay que mirar. "
                      + "Por debajo de −75 dBm la conexión ya va a tirones aunque siga conectada.";

        // Rows are shown in the order f.Wifi already has; no sorting happens here.
        Wifi.ItemsSource = f.Wifi
            .Select(c =>
            {
                Brush color = ColorSenal(c.SenalDbm);
                // Computed once and reused for both columns, so the filled and empty parts always
                // add up to one star.
                double llena = FraccionSenal(c.SenalDbm);
                return new FilaWifi(
                    Nombre: c.Nombre,
                    Mac: c.Mac,
                    Interfaz: c.Interfaz,
                    Senal: c.SenalDbm is { } dbm ? $"{dbm} dBm" : "sin dato",
                    Velocidad: c.Velocidad,
                    Conectado: "conectado " + c.Conectado,
                    Color: color,
                    Llena: new GridLength(llena, GridUnitType.Star),
                    Resto: new GridLength(1 - llena, GridUnitType.Star));
            })
            .ToList();
    }

    /// <summary>
    /// Lo que no salió y el aviso del TLS. Va aparte de las tarjetas para no mezclar un fallo
    /// puntual con un dato.
    /// </summary>
    private void PintarNotas(FotoRouter f)
    {
        if (f.NoSePudo.Count > 0)
        {
            NotaFaltas.Visibility = Visibility.Visible;
            NotaFaltas.Text = "No se pudo leer: " + string.Join("; ", f.NoSePudo) + ".";
        }
        else NotaFaltas.Visibility = Visibility.Collapsed;

        // Null and empty both hide the note.
        if (f.AvisoTls is { Length: > 0 } aviso)
        {
            NotaTls.Visibility = Visibility.Visible;
            NotaTls.Text = aviso;
        }
        else NotaTls.Visibility = Visibility.Collapsed;
    }

    // --- Convertidores para la vista -----------------------------------------------------

    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    /// <summary>
    /// Un caudal legible. Sin medida todavía se escribe «midiendo…» en vez de un cero.
    /// </summary>
    private static string Caudal(double? bytesPorSegundo)
    {
        // Null means there is no earlier reading to subtract from, which is not the same as zero
        // traffic.
        if (bytesPorSegundo is not { } v) return "midiendo…";
        // Binary units: 1 572 864 B/s is 1.5 MB/s; the es-ES culture writes it as «1,5 MB/s».
        if (v >= 1024 * 1024) return (v / (1024 * 1024)).ToString("0.0", Es) + " MB/s";
        // Example: 2 560 B/s gives 2,5 KB/s, which is rounded to «3 KB/s» because the format has
        // no decimals.
        if (v >= 1024) return (v / 1024).ToString("0", Es) + " KB/s";
        // Anything under 1 024 B/s, including real trickles, is shown as 0 KB/s.
        return "0 KB/s";
    }

    /// <summary>Color de una señal wifi: desde −60 dBm va bien, por debajo de −75 dBm va mal.</summary>
    private Brush ColorSenal(int? dbm)
    {
        if (dbm is not { } v) return (Brush)FindResource("TextoDeshabilitado");
        // The thresholds are inclusive: exactly −60 dBm is still good and exactly −75 dBm is still
        // a warning.
        if (v >= -60) return (Brush)FindResource("Correcto");
        if (v >= -75) return (Brush)FindResource("Aviso");
        return (Brush)FindResource("Critico");
    }

    /// <summary>De −90 dBm (nada) a −40 dBm (pegado), como fracción de la barra.</summary>
    private static double FraccionSenal(int? dbm)
    {
        if (dbm is not { } v) return 0;
        // Example: −65 dBm gives (−65 + 90) / 50 = 0.5. The lower limit of 0.02 keeps a sliver
        // visible even below −90 dBm; −40 dBm and above fill the bar.
        return Math.Clamp((v + 90) / 50.0, 0.02, 1);
    }

    /// <summary>
    /// Both limits are inclusive: a value equal to critico is critical, and one equal to aviso is a
    /// warning.
    /// </summary>
    private Brush Escala(double valor, double aviso, double critico)
    {
        if (valor >= critico) return (Brush)FindResource("Critico");
        if (valor >= aviso) return (Brush)FindResource("Aviso");
        return (Brush)FindResource("Correcto");
    }

    // Estos registros son filas de una vista, no datos: la unidad ya se ha resuelto
    // («↓ 1.2 MB/s», «−52 dBm») y el color llega calculado.
    private sealed record FilaInterfaz(
        string Nombre,
        string Detalle,
        string RotuloEntra,
        string Entra,
        string RotuloSale,
        string Sale,
        Brush Color,
        Visibility VisibilidadInternet);

    private sealed record FilaDispositivo(
        string Ip,
        string Nombre,
        string Fabricante,
        string Mac,
        string Interfaz,
        string Estado,
        Brush Color,
        string Detalle);

    private sealed record FilaWifi(
        string Nombre,
        string Mac,
        string Interfaz,
        string Senal,
        string Velocidad,
        string Conectado,
        Brush Color,
        GridLength Llena,
        GridLength Resto);
}
