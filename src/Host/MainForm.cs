using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Runtime.InteropServices;

namespace Vigia.Agent.Host;

/// <summary>
/// Ventana nativa que sustituye al botón «Abrir panel». Antes el botón abría el panel en el
/// navegador y dejaba la pestaña de consola como registro del agente. Esta carga el mismo
/// panel, local, dentro de WebView2 (el motor de Edge, que en Windows 11 ya viene con el
/// sistema), tema claro/oscuro incluido.
///
/// Al cerrar la X no se acaba el monitoreo: baja al área de notificación. Eso es a propósito:
/// «cerrar» de forma silenciosa la única ventana no avisaría al usuario de que detuvo la
/// auditoría.
/// </summary>
public sealed class MainForm : Form
{
    // Los colores del panel (web/app.css), por si nos piden el tema oscuro o claro.
    private static readonly Color FondoOscuro = Color.FromArgb(0x17, 0x16, 0x14);
    private static readonly Color FondoClaro = Color.FromArgb(0xF6, 0xF5, 0xF2);

    private readonly string _url;
    private readonly WebView2 _web;
    private readonly NotifyIcon _bandeja;
    private bool _cerrandoDeVerdad;

    /// <summary>--navegador: abrir la interfaz en el navegador en vez de esta ventana.</summary>
    public bool ForzarNavegador { get; init; }

    /// <summary>
    /// The form starts with the saved theme so the first paint already matches the panel and does
    /// not flash the other colour before the page loads.
    /// </summary>
    public MainForm(string url, string temaInicial)
    {
        _url = url;
        Text = "Vigía · Monitor de sistema";
        MinimumSize = new Size(1080, 700);
        Size = new Size(1440, 940);
        StartPosition = FormStartPosition.CenterScreen;
        // Any value other than "claro" means dark, the same rule AplicarTema follows.
        BackColor = temaInicial == "claro" ? FondoClaro : FondoOscuro;
        Icon = Recursos.Ventana;

        // Giving WebView2 the form's colour keeps the area behind the page from showing white
        // while it loads.
        _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(_web);

        _bandeja = new NotifyIcon
        {
            Icon = Recursos.Bandeja,
            Text = "Vigía · Monitor de sistema",
            Visible = true,
            ContextMenuStrip = BuildTrayMenu(),
        };
        _bandeja.DoubleClick += (_, _) => Restaurar();

        // WebView2 setup is deferred to Load because it needs the window handle, and AplicarTema's
        // DWM call needs the handle too.
        Load += async (_, _) =>
        {
            AplicarTema(temaInicial);
            if (!ForzarNavegador && WebView2Runtime.EstaInstalado())
                await InitializeWebViewAsync();
            else
                MostrarModoNavegador(ForzarNavegador ? "Modo navegador pedido con --navegador." : null);
        };
    }

    private ContextMenuStrip BuildTrayMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir panel", null, (_, _) => Restaurar());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Salir de Vigía", null, (_, _) =>
        {
            // This flag is the only way past the hide-to-tray branch in OnFormClosing, so it must
            // be set before Close().
            _cerrandoDeVerdad = true;
            Close();
        });
        return menu;
    }

    private async Task InitializeWebViewAsync()
    {
        try
        {
            // El perfil de datos del navegador embebido vive en su propia carpeta de Vigía, no en
            // %LOCALAPPDATA%\Microsoft\EdgeWebView.
            string dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Vigia", "WebView2");

            // Passing null as the browser folder uses the installed evergreen runtime; dataDir
            // only moves the user profile.
            CoreWebView2Environment env =
                await CoreWebView2Environment.CreateAsync(null, dataDir);
            await _web.EnsureCoreWebView2Async(env);

            CoreWebView2 wv = _web.CoreWebView2;
            // Context menus, accelerator keys and autofill are switched off so the window behaves
            // like an app and not a browser tab.
            wv.Settings.AreDefaultContextMenusEnabled = false;
            wv.Settings.IsStatusBarEnabled = false;
            wv.Settings.AreBrowserAcceleratorKeysEnabled = false;
            wv.Settings.IsPasswordAutosaveEnabled = false;
            wv.Settings.IsGeneralAutofillEnabled = false;

            // Los enlaces que abren otra ventana salen por el navegador; aquí no se abren ventanas.
            wv.NewWindowRequested += (_, e) => { e.Handled = true; AbrirEnNavegador(e.Uri); };
            // La interfaz de Vigía es local y no navega a ningún sitio externo: todo lo demás
            // (un enlace suelto) se manda al navegador, no se carga en esta ventana.
            wv.NavigationStarting += (_, e) =>
            {
                if (!e.Uri.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                    AbrirEnNavegador(e.Uri);
                }
            };
            // Navigate runs only after both handlers are attached, so the first navigation is
            // filtered too.
            wv.Navigate(_url);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Se desinstaló o es una copia de Windows sin WebView2: caer al navegador con un
            // mensaje claro en vez de dejar una ventana en blanco.
            MostrarModoNavegador();
        }
        catch (Exception ex)
        {
            MostrarModoNavegador($"La ventana del panel no arrancó: {ex.Message}");
        }
    }

    /// <summary>
    /// Cuando no hay forma de dibujar la interfaz dentro de la ventana (falta WebView2 o no
    /// arrancó) se avisa y se abre la misma dirección en el navegador, que es exactamente lo
    /// que hacía el botón «Abrir panel» antes de esta ventana.
    /// </summary>
    private void MostrarModoNavegador(string? motivo = null)
    {
        // The WebView is removed but not disposed here; Dispose still releases it.
        Controls.Remove(_web);
        // The theme is worked out from the current background, e.g. FondoOscuro R=0x17 gives dark
        // and FondoClaro R=0xF6 gives light.
        bool oscuro = BackColor.R < 128;
        Color fondo = BackColor;
        Color tinta = oscuro ? Color.FromArgb(242, 239, 233) : Color.FromArgb(28, 26, 23);
        Color suave = oscuro ? Color.FromArgb(160, 154, 145) : Color.FromArgb(115, 109, 100);
        var tabla = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = fondo,
            ColumnCount = 1,
            Padding = new Padding(48, 40, 48, 40),
        };
        tabla.Controls.Add(Etiqueta("Vigía está midiendo este equipo", 15, tinta, 0));
        tabla.Controls.Add(Etiqueta(
            motivo ?? "Falta el entorno de ejecución WebView2, que es lo que dibuja el panel dentro de esta ventana.",
            10, suave, 10));
        tabla.Controls.Add(Etiqueta(
            "El agente funciona igual: sigue leyendo CPU, memoria, procesos y puertos. El panel se abre en tu navegador.",
            10, suave, 12));
        tabla.Controls.Add(Etiqueta(_url, 9, suave, 16));

        var abrir = new Button
        {
            Text = "Abrir el panel en el navegador",
            AutoSize = true,
            Margin = new Padding(0, 22, 0, 0),
            Padding = new Padding(14, 8, 14, 8),
            FlatStyle = FlatStyle.System,
        };
        abrir.Click += (_, _) => AbrirEnNavegador(_url);
        tabla.Controls.Add(abrir);

        var instalar = new Button
        {
            Text = "Instalar WebView2 y recuperar la ventana",
            AutoSize = true,
            Margin = new Padding(0, 8, 0, 0),
            Padding = new Padding(14, 8, 14, 8),
            FlatStyle = FlatStyle.System,
        };
        instalar.Click += (_, _) => WebView2Runtime.AbrirDescarga();
        tabla.Controls.Add(instalar);

        Controls.Add(tabla);

        // Se abre el panel en el navegador; la dirección queda a la vista por si no se abrió solo.
        AbrirEnNavegador(_url);

        // MaximumSize width 760 with height 0 wraps long text at 760 px and lets the height grow.
        static Label Etiqueta(string texto, float tamano, Color color, int arriba) => new()
        {
            Text = texto,
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            ForeColor = color,
            Font = new Font("Segoe UI", tamano),
            Margin = new Padding(0, arriba, 0, 0),
        };
    }

    private static void AbrirEnNavegador(string uri)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch { /* sin navegador asociado no hay nada que hacer desde aquí */ }
    }

    /// <summary>Cambia la barra de título nativa (modo oscuro) y el fondo de la ventana.</summary>
    public void AplicarTema(string tema)
    {
        // The theme can be changed from other threads, so the call is marshalled to the UI thread
        // before touching controls or Handle.
        if (InvokeRequired) { BeginInvoke(() => AplicarTema(tema)); return; }
        bool oscuro = tema != "claro";
        BackColor = oscuro ? FondoOscuro : FondoClaro;
        _web.DefaultBackgroundColor = BackColor;
        try
        {
            int valor = oscuro ? 1 : 0;
            // Attribute 20 is the immersive dark-mode flag for the title bar; its return code is
            // ignored.
            DwmSetWindowAttribute(Handle, DwmwaUseImmersiveDarkMode, ref valor, sizeof(int));
            // Algunas versiones de Windows no repintan el marco hasta el primer cambio de tamaño.
            if (IsHandleCreated && WindowState == FormWindowState.Normal)
            {
                // Growing by one pixel and going back to the width it had forces the frame to
                // repaint without changing the final size, even at MinimumSize.
                var ancho = Width;
                Width += 1;
                Width = ancho;
            }
        }
        catch { /* en equipos viejos la barra se queda como está */ }
    }

    private void Restaurar()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close (X, Alt+F4) hides to the tray; shutdown, Task Manager or "Salir" go on
        // to a real close.
        if (!_cerrandoDeVerdad && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            _bandeja.ShowBalloonTip(3000, "Vigía sigue midiendo",
                "El monitor queda en el área de notificación. Haz doble clic para volver al panel.",
                ToolTipIcon.Info);
            return;
        }
        // The tray icon is hidden before closing so no ghost icon stays in the notification area.
        _bandeja.Visible = false;
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bandeja.Dispose();
            _web.Dispose();
        }
        base.Dispose(disposing);
    }

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private const int DwmwaUseImmersiveDarkMode = 20;
}
