using System;
using System.Windows;
using System.Windows.Threading;
using Vigia.Agent.Actualizacion;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Interfaz;

/// <summary>
/// La aplicación gráfica. Reparte las métricas del muestreador por la interfaz y
/// los avisos por la bandeja: ninguno de los dos recursos sabe nada del otro.
/// Muestreador y motor corren aparte; todo lo que aquí se toca va por el
/// Dispatcher de la interfaz.
/// </summary>
public sealed class Aplicacion : Application
{
    private const string Base = "pack://application:,,,/Interfaz/Tema/";

    private readonly Collector _collector;
    private Bandeja _bandeja = null!;
    private string? _avisadaVersion;

    public VentanaPrincipal Ventana { get; private set; } = null!;

    public Aplicacion(Collector collector)
    {
        _collector = collector;

        // La app vive en la bandeja: cerrar la ventana no la mata.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Diccionarios COMPLETOS, no fusionados: cada paleta lleva las mismas
        // claves.
        var paletas = Cargar("Colores.xaml");
        // The palette dictionary is stored under a key rather than merged, so its "Claro" and
        // "Oscuro" subdictionaries never feed resource lookups directly. Only the chosen palette's
        // keys are copied up.
        Resources["PaletaColores"] = paletas;

        Resources.MergedDictionaries.Add(Cargar("Tipografia.xaml"));
        Resources.MergedDictionaries.Add(Cargar("Controles.xaml"));

        // El tema se aplica antes de montar nada, así arrancar ya sale con la
        // paleta que toca.
        var paleta = (ResourceDictionary)paletas[EsOscuro() ? "Oscuro" : "Claro"]!;
        // Each copied entry becomes a top-level resource, and top-level entries win over the
        // merged Tipografia and Controles dictionaries for the same key.
        foreach (var clave in paleta.Keys)
        {
            Resources[clave] = paleta[clave];
        }
    }

    /// <summary>
    /// Qué paleta toca. En modo automático manda la preferencia del sistema.
    /// </summary>
    internal bool EsOscuro() => _collector.Settings.Tema switch
    {
        "claro" => false,
        "oscuro" => true,
        _ => Mica.SistemaEnOscuro()
    };

    private static ResourceDictionary Cargar(string fichero) => new()
    {
        Source = new Uri(Base + fichero, UriKind.Absolute)
    };

    /// <summary>
    /// Se avisa con la causa cuando la interfaz se cae: el hilo de la interfaz,
    /// que es justo el que no tiene ya manejador propio.
    /// </summary>
    public Action<Exception, string>? AlFallar { get; set; }

    /// <summary>
    /// Vista con la que se abre la app, por si quien la lanza pide una concreta.
    /// Vacío cuando se abre sola.
    /// </summary>
    public string? Modo { get; set; }

    /// <summary>
    /// Servicio de actualizaciones del que cuelga la bandeja: su estado alimenta
    /// el aviso del globo y el de los ajustes. La fábrica lo crea y lo
    /// arranca; null salta comprobaciones en los tests.
    /// </summary>
    public ServicioActualizacion? Actualizaciones { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Un manejador que falla en un clic no se lleva la app por delante.
        DispatcherUnhandledException += (_, args) =>
        {
            AlFallar?.Invoke(args.Exception, "interfaz WPF");
            // Marking the exception handled keeps the dispatcher loop alive. Exceptions on other
            // threads do not reach this handler.
            args.Handled = true;
        };

        Ventana = new VentanaPrincipal(_collector);
        Ventana.Show();

        // Antes de montar la bandeja.
        if (!string.IsNullOrEmpty(Modo)) Ventana.IrA(Modo!.ToLowerInvariant());

        // The tray and the update channel are wired only after the window exists, because both
        // callbacks touch Ventana.
        MontarBandeja();
        EscucharCanal();
    }

    private void MontarBandeja()
    {
        _bandeja = new Bandeja(_collector)
        {
            AlAbrir = MostrarVentana,
            AlBuscarActualizacion = async () =>
            {
                if (Actualizaciones != null) await Actualizaciones.ComprobarAsync();
            },
            AlSalir = () =>
            {
                // The flag is set before Shutdown, since Shutdown closes the window.
                if (Ventana != null) Ventana.CierreReal = true;
                Shutdown();
            }
        };

        // Cada muestreo refresca el tooltip de la bandeja: estamos en el hilo
        // del muestreador y la NotifyIcon hay que tocarla en el de la interfaz.
        _collector.Sampled += snap => Dispatcher.BeginInvoke(() => _bandeja?.Refrescar(snap));

        // Disposing on Exit removes the icon instead of leaving it in the tray after the process
        // ends.
        Exit += (_, _) => _bandeja?.Dispose();
    }

    private void MostrarVentana()
    {
        if (Ventana is null) return;
        Ventana.Show();
        // A minimized window is restored before Activate so it actually comes to the front.
        if (Ventana.WindowState == WindowState.Minimized) Ventana.WindowState = WindowState.Normal;
        Ventana.Activate();
    }

    /// <summary>
    /// Del canal de actualizaciones cuelgan dos avisos: el globo de la bandeja
    /// (una sola vez por versión) y la marca en la ventana, esa sí mientras siga
    /// pendiente.
    /// </summary>
    private void EscucharCanal()
    {
        if (Actualizaciones is null) return;
        // The current state is applied at once, because Cambio only reports later changes.
        Aviso(Actualizaciones.Estado);
        // Cambio can arrive off the interface thread, so Aviso is marshalled through the
        // Dispatcher.
        Actualizaciones.Cambio += estado => Dispatcher.BeginInvoke(() => Aviso(estado));
    }

    private void Aviso(EstadoActualizacion estado)
    {
        bool pendiente = estado.Estado == EstadoCanal.Disponible
            && !string.IsNullOrEmpty(estado.VersionDisponible);

        // The window mark follows every state. Any state that is not pending clears it with null.
        Ventana?.MarcarActualizacion(pendiente ? estado.VersionDisponible : null);

        // Only a version different from the last announced one shows a balloon. For example, 1.2
        // then 1.2 gives one balloon, while 1.2, 1.3 and then 1.2 again gives three.
        if (!pendiente || estado.VersionDisponible == _avisadaVersion) return;
        _avisadaVersion = estado.VersionDisponible;

        _bandeja?.Notificar(
            "Vigía " + estado.VersionDisponible + " disponible",
            "Pulsa aquí para ver qué cambia e instalarla.",
            alPulsar: () =>
            {
                MostrarVentana();
                // The window is shown first so the settings view opens on a visible window.
                Ventana?.IrA("ajustes");
            });
    }
}
