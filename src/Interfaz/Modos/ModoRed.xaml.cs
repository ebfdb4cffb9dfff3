/*
 * Shows the live throughput of each sample, Wi-Fi and link-quality data, the speed-test history
 * and the hourly traffic profile, and runs a speed test on request. The view subscribes to
 * Collector.Sampled only while loaded and repaints throughput on the dispatcher only while
 * visible. Everything else is read in Cargar each time the view becomes visible. A successful test
 * is stored in History, and the last 30 days of tests are read back into the list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Vigia.Agent.Interfaz.Modelo;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Interfaz.Modos;

/// <summary>
/// Red: el caudal de cada muestra, la calidad del enlace que mide el motor, la prueba de
/// velocidad con su historial y el perfil por horas del tráfico.
/// </summary>
public partial class ModoRed : UserControl
{
    private readonly Collector _collector;
    /// <summary>
    /// Prevents a double subscription when Loaded fires again, and an unsubscription when none
    /// exists.
    /// </summary>
    private bool _suscrito;

    public ModoRed(Collector collector)
    {
        _collector = collector;
        InitializeComponent();
        Perfil.MinimoDias = PerfilEquipo.DiasMinimos;

        Loaded += (_, _) =>
        {
            if (_suscrito) return;
            _collector.Sampled += AlMuestrear;
            _suscrito = true;
        };
        Unloaded += (_, _) =>
        {
            if (!_suscrito) return;
            _collector.Sampled -= AlMuestrear;
            _suscrito = false;
        };
        IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) Cargar(); };
    }

    private void AlMuestrear(Snapshot s)
    {
        if (!IsVisible) return;
        // Checks visibility again inside the posted lambda, since the view may be hidden before it
        // runs.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => { if (IsVisible) PintarCaudal(s); });
    }

    private void Cargar()
    {
        if (_collector.Latest is { } s) PintarCaudal(s);
        var red = _collector.Red;
        var wifi = red.Wifi();
        // Three cases: connected shows the SSID, the signal and the band when one is known;
        // disconnected shows a short note; any other state leaves the line empty.
        Wifi.Text = wifi.Datos is { } w
            ? $"Wi-Fi «{w.Ssid}» · señal {w.CalidadTexto}" + (w.BandaOCanal is { } banda ? " · " + banda : "")
            : wifi.Estado == EstadoInalambrico.Desconectado ? "Wi-Fi sin conectar" : "";
        Calidad.ItemsSource = red.Calidad;
        // The empty-state note appears only when there are no quality measurements.
        SinCalidad.Visibility = red.Calidad.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Pruebas.ItemsSource = _collector.History.QueryRed(TimeSpan.FromDays(30));
        Perfil.Puntos = _collector.Perfil.Red;
        Perfil.ColorBanda = (Brush)FindResource("Acento");
        Perfil.ColorHoy = (Brush)FindResource("Aviso");
        Perfil.ColorEje = (Brush)FindResource("TextoTerciario");
    }

    /// <summary>Bajada y subida en la misma escala, como en Ahora.</summary>
    private void PintarCaudal(Snapshot s)
    {
        var tipo = _collector.Red.TipoDeAdaptador(s.Red.Adaptador);
        // The adapter type is added in parentheses only when TipoDeAdaptador returns non-empty
        // text.
        Adaptador.Text = s.Red.Adaptador + (tipo.Length > 0 ? $" ({tipo})" : "") + " · " + s.Red.Ip;
        Bajada.Text = Formato.N1(s.Red.BajadaMbs);
        Subida.Text = Formato.N1(s.Red.SubidaMbs);
        // One ceiling for both charts: the larger peak plus 15%, rounded up, and at least 1. For
        // example, peaks of 8.2 and 3.0 give ceil(9.43) = 10, and empty histories give 1.
        var maximo = Math.Max(1, Math.Ceiling(Math.Max(s.Historia.Bajada.DefaultIfEmpty(0).Max(),
                                                       s.Historia.Subida.DefaultIfEmpty(0).Max()) * 1.15));
        GraficaBajada.Serie = s.Historia.Bajada; GraficaBajada.Maximo = maximo; GraficaBajada.Color = (Brush)FindResource("Acento");
        GraficaSubida.Serie = s.Historia.Subida; GraficaSubida.Maximo = maximo; GraficaSubida.Color = (Brush)FindResource("Correcto");
    }

    /// <summary>La medida buena se guarda en el historial, que se lista debajo.</summary>
    private async void AlMedir(object sender, RoutedEventArgs e)
    {
        // Disabled while measuring; the finally block turns it back on even if MedirAsync throws.
        BotonMedir.IsEnabled = false;
        ResultadoPrueba.Text = "Midiendo latencia, bajada y subida…";
        try
        {
            var r = await _collector.Red.MedirAsync();
            // Only an Ok result that carries a Prueba is saved; YaMidiendo and every other state
            // only show a message.
            if (r is { Estado: EstadoMedida.Ok, Prueba: { } p })
            {
                _collector.History.AddRed(p);
                ResultadoPrueba.Text = $"↓ {p.Bajada} · ↑ {p.Subida} · latencia {p.Latencia}";
            }
            else ResultadoPrueba.Text = r.Estado == EstadoMedida.YaMidiendo
                ? "Ya hay una prueba en marcha."
                : "No se pudo medir: el punto de medida no respondió.";
            // The list is reread after every outcome, not just after a saved test.
            Pruebas.ItemsSource = _collector.History.QueryRed(TimeSpan.FromDays(30));
        }
        finally { BotonMedir.IsEnabled = true; }
    }
}
