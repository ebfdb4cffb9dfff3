/*
 * Serves the local panel over HTTP on a loopback port chosen at start. Each request must carry a
 * random per-start token, either in the query string or in a cookie. StartAsync starts an accept
 * loop that hands each request to its own task. Paths under /api/ are dispatched by name and
 * method to the collector, Actions, the security auditor, the updater or the theme setting, and
 * the answer goes back as JSON. Any other path is served as a file under wwwroot. DisposeAsync
 * closes the listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vigia.Agent.Actualizacion;
using Vigia.Agent.Host;
using Vigia.Agent.Sampling;
using Vigia.Agent.Seguridad;
using Vigia.Agent.Storage;

namespace Vigia.Agent.Web;

/// <summary>
/// El panel local: sirve wwwroot y su API en 127.0.0.1. Cada arranque crea una credencial que
/// viaja en la dirección (?t=) y, tras la primera visita, en una cookie; sin ella no se responde.
/// </summary>
public sealed class WebHost : IAsyncDisposable
{
    /// <summary>
    /// Named literals let NaN and Infinity in samples serialize as strings instead of throwing.
    /// Enums are written by name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() },
    };
    private static readonly string[] Temas = ["claro", "oscuro", "sistema"];
    /// <summary>
    /// A sentinel distinct from null: a known route that yields null, such as seguridad with no
    /// auditor set, answers 200 with JSON null. Only unknown routes get 404.
    /// </summary>
    private static readonly object NoExiste = new();

    private readonly Collector _collector;
    private HttpListener? _listener;
    private string _wwwroot = "";
    private string _token = "";

    /// <summary>Null en modo servicio: allí no se comprueban actualizaciones.</summary>
    public ServicioActualizacion? Actualizaciones { get; set; }
    public AuditorSeguridad? Seguridad { get; set; }

    /// <summary>0 hasta que escucha.</summary>
    public int Port { get; private set; }
    public string PanelUrl => $"http://127.0.0.1:{Port}/?t={_token}";

    /// <summary>"claro", "oscuro" o "sistema", elegido en el panel.</summary>
    public event Action<string>? TemaCambiado;

    public WebHost(Collector collector)
    {
        _collector = collector;
    }

    public Task StartAsync(string wwwroot)
    {
        // HttpListener no acepta el puerto 0 en Mono: se pide uno libre a TcpListener.
        var sonda = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 makes the OS pick a free loopback port, which is read back and released
        // before HttpListener takes it.
        sonda.Start();
        var puerto = ((IPEndPoint)sonda.LocalEndpoint).Port;
        sonda.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{puerto}/");
        listener.Start();
        // 24 random bytes give a 48-character hex token, regenerated on every start.
        var bytes = new byte[24];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        _token = Convert.ToHexString(bytes);
        _wwwroot = Path.GetFullPath(wwwroot);
        _listener = listener;
        Port = puerto;
        _ = Task.Run(() => AtenderAsync(listener));
        return Task.CompletedTask;
    }

    private async Task AtenderAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once DisposeAsync closes the listener, and that ends the
            // loop.
            try { ctx = await listener.GetContextAsync(); }
            catch { return; }   // cerrado
            _ = Task.Run(() => ResponderAsync(ctx));
        }
    }

    private async Task ResponderAsync(HttpListenerContext ctx)
    {
        var (req, res) = (ctx.Request, ctx.Response);
        try
        {
            // The port is part of the cookie name, so copies running on different ports keep
            // separate cookies.
            var cookie = "vigia" + Port;
            if (req.QueryString["t"] != _token && req.Cookies[cookie]?.Value != _token)
            {
                await Enviar(res, 401, "text/plain; charset=utf-8", "Falta la credencial del panel.");
                return;
            }
            // Set after either check passes, so later requests without ?t= still get in. HttpOnly
            // hides the cookie from page scripts, and SameSite=Strict keeps it off cross-site
            // requests.
            res.Headers.Add("Set-Cookie", $"{cookie}={_token}; Path=/; HttpOnly; SameSite=Strict");
            var ruta = Uri.UnescapeDataString(req.Url!.AbsolutePath);
            if (ruta.StartsWith("/api/", StringComparison.Ordinal))
                await ApiAsync(req, res, ruta.Substring(5), req.HttpMethod == "POST");
            else
                await ArchivoAsync(res, ruta == "/" ? "index.html" : ruta.TrimStart('/'));
        }
        catch (Exception ex)
        {
            // The 500 send can itself fail if the response was already partly written. That
            // failure is swallowed, and finally still closes the response.
            try { await Enviar(res, 500, "text/plain; charset=utf-8", ex.Message); } catch { }
        }
        finally { try { res.Close(); } catch { } }
    }

    private async Task ArchivoAsync(HttpListenerResponse res, string relativo)
    {
        var ruta = Path.GetFullPath(Path.Combine(_wwwroot, relativo));
        // GetFullPath resolves ".." first. Requiring the wwwroot prefix plus a separator means
        // "../x" or a sibling folder such as wwwroot2 gets 404.
        if (!ruta.StartsWith(_wwwroot + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(ruta))
        {
            await Enviar(res, 404, "text/plain; charset=utf-8", "No existe.");
            return;
        }
        var tipo = Path.GetExtension(ruta) switch
        {
            ".html" => "text/html; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            _ => "application/octet-stream",
        };
        await Enviar(res, 200, tipo, File.ReadAllBytes(ruta));
    }

    private async Task ApiAsync(HttpListenerRequest req, HttpListenerResponse res, string accion, bool post)
    {
        var q = req.QueryString;
        // A missing or non-numeric value yields 0, so an absent pid or puerto reaches Actions as
        // 0.
        int Num(string clave) => int.TryParse(q[clave], out var n) ? n : 0;
        if (accion == "informe")
        {
            // El mismo HTML que guarda --informe, byte a byte.
            var s = _collector.Latest;
            var informe = InformeIncidente.Generar(_collector);
            if (s is null || informe is null)
            {
                await Enviar(res, 503, "text/plain; charset=utf-8", "Aún no hay ninguna muestra.");
                return;
            }
            res.AddHeader("Content-Disposition", $"attachment; filename=\"{InformeIncidente.NombreSugerido(s)}\"");
            await Enviar(res, 200, "text/html; charset=utf-8", informe);
            return;
        }
        // Matching on name and method together means GET seguridad returns the last result while
        // POST runs a new review. A wrong method falls to NoExiste and gets 404.
        object? r = (accion, post) switch
        {
            ("muestra", false) => _collector.Latest,
            ("finalizar", true) => q["arbol"] == "1"
                ? Actions.KillTree(Num("pid"), q["exe"] ?? "")
                : Actions.KillProcess(Num("pid"), q["exe"] ?? ""),
            ("bloquear", true) => Actions.BlockPort(Num("puerto"), q["protocolo"] ?? "TCP"),
            ("desbloquear", true) => Actions.UnblockPort(Num("puerto"), q["protocolo"] ?? "TCP"),
            ("bloqueados", false) => Actions.ListBlocked(),
            ("seguridad", false) => Seguridad?.Ultima,
            ("seguridad", true) => Seguridad is null ? null : await Seguridad.RevisarAsync(),
            ("actualizaciones", false) => Actualizaciones?.Estado,
            ("actualizaciones", true) => Actualizaciones is null ? null : await Actualizaciones.ComprobarAsync(),
            ("elevar", true) => Elevacion.Relanzar(),
            ("tema", false) => _collector.Settings.Tema,
            ("tema", true) => CambiarTema(q["valor"]),
            _ => NoExiste,
        };
        if (r == NoExiste)
        {
            await Enviar(res, 404, "text/plain; charset=utf-8", "No existe.");
            return;
        }
        await Enviar(res, 200, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(r, Json));
        // La respuesta sale antes de cerrar esta copia para que la nueva, elevada, tome el relevo.
        if (r is ResultadoElevacion { DebeCerrar: true }) Elevacion.Salir?.Invoke();
    }

    private string CambiarTema(string? tema)
    {
        // The ArgumentException reaches ResponderAsync, which answers 500 with this message.
        if (tema is null || !Temas.Contains(tema)) throw new ArgumentException("Tema desconocido: " + tema);
        _collector.Settings.Tema = tema;
        TemaCambiado?.Invoke(tema);
        return tema;
    }

    private static Task Enviar(HttpListenerResponse res, int codigo, string tipo, string texto) =>
        Enviar(res, codigo, tipo, Encoding.UTF8.GetBytes(texto));

    private static async Task Enviar(HttpListenerResponse res, int codigo, string tipo, byte[] cuerpo)
    {
        res.StatusCode = codigo;
        res.ContentType = tipo;
        res.Headers["Cache-Control"] = "no-store";
        res.ContentLength64 = cuerpo.Length;
        await res.OutputStream.WriteAsync(cuerpo, 0, cuerpo.Length);
        res.OutputStream.Close();
    }

    /// <summary>Deja de escuchar; no hace nada si no llegó a arrancar.</summary>
    public ValueTask DisposeAsync()
    {
        // Interlocked.Exchange means the listener is closed at most once, even if DisposeAsync
        // runs twice or concurrently.
        try { Interlocked.Exchange(ref _listener, null)?.Close(); } catch { }
        return default;
    }
}
