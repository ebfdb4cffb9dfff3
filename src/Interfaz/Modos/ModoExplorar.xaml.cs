/*
 * Lets the user browse processes, listening ports, blocked ports, services, startup programs and
 * the programs holding a file open, with actions to end processes and to block or unblock ports.
 * Process rows live in one ArbolProcesos that is bound once; each Collector sample is absorbed
 * into it while the view is visible, and filtering, grouping, sorting and folding all act on that
 * same tree. Ports, services, startup programs and the blocked list are read each time the view
 * becomes visible, and the blocked list is read again after every block or unblock. Slow calls run
 * through Task.Run, and their results are set on the UI thread after await.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Vigia.Agent.Interfaz.Modelo;
using Vigia.Agent.Native;
using Vigia.Agent.Sampling;
using Vigia.Agent.Web;

namespace Vigia.Agent.Interfaz.Modos;

/// <summary>
/// Explorar: procesos (en lista o en árbol, con finalizar), puertos con su bloqueo en el firewall,
/// servicios, programas de inicio y quién tiene abierto un archivo. Los procesos siguen cada
/// muestra; el resto se lee al abrir la sección y tras cada acción.
/// </summary>
public partial class ModoExplorar : UserControl
{
    /// <summary>
    /// Maps each sortable header's text to the key passed to ArbolProcesos.Ordenar; a header
    /// missing from this map is ignored.
    /// </summary>
    private static readonly Dictionary<string, string> Columnas = new()
    {
        ["Aplicación"] = "app", ["PID"] = "pid", ["Usuario"] = "usuario",
        ["CPU"] = "cpu", ["Memoria"] = "memoria", ["Disco"] = "disco",
    };

    private readonly Collector _collector;
    private readonly ArbolProcesos _arbol = new();
    /// <summary>
    /// Guards against subscribing twice when Loaded fires again after the view re-enters the tree,
    /// and against unsubscribing when never subscribed.
    /// </summary>
    private bool _suscrito;

    public ModoExplorar(Collector collector)
    {
        _collector = collector;
        InitializeComponent();
        // Bound once: later samples, filters and sorts go through _arbol and never reassign
        // ItemsSource.
        Procesos.ItemsSource = _arbol.Filas;

        // Subscribing only while loaded means a view taken out of the window stops receiving
        // samples.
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

    /// <summary>Lo que abre «puertos» desde la ventana.</summary>
    public void MostrarPuertos() => Pestanas.SelectedItem = PestanaPuertos;

    /// <summary>
    /// IsVisible is checked before posting, to skip work for a hidden view, and again inside the
    /// lambda, because the view can be hidden between posting and running.
    /// </summary>
    private void AlMuestrear(Snapshot s)
    {
        if (!IsVisible) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => { if (IsVisible) PintarProcesos(s); });
    }

    private void PintarProcesos(Snapshot s)
    {
        _arbol.Absorber(s.Procesos);
        // With a filter, the count reads like "12 de 240 procesos".
        CuentaProcesos.Text = $"{_arbol.Visibles} de {_arbol.Total} procesos";
    }

    private void Cargar()
    {
        // With no sample yet, processes and ports keep their previous content, but services,
        // startup programs and the blocked list still load.
        if (_collector.Latest is { } s)
        {
            PintarProcesos(s);
            // Ports are a sorted copy taken when the view opens, not refreshed on each sample.
            Puertos.ItemsSource = s.Puertos.OrderBy(p => p.Puerto).ToList();
        }
        Servicios.ItemsSource = _collector.Services;
        Inicio.ItemsSource = _collector.StartupPrograms;
        // Not awaited: Cargar returns before the blocked list arrives.
        _ = PintarBloqueadosAsync();
    }

    /// <summary>netsh tarda: se lee fuera del hilo de la interfaz.</summary>
    private async Task PintarBloqueadosAsync() =>
        Bloqueados.ItemsSource = await Task.Run(Actions.ListBlocked);

    private void AlFiltrar(object sender, TextChangedEventArgs e)
    {
        _arbol.Filtro = Filtro.Text;
        // Repeats the count from PintarProcesos so it follows the filter without waiting for a
        // sample.
        CuentaProcesos.Text = $"{_arbol.Visibles} de {_arbol.Total} procesos";
    }

    /// <summary>
    /// Unchecked and indeterminate both turn grouping off.
    /// </summary>
    private void AlAgrupar(object sender, RoutedEventArgs e) => _arbol.Agrupar = Agrupar.IsChecked == true;

    private void AlOrdenar(object sender, RoutedEventArgs e)
    {
        // Header clicks bubble up with the header as OriginalSource; for example, clicking «CPU»
        // sorts by "cpu".
        if (e.OriginalSource is GridViewColumnHeader { Column.Header: string titulo }
            && Columnas.TryGetValue(titulo, out var columna))
            _arbol.Ordenar(columna);
    }

    private void AlPlegar(object sender, RoutedEventArgs e)
    {
        // Takes the row from the button's DataContext, because the selection can move when samples
        // reorder rows.
        if (sender is FrameworkElement { DataContext: FilaProceso fila }) _arbol.Alternar(fila);
    }

    private void AlFinalizar(object sender, RoutedEventArgs e) => Finalizar(sender, arbol: false);

    private void AlFinalizarArbol(object sender, RoutedEventArgs e) => Finalizar(sender, arbol: true);

    /// <summary>
    /// La fila del botón, como en AlPlegar: la selección se pierde cuando Absorber reordena. Con el
    /// ejecutable visto: si el PID se recicló, Actions no toca el proceso nuevo.
    /// </summary>
    private void Finalizar(object boton, bool arbol)
    {
        if (boton is not FrameworkElement { DataContext: FilaProceso fila }) return;
        var que = arbol ? $"{fila.App} (PID {fila.Pid}) y todos sus hijos" : $"{fila.App} (PID {fila.Pid})";
        // Any answer other than Yes, including closing the box, cancels.
        if (MessageBox.Show("¿Finalizar " + que + "? Lo que no se haya guardado se pierde.", "Finalizar",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var r = arbol ? Actions.KillTree(fila.Pid, fila.Exe) : Actions.KillProcess(fila.Pid, fila.Exe);
        // A failure shows in the error colour; the row itself changes only when the next sample
        // arrives.
        Avisar(r.Mensaje, !r.Ok);
    }

    private async void AlBloquear(object sender, RoutedEventArgs e)
    {
        if (Puertos.SelectedItem is not PortSample p) return;
        // Blocking runs off the UI thread, and only when a port row is selected.
        var r = await Task.Run(() => Actions.BlockPort(p.Puerto, p.Protocolo));
        Avisar(r.Mensaje, !r.Ok);
        // Rereads the list after success or failure, so it reflects the state after the attempt.
        await PintarBloqueadosAsync();
    }

    /// <summary>Cada entrada es «443/TCP», como la da ListBlocked.</summary>
    private async void AlDesbloquear(object sender, RoutedEventArgs e)
    {
        // For example, «443/TCP» splits into "443" and "TCP", giving puerto 443; an entry without
        // exactly one slash, or with a non-numeric port, is ignored.
        if (Bloqueados.SelectedItem is not string regla || regla.Split('/') is not [var numero, var protocolo]
            || !int.TryParse(numero, out var puerto)) return;
        var r = await Task.Run(() => Actions.UnblockPort(puerto, protocolo));
        Avisar(r.Mensaje, !r.Ok);
        await PintarBloqueadosAsync();
    }

    private void AlElegirArchivo(object sender, RoutedEventArgs e)
    {
        var dialogo = new Microsoft.Win32.OpenFileDialog();
        // Only a confirmed choice replaces the path; cancelling leaves the box unchanged.
        if (dialogo.ShowDialog(Window.GetWindow(this)) == true) Ruta.Text = dialogo.FileName;
    }

    /// <summary>Lo mismo que --bloqueado: null es que Windows no dejó preguntar.</summary>
    private async void AlConsultarBloqueo(object sender, RoutedEventArgs e)
    {
        string objetivo;
        // GetFullPath resolves relative paths against the current directory and throws on
        // malformed input, which is reported instead of queried.
        try { objetivo = Path.GetFullPath(Ruta.Text.Trim()); }
        catch (Exception ex)
        {
            ResultadoBloqueo.Text = "Ruta no válida: " + ex.Message;
            return;
        }
        // Both files and folders are accepted.
        if (!File.Exists(objetivo) && !Directory.Exists(objetivo))
        {
            ResultadoBloqueo.Text = "No existe: " + objetivo;
            return;
        }
        var quien = await Task.Run(() => RestartManager.Quien(objetivo));
        // A null result also clears the list of holders.
        Poseedores.ItemsSource = quien;
        ResultadoBloqueo.Text = quien is null ? "Windows no dejó consultar quién bloquea ese archivo."
            : quien.Count == 0 ? "Nadie tiene abierto " + objetivo
            : quien.Count + " programa(s) mantienen abierto " + objetivo;
    }

    /// <summary>
    /// Messages go to the host window's footer; when the host is not a VentanaPrincipal, the
    /// message is dropped.
    /// </summary>
    private void Avisar(string texto, bool error) =>
        (Window.GetWindow(this) as VentanaPrincipal)?.Avisar(texto, error);
}
