using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Vigia.Agent.Interfaz.Modelo;
using Vigia.Agent.Sampling;
using Vigia.Agent.Storage;

namespace Vigia.Agent.Interfaz.Modos;

/// <summary>
/// Curvas de la última hora, el último día o la última semana. Son promedios guardados por
/// minuto (1 hora), cada 15 minutos (24 horas) o por hora (7 días), con las alertas activas
/// de esa ventana marcadas encima.
/// </summary>
public partial class ModoHistoria : UserControl
{
    /// <summary>
    /// The bucket count times the interval in each note spans the range: 60 × 1 min = 1 h, 96 × 15
    /// min = 24 h, 168 × 1 h = 7 days.
    /// </summary>
    private static readonly (string Clave, string Titulo, TimeSpan Rango, int Depositos, string Nota)[] Definiciones =
    {
        ("1h", "1 hora", TimeSpan.FromHours(1), 60, "promedios por minuto"),
        ("24h", "24 horas", TimeSpan.FromHours(24), 96, "promedios cada 15 minutos"),
        ("7d", "7 días", TimeSpan.FromDays(7), 168, "promedios por hora")
    };

    private readonly Collector _collector;
    private readonly DispatcherTimer _refresco;
    private string _rango = "1h";

    public ModoHistoria(Collector collector)
    {
        _collector = collector;
        InitializeComponent();

        MontarRangos();

        // Los rangos largos se mueven despacio: con una lectura cada 30 segundos basta.
        _refresco = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // Skips the load if the view is hidden between Stop and a tick that is already queued.
        _refresco.Tick += (_, _) => { if (IsVisible) Cargar(); };
        IsVisibleChanged += (_, e) =>
        {
            // Loads as soon as the view becomes visible, without waiting up to 30 s for the first
            // tick.
            if ((bool)e.NewValue) { Cargar(); _refresco.Start(); }
            else _refresco.Stop();
        };
        // Stops the timer on unload so a detached view is not kept reloading.
        Unloaded += (_, _) => _refresco.Stop();
    }

    private void MontarRangos()
    {
        foreach (var (clave, titulo, _, _, _) in Definiciones)
        {
            var boton = new RadioButton
            {
                Content = titulo,
                GroupName = "Rangos",
                Tag = clave,
                IsChecked = clave == _rango,
                Style = (Style)FindResource("ElementoNavegacion"),
                Height = 28,
                Margin = new Thickness(1, 0, 1, 0),
                Padding = new Thickness(14, 0, 14, 0)
            };
            // IsChecked is set in the initializer before this handler is attached, so building the
            // buttons does not trigger a load.
            boton.Checked += (s, _) =>
            {
                _rango = (string)((RadioButton)s).Tag;
                Cargar();
            };
            Rangos.Children.Add(boton);
        }
    }

    private void Cargar()
    {
        // First throws if _rango is not one of the keys in Definiciones, so every Tag must be one
        // of those keys.
        var definicion = Definiciones.First(r => r.Clave == _rango);
        var puntos = _collector.History.Query(definicion.Rango, definicion.Depositos);

        var hasta = DateTimeOffset.Now;
        var desde = hasta - definicion.Rango;
        Resumen.Text = $"{definicion.Nota} · {puntos.Count} puntos guardados";
        // Needs at least two points to draw a line. With 0 or 1 point, the message shows and
        // Series is cleared.
        Vacio.Visibility = puntos.Count >= 2 ? Visibility.Collapsed : Visibility.Visible;

        // Con menos de dos puntos no hay curva que dibujar.
        Series.ItemsSource = puntos.Count < 2 ? null : Construir(puntos, desde, hasta, definicion.Nota);
        PintarAlertas();
    }

    /// <summary>
    /// Una por métrica. Las marcas son las alertas activas que empezaron en esa ventana: se ve
    /// de un vistazo si la curva del CPU sube antes o después de que el Vigía avisara.
    /// </summary>
    private List<Serie> Construir(
        IReadOnlyList<HistoryPoint> puntos,
        DateTimeOffset desde,
        DateTimeOffset hasta,
        string nota)
    {
        // Las alertas que siguen activas (y que arrancaron dentro de la ventana) enmarcan la curva.
        var alertas = _collector.Latest?.Alertas ?? Array.Empty<Vigia.Agent.Sampling.AlertSample>();
        // Only alerts that began inside the window become marks. The list below from PintarAlertas
        // still shows every active alert.
        var marcas = alertas
            .Where(a => a.Desde >= desde && a.Desde <= hasta)
            .Select(a => new Piezas.Marca(a.Desde, ColorSeveridad(a.Severidad), a.Titulo))
            .ToList();

        // The second label is bound to EtiquetaMedio and centred, so it shows the midpoint: 3.5 of
        // 7 days, 12 of 24 hours, 30 of 60 minutes.
        var inicio = _rango == "7d" ? desde.ToString("ddd d") : desde.ToString("HH:mm");
        var medio = _rango switch
        {
            "7d" => desde.AddDays(3.5).ToString("ddd d"),
            "24h" => desde.AddHours(12).ToString("HH:mm"),
            _ => desde.AddMinutes(30).ToString("HH:mm")
        };

        var settings = _collector.Settings;
        return
        [
            Fabricar("Uso de CPU", "%",
                puntos.Select(p => p.Cpu).ToArray(), 100, (Brush)FindResource("Acento"), settings.UmbralCpu),
            Fabricar("Memoria en uso", "%",
                puntos.Select(p => p.Ram).ToArray(), 100, (Brush)FindResource("Correcto"), settings.UmbralRam),
            Fabricar("Tráfico de red", " MB/s",
                puntos.Select(p => p.RedMbs).ToArray(), 0, (Brush)FindResource("Aviso"), double.MaxValue)
        ];

        Serie Fabricar(string titulo, string unidad, double[] datos, double techoFijo, Brush color, double umbral)
        {
            var pico = datos.Length > 0 ? datos.Max() : 0;
            var media = datos.Length > 0 ? datos.Average() : 0;
            // CPU y RAM son % sobre 100; la red se escala al pico porque no tiene techo natural.
            var techo = techoFijo > 0 ? techoFijo : Math.Max(1, Math.Ceiling(pico * 1.15));
            return new Serie(
                titulo,
                nota + " · " + _collector.Machine.Nombre,
                Formato.N1(media) + unidad,
                Formato.N1(pico) + unidad,
                (Brush)FindResource(pico >= umbral ? "Critico" : "TextoPrimario"),
                datos, techo, color, marcas, desde, hasta, inicio, medio);
        }
    }

    private void PintarAlertas()
    {
        var alertas = _collector.Latest?.Alertas ?? Array.Empty<Vigia.Agent.Sampling.AlertSample>();
        TarjetaAlertas.Visibility = alertas.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Uses the singular form only for exactly one alert. Zero also hides the whole card.
        CuentaAlertas.Text = alertas.Count == 1 ? "1 activa" : $"{alertas.Count} activas";
        Alertas.ItemsSource = alertas.Select(a => new FilaAlerta(
            a.Titulo, a.Detalle, Formato.Hace(a.Desde), ColorSeveridad(a.Severidad))).ToList();
    }

    /// <summary>
    /// Any severity other than "Crítica" or "Media" falls back to the tertiary text colour.
    /// </summary>
    private Brush ColorSeveridad(string severidad) => severidad switch
    {
        "Crítica" => (Brush)FindResource("Critico"),
        "Media" => (Brush)FindResource("Aviso"),
        _ => (Brush)FindResource("TextoTerciario")
    };

    private sealed record Serie(
        string Titulo, string Sub, string Promedio, string Maximo, Brush ColorMaximo,
        IReadOnlyList<double> Datos, double Techo, Brush Color, IReadOnlyList<Piezas.Marca> Marcas,
        DateTimeOffset Desde, DateTimeOffset Hasta, string EtiquetaInicio, string EtiquetaMedio);

    private sealed record FilaAlerta(string Titulo, string Detalle, string Desde, Brush Color);
}
