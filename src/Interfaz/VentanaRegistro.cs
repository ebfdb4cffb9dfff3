/*
 * Shows a read-only, monospaced view of one container's log text, fetched through the shared
 * DockerSampler for a fixed container id. The constructor builds the layout in code: a top toolbar
 * with reload, copy and a status line, and the text box filling the rest of the window.
 * CargarAsync performs every read, both when the window loads and when "Recargar" is clicked. It
 * puts the text in the box, jumps to the end and reports a line count with the local time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Interfaz;

/// <summary>
/// Ventana con las últimas líneas del log de un contenedor. Solo lectura: el host no toca
/// nada, solo pide el tail. Es texto plano.
/// </summary>
public sealed class VentanaRegistro : Window
{
    /// <summary>
    /// Both the sampler and the container id are set once here, so every reload asks for the same
    /// container.
    /// </summary>
    private readonly DockerSampler _docker;
    private readonly string _id;
    private readonly TextBox _texto;
    private readonly Button _recargar;
    private readonly TextBlock _estado;

    public VentanaRegistro(DockerSampler docker, string id, string nombre, ResourceDictionary tema)
    {
        _docker = docker;
        _id = id;
        Title = $"Registro · {nombre}";
        Width = 900; Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Resources.MergedDictionaries.Add(tema);
        Background = (Brush)Application.Current.Resources["FondoVentana"];

        var raiz = new DockPanel { Margin = new Thickness(16) };

        // The toolbar is docked to the top. _texto is added last, so the DockPanel lets it fill
        // all the remaining space.
        var barra = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(barra, Dock.Top);

        _recargar = new Button { Content = "Recargar", Style = (Style)Application.Current.Resources["BotonBase"], Margin = new Thickness(0, 0, 10, 0) };
        _recargar.Click += async (_, _) => await CargarAsync();

        _estado = new TextBlock { Style = (Style)Application.Current.Resources["Terciario"], VerticalAlignment = VerticalAlignment.Center };

        // NoWrap with both scroll bars on Auto keeps each log line on a single row, scrolling
        // sideways instead of wrapping.
        _texto = new TextBox
        {
            IsReadOnly = true,
            FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas, monospace"),
            FontSize = 12,
            TextWrapping = TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = (Brush)Application.Current.Resources["FondoTarjeta"],
            Foreground = (Brush)Application.Current.Resources["TextoPrimario"],
            BorderBrush = (Brush)Application.Current.Resources["BordeControl"],
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10),
        };

        var copiar = new Button { Content = "Copiar todo", Style = (Style)Application.Current.Resources["BotonBase"], Margin = new Thickness(0, 0, 10, 0) };
        // A clipboard failure is reported in the status text rather than thrown out of the
        // handler.
        copiar.Click += (_, _) =>
        {
            try { Clipboard.SetText(_texto.Text); _estado.Text = "Copiado al portapapeles."; }
            catch (Exception ex) { _estado.Text = $"No se pudo copiar: {ex.Message}"; }
        };

        barra.Children.Add(_recargar);
        barra.Children.Add(copiar);
        barra.Children.Add(_estado);

        raiz.Children.Add(barra);
        raiz.Children.Add(_texto);
        Content = raiz;

        // El log solo se pide al abrir o al tocar "Recargar" a propósito (no
        // autorefresca).
        Loaded += async (_, _) => await CargarAsync();
    }

    private async Task CargarAsync()
    {
        // The button stays disabled while a read is in progress, so repeated clicks can't start
        // overlapping reads. The finally block re-enables it even if the read throws.
        _recargar.IsEnabled = false;
        _estado.Text = "Leyendo…";
        try
        {
            var texto = await _docker.RegistroAsync(_id);
            _texto.Text = texto;
            // Placing the caret at the end and scrolling there leaves the newest lines in view.
            _texto.CaretIndex = _texto.Text.Length;            // saltar al final
            _texto.ScrollToEnd();
            // Only '\n' characters are counted, so "a\nb\n" gives 2 while "a\nb" gives 1.
            var lineas = texto.Count(c => c == '\n');
            _estado.Text = $"{lineas} líneas · {DateTime.Now:HH:mm:ss}";
        }
        finally { _recargar.IsEnabled = true; }
    }
}
