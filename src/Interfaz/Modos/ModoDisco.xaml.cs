/*
 * Shows per-drive disk usage from the collector's latest sample and runs a cancellable background
 * search for large recoverable folders, listing the results in a table. The search runs on a
 * thread-pool task and reports a folder count back to the UI. The current scan's
 * CancellationTokenSource lives in a field, so the Cancel button, a new scan or unloading the
 * control can stop it. Double-clicking a result opens Explorer with that item selected.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Vigia.Agent.Interfaz.Modelo;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Interfaz.Modos;

public partial class ModoDisco : UserControl
{
    private readonly Collector _collector;
    /// <summary>
    /// Holds the running scan's source, or null when idle; shared by AlEscanear, AlCancelar and the
    /// Unloaded handler.
    /// </summary>
    private CancellationTokenSource? _cancelacion;

    public ModoDisco(Collector collector)
    {
        _collector = collector;
        InitializeComponent();

        // Repaints drive bars each time the control becomes visible, so they reflect the latest
        // sample; unloading cancels any scan in progress.
        IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) PintarUnidades(); };
        Unloaded += (_, _) => _cancelacion?.Cancel();
        PintarUnidades();
        Resumen.Text = "Busca dependencias, compilaciones y cachés que se pueden borrar sin perder trabajo.";
    }

    private void PintarUnidades()
    {
        // With no sample yet, the previous list stays untouched.
        if (_collector.Latest is not { } s) return;
        Unidades.ItemsSource = s.Discos.Select(d =>
        {
            // A zero or negative total gives 0 instead of dividing by zero; e.g. 54 of 60 GB used
            // gives 90, which picks "Critico", while 48 of 60 gives 80, which picks "Aviso".
            var pct = d.TotalGb <= 0 ? 0 : (int)Math.Round(d.UsadoGb / d.TotalGb * 100);
            return new FilaUnidad(
                $"{d.Letra}  {pct} %",
                $"{Formato.Gb(d.TotalGb - d.UsadoGb)} libres de {Formato.Gb(d.TotalGb)}",
                new GridLength(pct, GridUnitType.Star),
                new GridLength(100 - pct, GridUnitType.Star),
                (Brush)FindResource(pct >= 90 ? "Critico" : pct >= 80 ? "Aviso" : "Correcto"));
        }).ToList();
    }

    private async void AlEscanear(object sender, RoutedEventArgs e)
    {
        // Cancels any earlier scan first; the local copy lets the finally block dispose only this
        // scan's own source.
        _cancelacion?.Cancel();
        var cancelacion = new CancellationTokenSource();
        _cancelacion = cancelacion;
        var token = cancelacion.Token;
        BotonEscanear.IsEnabled = false;
        BotonCancelar.Visibility = Visibility.Visible;
        Aviso.Visibility = Visibility.Collapsed;
        Tabla.ItemsSource = null;

        var raices = DiscoScanner.RaicesSugeridas();
        Progreso.Text = "Recorriendo " + string.Join(", ", raices) + "… puede tardar unos minutos.";
        var escaner = new DiscoScanner();
        var reloj = Stopwatch.StartNew();
        // Progress callbacks are posted to the UI thread and can arrive after the scan ends, so
        // this flag stops them from overwriting the final summary text.
        var enCurso = true;
        var progreso = new Progress<int>(carpetas =>
        {
            if (enCurso) Progreso.Text = $"{carpetas:N0} carpetas exploradas · {reloj.Elapsed.TotalSeconds:0} s";
        });

        try
        {
            var bultos = await Task.Run(() => escaner.Escanear(raices, 4, token, progreso), token);
            enCurso = false;
            Tabla.ItemsSource = bultos;

            var total = bultos.Sum(b => b.Bytes);
            Progreso.Text = bultos.Count == 0
                ? "No se encontró nada grande y recuperable."
                : $"{Legible.Humano(total)} en {bultos.Count} sitios · {reloj.Elapsed.TotalSeconds:0} s";

            if (bultos.Any(b => b.Clase == "disco virtual"))
            {
                Aviso.Visibility = Visibility.Visible;
                Aviso.Text = "Los discos virtuales de WSL no encogen aunque borres cosas dentro: hay " +
                             "que compactarlos aparte. El resto son carpetas que se recrean solas al " +
                             "instalar dependencias o volver a compilar.";
            }
        }
        catch (OperationCanceledException)
        {
            // Partial results are discarded because the scanner only returns its list on
            // completion.
            Progreso.Text = $"Búsqueda cancelada tras {escaner.Explorados:N0} carpetas. " +
                            "Lo encontrado hasta ahí no se muestra porque estaría incompleto.";
        }
        catch (Exception ex)
        {
            Progreso.Text = "No se pudo completar la búsqueda.";
            (Window.GetWindow(this) as VentanaPrincipal)?.Avisar(
                "La búsqueda de espacio recuperable falló: " + ex.Message, error: true);
        }
        finally
        {
            enCurso = false;
            BotonEscanear.IsEnabled = true;
            BotonCancelar.Visibility = Visibility.Collapsed;
            cancelacion.Dispose();
            // Clears the field only if no newer scan has already replaced it.
            if (ReferenceEquals(_cancelacion, cancelacion)) _cancelacion = null;
        }
    }

    private void AlCancelar(object sender, RoutedEventArgs e) => _cancelacion?.Cancel();

    // Doble clic abre la carpeta en el Explorador seleccionando lo encontrado.
    private void AlAbrirCarpeta(object sender, MouseButtonEventArgs e)
    {
        // Ignores double-clicks that land outside a selected row.
        if (Tabla.SelectedItem is not Bulto bulto) return;
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{bulto.Ruta}\"")
                { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            (Window.GetWindow(this) as VentanaPrincipal)?.Avisar(
                "No se pudo abrir la carpeta: " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// The two star widths split the usage bar in the ratio pct to 100 minus pct.
    /// </summary>
    private sealed record FilaUnidad(string Titulo, string Libre, GridLength ParteUsada,
                                     GridLength ParteLibre, Brush Color);
}
