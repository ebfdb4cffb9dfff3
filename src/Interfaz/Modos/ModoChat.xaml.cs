using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Vigia.Agent.Chat;
using Vigia.Agent.Memoria;
using Vigia.Agent.Sampling;
using Vigia.Agent.Storage;
using Vigia.Agent.Interfaz.Modelo;
using MensajeChat = Vigia.Agent.Chat.MensajeChat;

namespace Vigia.Agent.Interfaz.Modos;

/// <summary>Chat con modelos locales. El código arma el contexto con lo que Vigía ha medido y el modelo se
/// limita a traducirlo a lenguaje humano; las cifras se ponen siempre desde el código, junto con el contexto
/// exacto que se envía, para compararlas. La respuesta llega en continuo y el botón de parar corta la petición.
///
/// Solo lee lo que ya existe (la instantánea y la memoria semántica); no toma ninguna acción sobre el equipo.</summary>
public partial class ModoChat : UserControl
{
    private readonly Collector _collector;
    private readonly ClienteOllama _cliente = new();

    /// <summary>El historial sin las instrucciones de sistema; en cada pregunta se envía la parte más reciente
    /// que cabe en la ventana de contexto.</summary>
    private readonly List<MensajeChat> _historial = new();
    private IReadOnlyList<ModeloOllama> _modelos = Array.Empty<ModeloOllama>();
    private ModeloOllama? _elegido;
    private Foco _foco;
    private CancellationTokenSource? _cancelar;
    private bool _generando;
    private bool _suscrito;
    private bool _modelosPedidos;
    private ContextoChat? _ultimoContexto;

    /// <summary>El texto del asistente mientras llega; se repinta con formato cuando termina.</summary>
    private TextBlock? _vivo;

    /// <summary>El globo del asistente que se está escribiendo, que es donde cae cada trozo. Guardar la tarjeta y no
    /// buscarla dentro del panel general evita que, si algo se mueve a mitad de respuesta, el texto acabe en otro
    /// sitio o no aparezca.</summary>
    private StackPanel? _burbujaViva;

    /// <summary>La talla medida de cada modelo para el contexto de ahora, con su etiqueta de encaje. Se reevalúa
    /// sin volver a leer Ollama cuando cambian el contexto, la tarjeta o la carga del equipo.</summary>
    private readonly Dictionary<string, TextBlock> _tallas = new();

    private bool _cargando = true;
    private string _recorteHistorial = "";

    public ModoChat(Collector collector)
    {
        _collector = collector;
        InitializeComponent();

        // Loaded and Unloaded can fire more than once, for example when the control is moved
        // between containers. The _suscrito flag keeps AlMuestrear subscribed to Sampled at most
        // once and unsubscribes it only if it was subscribed.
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
        IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) Refrescar(); };

        MontarFocos();
        Bienvenida();
        Ventana.Value = Math.Clamp(_collector.Settings.ChatContexto, 2048, 32768);
        PintarVentana();
        _cargando = false;
        Refrescar();
    }

    /// <summary>La memoria semántica que enriquece el contexto. Viene por propiedad porque la levanta la ventana;
    /// sin ella, y cuando está caída, el chat trabaja con la instantánea viva y lo dice.</summary>
    public IMemoriaSemantica? Memoria
    {
        get => _memoria ?? RegistroMemoria.Actual;
        set
        {
            _memoria = value;
            if (IsVisible) PintarMemoria();
        }
    }

    private IMemoriaSemantica? _memoria;

    private void AlMuestrear(Snapshot s)
    {
        if (!IsVisible) return;
        // The sample is painted through the Dispatcher so it runs on the UI thread whichever
        // thread raised Sampled. Background priority keeps frequent samples from getting ahead of
        // input and rendering.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // Visibility is checked again because the control may have been hidden between queuing
            // this and running it.
            if (IsVisible) PintarCoste(s);
        });
    }

    /// <summary>Lee los ajustes y pinta qué modelo responde y qué puede caber. Los modelos se piden a Ollama
    /// una sola vez; después se reutiliza la lista leída.</summary>
    private void Refrescar()
    {
        var ajustes = _collector.Settings;
        var activo = ajustes.ChatActivo;
        Apagado.Visibility = activo ? Visibility.Collapsed : Visibility.Visible;
        Cuerpo.Visibility = activo ? Visibility.Visible : Visibility.Collapsed;
        if (!activo) return;

        _cliente.Url = ajustes.ChatOllamaUrl;
        // Setting Ventana.Value raises AlCambiarVentana. Marking _cargando stops that handler from
        // saving the same value back to the settings. The previous value is restored rather than
        // set to false, so a caller that is already loading keeps its guard.
        bool cargandoAntes = _cargando;
        _cargando = true;
        // The stored context size is clamped to the slider's 2048..32768 range so an out-of-range
        // setting cannot push the slider outside its limits.
        Ventana.Value = Math.Clamp(ajustes.ChatContexto, 2048, 32768);
        _cargando = cargandoAntes;
        PintarVentana();
        PintarMemoria();

        if (_collector.Latest is Snapshot muestra) PintarCoste(muestra);

        if (_modelosPedidos)
        {
            PintarModelo();
            return;
        }

        // The flag is set before the read starts. A visibility change during the await then
        // repaints with the current list instead of starting a second request to Ollama.
        _modelosPedidos = true;
        // The task is started and not awaited. LeerModelosAsync catches its own errors and shows
        // them in NotaModelos.
        _ = LeerModelosAsync();
    }

    private void PintarCoste(Snapshot s)
    {
        var cifras = new List<Cifra> { new("CPU", Formato.Pct(s.Cpu.Uso)), new("Memoria", $"{Formato.Pct(s.Memoria.UsoPct)} · {Formato.Gb(s.Memoria.EnUsoGb)}") };
        if (s.Gpu.Soportado && s.Gpu.Uso is double gu) cifras.Add(new("Gráfica", Formato.Pct(gu)));
        double total = Vram.TotalGb(s);
        if (s.Gpu.MemoriaUsadaGb is double usada)
            cifras.Add(new("VRAM", total > 0 ? $"{usada:0.0} de {total:0.0} GB" : $"{usada:0.0} GB"));
        Coste.ItemsSource = cifras;

        if (!_generando) PintarVram();
    }

    private void PintarMemoria()
    {
        var memoria = Memoria;
        EstadoMemoria.Text = memoria == null
            ? "Memoria semántica: no hay ninguna conectada, así que el chat solo ve la instantánea de ahora y no lo que pasó antes."
            : !memoria.Disponible
                ? $"Memoria semántica: no disponible. {memoria.Estado}"
                : memoria.Recuerdos == 0
                    ? $"Memoria semántica: levantada y vacía. {memoria.Estado}"
                    : $"Memoria semántica: {memoria.Recuerdos} recuerdo(s) indexados. {memoria.Estado}";
    }

    /// <summary>Lee los modelos que hay en Ollama y los pone en la columna. Se llama al abrir el apartado y con el botón de recargar.</summary>
    private async Task LeerModelosAsync()
    {
        BotonRecargar.IsEnabled = false;
        NotaModelos.Text = "Leyendo los modelos que hay en Ollama…";
        try
        {
            _cliente.Url = _collector.Settings.ChatOllamaUrl;
            _modelos = await _cliente.ModelosAsync(CancellationToken.None);
            NotaModelos.Text = _modelos.Count == 0
                ? "Ollama responde, pero no tiene ningún modelo descargado. Baja uno con «ollama pull llama3.1» y vuelve a leer."
                : $"{_modelos.Count} modelo(s) en este equipo. El tamaño es el de los pesos; el aviso de arriba cuenta también la ventana de contexto.";
            NotaModelos.SetResourceReference(TextBlock.ForegroundProperty, "TextoTerciario");
        }
        catch (ErrorOllama e)
        {
            _modelos = Array.Empty<ModeloOllama>();
            NotaModelos.Text = e.Message;
            NotaModelos.SetResourceReference(TextBlock.ForegroundProperty, "Critico");
        }
        catch (Exception e)
        {
            _modelos = Array.Empty<ModeloOllama>();
            NotaModelos.Text = "No se pudo leer la lista de modelos: " + e.Message;
            NotaModelos.SetResourceReference(TextBlock.ForegroundProperty, "Critico");
        }
        finally
        {
            BotonRecargar.IsEnabled = true;
            // These steps run on success and on failure. After a failure _modelos is empty, so
            // _elegido becomes null, the list is emptied and PintarModelo says the saved model is
            // missing.
            ElegirGuardado();
            MontarListaModelos();
            PintarModelo();
        }
    }

    private void ElegirGuardado()
    {
        var guardado = _collector.Settings.ChatModelo;
        // An empty saved name means no model was chosen. Names are compared ignoring case, so a
        // saved name that differs only in case still finds the model.
        _elegido = guardado.Length == 0 ? null : _modelos.FirstOrDefault(m => string.Equals(m.Nombre, guardado, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Una fila por modelo con su nombre y su talla frente a la ventana de contexto elegida.</summary>
    private void MontarListaModelos()
    {
        ListaModelos.Children.Clear();
        _tallas.Clear();
        foreach (var modelo in _modelos)
        {
            var rejilla = new Grid();
            rejilla.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rejilla.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nombre = new TextBlock
            {
                Text = modelo.Nombre,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(nombre, 0);

            // Each model is measured against the current window, the latest sample and the
            // machine's GPU. The label is kept in _tallas so ActualizarEncajes can update it
            // without rebuilding the row.
            var aviso = Vram.Evaluar(modelo, VentanaTokens(), _collector.Latest, _collector.Machine.GpuModelo);
            var talla = new TextBlock
            {
                Text = $"{modelo.Gb:0.0} GB · {Corta(aviso.Encaje)}",
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11
            };
            talla.SetResourceReference(TextBlock.ForegroundProperty, PincelDe(aviso.Encaje));
            Grid.SetColumn(talla, 1);
            // The key is the model name. If two models share a name, the later row replaces the
            // earlier one in _tallas.
            _tallas[modelo.Nombre] = talla;

            rejilla.Children.Add(nombre);
            rejilla.Children.Add(talla);

            var radio = new RadioButton
            {
                Content = rejilla,
                GroupName = "ChatModelos",
                Tag = modelo.Nombre,
                IsChecked = _elegido != null && string.Equals(_elegido.Nombre, modelo.Nombre, StringComparison.OrdinalIgnoreCase),
                Style = (Style)FindResource("ElementoNavegacion"),
                Focusable = false,
                Height = 36,
                Margin = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(10, 0, 10, 0),
                ToolTip = $"{modelo.Nombre}\n{modelo.Ficha}\n{aviso.Detalle}"
            };
            // Checked also fires when IsChecked is set in code. AlElegirModelo ignores it while
            // _cargando is true.
            radio.Checked += AlElegirModelo;
            ListaModelos.Children.Add(radio);
        }
    }

    /// <summary>Deja elegido el modelo del radio pulsado y lo guarda en los ajustes. No le vuelve a preguntar a
    /// Ollama: la talla que se pinta es la última medida.</summary>
    private void Elegir(string nombre)
    {
        _elegido = _modelos.FirstOrDefault(m => m.Nombre == nombre);
        _collector.Settings.ChatModelo = nombre;
        SettingsStore.Save(_collector.Settings);
        PintarModelo();
        Avisar("El chat usará «" + nombre + "».");
    }

    /// <summary>Vuelve a pintar el panel del modelo elegido y el encaje de cada uno en la columna de la derecha.</summary>
    private void PintarModelo()
    {
        if (_elegido == null)
        {
            var guardado = _collector.Settings.ChatModelo;
            ModeloActual.Text = guardado.Length == 0 ? "Sin elegir" : guardado;
            ModeloFicha.Text = guardado.Length == 0
                ? "Elige uno de la lista para poder preguntar."
                : "Ese modelo no aparece entre los descargados en Ollama. Elige otro de la lista o descárgalo.";
        }
        else
        {
            ModeloActual.Text = _elegido.Nombre;
            ModeloFicha.Text = _elegido.Ficha;
        }
        PintarVram();
        MarcarSeleccion();
    }

    private void MarcarSeleccion()
    {
        // Pintarlo no tiene que volver a guardar nada: si ya estaba elegido, el evento Checked no debe repetirlo.
        bool cargandoAntes = _cargando;
        _cargando = true;
        try
        {
            foreach (var hijo in ListaModelos.Children)
                if (hijo is RadioButton radio) radio.IsChecked = _elegido != null && (string?)radio.Tag == _elegido.Nombre;
        }
        finally
        {
            _cargando = cargandoAntes;
        }
    }

    private void PintarVram()
    {
        // _elegido may be null. In that case Vram.Evaluar receives no model and the box falls back
        // to the neutral colours.
        var aviso = Vram.Evaluar(_elegido, VentanaTokens(), _collector.Latest, _collector.Machine.GpuModelo);
        VramTitulo.Text = aviso.Titulo;
        VramDetalle.Text = aviso.Detalle;
        VramTitulo.SetResourceReference(TextBlock.ForegroundProperty, PincelDe(aviso.Encaje));
        CajaVram.SetResourceReference(Border.BackgroundProperty,
            aviso.Encaje == Encaje.Cabe ? "CorrectoSuave" :
            aviso.Encaje == Encaje.Justo ? "AvisoSuave" :
            aviso.Encaje == Encaje.NoCabe ? "CriticoSuave" : "FondoControl");
        ActualizarEncajes();
    }

    /// <summary>La misma medida aplicada a cada modelo de la lista, para verlo sin mirar la ficha de cada uno.</summary>
    private void ActualizarEncajes()
    {
        // Before the first list is built there are no labels to update.
        if (_tallas.Count == 0) return;
        foreach (var modelo in _modelos)
        {
            if (!_tallas.TryGetValue(modelo.Nombre, out var texto)) continue;
            var aviso = Vram.Evaluar(modelo, VentanaTokens(), _collector.Latest, _collector.Machine.GpuModelo);
            texto.Text = $"{modelo.Gb:0.0} GB · {Corta(aviso.Encaje)}";
            texto.SetResourceReference(TextBlock.ForegroundProperty, PincelDe(aviso.Encaje));
        }
    }

    private static string PincelDe(Encaje encaje) => encaje switch
    {
        Encaje.Cabe => "Correcto",
        Encaje.Justo => "Aviso",
        Encaje.NoCabe => "Critico",
        _ => "TextoTerciario",
    };

    private static string Corta(Encaje encaje) => encaje switch
    {
        Encaje.Cabe => "cabe",
        Encaje.Justo => "justo",
        Encaje.NoCabe => "no cabe",
        _ => "?",
    };

    /// <summary>El contexto que se reserva: el valor del deslizador redondeado a múltiplos de 1.024 tokens.</summary>
    private int VentanaTokens() => (int)Math.Round(Ventana.Value / 1024d) * 1024;

    private void PintarVentana()
    {
        int tokens = VentanaTokens();
        // The window is shown in thousands of tokens, for example 8192 shows as "8 K".
        TextoVentana.Text = $"{tokens / 1024} K";
        NotaVentana.Text = $"{tokens:#,0} tokens. Vigía reserva hasta {Armador.Presupuesto(tokens):#,0} para el contexto medido "
            + "y deja el resto para la conversación. Cuanto más grande, más VRAM pide el modelo.";
    }

    private void AlCambiarVentana(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while InitializeComponent is still building the tree, before
        // TextoVentana exists. It also fires when the value is set in code under _cargando.
        // Neither case should save anything.
        if (_cargando || TextoVentana == null) return;
        _collector.Settings.ChatContexto = VentanaTokens();
        SettingsStore.Save(_collector.Settings);
        PintarVentana();
        // A different window changes how much VRAM each model needs, so the fit box and every row
        // are measured again.
        PintarVram();
    }

    private async void AlRecargarModelos(object sender, RoutedEventArgs e)
    {
        // This handler is async void, so any exception that escapes the try would take down the
        // dispatcher. It is therefore caught here and shown.
        try { await LeerModelosAsync(); }
        catch (Exception ex) { Avisar("No se pudo leer la lista de modelos: " + ex.Message, true); }
    }

    /// <summary>Un botón por cada foco posible; el elegido decide qué sección pesa más en el contexto.</summary>
    private void MontarFocos()
    {
        Focos.Children.Clear();
        foreach (var foco in Enum.GetValues<Foco>())
        {
            var radio = new RadioButton
            {
                Content = Armador.Etiqueta(foco),
                GroupName = "ChatFocos",
                Tag = foco,
                IsChecked = foco == _foco,
                Style = (Style)FindResource("ElementoNavegacion"),
                Height = 26,
                Margin = new Thickness(1),
                Padding = new Thickness(11, 0, 11, 0),
                ToolTip = "El contexto llevará lo pertinente de la sección «" + Armador.Seccion(foco) + "»."
            };
            radio.Checked += AlElegirFoco;
            Focos.Children.Add(radio);
        }
    }

    private async void AlEnviar(object sender, RoutedEventArgs e)
    {
        // The same applies here: async void, so exceptions are caught and reported instead of
        // escaping.
        try { await PreguntarAsync(); }
        catch (Exception ex) { Avisar("No se pudo preguntar: " + ex.Message, true); }
    }

    /// <summary>Intro envía; Mayúsculas+Intro deja saltar de línea.</summary>
    private void AlTeclear(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Shift+Enter is left to the TextBox, which has AcceptsReturn set, so it inserts a new
        // line.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;
        // Marking the key as handled stops the TextBox from also inserting the line break of the
        // Enter that sends the question.
        e.Handled = true;
        AlEnviar(sender, new RoutedEventArgs());
    }

    private void AlParar(object sender, RoutedEventArgs e)
    {
        _cancelar?.Cancel();
        EstadoLinea.Text = "Parando…";
    }

    private void AlEmpezarDeCero(object sender, RoutedEventArgs e)
    {
        // Any generation still running is cancelled before the bubbles are cleared. Rematar then
        // finds _burbujaViva is null and does not repaint a bubble that has already been removed.
        _cancelar?.Cancel();
        _historial.Clear();
        _ultimoContexto = null;
        _vivo = null;
        _burbujaViva = null;
        Mensajes.Children.Clear();
        CifrasVigia.ItemsSource = null;
        TextoContexto.Text = "";
        CajaContexto.Visibility = Visibility.Collapsed;
        NotaCarga.Text = "";
        EstadoLinea.Text = "";
        Bienvenida();
    }

    /// <summary>Arma el contexto, envía la conversación que cabe y va pintando la respuesta según llega.</summary>
    private async Task PreguntarAsync()
    {
        // This prevents a second question while one is streaming. The key handler reaches here
        // directly, without going through the disabled button.
        if (_generando) return;
        var pregunta = Entrada.Text.Trim();
        if (pregunta.Length == 0) return;

        // If the saved model is not among those read from Ollama, the question is still sent with
        // the saved name. A missing model then comes back as ErrorOllama.
        var modelo = _elegido?.Nombre ?? _collector.Settings.ChatModelo;
        if (modelo.Length == 0)
        {
            EstadoLinea.Text = "Elige antes un modelo en la columna de la derecha.";
            EstadoLinea.SetResourceReference(TextBlock.ForegroundProperty, "Critico");
            return;
        }

        Entrada.Clear();
        Burbuja("Tú", pregunta, true);
        // The live bubble is created before any await, so the reply has a place to go even if
        // building the context fails.
        var respuesta = BurbujaViva();
        _generando = true;
        MarcarGenerando(true);
        // Each question gets its own token source. _cancelar exposes it to AlParar and is cleared
        // in finally once the token source is disposed.
        var cancelacion = new CancellationTokenSource();
        _cancelar = cancelacion;
        var acumulado = new StringBuilder();
        var reloj = Stopwatch.StartNew();
        var ultimoPintado = Stopwatch.StartNew();
        TrozoChat? cierre = null;
        try
        {
            EstadoLinea.SetResourceReference(TextBlock.ForegroundProperty, "TextoTerciario");
            EstadoLinea.Text = "Reuniendo lo que Vigía ha medido…";
            int ventana = VentanaTokens();
            // Assembling the context already honours cancellation. Pressing Parar here ends in the
            // OperationCanceledException branch with nothing written.
            var contexto = await Armador.ArmarAsync(_collector, _foco, pregunta, Memoria, ventana, cancelacion.Token);
            _ultimoContexto = contexto;
            PintarContexto(contexto);

            var sistema = Instruccion.Sistema(contexto, _foco);
            var mensajes = new List<MensajeChat> { new("system", sistema) };
            // The history is trimmed before this question is appended to _historial. Adding the
            // question first would count it twice, once here and once as the last message.
            mensajes.AddRange(HistorialQueCabe(sistema, pregunta, ventana));
            mensajes.Add(new("user", pregunta));
            _historial.Add(new("user", pregunta));

            _cliente.Url = _collector.Settings.ChatOllamaUrl;
            var opciones = new OpcionesChat(modelo, ventana, _collector.Settings.ChatTemperatura, "5m");
            EstadoLinea.Text = "Preguntando a «" + modelo + "»… si aún no estaba cargado, lo primero tarda.";

            bool primero = true;
            await foreach (var trozo in _cliente.ConversarAsync(opciones, mensajes, cancelacion.Token))
            {
                if (trozo.Texto.Length > 0)
                {
                    acumulado.Append(trozo.Texto);
                    // Repintar cada trozo ahoga la interfaz con modelos rápidos: como mucho, cada 50 ms.
                    if (trozo.Final || ultimoPintado.ElapsedMilliseconds >= 50)
                    {
                        _vivo!.Text = acumulado.ToString();
                        Desplazador.ScrollToEnd();
                        ultimoPintado.Restart();
                    }
                }
                if (primero)
                {
                    primero = false;
                    EstadoLinea.Text = "Escribiendo…";
                    // This runs once, on the first trozo, when the model is known to be loaded. It
                    // is not awaited so the stream is not blocked. Failures are swallowed inside
                    // MirarCargaAsync.
                    _ = MirarCargaAsync(modelo);
                }
                if (trozo.Final) cierre = trozo;
            }

            // A last repaint shows any text that arrived after the most recent throttled paint.
            _vivo!.Text = acumulado.ToString();
            _historial.Add(new("assistant", acumulado.ToString()));
            Rematar(respuesta, acumulado.ToString());
            EstadoLinea.Text = Balance(cierre, reloj.Elapsed, contexto);
        }
        catch (OperationCanceledException)
        {
            Rematar(respuesta, acumulado.ToString());
            // A partial reply is kept in the history only if something was written, so an empty
            // assistant turn is never sent later.
            if (acumulado.Length > 0) _historial.Add(new("assistant", acumulado.ToString()));
            EstadoLinea.Text = "Generación detenida. Lo que ya se había escrito se queda.";
            EstadoLinea.SetResourceReference(TextBlock.ForegroundProperty, "TextoTerciario");
        }
        catch (ErrorOllama ex)
        {
            // Sin respuesta, la pregunta sale del historial: la siguiente no debe ir tras otro turno del usuario.
            if (_historial.Count > 0 && _historial[^1].Rol == "user") _historial.RemoveAt(_historial.Count - 1);
            Rematar(respuesta, acumulado.ToString());
            Fallo(respuesta, ex.Message, Consejo(ex.Estado));
        }
        catch (Exception ex)
        {
            Rematar(respuesta, acumulado.ToString());
            Fallo(respuesta, "Fallo inesperado: " + ex.Message, "");
        }
        finally
        {
            reloj.Stop();
            // This block runs on every outcome and re-enables input. MarcarGenerando(false) also
            // moves focus back to the text box.
            _generando = false;
            _cancelar = null;
            cancelacion.Dispose();
            MarcarGenerando(false);
            PintarMemoria();
            Desplazador.ScrollToEnd();
        }
    }

    /// <summary>Los mensajes más recientes del historial que caben junto al sistema, la pregunta y un margen para la
    /// respuesta. Lo que no cabe se anota para decirlo en el balance.</summary>
    private List<MensajeChat> HistorialQueCabe(string sistema, string pregunta, int ventana)
    {
        // The reply reserve is a quarter of the window, capped at 1024 tokens. A 2048 window
        // reserves 512; windows of 4096 and above reserve 1024. If the system prompt and the
        // question already exceed the window, disponible is negative and no history is sent.
        int reservaRespuesta = Math.Min(1024, ventana / 4);
        int disponible = ventana - Armador.Tokens(sistema) - Armador.Tokens(pregunta) - reservaRespuesta;
        var caben = new List<MensajeChat>();
        int usados = 0;
        // The loop walks from newest to oldest and stops at the first message that does not fit. A
        // long message therefore also drops everything older than it, even messages that would
        // fit.
        for (int i = _historial.Count - 1; i >= 0; i--)
        {
            // The 4 extra tokens per message allow for message framing on top of the text.
            int coste = Armador.Tokens(_historial[i].Texto) + 4;
            if (usados + coste > disponible) break;
            // Inserting at the front keeps the chosen messages in chronological order.
            caben.Insert(0, _historial[i]);
            usados += coste;
        }
        // The note is stored for Balance, which runs after the reply and reports how many older
        // messages were dropped.
        _recorteHistorial = caben.Count < _historial.Count
            ? $"{_historial.Count - caben.Count} mensaje(s) antiguos no cabían y no se enviaron"
            : "";
        return caben;
    }

    private string Balance(TrozoChat? cierre, TimeSpan tardo, ContextoChat contexto)
    {
        var partes = new List<string> { $"Respondió en {tardo.TotalSeconds:0.0} s" };
        if (cierre != null && cierre.TokensSalida > 0)
        {
            partes.Add($"{cierre.TokensSalida:#,0} tokens generados");
            // The rate is shown only after half a second, so very short replies do not show
            // inflated tokens/s figures.
            if (tardo.TotalSeconds > 0.5) partes.Add($"{cierre.TokensSalida / tardo.TotalSeconds:0.0} tokens/s");
        }
        partes.Add($"contexto {contexto.Tokens:#,0} de {contexto.Presupuesto:#,0} tokens");
        if (contexto.Recortes.Count > 0)
            partes.Add($"{contexto.Recortes.Count} bloque(s) recortados; el detalle está en «Ver el contexto enviado»");
        if (_recorteHistorial.Length > 0) partes.Add(_recorteHistorial);
        return string.Join(" · ", partes) + ".";
    }

    /// <summary>Cuánta memoria ocupa de verdad el modelo una vez cargado, y si Ollama lo ha repartido con la CPU.</summary>
    private async Task MirarCargaAsync(string modelo)
    {
        try
        {
            var cargados = await _cliente.CargadosAsync(CancellationToken.None);
            // Ollama is asked for its loaded models, and the name is matched ignoring case, as
            // when the saved model is chosen.
            var cargado = cargados.FirstOrDefault(c => string.Equals(c.Nombre, modelo, StringComparison.OrdinalIgnoreCase));
            if (cargado == null)
            {
                // If the model does not appear as loaded, the "Cargando el modelo…" note is
                // cleared instead of being left stale.
                NotaCarga.Text = "";
                return;
            }
            NotaCarga.Text = Vram.Real(cargado);
            // When Ollama splits the model with the CPU, the note is shown in the warning colour.
            NotaCarga.SetResourceReference(TextBlock.ForegroundProperty, cargado.Repartido ? "Aviso" : "TextoTerciario");
        }
        catch (Exception)
        {
            // La nota de carga es accesoria: si Ollama no la da, se deja como estaba.
        }
    }

    private static string Consejo(EstadoOllama estado) => estado switch
    {
        EstadoOllama.UrlInvalida => "La dirección se corrige en Ajustes › Chat con modelos locales.",
        EstadoOllama.NoResponde => "Arranca Ollama y vuelve a preguntar; el botón de probar de Ajustes dice si ya responde.",
        EstadoOllama.ModeloNoExiste => "Vuelve a leer los modelos con el botón de la derecha y elige uno de la lista.",
        _ => "",
    };

    private void Bienvenida()
    {
        var cuerpo = Burbuja("Vigía", "", false);
        foreach (var elemento in Marcado.Pintar("Pregúntame sobre lo que estoy midiendo en este equipo: **por qué va lento**, **qué está comiendo la CPU**, **qué puerto es ése** o **qué significa un hallazgo de seguridad**.\n\nDos cosas antes de empezar. Las cifras las pongo yo, no el modelo: las tienes a la derecha para contrastarlas, junto con el contexto exacto que le mando. Y el chat **solo lee**: no cierro procesos, no paro contenedores y no aplico correcciones; si hay que actuar, te digo en qué sección está el botón."))
            cuerpo.Children.Add(elemento);
    }

    /// <summary>Añade un globo a la conversación y devuelve el panel donde va su contenido.</summary>
    private StackPanel Burbuja(string quien, string texto, bool mio)
    {
        var cuerpo = new StackPanel();
        var autor = new TextBlock { Text = quien, Style = (Style)FindResource("Terciario"), Margin = new Thickness(0, 0, 0, 6) };
        var interior = new StackPanel();
        interior.Children.Add(autor);
        interior.Children.Add(cuerpo);

        var globo = new Border
        {
            Child = interior,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 11, 14, 6),
            Margin = new Thickness(mio ? 56 : 0, 0, mio ? 0 : 56, 10),
            BorderThickness = new Thickness(1)
        };
        globo.SetResourceReference(Border.BackgroundProperty, mio ? "AcentoSuave" : "FondoControl");
        globo.SetResourceReference(Border.BorderBrushProperty, "BordeControl");

        if (texto.Length > 0)
            foreach (var elemento in Marcado.Pintar(texto))
                cuerpo.Children.Add(elemento);

        Mensajes.Children.Add(globo);
        Desplazador.ScrollToEnd();
        return cuerpo;
    }

    private StackPanel BurbujaViva()
    {
        var cuerpo = Burbuja(_elegido?.Nombre ?? _collector.Settings.ChatModelo, "", false);
        var texto = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Margin = new Thickness(0, 0, 0, 8),
            Text = "…"
        };
        texto.SetResourceReference(TextBlock.FontFamilyProperty, "FuenteTexto");
        texto.SetResourceReference(TextBlock.FontSizeProperty, "TamCuerpo");
        texto.SetResourceReference(TextBlock.ForegroundProperty, "TextoPrimario");
        cuerpo.Children.Add(texto);
        _vivo = texto;
        _burbujaViva = cuerpo;
        return cuerpo;
    }

    /// <summary>Sustituye el texto plano del globo por la versión con formato, solo si sigue siendo el globo vivo.</summary>
    private void Rematar(StackPanel burbuja, string texto)
    {
        // The reply is only rendered into the bubble that is still live. This stops a late finish
        // from writing into a bubble that was cleared by "Empezar de cero".
        if (!ReferenceEquals(burbuja, _burbujaViva)) return;
        burbuja.Children.Clear();
        // A blank reply leaves the bubble with only its author line, and no Markdown is rendered.
        if (texto.Trim().Length > 0)
            foreach (var elemento in Marcado.Pintar(texto))
                burbuja.Children.Add(elemento);
        _vivo = null;
        _burbujaViva = null;
    }

    private void Fallo(StackPanel burbuja, string mensaje, string consejo)
    {
        var texto = new TextBlock
        {
            Text = consejo.Length > 0 ? mensaje + "\n\n" + consejo : mensaje,
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)FindResource("TextoBase")
        };
        texto.SetResourceReference(TextBlock.ForegroundProperty, "Critico");
        burbuja.Children.Add(texto);
        EstadoLinea.Text = mensaje;
        EstadoLinea.SetResourceReference(TextBlock.ForegroundProperty, "Critico");
    }

    private void MarcarGenerando(bool generando)
    {
        BotonEnviar.IsEnabled = !generando;
        BotonNueva.IsEnabled = !generando;
        Entrada.IsEnabled = !generando;
        BotonParar.Visibility = generando ? Visibility.Visible : Visibility.Collapsed;
        if (generando)
        {
            NotaCarga.Text = "Cargando el modelo en la tarjeta…";
            NotaCarga.SetResourceReference(TextBlock.ForegroundProperty, "TextoTerciario");
            return;
        }
        // Si ningún trozo llegó a tiempo de cambiarla (fallo, parada o Ollama sin la lista de
        // cargados), la nota de carga ya no dice la verdad.
        if (NotaCarga.Text == "Cargando el modelo en la tarjeta…") NotaCarga.Text = "";
        Entrada.Focus();
    }

    private void PintarContexto(ContextoChat contexto)
    {
        CifrasVigia.ItemsSource = contexto.Cifras;
        var sb = new StringBuilder();
        // The 35 % in this text is written here as a fixed figure.
        sb.AppendLine($"Presupuesto: {contexto.Tokens:#,0} de {contexto.Presupuesto:#,0} tokens (35 % de la ventana).");
        if (contexto.Recortes.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Se quedó fuera:");
            foreach (var recorte in contexto.Recortes)
                sb.AppendLine($"  · {recorte}");
        }
        sb.AppendLine();
        sb.AppendLine(contexto.EstadoMemoria);
        sb.AppendLine();
        sb.AppendLine(contexto.Texto);
        TextoContexto.Text = sb.ToString();
    }

    private void AlVerContexto(object sender, RoutedEventArgs e)
    {
        // Until the first question there is no context to show, so the panel stays closed.
        if (_ultimoContexto == null)
        {
            Avisar("Todavía no se ha enviado ningún contexto: haz una pregunta primero.");
            return;
        }
        bool visible = CajaContexto.Visibility == Visibility.Visible;
        CajaContexto.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
        BotonContexto.Content = visible ? "Ver el contexto enviado" : "Ocultar el contexto";
    }

    private void AlIrAAjustes(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as VentanaPrincipal)?.IrA("ajustes");
    }

    private void Avisar(string texto, bool error = false)
    {
        (Window.GetWindow(this) as VentanaPrincipal)?.Avisar(texto, error);
    }

    private void AlElegirModelo(object sender, RoutedEventArgs e)
    {
        if (_cargando) return;
        // Only radios whose Tag is a model name are handled. Other Checked events are ignored.
        if ((sender as RadioButton)?.Tag is not string nombre) return;
        Elegir(nombre);
    }

    private void AlElegirFoco(object sender, RoutedEventArgs e)
    {
        if (_cargando) return;
        // Focus radios carry the Foco value in Tag. The choice applies to the next question, not
        // to one already running.
        if ((sender as RadioButton)?.Tag is not Foco foco) return;
        _foco = foco;
        EstadoLinea.Text = "Las preguntas se contestarán con los datos de «" + Armador.Seccion(_foco) + "».";
    }
}
