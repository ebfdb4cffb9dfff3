// Stands in for Ollama (version, tags, ps, streamed chat, embed, embeddings, pull) and Qdrant (collections,
// upsert, cosine search) as src/Chat and src/Memoria call them. Models: arg 3 or $OLLAMA_MODELOS, comma-separated.
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Stubs;

static class Ollama
{
    /// <summary>
    /// Every model here embeds into 768 values, while Ollama's embedding length depends on the
    /// model that produces it.
    /// </summary>
    const int Dimension = 768;
    static readonly object Candado = new();
    static readonly Dictionary<string, long> Modelos = new();
    static readonly Dictionary<string, DateTimeOffset> Cargados = new();
    static readonly Dictionary<string, Coleccion> Colecciones = new();
    static int _operacion;

    sealed record Coleccion(int Tamano, Dictionary<string, (JsonNode Id, float[] V, JsonNode? Payload)> Puntos);

    public static async Task<int> Run(string[] args)
    {
        var lista = args.Length > 2 ? args[2] : Environment.GetEnvironmentVariable("OLLAMA_MODELOS") ?? "llama3.1:latest,nomic-embed-text:latest";
        foreach (var m in lista.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            Modelos[Nombre(m)] = Tamano(m);
        var ollama = Escucha.Abrir(int.Parse(args[0]));
        var qdrant = Escucha.Abrir(int.Parse(args[1]));
        Console.WriteLine("listo");
        await Task.WhenAll(Escucha.Servir(ollama, AtenderOllama), Escucha.Servir(qdrant, AtenderQdrant));
        return 0;
    }

    static string Nombre(string m) => m.Contains(':') ? m : m + ":latest";
    /// <summary>
    /// Sizes are fixed by whether the name contains "embed", unlike Ollama, which reports each
    /// model's real size on disk.
    /// </summary>
    static long Tamano(string m) => m.Contains("embed") ? 274_302_450 : 4_920_753_328;
    static string Ahora => DateTime.UtcNow.ToString("o");
    static IEnumerable<string> Palabras(string s) => Regex.Matches(s.ToLowerInvariant(), @"[\p{L}\p{N}]+").Select(m => m.Value);
    static Task NoEsta(HttpListenerContext c, string m) => Escucha.Json(c, new { error = $"model \"{m}\" not found, try pulling it first" }, 404);

    static async Task AtenderOllama(HttpListenerContext c)
    {
        var ruta = c.Request.Url!.AbsolutePath;
        if (c.Request.HttpMethod == "GET")
        {
            object? r;
            lock (Candado) r = ruta switch
            {
                "/api/version" => new { version = "0.6.0" },
                "/api/tags" => new
                {
                    models = Modelos.Select(m => new
                    {
                        name = m.Key, model = m.Key, size = m.Value, modified_at = Ahora,
                        details = new { parameter_size = m.Value < 1_000_000_000 ? "137M" : "8.0B", quantization_level = m.Value < 1_000_000_000 ? "F16" : "Q4_K_M" },
                    }).ToArray(),
                },
                "/api/ps" => new
                {
                    models = Cargados.Where(m => m.Value > DateTimeOffset.Now).Select(m => new
                    {
                        name = m.Key, model = m.Key, size = Modelos[m.Key], size_vram = Modelos[m.Key], expires_at = m.Value.ToString("o"),
                    }).ToArray(),
                },
                _ => null,
            };
            if (r is null) c.Response.StatusCode = 404; else await Escucha.Json(c, r);
            return;
        }
        var p = JsonNode.Parse(await Escucha.Cuerpo(c))!;
        var modelo = Nombre((string?)(p["model"] ?? p["name"]) ?? "");
        if (ruta == "/api/pull") { await Descargar(c, modelo, (bool?)p["stream"] ?? true); return; }
        lock (Candado)
            if (Modelos.ContainsKey(modelo)) Cargados[modelo] = DateTimeOffset.Now + Vida((string?)p["keep_alive"]);
            else modelo = "";
        if (modelo == "") { await NoEsta(c, (string?)p["model"] ?? ""); return; }
        switch (ruta)
        {
            case "/api/chat": await Conversar(c, modelo, p["messages"]!.AsArray().Select(m => ((string?)m!["role"] ?? "", (string?)m["content"] ?? "")).ToList()); break;
            case "/api/embed":
                var textos = p["input"] is JsonArray a ? a.Select(x => (string?)x ?? "").ToList() : [(string?)p["input"] ?? ""];
                await Escucha.Json(c, new { model = modelo, embeddings = textos.Select(Vector).ToArray(), prompt_eval_count = textos.Sum(t => Palabras(t).Count()) });
                break;
            case "/api/embeddings": await Escucha.Json(c, new { embedding = Vector((string?)p["prompt"] ?? "") }); break;
            default: c.Response.StatusCode = 404; break;
        }
    }

    /// <summary>
    /// Only an integer followed by one letter is read: "s" gives seconds, "h" hours, and any other
    /// letter minutes, so "1d" lasts one minute. Anything else, such as "0", "-1" or a missing
    /// value, gives five minutes, whereas Ollama unloads at once for 0 and keeps a model loaded
    /// indefinitely for a negative value.
    /// </summary>
    static TimeSpan Vida(string? k) => k is { Length: > 1 } && int.TryParse(k[..^1], out var n)
        ? k[^1] switch { 's' => TimeSpan.FromSeconds(n), 'h' => TimeSpan.FromHours(n), _ => TimeSpan.FromMinutes(n) }
        : TimeSpan.FromMinutes(5);

    static async Task Linea(HttpListenerContext c, object o)
    {
        await c.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(o).Append((byte)'\n').ToArray());
        await c.Response.OutputStream.FlushAsync();
    }

    // Quotes the last question and the line of the CONTEXTO block sharing most words with it (one with a figure).
    static async Task Conversar(HttpListenerContext c, string modelo, List<(string Rol, string Texto)> mensajes)
    {
        var reloj = Stopwatch.StartNew();
        var pregunta = mensajes.LastOrDefault(m => m.Rol == "user");
        var lineas = string.Join("\n", mensajes.Where(m => m != pregunta).Select(m => m.Texto)).Split('\n');
        int a = Array.FindIndex(lineas, l => l.Contains(" CONTEXTO ==")), b = Array.FindIndex(lineas, l => l.Contains("FIN DEL CONTEXTO"));
        if (a >= 0 && b > a) lineas = lineas[(a + 1)..b];
        var buscadas = Palabras(pregunta.Texto ?? "").ToHashSet();
        var cifra = lineas.Where(l => l.Any(char.IsDigit)).OrderByDescending(l => Palabras(l).Count(buscadas.Contains)).FirstOrDefault();
        var respuesta = $"Sobre «{pregunta.Texto?.Trim()}»: " + (cifra is null ? "el CONTEXTO no trae ninguna cifra." : "según el CONTEXTO, " + cifra.Trim());

        c.Response.ContentType = "application/x-ndjson";
        c.Response.SendChunked = true;
        var trozos = Regex.Matches(respuesta, @"\S+\s*").Select(m => m.Value).Chunk(3).ToList();
        foreach (var t in trozos)
        {
            await Linea(c, new { model = modelo, created_at = Ahora, message = new { role = "assistant", content = string.Concat(t) }, done = false });
            await Task.Delay(10);
        }
        await Linea(c, new
        {
            model = modelo, created_at = Ahora, message = new { role = "assistant", content = "" }, done = true, done_reason = "stop",
            total_duration = reloj.Elapsed.Ticks * 100, prompt_eval_count = mensajes.Sum(m => Palabras(m.Texto).Count()), eval_count = trozos.Sum(t => t.Length),
        });
    }

    /// <summary>
    /// Any name succeeds at once with no download and is added to the listed models, whereas Ollama
    /// reports an error for a name its registry lacks.
    /// </summary>
    static async Task Descargar(HttpListenerContext c, string modelo, bool flujo)
    {
        var tam = Tamano(modelo);
        var digest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(modelo)));
        var pasos = new List<object> { new { status = "pulling manifest" } };
        for (var i = 1; i <= 4; i++) pasos.Add(new { status = "pulling " + digest[7..19], digest, total = tam, completed = tam * i / 4 });
        pasos.Add(new { status = "verifying sha256 digest" });
        pasos.Add(new { status = "writing manifest" });
        pasos.Add(new { status = "success" });
        lock (Candado) Modelos[modelo] = tam;
        if (!flujo) { await Escucha.Json(c, pasos[^1]); return; }
        c.Response.ContentType = "application/x-ndjson";
        c.Response.SendChunked = true;
        foreach (var paso in pasos) await Linea(c, paso);
    }

    // Hashed bag of words, normalised: texts sharing words point the same way.
    static float[] Vector(string texto)
    {
        var v = new float[Dimension];
        foreach (var p in Palabras(texto))
        {
            var h = 2166136261u;
            foreach (var ch in p) h = (h ^ ch) * 16777619;
            v[h % Dimension]++;
        }
        var norma = MathF.Sqrt(v.Sum(x => x * x));
        return norma > 0 ? v.Select(x => x / norma).ToArray() : v;
    }

    static double Coseno(float[] x, float[] y)
    {
        double p = 0, nx = 0, ny = 0;
        for (var i = 0; i < x.Length; i++) { p += x[i] * y[i]; nx += x[i] * x[i]; ny += y[i] * y[i]; }
        return nx > 0 && ny > 0 ? p / Math.Sqrt(nx * ny) : 0;
    }

    static async Task AtenderQdrant(HttpListenerContext c)
    {
        var metodo = c.Request.HttpMethod;
        var p = metodo is "PUT" or "POST" ? JsonNode.Parse(await Escucha.Cuerpo(c)) : null;
        (int Codigo, object Cuerpo) r;
        lock (Candado) r = Qdrant(metodo, c.Request.Url!.AbsolutePath.Trim('/').Split('/'), p);
        await Escucha.Json(c, r.Cuerpo, r.Codigo);
    }

    static (int, object) Bien(object resultado) => (200, new { result = resultado, status = "ok", time = 0.0 });
    static (int, object) Mal(int codigo, string error) => (codigo, new { status = new { error }, time = 0.0 });
    static float[] Floats(JsonNode? n) => n?.AsArray().Select(x => (float)x!).ToArray() ?? [];

    static (int, object) Qdrant(string metodo, string[] s, JsonNode? p)
    {
        if (s is ["collections"] && metodo == "GET") return Bien(new { collections = Colecciones.Keys.Select(name => new { name }).ToArray() });
        if (s.Length < 2 || s[0] != "collections") return Mal(404, "Not found");
        var nombre = s[1];
        var accion = (metodo, string.Join('/', s[2..]));
        Colecciones.TryGetValue(nombre, out var col);
        if (accion == ("PUT", ""))
        {
            if (col is not null) return Mal(409, $"Wrong input: Collection `{nombre}` already exists!");
            if ((int?)p?["vectors"]?["size"] is not int tam || tam <= 0) return Mal(400, "Wrong input: vectors.size missing");
            // Only vectors.size is kept: a requested distance is ignored and search always scores
            // by cosine, whereas Qdrant honours Dot, Euclid or Manhattan as asked.
            Colecciones[nombre] = new Coleccion(tam, new());
            return Bien(true);
        }
        if (col is null) return Mal(404, $"Not found: Collection `{nombre}` doesn't exist!");
        switch (accion)
        {
            case ("GET", ""):
                return Bien(new { status = "green", points_count = col.Puntos.Count, config = new { @params = new { vectors = new { size = col.Tamano, distance = "Cosine" } } } });
            case ("PUT", "points"):
                var puntos = p?["points"]?.AsArray().Select(x => (Id: x!["id"]!, V: Floats(x["vector"]), Payload: x["payload"])).ToList() ?? [];
                if (puntos.FirstOrDefault(x => x.V.Length != col.Tamano) is { Id: not null } malo)
                    return Mal(400, $"Wrong input: Vector dimension error: expected dim: {col.Tamano}, got {malo.V.Length}");
                if (puntos.Any(x => x.Id.GetValueKind() == JsonValueKind.String && !Guid.TryParse((string?)x.Id, out _)))
                    return Mal(400, "Format error in JSON body: value is not a UUID nor an unsigned integer");
                foreach (var x in puntos) col.Puntos[x.Id.ToJsonString()] = (x.Id.DeepClone(), x.V, x.Payload?.DeepClone());
                return Bien(new { operation_id = ++_operacion, status = "completed" });
            case ("POST", "points/search"):
                var q = Floats(p?["vector"]);
                var umbral = (double?)p?["score_threshold"] ?? double.MinValue;
                var conPayload = (bool?)p?["with_payload"] ?? false;
                return Bien(col.Puntos.Values.Select(x => (x.Id, x.Payload, Score: Coseno(q, x.V)))
                    .Where(x => x.Score >= umbral).OrderByDescending(x => x.Score).Take((int?)p?["limit"] ?? 10)
                    .Select(x => new { id = x.Id.DeepClone(), version = 0, score = x.Score, payload = conPayload ? x.Payload?.DeepClone() : null }).ToArray());
        }
        return Mal(404, "Not found");
    }
}
