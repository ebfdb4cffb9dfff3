using System;
using Vigia.Agent.Host;
using Vigia.Agent.Sampling;
using WinForms = System.Windows.Forms;

namespace Vigia.Agent.Interfaz;

/// <summary>
/// La bandeja del sistema y sus globos de aviso. Vive aparte de WPF y comparte
/// el hilo de la interfaz.
/// </summary>
public sealed class Bandeja : IDisposable
{
    private readonly WinForms.NotifyIcon _icono;
    private readonly Collector _collector;
    private Action? _alPulsarGlobo;

    public Action? AlAbrir { get; set; }
    public Action? AlBuscarActualizacion { get; set; }
    public Action? AlSalir { get; set; }

    public Bandeja(Collector collector)
    {
        _collector = collector;
        _icono = new WinForms.NotifyIcon
        {
            Icon = Recursos.Bandeja,
            Text = "Vigía · Monitor de sistema",
            Visible = true,
            ContextMenuStrip = Menu()
        };
        // Doble clic abre la ventana; el clic en el globo abre la vista que viene al caso.
        _icono.DoubleClick += (_, _) => AlAbrir?.Invoke();
        // The action comes from the last Notificar call. When that action is null, the click falls
        // back to opening the main window.
        _icono.BalloonTipClicked += (_, _) => (_alPulsarGlobo ?? AlAbrir)?.Invoke();
    }

    private WinForms.ContextMenuStrip Menu()
    {
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Abrir Vigía", null, (_, _) => AlAbrir?.Invoke());
        // Comprobación al momento: no hay que esperar ni el intervalo ni el
        // siguiente arranque.
        menu.Items.Add("Buscar actualizaciones", null, (_, _) => AlBuscarActualizacion?.Invoke());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("Salir", null, (_, _) => AlSalir?.Invoke());
        return menu;
    }

    /// <summary>
    /// Refresca el tooltip de la bandeja con el estado de la máquina. Se llama
    /// desde el hilo de la interfaz, así que ya va por el Dispatcher.
    /// </summary>
    public void Refrescar(Snapshot s)
    {
        // El tooltip se recorta a 63 caracteres.
        var texto = $"Vigía · CPU {s.Cpu.Uso:0} % · memoria {s.Memoria.UsoPct:0} %";
        // The slice keeps the text at 63 characters or fewer, whatever the values formatted into
        // it.
        if (texto.Length > 63) texto = texto[..63];
        // The text is only assigned when it changes, so identical samples do not touch the icon.
        if (_icono.Text != texto) _icono.Text = texto;
    }

    /// <summary>
    /// Globo de aviso. El tiempo que se ve lo decide Windows.
    /// </summary>
    /// <param name="alPulsar">
    /// Si va, el clic en el globo lleva ahí en vez de a la ventana principal.
    /// </param>
    public void Notificar(string titulo, string texto, Action? alPulsar = null)
    {
        // With desktop notifications off, nothing is shown and the previous click action stays as
        // it was.
        if (!_collector.Settings.NotifEscritorio) return;
        // Each balloon replaces the stored action, so a click always runs the action of the most
        // recent balloon.
        _alPulsarGlobo = alPulsar;
        // 8,000 ms is only a hint, and Windows chooses the real display time.
        _icono.ShowBalloonTip(8_000, titulo, texto, WinForms.ToolTipIcon.Info);
    }

    public void Dispose()
    {
        // The icon is hidden before disposal so it disappears from the tray straight away.
        _icono.Visible = false;
        _icono.Dispose();
    }
}
