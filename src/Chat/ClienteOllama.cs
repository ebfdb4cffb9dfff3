using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Chat;

/// <summary>
/// Habla con Ollama (<c>http://127.0.0.1:11434</c> de fábrica) por su API HTTP.
///
/// Lo que vive en <see cref="Traducir"/> convierte cada fallo en un aviso que el panel sabe pintar:
/// un servidor sin arrancar, un plazo que vence mientras el modelo se carga, o un modelo pedido que
/// no está descargado, que se ofrece como solución («ollama pull»), no como pared.
/// </summary>
public sealed class ClienteOllama : IDisposable
{
    /// <summary>Cuánto se espera el <i>primer</i> trozo de respuesta. Contando la carga del modelo desde disco.</summary>
    private static readonly TimeSpan PlazoPrimerToken = TimeSpan.FromMinutes(4);

    /// <summary>Cuánto se espera entre un trozo y el siguiente una vez la respuesta ha empezado.</summary>
    private static readonly TimeSpan PlazoEntreTokens = TimeSpan.FromSeconds(45);

    /// <summary>Lo que se espera a una consulta sin más (versión, modelos cargados…); no puede ser eterna.</summary>
    private static readonly TimeSpan PlazoConsulta = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The client-wide timeout is disabled because every request sets its own deadline through a
    /// linked token. A fixed HttpClient.Timeout would also cut off a long streamed answer partway
    /// through.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private string _url = "http://127.0.0.1:11434";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public ClienteOllama()
    {
        // A fixed User-Agent is sent with every request.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Vigia");
    }

    /// <summary>
    /// Dónde está Ollama. Cada petición lee el valor del instante, así que no hace falta reiniciar nada
    /// para apuntar a otro puerto o a otro equipo.
    /// </summary>
    public string Url
    {
        get => _url;
        // null is stored as "", and Endpoint then reports that no address is set.
        set => _url = value ?? "";
    }

    /// <summary>
    /// Sondeo para el aviso del panel: ¿hay Ollama respondiendo?, ¿qué versión?, ¿qué modelos hay?
    /// Traduce cualquier fallo a <see cref="ErrorOllama"/> para no tener que traducirlo en ningún sitio más.
    /// </summary>
    public async Task<SondeoOllama> SondearAsync(CancellationToken token)
    {
        try
        {
            // The queries run one after another. If the version fails, the models are never
            // requested and everything goes to the catch.
            var version = await VersionAsync(token);
            var modelos = await ModelosAsync(token);

            var resumen = modelos.Count == 0
                ? $"Ollama {version} responde, pero no hay ningún modelo descargado. " +
                  "Descarga uno con «ollama pull llama3.1» y vuelve a probar."
                : $"Ollama {version} · {modelos.Count} modelo(s): " +
                  string.Join(", ", modelos.Take(6).Select(m => $"{m.Nombre} ({Legible.Humano(m.Bytes)})")) +
                  (modelos.Count > 6 ? "…" : "");

            // A server that responds with an empty list counts as SinModelos, not as an error.
            return new SondeoOllama(modelos.Count == 0 ? EstadoOllama.SinModelos : EstadoOllama.Listo,
                                    resumen, version, modelos);
        }
        catch (ErrorOllama ex)
        {
            // The message of an ErrorOllama is already meant for the panel and is passed along
            // unchanged.
            return new SondeoOllama(ex.Estado, ex.Message, "", Array.Empty<ModeloOllama>());
        }
        catch (Exception ex)
        {
            // Any other failure becomes a generic Error so that SondearAsync never throws.
            return new SondeoOllama(EstadoOllama.Error,
                                    "No se pudo consultar Ollama: " + ex.Message, "", Array.Empty<ModeloOllama>());
        }
    }

    /// <summary>Versión del servidor (<c>GET /api/version</c>).</summary>
    public async Task<string> VersionAsync(CancellationToken token)
    {
        using var doc = await LeerJsonAsync("/api/version", token);
        // A reply with no version string shows "?".
        return doc.RootElement.TryGetProperty("version", out var v)
            ? v.GetString() ?? "?"
            : "?";
    }

    /// <summary>Los modelos descargados (<c>GET /api/tags</c>), de mayor a menor.</summary>
    public async Task<IReadOnlyList<ModeloOllama>> ModelosAsync(CancellationToken token)
    {
        using var doc = await LeerJsonAsync("/api/tags", token);
        var lista = new List<ModeloOllama>();

        if (doc.RootElement.TryGetProperty("models", out var models)
            && models.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in models.EnumerateArray())
                lista.Add(LeerModelo(m));
        }

        // Largest first; SondearAsync shows only the first 6 and adds "…" if there are more.
        return lista.OrderByDescending(m => m.Bytes).ToList();
    }

    /// <summary>
    /// Qué hay cargado ahora mismo (<c>GET /api/ps</c>).
    /// </summary>
    public async Task<IReadOnlyList<ModeloCargado>> CargadosAsync(CancellationToken token)
    {
        using var doc = await LeerJsonAsync("/api/ps", token);
        var lista = new List<ModeloCargado>();

        if (doc.RootElement.TryGetProperty("models", out var models)
            && models.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in models.EnumerateArray())
            {
                DateTimeOffset? expira = null;
                // An expires_at that is missing or cannot be parsed leaves the expiry as null.
                if (m.TryGetProperty("expires_at", out var e)
                    && e.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(e.GetString(), out var fecha))
                    expira = fecha;

                lista.Add(new ModeloCargado(
                    Texto(m, "name", Texto(m, "model", "?")),
                    Entero(m, "size"),
                    Entero(m, "size_vram"),
                    expira));
            }
        }

        return lista;
    }

    /// <summary>
    /// Conversa pidiendo los trozos <b>al vuelo</b>, que es la única manera de que el panel pinte deprisa.
    /// Termina con el trozo final o cuando el servidor cierra la respuesta.
    /// </summary>
    public async IAsyncEnumerable<TrozoChat> ConversarAsync(
        OpcionesChat opciones,
        IReadOnlyList<MensajeChat> mensajes,
        [EnumeratorCancellation] CancellationToken token)
    {
        using var plazo = CancellationTokenSource.CreateLinkedTokenSource(token);
        // El primer trozo cuenta la carga del modelo desde disco: es lo único lento y no se controla.
        plazo.CancelAfter(PlazoPrimerToken);

        HttpResponseMessage respuesta;
        try
        {
            var peticion = new HttpRequestMessage(HttpMethod.Post, Endpoint("/api/chat"))
            {
                Content = new StringContent(CuerpoChat(opciones, mensajes), Encoding.UTF8, "application/json"),
            };
            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read
            // as a stream. Without it the whole answer would be buffered before the first chunk.
            respuesta = await _http.SendAsync(peticion, HttpCompletionOption.ResponseHeadersRead, plazo.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
        {
            throw Traducir(ex, opciones.Modelo);
        }

        using (respuesta)
        {
            if (!respuesta.IsSuccessStatusCode)
            {
                var cuerpoError = "";
                // If the error body cannot be read, the code alone decides the message.
                try { cuerpoError = await respuesta.Content.ReadAsStringAsync(plazo.Token); }
                catch { /* el cuerpo era un extra; lo traducimos sólo por el código */ }
                throw DeEstado(respuesta.StatusCode, cuerpoError, opciones.Modelo);
            }

            Stream flujo;
            try
            {
                flujo = await respuesta.Content.ReadAsStreamAsync(plazo.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
            {
                throw Traducir(ex, opciones.Modelo);
            }

            using (flujo)
            using (var lector = new StreamReader(flujo, Encoding.UTF8, false, 8 * 1024))
            {
                while (true)
                {
                    string? linea;
                    var cortado = false;
                    try
                    {
                        linea = await lector.ReadLineAsync(plazo.Token);
                    }
                    catch (Exception ex)
                    {
                        // Cancelado por el usuario: no es un fallo que merezca el panel rojo.
                        if (token.IsCancellationRequested) { cortado = true; linea = null; }
                        else throw Traducir(ex, opciones.Modelo);
                    }
                    // A closed stream (null) or a cancellation by the caller ends the conversation
                    // without an error.
                    if (cortado || linea is null) break;

                    // CancelAfter restarts the countdown on every line received. The first line
                    // may take up to 4 minutes, and each later line only 45 seconds, so a reply
                    // that keeps flowing never expires in total.
                    plazo.CancelAfter(PlazoEntreTokens);
                    if (linea.Length == 0) continue;
                    var trozo = Interpretar(linea);
                    if (trozo is null) continue;

                    yield return trozo;
                    // The final chunk ends the enumeration even if the server still has data to
                    // send.
                    if (trozo.Final) yield break;
                }
            }
        }
    }

    private static TrozoChat? Interpretar(string linea)
    {
        try
        {
            using var doc = JsonDocument.Parse(linea);
            var r = doc.RootElement;

            // An "error" field inside the stream becomes an ErrorOllama. It is not a
            // JsonException, so it escapes the catch below and reaches whoever is enumerating.
            if (r.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                throw new ErrorOllama(EstadoOllama.Error,
                    e.GetString() ?? "Ollama devolvió un error.");

            var texto = "";
            if (r.TryGetProperty("message", out var m)
                && m.ValueKind == JsonValueKind.Object
                && m.TryGetProperty("content", out var c))
                texto = c.GetString() ?? "";

            var fin = r.TryGetProperty("done", out var d) && d.ValueKind == JsonValueKind.True;

            // Un trozo puede venir sin palabras y aun así traer las cifras del final.
            if (!fin && texto.Length == 0) return null;

            // The counts are read as long and cast to int.
            var entrada = (int)Entero(r, "prompt_eval_count");
            var salida = (int)Entero(r, "eval_count");
            // total_duration arrives in nanoseconds, so 2_500_000_000 becomes 2.5 seconds. A
            // missing field gives 0.
            var segundos = Entero(r, "total_duration") / 1e9;   // nanosegundos

            return new TrozoChat(texto, fin, entrada, salida, segundos);
        }
        catch (JsonException)
        {
            // A line that is not valid JSON is skipped without breaking the conversation.
            return null;
        }
    }

    /// <summary>
    /// <c>/api/chat</c> con historial propio (<c>messages</c>) y <c>stream</c> activado: el modelo no
    /// guarda nada, así que hay que mandárselo entero cada vez.
    /// </summary>
    private static string CuerpoChat(OpcionesChat opciones, IReadOnlyList<MensajeChat> mensajes)
    {
        return JsonSerializer.Serialize(new PeticionChat
        {
            Model = opciones.Modelo,
            Stream = true,
            KeepAlive = opciones.MantenerVivo,
            Messages = mensajes.Select(m => new MensajeJson { Role = m.Rol, Content = m.Texto }).ToList(),
            Options = new OpcionesJson
            {
                NumCtx = Math.Max(512, opciones.Contexto),
                Temperature = Math.Clamp(opciones.Temperatura, 0, 2),
            },
        }, Json);
    }

    /// <summary>Una consulta corta con lectura de cuerpo, traducida como las de conversar.</summary>
    private async Task<JsonDocument> LeerJsonAsync(string ruta, CancellationToken token)
    {
        using var plazo = CancellationTokenSource.CreateLinkedTokenSource(token);
        plazo.CancelAfter(PlazoConsulta);

        try
        {
            using var respuesta = await _http.GetAsync(Endpoint(ruta), plazo.Token);
            // The body is read before the status is checked so that the error text can go into
            // DeEstado.
            var cuerpo = await respuesta.Content.ReadAsStringAsync(plazo.Token);

            if (!respuesta.IsSuccessStatusCode)
                throw DeEstado(respuesta.StatusCode, cuerpo, "");

            return JsonDocument.Parse(cuerpo);
        }
        catch (ErrorOllama)
        {
            throw;
        }
        catch (JsonException ex)
        {
            throw new ErrorOllama(EstadoOllama.Error,
                $"En {Url} hay algo escuchando, pero no contesta como Ollama. " +
                "Comprueba que la dirección y el puerto son los suyos (11434 de fábrica).", ex);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
        {
            throw Traducir(ex, "");
        }
    }

    private Uri Endpoint(string ruta)
    {
        var b = (_url ?? "").Trim();
        if (b.Length == 0)
            throw new ErrorOllama(EstadoOllama.UrlInvalida,
                "No hay ninguna dirección de Ollama escrita. Ponla en Ajustes; la de fábrica es http://127.0.0.1:11434.");
        if (!b.Contains("://")) b = "http://" + b;

        // Only absolute http or https addresses are accepted; anything else is reported as
        // UrlInvalida.
        if (!Uri.TryCreate(b.TrimEnd('/') + ruta, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ErrorOllama(EstadoOllama.UrlInvalida,
                $"«{_url}» no es una dirección válida. Tiene que ser como http://127.0.0.1:11434.");

        return uri;
    }

    /// <summary>
    /// Convierte lo que lanzan <see cref="HttpClient"/> y el sistema en algo que el panel sepa pintar.
    /// </summary>
    private ErrorOllama Traducir(Exception ex, string modelo)
    {
        // An error that has already been translated is returned as is.
        if (ex is ErrorOllama ya) return ya;

        // Once the caller's cancellation has been filtered out, any cancellation here is one of
        // our deadlines expiring, so it is reported as NoResponde.
        if (ex is OperationCanceledException or TimeoutException)
        {
            return new ErrorOllama(EstadoOllama.NoResponde,
                "Ollama aceptó la petición pero dejó de contestar dentro del plazo. " +
                (modelo.Length > 0
                    ? $"Con un modelo grande como «{modelo}» esto suele significar que no cabe en la tarjeta y se está " +
                      "cargando desde disco; prueba con uno más pequeño."
                    : "Comprueba que sigue en marcha."),
                ex);
        }

        // HttpRequestException is treated as nobody listening at the address, with the system's
        // detail appended.
        if (ex is HttpRequestException http)
        {
            var detalle = http.Message;
            return new ErrorOllama(EstadoOllama.NoResponde,
                $"No hay nadie escuchando en {Url}. Comprueba que Ollama está arrancado " +
                $"(«ollama serve» o su icono en la bandeja) y que la dirección de Ajustes es la suya. " +
                $"Detalle: {detalle}",
                ex);
        }

        return new ErrorOllama(EstadoOllama.Error, "Fallo hablando con Ollama: " + ex.Message, ex);
    }

    private ErrorOllama DeEstado(HttpStatusCode codigo, string cuerpo, string modelo)
    {
        var detalle = ExtraerError(cuerpo);

        // A 404 with a model named means that model is missing and offers the command to download
        // it. Without a model it is only the code plus the detail.
        if (codigo == HttpStatusCode.NotFound)
            return new ErrorOllama(EstadoOllama.ModeloNoExiste,
                modelo.Length > 0
                    ? $"Ollama responde, pero no tiene el modelo «{modelo}». Descárgalo con «ollama pull {modelo}» o elige otro de la lista."
                    : "Ollama respondió 404. " + detalle);

        // TrimEnd removes the trailing space when there is no detail.
        return new ErrorOllama(EstadoOllama.Error, $"Ollama respondió {(int)codigo}. {detalle}".TrimEnd());
    }

    private static string ExtraerError(string cuerpo)
    {
        if (cuerpo.Length == 0) return "";
        try
        {
            using var doc = JsonDocument.Parse(cuerpo);
            if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                return e.GetString() ?? "";
        }
        catch (JsonException) { }

        // A body without a JSON "error" is shown as is, cut to 200 characters followed by "…".
        return cuerpo.Length <= 200 ? cuerpo : cuerpo[..200] + "…";
    }

    private static ModeloOllama LeerModelo(JsonElement m)
    {
        var parametros = "";
        var cuanti = "";
        if (m.TryGetProperty("details", out var d) && d.ValueKind == JsonValueKind.Object)
        {
            parametros = Texto(d, "parameter_size", "");
            cuanti = Texto(d, "quantization_level", "");
        }

        return new ModeloOllama(
            Texto(m, "name", Texto(m, "model", "?")),
            Entero(m, "size"),
            parametros,
            cuanti);
    }

    /// <summary>
    /// A missing or non-string field gives the default value.
    /// </summary>
    private static string Texto(JsonElement e, string campo, string porDefecto)
        => e.TryGetProperty(campo, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? porDefecto
            : porDefecto;

    /// <summary>
    /// A missing field, one that is not a number, or one that does not fit in Int64 all give 0.
    /// </summary>
    private static long Entero(JsonElement e, string campo)
        => e.TryGetProperty(campo, out var v)
           && v.ValueKind == JsonValueKind.Number
           && v.TryGetInt64(out var n) ? n : 0;

    /// <summary>
    /// Cuerpo de <c>POST /api/chat</c>. Los nombres de las propiedades en minúscula y con guion bajo
    /// (<c>num_ctx</c>, <c>keep_alive</c>…) son los del protocolo de Ollama.
    /// </summary>
    private sealed class PeticionChat
    {
        [JsonPropertyName("model")]
        public string Model { get; set; } = "";

        [JsonPropertyName("messages")]
        public List<MensajeJson> Messages { get; set; } = new();

        [JsonPropertyName("stream")]
        public bool Stream { get; set; } = true;

        [JsonPropertyName("keep_alive")]
        public string KeepAlive { get; set; } = "5m";

        [JsonPropertyName("options")]
        public OpcionesJson Options { get; set; } = new();
    }

    private sealed class MensajeJson
    {
        [JsonPropertyName("role")]
        public string Role { get; set; } = "user";

        [JsonPropertyName("content")]
        public string Content { get; set; } = "";
    }

    private sealed class OpcionesJson
    {
        [JsonPropertyName("num_ctx")]
        public int NumCtx { get; set; } = 8192;

        [JsonPropertyName("temperature")]
        public double Temperature { get; set; } = 0.2;
    }

    public void Dispose() => _http.Dispose();
}
