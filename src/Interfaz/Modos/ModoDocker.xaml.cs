/*
 * Shows Docker containers with their CPU and memory use, plus images, volumes and disk usage, and
 * lets the user start, stop, pause, remove and prune them. A ten-second timer reloads only while
 * the control is visible: showing it starts the timer and loads at once, and hiding or unloading
 * stops it. Each load refreshes the sampler, queries running containers one by one and rebinds
 * every list. Each action asks for confirmation where needed, reports its result to the main
 * window and reloads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Vigia.Agent.Interfaz.Modelo;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Interfaz.Modos;

/// <summary>
/// Docker: contenedores con su consumo y sus botones, imágenes, volúmenes y el espacio que ocupa
/// cada cosa, con la limpieza de lo que no se usa. Todo va por el DockerSampler del Collector.
/// </summary>
public partial class ModoDocker : UserControl
{
    private readonly Collector _collector;
    private readonly DispatcherTimer _refresco = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Set while a load is in progress so that ticks, visibility changes and clicks never overlap.
    /// All of these run on the UI dispatcher, so a plain flag is enough.
    /// </summary>
    private bool _leyendo;

    public ModoDocker(Collector collector)
    {
        _collector = collector;
        InitializeComponent();
        // Cada lectura deja la base del % de CPU de la siguiente.
        _refresco.Tick += async (_, _) => { if (IsVisible) await CargarAsync(); };
        IsVisibleChanged += async (_, e) =>
        {
            // e.NewValue carries the new IsVisible value. Hiding stops the timer, so nothing is
            // sampled in the background.
            if (!(bool)e.NewValue) { _refresco.Stop(); return; }
            _refresco.Start();
            await CargarAsync();
        };
        // The timer is restarted only by the visibility handler above.
        Unloaded += (_, _) => _refresco.Stop();
    }

    private DockerSampler Docker => _collector.Docker;

    private async Task CargarAsync()
    {
        // A call that arrives during another load is dropped, not queued, so a reload after an
        // action is skipped if a load is still running.
        if (_leyendo) return;
        _leyendo = true;
        BotonActualizar.IsEnabled = false;
        try
        {
            await Docker.RefrescarAsync();
            await Docker.RefrescarInventarioAsync();
            var filas = new List<FilaContenedor>();
            foreach (var c in Docker.Contenedores)
            {
                // Stopped containers get no consumption query and show a dash in both columns. CPU
                // also shows a dash when the sample has no CPU value.
                var consumo = c.Corriendo ? await Docker.ConsumoAsync(c.Id) : null;
                filas.Add(new FilaContenedor(c,
                    consumo?.CpuPct is { } cpu ? Formato.Pct1(cpu) : "—",
                    consumo is null ? "—" : Formato.Mb(consumo.MemoriaMb)));
            }
            // Listas nuevas borran la selección: se vuelve a marcar lo que el usuario había elegido.
            var (contenedor, imagen, volumen) = ((Contenedores.SelectedItem as FilaContenedor)?.Contenedor.Id,
                (Imagenes.SelectedItem as Imagen)?.Id, (Volumenes.SelectedItem as Volumen)?.Nombre);
            // FirstOrDefault yields null when the previously selected item has gone, which clears
            // the selection.
            Contenedores.ItemsSource = filas;
            Contenedores.SelectedItem = filas.FirstOrDefault(f => f.Contenedor.Id == contenedor);
            Imagenes.ItemsSource = Docker.Imagenes;
            Imagenes.SelectedItem = Docker.Imagenes.FirstOrDefault(i => i.Id == imagen);
            Volumenes.ItemsSource = Docker.Volumenes;
            Volumenes.SelectedItem = Docker.Volumenes.FirstOrDefault(v => v.Nombre == volumen);
            Ocupaciones.ItemsSource = Docker.Ocupaciones;
            // For example, three running out of five gives "3 de 5 contenedores en marcha".
            Resumen.Text = Docker.Disponible
                ? $"{filas.Count(f => f.Contenedor.Corriendo)} de {filas.Count} contenedores en marcha · " +
                  $"{Legible.Humano(Docker.RecuperableSeguro)} recuperables sin tocar nada en marcha"
                : "Docker no responde: arranca Docker Desktop y pulsa «Actualizar».";
        }
        finally
        {
            // Runs even if a Docker call throws, so later loads and the button are not blocked.
            _leyendo = false;
            BotonActualizar.IsEnabled = true;
        }
    }

    private async void AlActualizar(object sender, RoutedEventArgs e) => await CargarAsync();

    private async void AlAccion(object sender, RoutedEventArgs e)
    {
        // The button's Tag names the action. Any tag other than the five listed falls to removal
        // without forcing and keeping volumes, and only "eliminar" asks for confirmation.
        if (sender is not Button { Tag: string accion } || Contenedores.SelectedItem is not FilaContenedor { Contenedor: var c })
            return;
        if (accion == "eliminar" && !Confirmar($"¿Eliminar el contenedor «{c.Nombre}»? Lo que no esté en un volumen se pierde."))
            return;
        var r = await (accion switch
        {
            "iniciar" => Docker.IniciarAsync(c.Id),
            "parar" => Docker.PararAsync(c.Id),
            "reiniciar" => Docker.ReiniciarAsync(c.Id),
            "pausar" => Docker.PausarAsync(c.Id),
            "reanudar" => Docker.ReanudarAsync(c.Id),
            _ => Docker.EliminarContenedorAsync(c.Id, forzar: false, conVolumenes: false),
        });
        await Terminar(r.Ok, r.Mensaje);
    }

    private void AlVerRegistro(object sender, RoutedEventArgs e)
    {
        if (Contenedores.SelectedItem is not FilaContenedor { Contenedor: var c }
            || Window.GetWindow(this) is not VentanaPrincipal ventana) return;
        // Opens a non-modal log window owned by the main window and using its palette. Nothing
        // opens if the host window is not VentanaPrincipal.
        new VentanaRegistro(Docker, c.Id, c.Nombre, ventana.Paleta) { Owner = ventana }.Show();
    }

    private async void AlEliminarImagen(object sender, RoutedEventArgs e)
    {
        if (Imagenes.SelectedItem is not Imagen i || !Confirmar($"¿Eliminar la imagen «{i.Etiqueta}»?")) return;
        var r = await Docker.EliminarImagenAsync(i.Id, forzar: false);
        await Terminar(r.Ok, r.Mensaje);
    }

    private async void AlEliminarVolumen(object sender, RoutedEventArgs e)
    {
        if (Volumenes.SelectedItem is not Volumen v || !Confirmar($"¿Eliminar el volumen «{v.Nombre}» y sus datos?")) return;
        var r = await Docker.EliminarVolumenAsync(v.Nombre, forzar: false);
        await Terminar(r.Ok, r.Mensaje);
    }

    /// <summary>El Tag del botón es el tipo de LimpiarAsync: imagenes, cache o volumenes.</summary>
    private async void AlLimpiar(object sender, RoutedEventArgs e)
    {
        // The button text becomes the question, so "Limpiar caché" asks "¿Limpiar caché?". A
        // button whose Content is not a string does nothing.
        if (sender is not Button { Tag: string tipo, Content: string rotulo } || !Confirmar("¿" + rotulo + "?")) return;
        var r = await Docker.LimpiarAsync(tipo);
        await Terminar(r.Ok, r.Mensaje);
    }

    /// <summary>
    /// Passes the message to the main window with !ok as its flag, then reloads so the lists
    /// reflect the change.
    /// </summary>
    private async Task Terminar(bool ok, string mensaje)
    {
        (Window.GetWindow(this) as VentanaPrincipal)?.Avisar(mensaje, !ok);
        await CargarAsync();
    }

    private static bool Confirmar(string pregunta) =>
        MessageBox.Show(pregunta, "Docker", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    /// <summary>
    /// Pairs a container with its already formatted CPU and memory text for display.
    /// </summary>
    private sealed record FilaContenedor(Contenedor Contenedor, string Cpu, string Memoria);
}
