/*
 * Wraps Qdrant's HTTP API on the local machine to check it is up, create a collection, read its
 * point count and vector size, write points and run similarity searches. No call throws for
 * network, timeout or JSON problems. Writes report failure as a message string and return null on
 * success. Reads return null on failure. The HttpClient has no timeout of its own, so each call
 * makes a linked token with ConPlazo that carries both the caller's cancellation and a per-call
 * deadline. The private records at the end map only the parts of Qdrant's JSON replies that are
 * read here.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vigia.Agent.Memoria;

/// <summary>
/// Habla con Qdrant por su HTTP nativo, a secas: cuatro rutas, JSON de sobra para saberlas
/// todas de un vistazo.
/// </summary>
internal sealed class ClienteQdrant : IDisposable
{
    /// <summary>
    /// Case-insensitive matching lets Qdrant's lowercase "result" and "points_count" bind to Result
    /// and Points_count. Null values are left out of request bodies, so a point with a null clave
    /// is sent without that payload key.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Five seconds bounds the liveness check and collection info reads. Sixty seconds bounds
    /// collection creation, indexing and search.
    /// </summary>
    private static readonly TimeSpan PlazoCorto = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PlazoEscritura = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;

    public int Puerto { get; }

    public ClienteQdrant(int puerto)
    {
        Puerto = puerto;
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{puerto}/") };
        // The timeout is disabled here because every request gets its own deadline through
        // ConPlazo.
        _http.Timeout = Timeout.InfiniteTimeSpan;
    }

    public async Task<bool> RespondeAsync(CancellationToken token)
    {
        try
        {
            using var plazo = ConPlazo(token, PlazoCorto);
            // Any success status on listing collections counts as alive. Refused connections and
            // the 5-second deadline both yield false.
            using var respuesta = await _http.GetAsync("collections", plazo.Token);
            return respuesta.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Aseguramos la colección al arrancar. Si ya existía de antes, Qdrant responde 409 y
    /// seguimos con lo que hubiera.
    /// </summary>
    public async Task<string?> AsegurarColeccionAsync(string coleccion, int dimension, CancellationToken token)
    {
        try
        {
            using var plazo = ConPlazo(token, PlazoEscritura);
            // An existing collection is accepted as is. Its vector size is not compared with
            // dimension here; DimensionAsync reports it.
            using var existe = await _http.GetAsync($"collections/{coleccion}", plazo.Token);
            if (existe.IsSuccessStatusCode)
                return null;

            var cuerpo = new
            {
                vectors = new { size = dimension, distance = "Cosine" },
            };
            using var respuesta = await _http.PutAsJsonAsync($"collections/{coleccion}", cuerpo, Json, plazo.Token);
            // A 409 means another creation won the race between the GET and the PUT, which is
            // still a usable collection.
            if (respuesta.IsSuccessStatusCode || respuesta.StatusCode == System.Net.HttpStatusCode.Conflict)
                return null;
            return await ExplicarAsync(respuesta, plazo.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return "La base vectorial no respondió a tiempo al crear la colección.";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or NotSupportedException or OperationCanceledException)
        {
            return "No se pudo preparar la colección: " + ex.Message;
        }
    }

    public async Task<int?> ContarAsync(string coleccion, CancellationToken token)
    {
        var info = await InfoAsync(coleccion, token);
        var cuenta = info?.Points_count;
        // The long count is clamped rather than overflowed. For example, 3,000,000,000 points
        // becomes 2,147,483,647. A null result means the collection is missing or Qdrant failed.
        return cuenta is null ? null : (int)Math.Min(cuenta.Value, int.MaxValue);
    }

    /// <summary>
    /// Dimensión con la que la colección ya existente fue creada. Si todavía no hay
    /// colección o Qdrant no responde, <c>null</c>.
    /// </summary>
    public async Task<int?> DimensionAsync(string coleccion, CancellationToken token)
    {
        var info = await InfoAsync(coleccion, token);
        // Each level of the config path may be absent, and any missing level gives null.
        return info?.Config?.Params?.Vectors?.Size;
    }

    private async Task<InfoColeccion?> InfoAsync(string coleccion, CancellationToken token)
    {
        try
        {
            using var plazo = ConPlazo(token, PlazoCorto);
            using var respuesta = await _http.GetAsync($"collections/{coleccion}", plazo.Token);
            // A 404 for a missing collection is handled like any other failure and gives null.
            if (!respuesta.IsSuccessStatusCode)
                return null;
            var cuerpo = await respuesta.Content.ReadFromJsonAsync<SobreColeccion>(Json, plazo.Token);
            return cuerpo?.Result;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or NotSupportedException or OperationCanceledException)
        {
            return null;
        }
    }

    public async Task<string?> IndexarAsync(string coleccion, IReadOnlyList<Punto> puntos, CancellationToken token)
    {
        // An empty batch returns success without making a request.
        if (puntos.Count == 0)
            return null;
        try
        {
            using var plazo = ConPlazo(token, PlazoEscritura);
            var cuerpo = new
            {
                points = puntos.Select(p => new
                {
                    id = p.Id,
                    vector = p.Vector,
                    payload = new
                    {
                        texto = p.Contenido.Texto,
                        origen = p.Contenido.Origen,
                        cuando = p.Contenido.Cuando.ToString("o", CultureInfo.InvariantCulture),
                        clave = p.Contenido.Clave,
                    },
                }).ToArray(),
            };
            // wait=true makes Qdrant apply the upsert before it replies. A success therefore means
            // the points are already searchable.
            using var respuesta = await _http.PutAsJsonAsync($"collections/{coleccion}/points?wait=true", cuerpo, Json, plazo.Token);
            return respuesta.IsSuccessStatusCode ? null : await ExplicarAsync(respuesta, plazo.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return "La base vectorial no respondió a tiempo al indexar.";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or NotSupportedException or OperationCanceledException)
        {
            return "No se pudo indexar: " + ex.Message;
        }
    }

    public async Task<IReadOnlyList<Acierto>?> BuscarAsync(string coleccion, float[] vector, int cuantos, CancellationToken token)
    {
        try
        {
            using var plazo = ConPlazo(token, PlazoEscritura);
            var cuerpo = new
            {
                vector,
                limit = cuantos,
                with_payload = true,
            };
            using var respuesta = await _http.PostAsJsonAsync($"collections/{coleccion}/points/search", cuerpo, Json, plazo.Token);
            if (!respuesta.IsSuccessStatusCode)
                return null;
            var cuerpoRespuesta = await respuesta.Content.ReadFromJsonAsync<SobreBusqueda>(Json, plazo.Token);
            if (cuerpoRespuesta?.Result is null)
                return null;
            // Hits keep Qdrant's order and score. A missing or unparsable "cuando" becomes
            // DateTimeOffset.MinValue, and hits with no string "texto" are dropped, so fewer than
            // cuantos results can come back.
            return cuerpoRespuesta.Result
                .Select(a => new Acierto(
                    a.Score,
                    Texto(a.Payload, "texto"),
                    Texto(a.Payload, "origen"),
                    DateTimeOffset.TryParse(Texto(a.Payload, "cuando"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var cuando)
                        ? cuando
                        : DateTimeOffset.MinValue))
                .Where(a => a.Texto.Length > 0)
                .ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or NotSupportedException or OperationCanceledException)
        {
            return null;
        }
    }

    private static string Texto(Dictionary<string, JsonElement>? payload, string campo)
    {
        // Missing payloads, missing keys and non-string values such as numbers or null all give
        // "", so callers never see null.
        if (payload is null || !payload.TryGetValue(campo, out var valor) || valor.ValueKind != JsonValueKind.String)
            return "";
        return valor.GetString() ?? "";
    }

    private static async Task<string> ExplicarAsync(HttpResponseMessage respuesta, CancellationToken token)
    {
        try
        {
            // Qdrant error bodies carry the reason in status.error. That text is returned verbatim
            // when present.
            var cuerpo = await respuesta.Content.ReadFromJsonAsync<ErrorQdrant>(Json, token);
            var mensaje = cuerpo?.Status?.Error;
            if (!string.IsNullOrEmpty(mensaje))
                return mensaje;
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException or OperationCanceledException)
        {
            // Un cuerpo de error que no se puede leer no cambia lo que hay que decir.
        }
        // Fallback when the body has no usable message, for example "La base vectorial respondió
        // 500."
        return $"La base vectorial respondió {(int)respuesta.StatusCode}.";
    }

    private static CancellationTokenSource ConPlazo(CancellationToken token, TimeSpan margen)
    {
        // The caller must dispose the returned source, which the using declarations above do.
        // Cancelling the caller's token still cancels the linked one.
        var plazo = CancellationTokenSource.CreateLinkedTokenSource(token);
        plazo.CancelAfter(margen);
        return plazo;
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Each record binds one nesting level of Qdrant's JSON. Nullable members let partial replies
    /// deserialize instead of failing.
    /// </summary>
    private sealed record SobreColeccion(InfoColeccion Result);

    private sealed record InfoColeccion(long? Points_count, ConfigColeccion? Config);

    private sealed record ConfigColeccion(ParametrosColeccion? Params);

    private sealed record ParametrosColeccion(VectoresColeccion? Vectors);

    private sealed record VectoresColeccion(int? Size);

    private sealed record SobreBusqueda(AciertoJson[]? Result);

    /// <summary>
    /// The payload stays as raw JsonElements so that Texto can check each value's kind before
    /// reading it.
    /// </summary>
    private sealed record AciertoJson(double Score, Dictionary<string, JsonElement>? Payload);

    private sealed record ErrorQdrant(EstadoQdrant? Status);

    private sealed record EstadoQdrant(string? Error);
}
