using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Vigia.Agent.Chat;
using Vigia.Agent.Interfaz.Modos;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Interfaz;

/// <summary>
/// La ventana de la app: el menú de secciones y una sola pantalla a la vista. Cerrarla la baja a
/// la bandeja, salvo que se salga de verdad.
/// </summary>
public partial class VentanaPrincipal : Window
{
    /// <summary>Las secciones de Chat/Instruccion.cs, más el chat.</summary>
    private static readonly (string Clave, string Rotulo)[] Secciones =
    [
        ("ahora", "Ahora"), ("explorar", "Explorar"), ("docker", "Docker"), ("red", "Red"),
        ("router", "Red local"), ("seguridad", "Seguridad"), ("cambios", "Cambios"), ("disco", "Disco"),
        ("historia", "Historia"), ("chat", "Chat"), ("ajustes", "Ajustes"),
    ];

    private readonly Collector _collector;
    private readonly ModoAhora _ahora;
    private readonly Dictionary<string, RadioButton> _botones = new();
    private readonly Dictionary<string, UserControl> _pantallas = new();
    private readonly DispatcherTimer _ocultarAviso = new() { Interval = TimeSpan.FromSeconds(8) };
    private bool _oscuro;

    /// <summary>Puesto, cerrar cierra; si no, la ventana baja a la bandeja y el motor sigue.</summary>
    public bool CierreReal { get; set; }

    public VentanaPrincipal(Collector collector)
    {
        _collector = collector;
        InitializeComponent();
        _oscuro = (Application.Current as Aplicacion)?.EsOscuro() ?? true;
        _pantallas["ahora"] = _ahora = new ModoAhora(collector);

        foreach (var (clave, rotulo) in Secciones)
        {
            var boton = new RadioButton
            {
                Content = rotulo,
                GroupName = "Menu",
                Style = (Style)FindResource("ElementoNavegacion"),
                Height = 34,
                Margin = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(12, 0, 12, 0),
            };
            boton.Checked += (_, _) => Mostrar(clave);
            _botones[clave] = boton;
            Menu.Children.Add(boton);
        }
        _ocultarAviso.Tick += (_, _) => { _ocultarAviso.Stop(); BarraAviso.Visibility = Visibility.Collapsed; };
        IrA("ahora");
    }

    /// <summary>La paleta en vigor, para las ventanas que se abren aparte.</summary>
    internal ResourceDictionary Paleta =>
        (ResourceDictionary)((ResourceDictionary)Application.Current.Resources["PaletaColores"])[_oscuro ? "Oscuro" : "Claro"];

    /// <summary>
    /// Abre una sección por su clave: las del menú, «puertos» (los de Explorar) y «amenazas»
    /// (Seguridad). Una clave desconocida no hace nada.
    /// </summary>
    public void IrA(string clave)
    {
        var seccion = clave switch { "puertos" => "explorar", "amenazas" => "seguridad", _ => clave };
        if (!_botones.TryGetValue(seccion, out var boton)) return;
        boton.IsChecked = true;
        Mostrar(seccion);
        if (clave == "puertos") ((ModoExplorar)_pantallas[seccion]).MostrarPuertos();
    }

    /// <summary>
    /// Cada pantalla se crea la primera vez y se conserva. Solo la visible está en el árbol:
    /// Cambios e Historia usan el mismo grupo de botones «Rangos».
    /// </summary>
    private void Mostrar(string clave)
    {
        if (!_pantallas.TryGetValue(clave, out var pantalla))
            _pantallas[clave] = pantalla = Crear(clave);
        Contenido.Content = pantalla;
    }

    private UserControl Crear(string clave) => clave switch
    {
        "explorar" => new ModoExplorar(_collector),
        "docker" => new ModoDocker(_collector),
        "red" => new ModoRed(_collector),
        "router" => new ModoRouter(_collector),
        "seguridad" => new ModoSeguridad(_collector),
        "cambios" => new ModoCambios(_collector),
        "disco" => new ModoDisco(_collector),
        "historia" => new ModoHistoria(_collector),
        // La memoria la levanta Program y la deja en el registro.
        "chat" => new ModoChat(_collector) { Memoria = RegistroMemoria.Actual },
        "ajustes" => new ModoAjustes(_collector),
        _ => _ahora,
    };

    /// <summary>La marca de versión nueva va en la pantalla de inicio; null la quita.</summary>
    public void MarcarActualizacion(string? version) => _ahora.MostrarActualizacion(version);

    /// <summary>Cambia la paleta de toda la app, como hace Aplicacion al arrancar, y la barra de título.</summary>
    public void AplicarTema(bool oscuro)
    {
        _oscuro = oscuro;
        var paleta = Paleta;
        foreach (var clave in paleta.Keys) Application.Current.Resources[clave] = paleta[clave];
        Mica.Aplicar(this, oscuro);
    }

    /// <summary>Una línea al pie que se va sola a los pocos segundos.</summary>
    public void Avisar(string texto, bool error = false)
    {
        TextoAviso.Text = texto;
        TextoAviso.SetResourceReference(TextBlock.ForegroundProperty, error ? "Critico" : "TextoPrimario");
        BarraAviso.Visibility = Visibility.Visible;
        _ocultarAviso.Stop();
        _ocultarAviso.Start();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Ya hay HWND: fondo listo para Mica y barra de título del tema.
        Mica.Preparar(this);
        Mica.Aplicar(this, _oscuro);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!CierreReal)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}
