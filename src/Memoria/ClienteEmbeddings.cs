using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vigia.Agent.Memoria;

/// <summary>
/// Habla con Ollama (por defecto en 127.0.0.1:11434) para vectorizar el historial.
/// Usa /api/embed, que acepta un lote de textos por llamada; las versiones viejas solo
/// tienen /api/embeddings (uno por vez) y, si Ollama responde que no existe la ruta
/// nueva, se recuerda y se cambia de una vez en lugar de preguntar en cada llamada.
/// </summary>
internal sealed class ClienteEmbeddings : IDisposable
{
    /// <summary>
    /// Case-insensitive so the lowercase JSON fields bind to the PascalCase record parameters.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private static readonly TimeSpan PlazoConsulta = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan PlazoVectores = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan PlazoDescarga = TimeSpan.FromMinutes(30);

    private readonly HttpClient _http;
    /// <summary>
    /// Null means the batch route has not been tried with success or a 404 yet; true means it
    /// worked once; false means only /api/embeddings is used from now on.
    /// </summary>
    private bool? _rutaNueva;

    public string Url { get; }

    public ClienteEmbeddings(string url)
    {
        // A null or blank URL falls back to the local default.
        Url = string.IsNullOrWhiteSpace(url) ? "http://127.0.0.1:11434" : url.Trim();
        // The trailing slash makes relative paths like "api/tags" append to any path in Url
        // instead of replacing its last segment.
        _http = new HttpClient { BaseAddress = new Uri(Url.TrimEnd('/') + "/") };
        // El plazo se pone caso a caso con un CancellationTokenSource; aquí queda libre.
        _http.Timeout = Timeout.InfiniteTimeSpan;
    }

    /// <summary>
    /// Pregunta si el modelo está bajado. null si Ollama no se deja consultar.
    /// </summary>
    public async Task<bool?> TieneModeloAsync(string modelo, CancellationToken token)
    {
        try
        {
            using var plazo = ConPlazo(token, PlazoConsulta);
            var etiquetas = await _http.GetFromJsonAsync<EtiquetasJson>("api/tags", Json, plazo.Token);
            // A reply without a models list counts as "cannot tell" (null), not as "not
            // installed".
            if (etiquetas?.Models == null) return null;
            var buscado = SinLatest(modelo);
            // Both Model and Name are compared with ":latest" removed, so "x" matches "x:latest"
            // either way.
            return etiquetas.Models.Any(m => SinLatest(m.Model ?? "") == buscado
                                          || SinLatest(m.Name ?? "") == buscado);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or JsonException or OperationCanceledException)
        {
            // Network, parse and timeout failures all read as unknown, never as false.
            return null;
        }
    }

    private static string SinLatest(string nombre)
    {
        var n = nombre.Trim();
        // The suffix test ignores case: "x:LATEST" becomes "x".
        return n.EndsWith(":latest", StringComparison.OrdinalIgnoreCase) ? n[..^":latest".Length] : n;
    }

    /// <summary>
    /// Vectores de varios textos con el modelo dado. Un lote por llamada a /api/embed;
    /// las versiones viejas solo conocen /api/embeddings, que devuelve uno por vez.
    /// El resultado conserva el orden de los textos.
    /// </summary>
    public async Task<Vectorizacion> VectorizarAsync(
        IReadOnlyList<string> textos, string modelo, CancellationToken token)
    {
        // An empty list sends no request and leaves the route choice as it was.
        if (textos.Count == 0) return new Vectorizacion(Array.Empty<float[]>(), null);

        if (_rutaNueva != false)
        {
            var lote = await LoteAsync(textos, modelo, token);
            // Only a failure tagged with SinRuta switches routes. Any other failure is returned as
            // is and leaves _rutaNueva unchanged, so a network drop never pins the client to the
            // old route. While it is still null, the next call tries the batch again.
            if (lote.Ok || !lote.Fallo.StartsWith(SinRuta, StringComparison.Ordinal))
            {
                if (lote.Ok) _rutaNueva = true;
                return lote;
            }
            // Ruta inexistente: Ollama es viejo, se recuerda y se usa la de uno por uno.
            _rutaNueva = false;
        }
        return await UnoAUnoAsync(textos, modelo, token);
    }

    private async Task<Vectorizacion> LoteAsync(
        IReadOnlyList<string> textos, string modelo, CancellationToken token)
    {
        // A timeout from the linked source surfaces as OperationCanceledException while the
        // caller's token is not cancelled, giving the timeout message. A cancellation by the
        // caller falls into the second catch and is returned as a failure, not rethrown.
        try
        {
            using var plazo = ConPlazo(token, PlazoVectores);
            using var respuesta = await _http.PostAsJsonAsync("api/embed",
                new { model = modelo, input = textos }, Json, plazo.Token);

            // The SinRuta prefix is what VectorizarAsync checks to tell an unknown route from an
            // ordinary failure.
            if (respuesta.StatusCode == HttpStatusCode.NotFound)
                return Vectorizacion.Falla(SinRuta + " Ollama no conoce /api/embed.");
            if (!respuesta.IsSuccessStatusCode)
                return Vectorizacion.Falla(await ExplicarAsync(respuesta, plazo.Token));

            var datos = await respuesta.Content.ReadFromJsonAsync<EmbedJson>(Json, plazo.Token);
            var vectores = datos?.Embeddings;
            // One vector per text is required, so a short or long reply is rejected and callers
            // can pair vectors with texts by index.
            if (vectores == null || vectores.Length != textos.Count)
                return Vectorizacion.Falla("Ollama devolvió menos vectores de los que se le pidieron.");

            return new Vectorizacion(vectores, null);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { return Vectorizacion.Falla("Ollama no respondió a tiempo al vectorizar."); }
        catch (Exception e) when (e is HttpRequestException or IOException
                                   or JsonException or NotSupportedException or OperationCanceledException)
        { return Vectorizacion.Falla("No se pudo hablar con Ollama en " + Url + ": " + e.Message); }
    }

    private async Task<Vectorizacion> UnoAUnoAsync(
        IReadOnlyList<string> textos, string modelo, CancellationToken token)
    {
        var vectores = new List<float[]>(textos.Count);
        // The first failing text ends the whole call and discards the vectors already gathered, so
        // the result never holds a partial list.
        foreach (var texto in textos)
        {
            try
            {
                // Each text gets its own two-minute window, so 50 texts may take up to 100 minutes
                // in total.
                using var plazo = ConPlazo(token, PlazoVectores);
                using var respuesta = await _http.PostAsJsonAsync("api/embeddings",
                    new { model = modelo, prompt = texto }, Json, plazo.Token);
                if (!respuesta.IsSuccessStatusCode)
                    return Vectorizacion.Falla(await ExplicarAsync(respuesta, plazo.Token));

                var dato = await respuesta.Content.ReadFromJsonAsync<EmbeddingJson>(Json, plazo.Token);
                var v = dato?.Embedding;
                if (v == null || v.Length == 0)
                    return Vectorizacion.Falla("Ollama devolvió un vector vacío.");
                vectores.Add(v);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            { return Vectorizacion.Falla("Ollama no respondió a tiempo al vectorizar."); }
            catch (Exception e) when (e is HttpRequestException or IOException
                                       or JsonException or NotSupportedException or OperationCanceledException)
            { return Vectorizacion.Falla("No se pudo hablar con Ollama en " + Url + ": " + e.Message); }
        }
        // Vectors are added in input order, matching the batch route.
        return new Vectorizacion(vectores, null);
    }

    /// <summary>
    /// Descarga un modelo con /api/pull sin pedir progreso: con "stream" en false, Ollama
    /// contesta solo al terminar. El plazo largo evita esperar para siempre si la descarga
    /// se queda colgada.
    /// </summary>
    public async Task<(bool ok, string detalle)> DescargarModeloAsync(
        string modelo, CancellationToken token)
    {
        try
        {
            using var plazo = ConPlazo(token, PlazoDescarga);
            using var r = await _http.PostAsJsonAsync("api/pull",
                new { name = modelo, stream = false }, Json, plazo.Token);
            // With stream false the reply only arrives when the pull ends, so success here means
            // the download finished.
            return r.IsSuccessStatusCode
                ? (true, $"Modelo «{modelo}» descargado.")
                : (false, await ExplicarAsync(r, plazo.Token));
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { return (false, "La descarga del modelo tardó demasiado."); }
        catch (Exception e) when (e is HttpRequestException or IOException
                                   or JsonException or NotSupportedException or OperationCanceledException)
        { return (false, "No se pudo descargar el modelo: " + e.Message); }
    }

    private static async Task<string> ExplicarAsync(HttpResponseMessage respuesta, CancellationToken token)
    {
        try
        {
            var e = await respuesta.Content.ReadFromJsonAsync<ErrorJson>(Json, token);
            // An empty error string is ignored and the status code message is used instead.
            if (e?.Error is { Length: > 0 } msg) return msg;
        }
        catch (Exception e) when (e is JsonException or IOException or NotSupportedException or OperationCanceledException)
        { /* no era JSON: se cae al mensaje de abajo */ }
        return $"Ollama respondió {(int)respuesta.StatusCode}.";
    }

    /// <summary>
    /// The caller owns and must dispose the source. It fires on whichever comes first, the caller's
    /// token or the deadline.
    /// </summary>
    private static CancellationTokenSource ConPlazo(CancellationToken token, TimeSpan margen)
    {
        var fuente = CancellationTokenSource.CreateLinkedTokenSource(token);
        fuente.CancelAfter(margen);
        return fuente;
    }

    public void Dispose() => _http.Dispose();

    // La ruta nueva de Ollama respondió que no hay nada en esa dirección: es una versión
    // vieja. Se marca para distinguirlo de una caída ordinaria (red, plazo).
    private const string SinRuta = "[404]";

    // Las respuestas de /api/tags, /api/embed, /api/embeddings y los errores:
    // solo se leen los campos que se usan.
    private sealed record EtiquetasJson(ModeloJson[]? Models);
    private sealed record ModeloJson(string? Name, string? Model);
    private sealed record EmbedJson(float[][]? Embeddings);
    private sealed record EmbeddingJson(float[]? Embedding);
    private sealed record ErrorJson(string? Error);
}
