/*
 * A WPF control that lists the machine changes recorded by the collector's inventory, filtered by
 * time window and by class. The constructor builds two rows of radio buttons. Each row writes
 * `_rango` or `_clase` and reloads. A one-minute timer also reloads while the control is visible,
 * and becoming visible reloads at once. `Cargar` fetches recent changes, filters them by class,
 * sets the summary and empty-state texts, and binds display rows whose headline and colour depend
 * on class and category.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Vigia.Agent.Interfaz.Modelo;
using Vigia.Agent.Sampling;
using Vigia.Agent.Storage;

namespace Vigia.Agent.Interfaz.Modos;

/// <summary>
/// Qué ha cambiado en el equipo: los puertos que han ido apareciendo o desapareciendo, los
/// servicios instalados o quitados, y los programas que arrancan con Windows. Una fila por cada
/// movimiento, con la fecha, y —cuando se sabe— cómo era antes.
///
/// <para>Dos filtros: por periodo y por lo que cambió.</para>
/// </summary>
public partial class ModoCambios : UserControl
{
    /// <summary>
    /// Labels are mapped back to windows by their text, so each label must be unique, and the
    /// default button "24 horas" must match the initial `_rango`.
    /// </summary>
    private static readonly (string Rotulo, TimeSpan Ventana)[] Ventanas =
    [
        ("24 horas", TimeSpan.FromHours(24)),
        ("7 días", TimeSpan.FromDays(7)),
        ("30 días", TimeSpan.FromDays(30)),
    ];

    /// <summary>
    /// The empty value means no class filter, which `Cargar` detects with a length of zero.
    /// </summary>
    private static readonly (string Valor, string Rotulo)[] ClasesDisponibles =
    [
        ("", "Todo"), ("puerto", "Puertos"), ("servicio", "Servicios"), ("inicio", "Inicio"),
    ];

    private readonly Collector _collector;
    private readonly DispatcherTimer _refresco;
    private TimeSpan _rango = TimeSpan.FromHours(24);
    private string _clase = "";

    public ModoCambios(Collector collector)
    {
        _collector = collector;
        InitializeComponent();

        // The callback looks the clicked label up again with `First`, which throws if the label is
        // not in the table.
        MontarBotones(Rangos, Ventanas.Select(v => v.Rotulo).ToArray(), "24 horas",
            rotulo => { _rango = Ventanas.First(v => v.Rotulo == rotulo).Ventana; Cargar(); });

        MontarBotones(Clases, ClasesDisponibles.Select(c => c.Rotulo).ToArray(), "Todo",
            rotulo => { _clase = ClasesDisponibles.First(c => c.Rotulo == rotulo).Valor; Cargar(); });

        _refresco = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _refresco.Tick += (_, _) => { if (IsVisible) Cargar(); };
        IsVisibleChanged += (_, e) =>
        {
            // Showing the control reloads immediately and starts the timer. Hiding it stops the
            // timer, so no queries run while it is out of view.
            if ((bool)e.NewValue) { Cargar(); _refresco.Start(); }
            else _refresco.Stop();
        };
        Unloaded += (_, _) => _refresco.Stop();
    }

    private void MontarBotones(Panel destino, string[] rotulos, string activo, Action<string> alElegir)
    {
        destino.Children.Clear();
        foreach (var r in rotulos)
        {
            // `GroupName` is the panel's name, so buttons are exclusive within one row but
            // independent between rows. This requires the two panels to have different names.
            var boton = new RadioButton
            {
                Content = r,
                GroupName = destino.Name,
                IsChecked = r == activo,
                Style = (Style)FindResource("ElementoNavegacion"),
                Height = 28,
                Margin = new Thickness(1, 0, 1, 0),
                Padding = new Thickness(14, 0, 14, 0),
            };
            // The handler is attached after `IsChecked` is set, so the initially checked button
            // does not trigger a load while the buttons are built.
            boton.Checked += (s, _) => alElegir((string)((RadioButton)s).Content);
            destino.Children.Add(boton);
        }
    }

    private void Cargar()
    {
        var inv = _collector.Inventario;
        if (inv is null)
        {
            Resumen.Text = "El registro de cambios no está disponible.";
            return;
        }

        // The class filter runs on the returned list, after the limit of 300 passed to
        // `Recientes`, not before it.
        var todos = inv.Recientes(_rango, 300);
        var mostrados = _clase.Length == 0 ? todos : todos.Where(c => c.Clase == _clase).ToList();

        var desde = inv.Desde();
        // With no rows, a null `desde` means no snapshot has been taken yet. Otherwise the summary
        // shows the row count and the observation start.
        Resumen.Text = mostrados.Count == 0
            ? desde is null
                ? "Todavía no se ha tomado la primera foto del equipo."
                : $"Nada ha cambiado en este periodo. Vigía observa desde {Formato.Hace(desde.Value)}."
            : $"{mostrados.Count} cambios · Vigía observa desde {(desde is null ? "hace poco" : Formato.Hace(desde.Value))}";

        Vacio.Visibility = mostrados.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // This text is chosen by `desde` alone. It is only seen when there are no rows.
        Vacio.Text = desde is null
            ? "Vigía acaba de empezar a observar. Los cambios aparecerán aquí a partir de la próxima comprobación, que ocurre cada cinco minutos."
            : "Ni puertos, ni servicios, ni programas de inicio se han movido en este periodo.";

        // "apareció" is shown with the `Aviso` brush, "desapareció" with `TextoTerciario`, and any
        // other category with `Acento`. The "Antes" line is hidden when it is null or empty.
        Lista.ItemsSource = mostrados
            .Select(c => new Fila(
                Titular(c),
                c.Descripcion,
                c.Antes is { Length: > 0 } ? "Antes: " + c.Antes : "",
                Formato.Hace(c.Cuando),
                (Brush)FindResource(c.Categoria == "apareció" ? "Aviso" : c.Categoria == "desapareció" ? "TextoTerciario" : "Acento"),
                c.Antes is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed))
            .ToList();
    }

    /// <summary>
    /// Within a known class, any category other than appeared or disappeared is treated as a
    /// modification. An unknown class falls back to the raw values, for example ("x", "y") with key
    /// "k" gives "x y: k".
    /// </summary>
    private static string Titular(Cambio c) => (c.Clase, c.Categoria) switch
    {
        ("puerto", "apareció") => $"Puerto nuevo escuchando: {c.Clave}",
        ("puerto", "desapareció") => $"Dejó de escuchar el puerto {c.Clave}",
        ("puerto", _) => $"Cambió quién escucha en {c.Clave}",
        ("servicio", "apareció") => $"Servicio nuevo: {c.Clave}",
        ("servicio", "desapareció") => $"Se quitó el servicio {c.Clave}",
        ("servicio", _) => $"Cambió el servicio {c.Clave}",
        ("inicio", "apareció") => $"Nuevo programa en el arranque: {c.Clave}",
        ("inicio", "desapareció") => $"Ya no arranca con Windows: {c.Clave}",
        ("inicio", _) => $"Cambió el programa de arranque {c.Clave}",
        _ => $"{c.Clase} {c.Categoria}: {c.Clave}",
    };

    /// <summary>
    /// One display row for `Lista`, with every text, brush and visibility already computed in
    /// `Cargar`.
    /// </summary>
    private sealed record Fila(string Titulo, string Descripcion, string Antes, string Cuando,
        Brush Color, Visibility VisibilidadAntes);
}
