/*
 * Shows and edits the agent's settings page: alert thresholds, sampling interval, theme, history
 * retention, update channel, webhook and SMTP alerts, router access, the local Ollama chat and its
 * semantic memory. Every control writes straight into _collector.Settings and then saves the whole
 * object through SettingsStore.Save, so there is no separate apply step. Single-choice options are
 * radio-button groups built by MontarSegmentos, whose Tag carries the label handed back to that
 * option's callback. Text boxes commit through their own handlers. Cargar refills every control
 * when the page is built and each time it becomes visible, with _cargando raised so the change
 * events this triggers neither save nor re-apply anything. Update, alert, router and chat probes
 * run asynchronously on button presses and report through the main window's Avisar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Vigia.Agent.Actualizacion;
using Vigia.Agent.Avisos;
using Vigia.Agent.Chat;
using Vigia.Agent.Memoria;
using Vigia.Agent.Router;
using Vigia.Agent.Sampling;
using Vigia.Agent.Storage;
using EstadoDeCanal = Vigia.Agent.Actualizacion.EstadoCanal;

namespace Vigia.Agent.Interfaz.Modos;

/// <summary>
/// Ajustes. Las opciones no son desplegables: cada valor enseña todas sus posibilidades y la
/// que está en vigor es la que luce marcada.
/// </summary>
public partial class ModoAjustes : UserControl
{
    /// <summary>
    /// Shared source of everything the page reads: settings, machine data, latest snapshot, history
    /// and notifier. Handlers mutate _collector.Settings in place and then persist it, so the
    /// object shown is the one the rest of the agent reads.
    /// </summary>
    private readonly Collector _collector;
    // El cargado del formulario también lanza señales de cambio; sin esto, rellenar el formulario
    // escribiría el disco y aplicaría cada opción de nuevo.
    private bool _cargando = true;

    /// <summary>
    /// Order matters here: InitializeComponent must create the named panels before the Montar*
    /// calls fill them. Cargar runs while _cargando is still true from its initializer, and the
    /// flag is lowered only at the very end. Until then, option changes and slider moves caused by
    /// filling the form are ignored.
    /// </summary>
    public ModoAjustes(Collector collector)
    {
        _collector = collector;
        InitializeComponent();
        // Thresholds are built once as bound rows; later refreshes only change the other controls,
        // not this list.
        MontarUmbrales();
        // The interval is stored as the display label itself ("5 s", "5 min"…), so the stored
        // string must match one of these four texts exactly or no option appears checked.
        MontarSegmentos(Intervalos, new[] { "1.5 s", "5 s", "30 s", "5 min" },
            _collector.Settings.Intervalo, AlCambiarIntervalo);
        // The theme is stored in lowercase ("claro", "oscuro") and shown capitalised. Any other
        // stored value, including "sistema" or an unknown string, lands on "Sistema".
        MontarSegmentos(Temas, new[] { "Sistema", "Claro", "Oscuro" },
            _collector.Settings.Tema switch { "claro" => "Claro", "oscuro" => "Oscuro", _ => "Sistema" },
            AlCambiarTema);
        MontarAvisos();
        MontarRouter();
        MontarChat();
        MontarMemoria();
        // Reloading on every show picks up changes made while the page was hidden, such as a new
        // history row count or a different update state. It runs only when the new visibility is
        // true.
        IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) Cargar(); };
        // The update service exists only when the running application is an Aplicacion. Without
        // it, no subscription is made and PintarCanal reports the channel as unavailable.
        if (ServicioDeActualizacion is { } servicio)
        {
            servicio.Cambio += AlCambiarCanalDeActualizaciones;
            // Detaching on Unloaded stops the service from keeping this control alive and from
            // repainting a page that is no longer shown.
            Unloaded += (_, _) => servicio.Cambio -= AlCambiarCanalDeActualizaciones;
        }
        // This first fill runs with _cargando still true, so none of the segment or slider changes
        // it causes write to disk.
        Cargar();
        _cargando = false;
    }

    /// <summary>
    /// Pushes every stored setting into its control and repaints the derived panels. It saves and
    /// restores the previous _cargando value instead of forcing it to false. From the constructor
    /// the flag stays true until the constructor lowers it; from IsVisibleChanged it returns to
    /// false. The restore is in finally, so an exception while filling cannot leave the page
    /// permanently deaf to user changes.
    /// </summary>
    private void Cargar()
    {
        var anterior = _cargando;
        _cargando = true;
        try
        {
        // One settings reference is read for the whole fill, so every control reflects the same
        // object.
        var s = _collector.Settings;
        Version.Text = $"Vigía {ServicioActualizacion.VersionActual} · " +
            $"datos en {SettingsStore.DataDirectory}";
        AvisoInforme.Text = "El informe lleva el nombre del equipo y del usuario, los procesos en marcha, los puertos " +
            "abiertos y los hallazgos de seguridad: es un buen mapa de este equipo, así que trátalo como tal al enviarlo.";
        // With _cargando raised, this slider move does not reach AlCambiarRetencion's save path,
        // so the label is set explicitly on the next line.
        Retencion.Value = s.RetencionDias;
        TextoRetencion.Text = $"{s.RetencionDias} d";
        // CountRows is queried on each reload, so the figure tracks pruning between visits.
        NotaRetencion.Text = $"El historial se guarda como un promedio por minuto y se poda cada hora. " +
            $"Ahora ocupa {_collector.History.CountRows()} filas.";
        // Text boxes get the raw stored strings; trimming and validation only happen when the user
        // edits them.
        Canal.Text = s.CanalActualizaciones;
        AvisoUrl.Text = s.AvisoWebhookUrl;
        AvisoServidor.Text = s.AvisoSmtpServidor;
        AvisoPuerto.Text = s.AvisoSmtpPuerto.ToString();
        AvisoUsuario.Text = s.AvisoSmtpUsuario;
        AvisoDe.Text = s.AvisoSmtpDe;
        AvisoPara.Text = s.AvisoSmtpPara;
        // Password boxes are always emptied rather than filled: only the protected form is kept in
        // settings, and whether one exists is shown by PintarAvisos and PintarRouter.
        AvisoClave.Clear();
        // Each segment group is re-checked from the current setting through the same label mapping
        // used when it was built, so the labels here must stay in step with MontarAvisos.
        SincronizarSegmentos(AvisosGeneral, Etiqueta(s.AvisosActivos));
        SincronizarSegmentos(AvisosGravedad, EtiquetaGravedad(s.AvisoGravedad));
        SincronizarSegmentos(AvisosCese, Etiqueta(s.AvisoAlCesar));
        SincronizarSegmentos(AvisoWebhookEncendido, Etiqueta(s.AvisoWebhookActivo));
        // The webhook format goes through CanalWebhook.Etiqueta, the same mapping MontarAvisos
        // uses for its option labels.
        SincronizarSegmentos(AvisoFormato, CanalWebhook.Etiqueta(s.AvisoWebhookFormato));
        SincronizarSegmentos(AvisoCorreoEncendido, Etiqueta(s.AvisoCorreoActivo));
        SincronizarSegmentos(AvisoTls, Etiqueta(s.AvisoSmtpTls));
        RouterHostCaja.Text = s.RouterHost;
        RouterPuertoCaja.Text = s.RouterPuerto.ToString();
        RouterUsuarioCaja.Text = s.RouterUsuario;
        RouterClaveCaja.Clear();
        SincronizarSegmentos(RouterEncendido, Etiqueta(s.RouterActivo));
        SincronizarSegmentos(RouterTlsSeg, Etiqueta(s.RouterTls));
        // Repaints the router password status and its forget button for the stored protected
        // password.
        PintarRouter();
        ChatUrl.Text = s.ChatOllamaUrl;
        // Only the displayed value is clamped to the slider's 2048–32768 range. The setting itself
        // is untouched: a stored 65536 shows as 32768 and stays 65536 until the slider is moved.
        ChatVentana.Value = Math.Clamp(s.ChatContexto, 2048, 32768);
        ChatTemperatura.Value = Math.Clamp(s.ChatTemperatura, 0.0, 1.0);
        SincronizarSegmentos(ChatEncendido, Etiqueta(s.ChatActivo));
        PintarChat();
        MemoriaModelo.Text = s.MemoriaModeloEmbeddings;
        MemoriaPuertoCaja.Text = s.MemoriaPuerto.ToString();
        SincronizarSegmentos(MemoriaEncendida, Etiqueta(s.MemoriaActiva));
        // When the registry holds no MemoriaSemantica instance, a fixed sentence explains that
        // memory is not running instead of a live status.
        PintarMemoria(Memoria?.Estado ?? "La memoria no está levantada en esta ejecución.");
        PintarSistema();
        PintarCanal();
        PintarAvisos();
        }
        finally
        {
            // Restores whatever the flag was on entry.
            _cargando = anterior;
        }
    }

    /// <summary>
    /// Each row carries its own key, unit, range and note. The keys "cpu", "ram", "disco" and
    /// "temp" are exactly the cases AlCambiarUmbral switches on, so a new row needs a matching case
    /// there.
    /// </summary>
    private void MontarUmbrales()
    {
        var s = _collector.Settings;
        // A fixed array, not an observable collection: rows never change after mounting, only
        // their Valor.
        Umbrales.ItemsSource = new[]
        {
            new Umbral("cpu", "CPU sostenida", "%", 50, 99, "Solo dispara si el uso se mantiene por encima más de 2 minutos seguidos.", s.UmbralCpu),
            new Umbral("ram", "Memoria en uso", "%", 50, 99, "Se mide sobre la memoria física total, incluida la caché en uso.", s.UmbralRam),
            new Umbral("disco", "Ocupación de disco", "%", 50, 99, "Se evalúa en cada unidad fija montada.", s.UmbralDisco),
            new Umbral("temp", "Temperatura", "°C", 60, 95, "Solo se evalúa si la placa expone sensores térmicos legibles.", s.UmbralTemp),
        };
    }

    // Opción única: el segmentado enseña todas las opciones y la marcada es la que está en vigor.
    // No es un desplegable.
    private void MontarSegmentos(Panel destino, string[] opciones, string activa, Action<string> alElegir)
    {
        // Clearing first lets a panel be rebuilt without duplicating its buttons.
        destino.Children.Clear();
        // Buttons appear in the array's order, which is the order the options are shown.
        foreach (string texto in opciones)
        {
            // GroupName is the panel's name, so each panel forms its own exclusive group and
            // checking one option unchecks only its siblings. The Tag keeps the label that is
            // handed to the callback.
            RadioButton opcion = new()
            {
                Content = texto,
                GroupName = destino.Name,
                Tag = texto,
                IsChecked = texto == activa,
                Style = (Style)FindResource("ElementoNavegacion"),
                Height = 26,
                Margin = new Thickness(1, 0, 1, 0),
                Padding = new Thickness(12, 0, 12, 0),
            };
            // IsChecked is set in the initializer before this handler is attached, so building a
            // pre-checked option does not fire it. Later checks made by SincronizarSegmentos do
            // fire it, and the _cargando test turns those into no-ops.
            opcion.Checked += (s, _) =>
            {
                // The callback receives the label text, not an index; callers map it back to a
                // stored value.
                if (!_cargando) alElegir((string)((RadioButton)s).Tag);
            };
            // Added in the same order as the options array.
            destino.Children.Add(opcion);
        }
    }

    /// <summary>
    /// Matches on the Tag label. A stored value with no matching option leaves every button
    /// unchecked. Setting IsChecked to true raises Checked, so this is only called while _cargando
    /// is raised.
    /// </summary>
    private static void SincronizarSegmentos(Panel destino, string activa)
    {
        foreach (UIElement hijo in destino.Children)
        {
            // Non-radio children of the panel are skipped.
            if (hijo is RadioButton r) r.IsChecked = (string)r.Tag == activa;
        }
    }

    /// <summary>
    /// Rebuilds the whole list on every call, so nothing is kept between visits.
    /// </summary>
    private void PintarSistema()
    {
        var m = _collector.Machine;
        // Latest can be null before the first sample is taken. The network and uptime rows then
        // show "—" instead of failing.
        var snap = _collector.Latest;
        // FilaSistema is a two-column label/value row.
        Sistema.ItemsSource = new List<FilaSistema>
        {
            new("Equipo", m.Nombre + " · " + m.Usuario),
            new("Sistema operativo", m.SistemaOperativo),
            new("Procesador", m.CpuModelo + " · " + m.CpuGhz),
            new("Núcleos", $"{m.NucleosFisicos} físicos · {m.NucleosLogicos} lógicos"),
            new("Memoria instalada", Modelo.Formato.Gb(m.RamTotalGb)),
            new("Gráficos", m.GpuModelo),
            new("Placa base", m.Placa),
            new("Red", snap is null ? "—" : snap.Red.Ip + " · " + snap.Red.Adaptador),
            new("Encendido desde hace", snap?.TiempoEncendido ?? "—"),
            new("Privilegios", m.Elevado ? "Administrador" : "Usuario estándar"),
        };
    }

    // ---- Canal de actualizaciones.

    private void AlCambiarCanalDeActualizaciones(EstadoActualizacion estado) =>
        Dispatcher.BeginInvoke(new Action(PintarCanal));

    /// <summary>
    /// Repaints the update section from the service's current state. Cambio notifications are
    /// queued through Dispatcher.BeginInvoke before reaching here, so the repaint runs on the UI
    /// thread whichever thread raised the event.
    /// </summary>
    private void PintarCanal()
    {
        // The service is read again on each call rather than cached.
        var servicio = ServicioDeActualizacion;
        if (servicio is null)
        {
            EstadoCanal.Text = "Canal no disponible";
            DetalleCanal.Text = "";
            BotonInstalar.Visibility = Visibility.Collapsed;
            return;
        }

        // One state read drives every element below, so text, notes and buttons cannot disagree
        // with each other.
        var estado = servicio.Estado;
        // "hay" means a newer version is ready to install; it controls the notes list and the
        // install button together.
        bool hay = estado.Estado == EstadoDeCanal.Disponible;
        bool bajando = estado.Estado == EstadoDeCanal.Descargando;
        // The progress bar is painted before the status text and is shown only while downloading.
        PintarProgreso(estado, bajando);
        // The switch arm "_" covers any state not listed, shown as not yet checked.
        EstadoCanal.Text = estado.Estado switch
        {
            EstadoDeCanal.Disponible => "Versión " + estado.VersionDisponible + " disponible",
            EstadoDeCanal.AlDia => "Estás en la última versión publicada",
            EstadoDeCanal.Descargando => $"Descargando… {estado.ProgresoPct} %",
            EstadoDeCanal.Instalando => "Instalando",
            EstadoDeCanal.Error => "No se pudo comprobar",
            EstadoDeCanal.SinConfigurar => "Canal no configurado",
            _ => "Sin comprobar",
        };
        // A detail from the service takes priority. Otherwise the last check time is shown, or, if
        // there has never been a check, only the note about signed manifests.
        DetalleCanal.Text = estado.Detalle ?? (estado.UltimaComprobacion is { } c
            ? "Última comprobación " + Modelo.Formato.Hace(c) + ". Solo se aceptan manifiestos firmados con la clave del proyecto."
            : "Vigía solo acepta manifiestos firmados con la clave del proyecto.");
        // Setting the notes source to null empties the list when nothing is available.
        NotasVersion.ItemsSource = hay ? estado.Notas : null;
        // The install button is collapsed in every state except Disponible.
        BotonInstalar.Visibility = hay ? Visibility.Visible : Visibility.Collapsed;
        if (hay) BotonInstalar.Content = "Actualizar a " + estado.VersionDisponible;
        // Searching stays possible in every state except downloading and installing, including
        // Error and SinConfigurar.
        BotonBuscar.IsEnabled = !bajando && estado.Estado != EstadoDeCanal.Instalando;
    }

    // ---- Barra de aplicación de las actualizaciones.

    private void PintarProgreso(EstadoActualizacion e, bool bajando)
    {
        // The bar is collapsed whenever there is no download; the rest of the method only runs
        // while downloading.
        Progreso.Visibility = bajando ? Visibility.Visible : Visibility.Collapsed;
        if (!bajando) return;
        // Two star-sized columns split the width by percentage. At 35 % they get 35* and 65*, so
        // the filled part takes 35 % of the bar.
        ParteHecha.Width = new GridLength(e.ProgresoPct, GridUnitType.Star);
        ParteFalta.Width = new GridLength(100 - e.ProgresoPct, GridUnitType.Star);
        string detalle = "";
        // A time estimate needs a speed above 0.01 MB/s and bytes still pending; otherwise the
        // detail suffix stays empty.
        if (e.VelocidadMbs > 0.01 && e.TotalBytes > e.DescargadosBytes)
        {
            // Speed is in MB/s, so it is multiplied by 1048576 to get bytes per second. With 50
            // MiB left at 2 MB/s: 52428800 / 2097152 = 25 s.
            double restantes = (e.TotalBytes - e.DescargadosBytes) / (e.VelocidadMbs * 1048576.0);
            // Under 90 seconds the estimate is shown in seconds, otherwise in minutes. With 240
            // MiB left at 1 MB/s that is 240 s, shown as "quedan 4 min".
            detalle = restantes < 90 ? $" · quedan {restantes:0} s" : $" · quedan {restantes / 60.0:0} min";
        }
        // Byte counts are shown through Legible.Humano; speed always uses one decimal.
        DetalleProgreso.Text = $"{Legible.Humano(e.DescargadosBytes)} de {Legible.Humano(e.TotalBytes)} " +
            $"({e.ProgresoPct} %) · {e.VelocidadMbs:0.0} MB/s{detalle}";
    }

    /// <summary>
    /// Null whenever Application.Current is not an Aplicacion; every caller checks for that.
    /// </summary>
    private ServicioActualizacion? ServicioDeActualizacion => (Application.Current as Aplicacion)?.Actualizaciones;

    // ---- Persistencia y aplicación.

    private void Guardar() => SettingsStore.Save(_collector.Settings);

    /// <summary>
    /// Bound to every threshold slider. The row key comes from the slider's Tag, and a sender
    /// without a string Tag is ignored.
    /// </summary>
    private void AlCambiarUmbral(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The property pattern both checks the sender type and extracts the Tag in one test.
        if (_cargando || sender is not Slider { Tag: string clave }) return;

        // Slider values are rounded to whole units: 87.6 is stored as 88.
        int valor = (int)Math.Round(e.NewValue);
        var s = _collector.Settings;
        // An unknown key assigns nothing, but the settings are still saved below.
        switch (clave)
        {
            case "cpu": s.UmbralCpu = valor; break;
            case "ram": s.UmbralRam = valor; break;
            case "disco": s.UmbralDisco = valor; break;
            case "temp": s.UmbralTemp = valor; break;
        }
        // Guardar writes the whole settings object, not just this field, so any other pending
        // in-memory change is saved too.
        Guardar();
    }

    /// <summary>
    /// Retention in whole days, rounded from the slider value.
    /// </summary>
    private void AlCambiarRetencion(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // TextoRetencion can be null if the slider raises ValueChanged before that element is
        // created during InitializeComponent; the guard covers that as well as the reload.
        if (_cargando || TextoRetencion is null) return;
        // The label is updated here because the slider itself shows no number.
        int dias = (int)Math.Round(e.NewValue);
        _collector.Settings.RetencionDias = dias;
        TextoRetencion.Text = $"{dias} d";
        Guardar();
    }

    /// <summary>
    /// The label chosen ("30 s", "5 min"…) is stored as is.
    /// </summary>
    private void AlCambiarIntervalo(string opcion)
    {
        // Only the setting changes here; this handler calls nothing on the collector to restart
        // sampling.
        _collector.Settings.Intervalo = opcion;
        Guardar();
        Avisar("Muestreando cada " + opcion + ".");
    }

    /// <summary>
    /// Persists the theme and applies it immediately to the hosting window.
    /// </summary>
    private void AlCambiarTema(string opcion)
    {
        // "Sistema" and any unknown label are stored as "sistema".
        _collector.Settings.Tema = opcion switch { "Claro" => "claro", "Oscuro" => "oscuro", _ => "sistema" };
        Guardar();
        // If the page is not hosted in VentanaPrincipal, the choice is saved but only applied by
        // whoever reads the setting later.
        if (Window.GetWindow(this) is VentanaPrincipal ventana)
        {
            // "sistema" asks Mica whether Windows is currently in dark mode; the two fixed themes
            // ignore it.
            bool oscuro = _collector.Settings.Tema switch
            {
                "claro" => false,
                "oscuro" => true,
                _ => Mica.SistemaEnOscuro(),
            };
            // The window receives only a dark/light flag, not the stored key.
            ventana.AplicarTema(oscuro);
        }
    }

    // ---- Actualizaciones.

    private void AlCambiarCanal(object sender, RoutedEventArgs e)
    {
        // Commits the update channel URL typed in the box, after checking its scheme.
        if (_cargando) return;
        // Trimmed first, so surrounding spaces neither fail the check nor get stored.
        string valor = Canal.Text.Trim();
        // Un canal no https por dentro se rechazaría al comprobar; mejor avisar ya, al escribirlo.
        if (valor.Length > 0 && !valor.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !valor.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase)
            && !valor.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase))
        {
            Avisar("El canal tiene que ser una dirección https.", error: true);
            // Rejected input is replaced by the last saved channel, so the box never shows a value
            // that is not in effect.
            Canal.Text = _collector.Settings.CanalActualizaciones;
            return;
        }
        // Accepted values are saved trimmed.
        _collector.Settings.CanalActualizaciones = valor;
        // The channel is persisted before any check runs, so the check reads the new value from
        // settings.
        Guardar();
        // Every non-empty channel saved triggers an immediate check against it, unless the search
        // button is off because a check, download or install is running.
        if (valor.Length > 0 && BotonBuscar.IsEnabled) AlBuscarActualizacion(sender, e);
    }

    /// <summary>
    /// Manual or triggered update check. It locks the button for the duration and always repaints
    /// from the service state afterwards.
    /// </summary>
    private async void AlBuscarActualizacion(object sender, RoutedEventArgs e)
    {
        var servicio = ServicioDeActualizacion;
        // No service means the button does nothing at all.
        if (servicio is null) return;
        // Disabling the button also stops AlCambiarCanal from starting a second check while this
        // one is running.
        BotonBuscar.IsEnabled = false;
        BotonBuscar.Content = "Buscando…";
        // Exceptions are swallowed here because the service state, repainted in finally, is what
        // the user sees.
        try { await servicio.ComprobarAsync(); }
        catch { /* el estado queda en Error; se pinta abajo */ }
        finally
        {
            // Re-enabled before PintarCanal, which may disable the button again if the state is
            // now downloading or installing.
            BotonBuscar.IsEnabled = true;
            BotonBuscar.Content = "Buscar ahora";
            // Repainting here refreshes the status text, notes and install button from whatever
            // state the check left behind.
            PintarCanal();
        }
    }

    /// <summary>
    /// Installs the version on offer; the service reports success and a message as a pair.
    /// </summary>
    private async void AlInstalarActualizacion(object sender, RoutedEventArgs e)
    {
        var servicio = ServicioDeActualizacion;
        if (servicio is null) return;
        BotonInstalar.IsEnabled = false;
        try
        {
            // The message is shown in every case, flagged as an error when ok is false.
            var (ok, detalle) = await servicio.InstalarAsync();
            // The notice goes through the main window, so it is lost if the page is hosted
            // elsewhere.
            Avisar(detalle, error: !ok);
        }
        finally
        {
            // Re-enabled and repainted even if InstalarAsync throws; the exception itself is not
            // caught here.
            BotonInstalar.IsEnabled = true;
            PintarCanal();
        }
    }

    /// <summary>
    /// CSV export; Informe.Exportar reports failure by returning null instead of throwing.
    /// </summary>
    private void AlExportar(object sender, RoutedEventArgs e)
    {
        // The notice shows the saved file path so the user can find it.
        var ruta = Informe.Exportar(_collector);
        if (ruta is not null) Avisar("Tabla CSV guardada en " + ruta + ".");
        else Avisar("No se pudo generar la tabla CSV.", error: true);
    }

    // El informe no sale por sí solo: lleva datos de este equipo, así que se pregunta antes de
    // generarlo.
    private void AlGenerarInforme(object sender, RoutedEventArgs e)
    {
        // The question repeats the warning shown in AvisoInforme, since the report describes this
        // machine.
        var aviso = MessageBox.Show(
            "El informe lleva el nombre del equipo y del usuario, los procesos en marcha, los puertos " +
            "abiertos y los hallazgos de seguridad: es un buen mapa de este equipo, así que trátalo como " +
            "tal al enviarlo.\n\n¿Se genera?",
            "Informe de incidente", MessageBoxButton.YesNo, MessageBoxImage.Information);
        // Any answer other than Yes, including closing the box, cancels without writing anything.
        if (aviso != MessageBoxResult.Yes) return;

        // As with the CSV, a null path means the report could not be written.
        var ruta = InformeIncidente.Exportar(_collector);
        // The failure notice is shown and the method returns, so the success message below only
        // appears with a real path.
        if (ruta is null) { Avisar("No se pudo generar el informe.", error: true); return; }
        // Sin auditoría esta sesión la sección saldría vacía sin más; el informe lo cuenta en vez
        // de parecer incompleto, y aquí se dice también.
        Avisar(_collector.Seguridad?.Ultima is null
            ? "Informe guardado en " + ruta + ". Nadie ha auditado la seguridad en esta sesión, " +
              "así que el informe lo dice en vez de dejar esa sección vacía."
            : "Informe guardado en " + ruta + ".");
    }

    /// <summary>
    /// Shared labels for every yes/no group; Etiqueta and EsSi must use these same strings.
    /// </summary>
    private static readonly string[] SiNo = ["Sí", "No"];
    /// <summary>
    /// The three severity labels map to "Crítica", "Media" and "Baja" through ClaveGravedad.
    /// </summary>
    private static readonly string[] Gravedades = ["Solo críticas", "Críticas y medias", "Todas"];

    /// <summary>
    /// Turns a stored bool into the label to check.
    /// </summary>
    private static string Etiqueta(bool activo) => activo ? "Sí" : "No";
    /// <summary>
    /// Only the exact label "Sí" counts as true; anything else reads as false.
    /// </summary>
    private static bool EsSi(string opcion) => opcion == "Sí";

    /// <summary>
    /// Label to stored severity key. "Críticas y medias" gives "Media", "Todas" gives "Baja", and
    /// any other label falls back to "Crítica".
    /// </summary>
    private static string ClaveGravedad(string etiqueta) => etiqueta switch
    {
        "Críticas y medias" => "Media",
        "Todas" => "Baja",
        _ => "Crítica",
    };

    /// <summary>
    /// The inverse mapping. A stored key that is neither "Media" nor "Baja" is shown as "Solo
    /// críticas", matching the fallback above.
    /// </summary>
    private static string EtiquetaGravedad(string clave) => clave switch
    {
        "Media" => "Críticas y medias",
        "Baja" => "Todas",
        _ => "Solo críticas",
    };

    /// <summary>
    /// Option labels come from CanalWebhook, so adding a format there adds an option here with no
    /// change on this page.
    /// </summary>
    private static string[] EtiquetasFormato() =>
        CanalWebhook.Formatos.Select(CanalWebhook.Etiqueta).ToArray();

    /// <summary>
    /// Reverse lookup by label. If no format has that label, "auto" is stored.
    /// </summary>
    private static string ClaveFormato(string etiqueta) =>
        CanalWebhook.Formatos.FirstOrDefault(f => CanalWebhook.Etiqueta(f) == etiqueta) ?? "auto";

    // ---- Avisos ---------------------------------------------------------------------------

    private void MontarAvisos()
    {
        // Each callback below captures this settings object, writes one field, then saves. The
        // webhook format option also repaints, and the general switch also tells the user what
        // changed.
        var s = _collector.Settings;
        // The general switch controls whether alerts leave the machine at all; the channel
        // switches below control which channels are used.
        MontarSegmentos(AvisosGeneral, SiNo, Etiqueta(s.AvisosActivos), opcion =>
        {
            s.AvisosActivos = EsSi(opcion);
            Guardar();
            Avisar(s.AvisosActivos ? "Los avisos saldrán del equipo en cuanto empiece una alerta."
                : "Avisos fuera del equipo desactivados.");
        });
        // Severity is stored as a key, not as its label; see ClaveGravedad.
        MontarSegmentos(AvisosGravedad, Gravedades, EtiquetaGravedad(s.AvisoGravedad), opcion =>
        {
            s.AvisoGravedad = ClaveGravedad(opcion);
            Guardar();
        });
        MontarSegmentos(AvisosCese, SiNo, Etiqueta(s.AvisoAlCesar), opcion =>
        {
            s.AvisoAlCesar = EsSi(opcion);
            Guardar();
        });
        MontarSegmentos(AvisoWebhookEncendido, SiNo, Etiqueta(s.AvisoWebhookActivo), opcion =>
        {
            s.AvisoWebhookActivo = EsSi(opcion);
            Guardar();
        });
        // Format labels come from CanalWebhook, and the checked one is the label of the stored
        // format key.
        MontarSegmentos(AvisoFormato, EtiquetasFormato(), CanalWebhook.Etiqueta(s.AvisoWebhookFormato), opcion =>
        {
            s.AvisoWebhookFormato = ClaveFormato(opcion);
            Guardar();
            // Repainting is needed because the format note describes the format that would
            // actually be sent.
            PintarAvisos();
        });
        MontarSegmentos(AvisoCorreoEncendido, SiNo, Etiqueta(s.AvisoCorreoActivo), opcion =>
        {
            s.AvisoCorreoActivo = EsSi(opcion);
            Guardar();
        });
        MontarSegmentos(AvisoTls, SiNo, Etiqueta(s.AvisoSmtpTls), opcion =>
        {
            s.AvisoSmtpTls = EsSi(opcion);
            Guardar();
        });
    }

    /// <summary>
    /// Repaints the explanatory texts of the alert section from the current settings and the
    /// notifier state.
    /// </summary>
    private void PintarAvisos()
    {
        // Settings are read fresh, so this reflects the latest saved values.
        var s = _collector.Settings;
        // Se dice qué se envía, no solo qué opción está marcada: en automático el efecto depende
        // de la dirección.
        NotaFormato.Text = s.AvisoWebhookFormato == "auto"
            ? "Se deduce del dominio de la dirección. Con la de ahora se enviaría en formato "
              + CanalWebhook.Etiqueta(CanalWebhook.Resolver(s.AvisoWebhookFormato, s.AvisoWebhookUrl)) + "."
            : "Se envía siempre en formato " + CanalWebhook.Etiqueta(s.AvisoWebhookFormato) + ", sin mirar la dirección.";

        // Only the protected string is inspected; the password is never decrypted to draw this
        // status.
        bool hay = Secreto.Hay(s.AvisoSmtpClaveProtegida);
        EstadoClave.Text = hay
            ? "Contraseña guardada y cifrada con DPAPI: solo la puede leer este usuario en este equipo. " +
              "Si se reinstala Windows o se cambia de perfil, hay que volver a escribirla."
            : "Sin contraseña. Al escribirla se cifra con DPAPI; en ajustes.json nunca se guarda en claro.";
        // Forgetting is offered only when a protected password exists.
        BotonOlvidarClave.IsEnabled = hay;

        // El resultado del último envío persiste entre entradas a Ajustes: si no, el aviso de
        // prueba desaparecía en cuanto se salía del modo y pensabas —razonablemente— que nada
        // había pasado.
        var notificador = _collector.Notificador;
        // The result line is shown only when the notifier has both a result and a send time.
        // Otherwise ResultadoPrueba keeps whatever it showed before.
        if (notificador.UltimoResultado is { } ultimo && notificador.UltimoEnvio is { } cuando)
        {
            // Alerts dropped after failed delivery are appended as a count, e.g. "· 3 aviso(s)
            // descartados…".
            string perdidos = notificador.Descartados > 0
                ? $" · {notificador.Descartados} aviso(s) descartados por no poder entregarlos" : "";
            ResultadoPrueba.Visibility = Visibility.Visible;
            ResultadoPrueba.Text = $"Último envío {Modelo.Formato.Hace(cuando)}: {ultimo}{perdidos}";
        }
    }

    /// <summary>
    /// Commits the webhook URL once CanalWebhook.UrlAceptable accepts it; otherwise the saved URL
    /// is put back.
    /// </summary>
    private void AlCambiarWebhookUrl(object sender, RoutedEventArgs e)
    {
        if (_cargando) return;
        string valor = AvisoUrl.Text.Trim();
        // Acceptance is entirely up to CanalWebhook.UrlAceptable, including whatever it decides
        // for an empty string.
        if (!CanalWebhook.UrlAceptable(valor))
        {
            Avisar("La dirección del webhook tiene que ser https.", error: true);
            // Reverting keeps the box showing the value that is actually in use.
            AvisoUrl.Text = _collector.Settings.AvisoWebhookUrl;
            return;
        }
        _collector.Settings.AvisoWebhookUrl = valor;
        // The trimmed value is written back so the box shows exactly what was stored.
        AvisoUrl.Text = valor;
        Guardar();
        // Con formato automático la dirección manda, así que cambia lo que se va a enviar.
        PintarAvisos();
    }

    /// <summary>
    /// One handler serves the server, user, sender and recipient boxes. It tells them apart by
    /// reference, so a box not listed returns without saving.
    /// </summary>
    private void AlCambiarCorreo(object sender, RoutedEventArgs e)
    {
        // The sender must be a TextBox; the port and password boxes have their own handlers.
        if (_cargando || sender is not TextBox caja) return;
        string valor = caja.Text.Trim();
        var s = _collector.Settings;
        // ReferenceEquals compares control identity, not text, so two boxes holding the same text
        // are still told apart.
        if (ReferenceEquals(caja, AvisoServidor)) s.AvisoSmtpServidor = valor;
        else if (ReferenceEquals(caja, AvisoUsuario)) s.AvisoSmtpUsuario = valor;
        else if (ReferenceEquals(caja, AvisoDe)) s.AvisoSmtpDe = valor;
        else if (ReferenceEquals(caja, AvisoPara)) s.AvisoSmtpPara = valor;
        else return;
        // Writing the trimmed text back shows the user what was saved.
        caja.Text = valor;
        Guardar();
    }

    /// <summary>
    /// Validates and commits the SMTP port.
    /// </summary>
    private void AlCambiarPuerto(object sender, RoutedEventArgs e)
    {
        if (_cargando) return;
        // The port must parse as an int between 1 and 65535. "0587" parses to 587 and is then
        // rewritten as "587"; "0" or "70000" are rejected.
        bool valido = int.TryParse(AvisoPuerto.Text.Trim(), out int puerto) && puerto is > 0 and <= 65535;
        if (!valido)
        {
            AvisoPuerto.Text = _collector.Settings.AvisoSmtpPuerto.ToString();
            Avisar("El puerto tiene que ser un número entre 1 y 65535.", error: true);
            return;
        }
        _collector.Settings.AvisoSmtpPuerto = puerto;
        AvisoPuerto.Text = puerto.ToString();
        Guardar();
        // Port 465 is still saved; the message only warns that this client will not work with it.
        if (puerto == 465) Avisar("El puerto 465 usa TLS implícito, que este cliente no admite. " +
            "Con casi todos los servidores funciona el 587.", error: true);
    }

    // Al perder el foco, como el resto de campos de texto: obliga a confirmar lo escrito, que el
    // cuadro de contraseña no deja ver entero. Cifrarla aquí no la guarda en claro ni un instante.
    private void AlGuardarClave(object sender, RoutedEventArgs e)
    {
        // Protects and stores the SMTP password typed in the box.
        if (_cargando) return;
        string clave = AvisoClave.Password;
        // An empty box is ignored, so leaving the field blank keeps any password already stored.
        if (clave.Length == 0) return;
        // Secreto.Proteger returns null when protection fails; nothing is stored in that case.
        string protegida = Secreto.Proteger(clave);
        // On failure the box is left as it is, so the user can try again without retyping.
        if (protegida is null)
        {
            Avisar("Windows no pudo cifrar la contraseña, así que no se ha guardado.", error: true);
            return;
        }
        // Only the protected string reaches the settings object and the saved file.
        _collector.Settings.AvisoSmtpClaveProtegida = protegida;
        Guardar();
        // Cleared after saving so the plain password does not stay in the box.
        AvisoClave.Clear();
        PintarAvisos();
        Avisar("Contraseña guardada, cifrada para este usuario y este equipo.");
    }

    /// <summary>
    /// Drops the stored SMTP password; it needs no confirmation and is not gated by _cargando.
    /// </summary>
    private void AlOlvidarClave(object sender, RoutedEventArgs e)
    {
        // Replacing the protected value is all it takes; PintarAvisos then reports the state
        // through Secreto.Hay.
        _collector.Settings.AvisoSmtpClaveProtegida = "";
        AvisoClave.Clear();
        Guardar();
        PintarAvisos();
        Avisar("Contraseña borrada de los ajustes.");
    }

    /// <summary>
    /// Sends a test alert through every configured channel and lists one line per channel result
    /// under the button.
    /// </summary>
    private async void AlProbarAvisos(object sender, RoutedEventArgs e)
    {
        BotonProbar.IsEnabled = false;
        BotonProbar.Content = "Enviando…";
        ResultadoPrueba.Visibility = Visibility.Visible;
        ResultadoPrueba.Text = "Enviando el aviso de prueba…";
        // Colours are set as resource references, not fixed brushes, so they follow a later theme
        // change.
        ResultadoPrueba.SetResourceReference(TextBlock.ForegroundProperty, "TextoTerciario");
        try
        {
            // Passing default means the test cannot be cancelled from here.
            var resultados = await _collector.Notificador.ProbarAsync(default);
            // Success requires at least one result and every result Ok; an empty result list
            // counts as failure.
            bool ok = resultados.Count > 0 && resultados.All(r => r.Ok);
            // Each line is the result's own text, prefixed with ✓ or ✕.
            ResultadoPrueba.Text = string.Join("\n", resultados.Select(r => (r.Ok ? "✓ " : "✕ ") + r));
            ResultadoPrueba.SetResourceReference(TextBlock.ForegroundProperty, ok ? "Correcto" : "Critico");
            Avisar(ok ? "Aviso de prueba enviado."
                : "El aviso de prueba no llegó a salir; el detalle está bajo el botón.", error: !ok);
        }
        catch (Exception ex)
        {
            // An exception only fills the result text; no toast is shown in this path.
            ResultadoPrueba.Text = "No se pudo enviar: " + ex.Message;
            ResultadoPrueba.SetResourceReference(TextBlock.ForegroundProperty, "Critico");
        }
        finally
        {
            // The button is restored in every outcome.
            BotonProbar.IsEnabled = true;
            BotonProbar.Content = "Enviar aviso de prueba";
        }
    }

    // ---- Router ---------------------------------------------------------------------------

    private void MontarRouter()
    {
        // Each callback below writes one router field and saves; the TLS switch also keeps the
        // port and the password status in step.
        var s = _collector.Settings;
        MontarSegmentos(RouterEncendido, SiNo, Etiqueta(s.RouterActivo), opcion =>
        {
            s.RouterActivo = EsSi(opcion);
            Guardar();
            Avisar(s.RouterActivo ? "La sección «Red local» ya puede conectarse al router."
                : "Vigía deja de conectarse al router.");
        });
        // Turning TLS on or off moves only the two default API ports. TLS on with 8728 becomes
        // 8729 and off with 8729 becomes 8728, while a hand-picked port such as 8443 stays.
        MontarSegmentos(RouterTlsSeg, SiNo, Etiqueta(s.RouterTls), opcion =>
        {
            // The flag is set before the port check below, which depends on its new value.
            s.RouterTls = EsSi(opcion);
            // Cambiar el modo arrastra el puerto predeterminado de ese modo: un 8728 a pelo con
            // TLS activado fallaría sin explicación, y al revés la contraseña viajaría en claro.
            // Solo se toca si el puerto es de los dos predeterminados; uno elegido a mano se respeta.
            if (s.RouterTls && s.RouterPuerto == 8728)
                s.RouterPuerto = 8729;
            else if (!s.RouterTls && s.RouterPuerto == 8729)
                s.RouterPuerto = 8728;
            // The box is rewritten because the port may have just changed under it.
            RouterPuertoCaja.Text = s.RouterPuerto.ToString();
            Guardar();
            PintarRouter();
            Avisar(s.RouterTls
                ? $"TLS activado; puerto {s.RouterPuerto}. Los MikroTik traen un certificado autofirmado, " +
                  "así que la primera conexión pedirá que lo aceptes."
                : $"TLS desactivado; puerto {s.RouterPuerto}. La contraseña viaja sin cifrar por tu red local.");
        });
    }

    /// <summary>
    /// Shows whether a router password is stored and enables forgetting it only when one is.
    /// </summary>
    private void PintarRouter()
    {
        // As for SMTP, only the protected string is checked, never decrypted.
        bool hay = Secreto.Hay(_collector.Settings.RouterClaveProtegida);
        EstadoClaveRouter.Text = hay
            ? "Contraseña guardada y cifrada con DPAPI, igual que la del correo: solo la puede " +
              "leer este usuario en este equipo. Si se reinstala Windows o se cambia de perfil, " +
              "hay que volver a escribirla."
            : "Sin contraseña. Al escribirla se cifra con DPAPI; en ajustes.json nunca se guarda en claro.";
        // Disabled when there is nothing to forget.
        BotonOlvidarClaveRouter.IsEnabled = hay;
    }

    // Al perder el foco, como el resto de la página.
    private void AlCambiarRouter(object sender, RoutedEventArgs e)
    {
        // Shared by the router host and user boxes; any other box returns without saving.
        if (_cargando || sender is not TextBox caja) return;
        string valor = caja.Text.Trim();
        var s = _collector.Settings;
        // Compared by control identity, as in AlCambiarCorreo.
        if (ReferenceEquals(caja, RouterHostCaja)) s.RouterHost = valor;
        else if (ReferenceEquals(caja, RouterUsuarioCaja)) s.RouterUsuario = valor;
        else return;
        caja.Text = valor;
        Guardar();
    }

    /// <summary>
    /// Validates and commits the router port with the same 1–65535 rule as the SMTP port.
    /// </summary>
    private void AlCambiarPuertoRouter(object sender, RoutedEventArgs e)
    {
        if (_cargando) return;
        // "08729" is accepted as 8729 and rewritten without the leading zero.
        bool valido = int.TryParse(RouterPuertoCaja.Text.Trim(), out int puerto) && puerto is > 0 and <= 65535;
        if (!valido)
        {
            RouterPuertoCaja.Text = _collector.Settings.RouterPuerto.ToString();
            Avisar("El puerto tiene que ser un número entre 1 y 65535.", error: true);
            return;
        }
        _collector.Settings.RouterPuerto = puerto;
        RouterPuertoCaja.Text = puerto.ToString();
        Guardar();
        // El puerto y TLS van sueltos a propósito, para un firewall delante o una API reexpuesta;
        // pero dejar caer uno de los dos sin decirlo ocultaría la causa del fallo cuando la
        // conexión se rompe.
        var s = _collector.Settings;
        // A mismatch between the default port and the TLS flag only produces a warning; both
        // values stay as saved.
        if (puerto == 8729 && !s.RouterTls)
            Avisar("El 8729 es el puerto cifrado de la API. Activa TLS o usa el 8728.", error: true);
        else if (puerto == 8728 && s.RouterTls)
            Avisar("El 8728 es el puerto sin cifrar de la API. Desactiva TLS o usa el 8729.", error: true);
    }

    // Al perder el foco, como antes con el correo: obliga a confirmar lo escrito, que el cuadro
    // de contraseña no enseña entero.
    private void AlGuardarClaveRouter(object sender, RoutedEventArgs e)
    {
        // Same flow as AlGuardarClave: empty input is ignored, a protection failure stores
        // nothing, success clears the box and repaints.
        if (_cargando) return;
        string clave = RouterClaveCaja.Password;
        if (clave.Length == 0) return;
        string protegida = Secreto.Proteger(clave);
        if (protegida is null)
        {
            Avisar("Windows no pudo cifrar la contraseña, así que no se ha guardado.", error: true);
            return;
        }
        _collector.Settings.RouterClaveProtegida = protegida;
        Guardar();
        RouterClaveCaja.Clear();
        PintarRouter();
        Avisar("Contraseña del router guardada, cifrada para este usuario y este equipo.");
    }

    /// <summary>
    /// Drops the stored router password, with no confirmation.
    /// </summary>
    private void AlOlvidarClaveRouter(object sender, RoutedEventArgs e)
    {
        _collector.Settings.RouterClaveProtegida = "";
        RouterClaveCaja.Clear();
        Guardar();
        PintarRouter();
        Avisar("Contraseña del router borrada de los ajustes.");
    }

    // El sondeo pregunta al router, así que solo corre cuando se pulsa.
    private async void AlProbarRouter(object sender, RoutedEventArgs e)
    {
        // The first attempt never accepts an unverified certificate; acceptance only happens
        // through the prompt in ProbarRouterAsync.
        await ProbarRouterAsync(false);
    }

    // Un certificado que Windows no verifica no es un fallo como los otros: los routers traen
    // certificados autofirmados. Se enseña su huella y se pregunta si aceptarlo.
    private async Task ProbarRouterAsync(bool aceptarCertificado)
    {
        // The button is locked for the whole probe, including a possible second attempt after the
        // user accepts the certificate.
        BotonProbarRouter.IsEnabled = false;
        BotonProbarRouter.Content = "Probando…";
        ResultadoRouter.Visibility = Visibility.Visible;
        ResultadoRouter.Text = "Conectando con el router…";
        ResultadoRouter.SetResourceReference(TextBlock.ForegroundProperty, "TextoTerciario");

        try
        {
            // The probe reads host, port, TLS and credentials straight from the current settings,
            // so unsaved box edits are not part of it.
            var prueba = await SondaRouter.ProbarAsync(_collector.Settings, aceptarCertificado);
            ResultadoRouter.Text = prueba.Mensaje;
            ResultadoRouter.SetResourceReference(TextBlock.ForegroundProperty,
                prueba.Estado == Vigia.Agent.Router.EstadoConexion.Correcto ? "Correcto" : "Critico");

            if (prueba.Estado == Vigia.Agent.Router.EstadoConexion.Correcto)
            {
                // Only a successful attempt with an accepted certificate saves; a plain success
                // leaves settings as they were.
                if (aceptarCertificado) Guardar(); // la huella aceptada, en RouterHuella
                Avisar("Router accesible. Ya puedes abrir la sección «Red local».");
            }
            else if (prueba.Estado == Vigia.Agent.Router.EstadoConexion.CertificadoNoVerificado
                     && prueba.Certificado is { } cert && !aceptarCertificado)
            {
                // El certificado llega con la propia prueba; si se acepta, se repite con él.
                if (PreguntarPorCertificado(cert))
                    await ProbarRouterAsync(aceptarCertificado: true);
            }
            else
            {
                // Every other outcome, including a certificate refused in the prompt on a second
                // attempt, ends here or shows nothing more.
                Avisar("No se pudo conectar con el router; el detalle está bajo el botón.", error: true);
            }
        }
        catch (Exception ex)
        {
            ResultadoRouter.Text = "No se pudo probar: " + ex.Message;
            ResultadoRouter.SetResourceReference(TextBlock.ForegroundProperty, "Critico");
        }
        finally
        {
            BotonProbarRouter.IsEnabled = true;
            BotonProbarRouter.Content = "Probar conexión";
        }
    }

    // Enseña la huella y deja decidir. Es el equivalente a lo que hace un navegador con un
    // autofirmado, pero sin tragárselo: aceptarlo recuerda esa huella y a partir de ahí cualquier
    // certificado distinto se rechaza. El cuadro dice qué se va a sellar como confiable.
    private static bool PreguntarPorCertificado(Vigia.Agent.Router.HuellaCertificado cert)
    {
        // Returns true only for Yes; closing the box counts as refusal.
        var elegido = MessageBox.Show(
            "El router presentó un certificado que Windows no puede verificar.\n\n" +
            $"Motivo: {cert.Motivo}\n" +
            $"Emitido para: {cert.Sujeto}\n" +
            $"Emitido por: {cert.Emisor}\n" +
            $"Caduca: {cert.Caduca}\n\n" +
            $"Huella SHA-256:\n{cert.Huella}\n\n" +
            "Los MikroTik generan su propio certificado, así que esto es lo normal la primera vez. " +
            "Compruébala contra la que enseña el propio router en System > Certificates.\n\n" +
            "Si la aceptas se recuerda, y a partir de ahora cualquier certificado distinto se rechazará.\n\n" +
            "¿Aceptar este certificado?",
            "Certificado del router", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // A true result leads ProbarRouterAsync into exactly one more attempt, because that
        // attempt runs with aceptarCertificado set and cannot prompt again.
        return elegido == MessageBoxResult.Yes;
    }

    // ---- Chat -----------------------------------------------------------------------------

    private void MontarChat()
    {
        // The only chat option built as a segment group; the model list is built separately by
        // MontarListaChat.
        var s = _collector.Settings;
        MontarSegmentos(ChatEncendido, SiNo, Etiqueta(s.ChatActivo), opcion =>
        {
            // Only the setting changes here; nothing is sent to Ollama.
            s.ChatActivo = EsSi(opcion);
            Guardar();
            // La ventana de chat solo se pinta al abrir la sección, así que cambia en la próxima.
            Avisar(s.ChatActivo ? "La sección «Chat» ya está lista. Todo ocurre en este equipo; nada sale de él."
                : "Chat desactivado; Vigía no volverá a hablar con Ollama.");
        });
    }

    // La lista de modelos se trae al pulsar «Probar», no al abrir Ajustes: es una consulta a
    // Ollama que contesta o agota su tiempo, y no hay por qué pagarla cada vez que se mira un
    // ajuste.
    private void PintarChat()
    {
        // Repaints the slider labels and, if no model list is shown, a note about the saved model.
        var s = _collector.Settings;
        // The context is shown in thousands of tokens with a floor of 2048: 8192 shows "8 K", and
        // a stored 1000 shows "2 K".
        TextoChatVentana.Text = $"{Math.Max(2048, s.ChatContexto) / 1024} K";
        TextoChatTemperatura.Text = Modelo.Formato.N1(s.ChatTemperatura);
        // Once a probe has listed models, its note is kept and not overwritten by this generic
        // one.
        if (ChatModelos.Children.Count > 0) return;
        // An empty ChatModelo means no model has been chosen yet.
        ChatNotaModelos.Text = s.ChatModelo.Length > 0
            ? "Ahora mismo se usa «" + s.ChatModelo + "». Pulsa «Probar» para leer los que hay descargados."
            : "Sin modelo elegido. Pulsa «Probar» para leer los que hay descargados en Ollama.";
    }

    // Como el cambio de intervalo: la opción marcada la elige el botón que se pulsa.
    private void MontarListaChat(IReadOnlyList<Chat.ModeloOllama> modelos)
    {
        // Rebuilds one radio button per model: the name on the left, trimmed with an ellipsis, and
        // its detail text on the right.
        ChatModelos.Children.Clear();
        foreach (var modelo in modelos)
        {
            // A star column for the name and an auto column for the detail keep the details
            // right-aligned while long names are cut.
            Grid fila = new() { ColumnDefinitions = { new() { Width = new GridLength(1, GridUnitType.Star) }, new() { Width = GridLength.Auto } } };
            TextBlock nombre = new()
            {
                Text = modelo.Nombre, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 12, 0),
            };
            Grid.SetColumn(nombre, 0);
            TextBlock ficha = new()
            {
                Text = modelo.Ficha, VerticalAlignment = VerticalAlignment.Center, FontSize = 11,
            };
            ficha.SetResourceReference(TextBlock.ForegroundProperty, "TextoTerciario");
            Grid.SetColumn(ficha, 1);
            fila.Children.Add(nombre);
            fila.Children.Add(ficha);
            // A fixed GroupName makes the models exclusive among themselves. IsChecked uses a
            // case-insensitive name match, and the tooltip carries the full name that may be
            // trimmed on screen.
            RadioButton elegir = new()
            {
                Content = fila,
                GroupName = "AjustesChatModelos",
                Tag = modelo.Nombre,
                IsChecked = string.Equals(modelo.Nombre, _collector.Settings.ChatModelo, StringComparison.OrdinalIgnoreCase),
                Style = (Style)FindResource("ElementoNavegacion"),
                Height = 36,
                Margin = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(10, 0, 10, 0),
                ToolTip = modelo.Nombre + "\n" + modelo.Ficha,
            };
            // Attached after IsChecked is set, so the already-saved model being checked here does
            // not trigger a save.
            elegir.Checked += AlElegirModeloChat;
            ChatModelos.Children.Add(elegir);
        }
    }

    /// <summary>
    /// Saves the model whose button was checked. The model name travels in the Tag.
    /// </summary>
    private void AlElegirModeloChat(object s, RoutedEventArgs e)
    {
        // A sender that is not a RadioButton with a string Tag is ignored.
        if (_cargando || (s as RadioButton)?.Tag is not string nombre) return;
        _collector.Settings.ChatModelo = nombre;
        Guardar();
        Avisar("El chat usará «" + nombre + "» por defecto.");
    }

    // Al perder el foco, como el resto de campos de texto de Ajustes: confirma lo escrito.
    private void AlCambiarChatUrl(object sender, RoutedEventArgs e)
    {
        // Commits the Ollama address and forgets any model list fetched from the previous address.
        if (_cargando) return;
        string valor = ChatUrl.Text.Trim();
        // An empty box goes back to the local default address rather than storing nothing.
        if (valor.Length == 0) valor = "http://127.0.0.1:11434";
        _collector.Settings.ChatOllamaUrl = valor;
        ChatUrl.Text = valor;
        Guardar();
        // Lo listado era de la dirección anterior; al volver a «Probar» se pregunta a la buena.
        ChatModelos.Children.Clear();
        // The previous probe result is hidden along with the list.
        ResultadoChat.Visibility = Visibility.Collapsed;
        PintarChat();
    }

    private void AlCambiarChatVentana(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_cargando || TextoChatVentana is null) return;
        // Rounded to a whole multiple of 1024: a slider value of 5000 gives 4.88, rounds to 5 and
        // stores 5120, shown as "5 K".
        int contexto = (int)Math.Round(e.NewValue / 1024) * 1024;
        _collector.Settings.ChatContexto = contexto;
        TextoChatVentana.Text = $"{contexto / 1024} K";
        Guardar();
    }

    private void AlCambiarChatTemperatura(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_cargando || TextoChatTemperatura is null) return;
        // One decimal is kept: 0.37 is stored as 0.4.
        double temperatura = Math.Round(e.NewValue, 1);
        _collector.Settings.ChatTemperatura = temperatura;
        TextoChatTemperatura.Text = Modelo.Formato.N1(temperatura);
        Guardar();
    }

    /// <summary>
    /// Asks Ollama for its version and downloaded models, fills the model list and explains whether
    /// the saved model is still there.
    /// </summary>
    private async void AlProbarChat(object sender, RoutedEventArgs e)
    {
        BotonProbarChat.IsEnabled = false;
        BotonProbarChat.Content = "Probando…";
        ResultadoChat.Visibility = Visibility.Visible;
        ResultadoChat.Text = "Preguntando a Ollama…";
        ResultadoChat.SetResourceReference(TextBlock.ForegroundProperty, "TextoTerciario");
        try
        {
            // A new client per probe, disposed at the end of the try block, using the address
            // currently in settings.
            using var cliente = new Chat.ClienteOllama { Url = _collector.Settings.ChatOllamaUrl };
            // This probe cannot be cancelled from the page.
            var sondeo = await cliente.SondearAsync(CancellationToken.None);
            ResultadoChat.Text = sondeo.Mensaje;
            ResultadoChat.SetResourceReference(TextBlock.ForegroundProperty,
                sondeo.Estado == Chat.EstadoOllama.Listo ? "Correcto" : "Critico");
            // The list is rebuilt only when models came back; otherwise any list from an earlier
            // probe stays.
            if (sondeo.Modelos.Count > 0)
            {
                MontarListaChat(sondeo.Modelos);
                // The note is the neutral one when no model is saved yet or the saved name is
                // among those returned, compared case-insensitively.
                bool elegido = _collector.Settings.ChatModelo.Length == 0
                    || sondeo.Modelos.Any(m => string.Equals(m.Nombre, _collector.Settings.ChatModelo, StringComparison.OrdinalIgnoreCase));
                // A saved model that is no longer downloaded is named in the note so the user can
                // pick another.
                ChatNotaModelos.Text = elegido
                    ? "El tamaño es el de los pesos. Si cabe o no en esta tarjeta se dice dentro de la sección «Chat»."
                    : "El modelo guardado —«" + _collector.Settings.ChatModelo + "»— ya no está descargado. Elige otro de la lista.";
            }

            // The toast depends only on the Listo state, not on whether any models were found.
            if (sondeo.Estado == Chat.EstadoOllama.Listo) Avisar("Ollama " + sondeo.Version + " responde.");
            else Avisar("No se pudo hablar con Ollama; el detalle está bajo el botón.", error: true);
        }
        catch (Exception ex)
        {
            ResultadoChat.Text = "No se pudo probar: " + ex.Message;
            ResultadoChat.SetResourceReference(TextBlock.ForegroundProperty, "Critico");
        }
        finally
        {
            BotonProbarChat.IsEnabled = true;
            BotonProbarChat.Content = "Probar";
        }
    }

    // ---- Memoria del chat ---------------------------------------------------------------

    private static MemoriaSemantica? Memoria => RegistroMemoria.Actual as MemoriaSemantica;

    /// <summary>
    /// The switch both saves the flag and starts or stops the memory service through
    /// EnMemoriaAsync.
    /// </summary>
    private void MontarMemoria()
    {
        var s = _collector.Settings;
        // The async lambda runs as an Action<string>, so the segment callback returns before the
        // service has finished.
        MontarSegmentos(MemoriaEncendida, SiNo, Etiqueta(s.MemoriaActiva), async opcion =>
        {
            s.MemoriaActiva = EsSi(opcion);
            Guardar();
            // On gives AplicarAjustesAsync and off gives ApagarAsync; either way the returned
            // sentence becomes the status text.
            await EnMemoriaAsync(m => s.MemoriaActiva ? m.AplicarAjustesAsync() : m.ApagarAsync());
        });
    }

    // Al perder el foco, como los demás campos: un cambio de modelo o de puerto se aplica ya.
    private async void AlCambiarMemoria(object sender, RoutedEventArgs e)
    {
        // Validates the embedding model name and port. Settings are saved and the service is
        // restarted only when one of them actually changed.
        if (_cargando) return;
        var s = _collector.Settings;
        string modelo = MemoriaModelo.Text.Trim();
        // An empty model name falls back to "nomic-embed-text".
        if (modelo.Length == 0) modelo = "nomic-embed-text";
        // A port outside 1–65535, or text that is not a number, reverts the box and stops without
        // touching the model name.
        if (!int.TryParse(MemoriaPuertoCaja.Text.Trim(), out int puerto) || puerto is < 1 or > 65535)
        {
            Avisar("El puerto tiene que ser un número entre 1 y 65535.", error: true);
            MemoriaPuertoCaja.Text = s.MemoriaPuerto.ToString();
            return;
        }
        MemoriaModelo.Text = modelo;
        // Unchanged values return here, so simply leaving the boxes without editing neither saves
        // nor restarts anything.
        if (modelo == s.MemoriaModeloEmbeddings && puerto == s.MemoriaPuerto) return;
        s.MemoriaModeloEmbeddings = modelo;
        s.MemoriaPuerto = puerto;
        Guardar();
        // New settings are pushed to the running memory service; the result sentence is shown
        // under the section.
        await EnMemoriaAsync(m => m.AplicarAjustesAsync());
    }

    /// <summary>
    /// The status shown is the download result followed by the service's state after the download.
    /// </summary>
    private async void AlDescargarModelo(object sender, RoutedEventArgs e) =>
        await EnMemoriaAsync(async m => await m.DescargarModeloAsync() + " " + m.Estado);

    private async void AlBorrarRecuerdos(object sender, RoutedEventArgs e)
    {
        // Nothing is deleted unless the user answers Yes.
        if (MessageBox.Show("Se borran el contenedor de la memoria y el volumen con todo lo que recuerda. ¿Seguir?",
                "Borrar todos mis recuerdos", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await EnMemoriaAsync(m => m.BorrarTodoAsync());
    }

    /// <summary>Cada acción devuelve la frase que se enseña debajo; mientras dura, la sección no responde.</summary>
    private async Task EnMemoriaAsync(Func<MemoriaSemantica, Task<string>> accion)
    {
        // When memory is not running in this session, the action is skipped and the status text is
        // left as it is.
        if (Memoria is not { } m) return;
        // The whole section is disabled while the action runs, so two memory operations cannot
        // overlap from this page.
        PanelMemoria.IsEnabled = false;
        EstadoMemoria.Text = "Un momento…";
        // The panel is re-enabled in finally, whether the action completes or throws.
        try { PintarMemoria(await accion(m)); }
        finally { PanelMemoria.IsEnabled = true; }
    }

    /// <summary>El botón de descarga solo cuando Ollama responde pero le falta el modelo.</summary>
    private void PintarMemoria(string estado)
    {
        // Shows the given sentence as is and recomputes the download button from the live service.
        EstadoMemoria.Text = estado;
        // With no memory service, the button stays collapsed.
        BotonDescargarModelo.Visibility = Memoria is { FaltaModelo: true } ? Visibility.Visible : Visibility.Collapsed;
        // The button text includes the model size reported by the service.
        if (Memoria is { } m) BotonDescargarModelo.Content = "Descargar el modelo (" + m.TamanoModelo + ")";
    }

    /// <summary>
    /// Notices are shown by the hosting VentanaPrincipal; outside it they are silently dropped.
    /// </summary>
    private void Avisar(string texto, bool error = false) =>
        (Window.GetWindow(this) as VentanaPrincipal)?.Avisar(texto, error);

    // Fila del deslizador de umbrales: la notificación de cambios va escrita a mano.
    private sealed class Umbral : INotifyPropertyChanged
    {
        /// <summary>
        /// Unit text appended to the value in Texto.
        /// </summary>
        private string unidad;
        /// <summary>
        /// Backing value for Valor; changes under half a unit are not stored.
        /// </summary>
        private double _valor;

        /// <summary>
        /// Takes the initial value from settings without raising any notification.
        /// </summary>
        public Umbral(string clave, string titulo, string unidad, double min, double max, string nota, double valor)
        {
            this.unidad = unidad;
            _valor = valor;
            Clave = clave;
            Titulo = titulo;
            Nota = nota;
            Min = min;
            Max = max;
        }

        public string Clave { get; }
        public string Titulo { get; }
        public string Nota { get; }
        public double Min { get; }
        public double Max { get; }

        /// <summary>
        /// Two-way value for a threshold row; it raises change notifications for both Valor and
        /// Texto.
        /// </summary>
        public double Valor
        {
            get => _valor;
            set
            {
                // Changes smaller than half a unit are ignored: moving from 80 to 80.3 neither
                // stores nor notifies, while moving to 80.6 does.
                if (Math.Abs(_valor - value) < 0.5) return;
                _valor = value;
                // Called with no argument, so CallerMemberName passes "Valor".
                Avisar();
                Avisar(nameof(Texto));
            }
        }

        /// <summary>
        /// Rounded for display: 87.6 with unit "%" shows "88 %".
        /// </summary>
        public string Texto => $"{Math.Round(_valor)} {unidad}";

        /// <summary>
        /// Raised only from Valor's setter; every other property is fixed after construction.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The name defaults to the calling member through CallerMemberName.
        /// </summary>
        private void Avisar([CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// One label/value line of the system information list filled by PintarSistema.
    /// </summary>
    private sealed record FilaSistema(string Rotulo, string Valor);
}
