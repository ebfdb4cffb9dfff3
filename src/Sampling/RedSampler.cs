using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using Vigia.Agent.Native;
using Vigia.Agent.Storage;

namespace Vigia.Agent.Sampling;

/// <summary>
/// Red: estado del Wi-Fi, tipo de adaptador, calidad del enlace y velocidad. Velocidad
/// consulta un punto público de medida que devuelve o recibe bytes generados aquí mismo,
/// cronometrados en este host, sin tocar disco.
/// </summary>
public sealed class RedSampler : IDisposable
{
    /// <summary>
    /// One client serves every test; 45 s bounds each whole request, including reading the download
    /// body.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(45) };

    public PruebaVelocidad? UltimaPrueba { get; private set; }
    public IReadOnlyList<CalidadEnlace> Calidad { get; private set; } = Array.Empty<CalidadEnlace>();
    public DateTime UltimaMedida { get; private set; } = DateTime.MinValue;
    public bool Midiendo => Volatile.Read(ref _midiendoVelocidad) == 1;

    private int _midiendoCalidad;

    // La radio del enlace se reconsulta como mucho una vez por cada CadenciaWifi.
    private readonly object _cerrojoWifi = new();
    private static readonly TimeSpan CadenciaWifi = TimeSpan.FromSeconds(8);
    private DateTime _wifiLeido = DateTime.MinValue;
    private LecturaWifi? _wifi;

    public LecturaWifi Wifi()
    {
        lock (_cerrojoWifi)
        {
            // Reads younger than CadenciaWifi return the cached value; the lock makes concurrent
            // callers share one native query.
            if (_wifi is { } cacheada && DateTime.UtcNow - _wifiLeido < CadenciaWifi)
                return cacheada;

            LecturaWifi lectura = LeerWifi();
            _wifi = lectura;
            _wifiLeido = DateTime.UtcNow;
            return lectura;
        }
    }

    private static LecturaWifi LeerWifi()
    {
        bool hayWifi = false, enlazado = false;
        try
        {
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) continue;
                hayWifi = true;
                if (n.OperationalStatus == OperationalStatus.Up) enlazado = true;
            }
        }
        catch (NetworkInformationException)
        {
            // If the adapters cannot be listed, Wi-Fi is assumed present and linked so the native
            // query still runs and decides between a reading and NoLegible.
            hayWifi = enlazado = true;
        }

        if (!hayWifi) return LecturaWifi.SinAdaptador;
        if (!enlazado) return LecturaWifi.Desconectado;

        WlanApi.EstadoWifi? estado = WlanApi.Actual();
        return estado is null
            ? LecturaWifi.NoLegible
            : new LecturaWifi(EstadoInalambrico.Conectado, estado);
    }

    private readonly object _cerrojoTipo = new();
    private string _tipoNombre = "";
    private string _tipo = "";
    private DateTime _tipoLeido = DateTime.MinValue;

    /// <summary>
    /// Clase del adaptador con nombre (Wi-Fi, cable, móvil…), o vacío si no se reconoce.
    /// </summary>
    public string TipoDeAdaptador(string nombre)
    {
        lock (_cerrojoTipo)
        {
            // The cache holds one name only; asking for another adapter replaces the entry and
            // rereads the interfaces.
            if (nombre == _tipoNombre && DateTime.UtcNow - _tipoLeido < CadenciaWifi) return _tipo;
            _tipoNombre = nombre;
            _tipo = LeerTipo(nombre);
            _tipoLeido = DateTime.UtcNow;
            return _tipo;
        }
    }

    private static string LeerTipo(string nombre)
    {
        // An empty name never matches an adapter, so it returns empty without listing interfaces.
        if (nombre is null || nombre.Length == 0) return "";
        try
        {
            NetworkInterfaceType? tipo = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.Name == nombre)?.NetworkInterfaceType;
            return tipo switch
            {
                NetworkInterfaceType.Wireless80211 => "Wi-Fi",
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit
                    or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx
                    or NetworkInterfaceType.GigabitEthernet => "cable",
                NetworkInterfaceType.Ppp => "PPP",
                NetworkInterfaceType.Tunnel => "túnel",
                NetworkInterfaceType.Wman or NetworkInterfaceType.Wwanpp
                    or NetworkInterfaceType.Wwanpp2 => "móvil",
                _ => ""
            };
        }
        catch (NetworkInformationException) { return ""; }
    }

    /// <summary>
    /// Calidad del enlace (latencia, jitter, pérdida) por destino. Cada destino manda
    /// <paramref name="paquetes"/> ICMP.
    /// </summary>
    public async Task<IReadOnlyList<CalidadEnlace>> MedirCalidadAsync(
        IReadOnlyList<Destino> destinos, int paquetes = 5, CancellationToken token = default)
    {
        // Only one quality run at a time: a second caller gets the last complete result at once
        // instead of waiting or starting pings of its own.
        if (Interlocked.Exchange(ref _midiendoCalidad, 1) == 1) return Calidad;

        try
        {
            var salida = new List<CalidadEnlace>(destinos.Count);
            foreach (Destino destino in destinos)
            {
                if (token.IsCancellationRequested) break;
                salida.Add(await MedirUnoAsync(destino, paquetes, token));
            }

            // Igual que la velocidad: una medida abandonada a medias no pisa a la buena.
            if (token.IsCancellationRequested) return Calidad;
            // Calidad is replaced as a whole list, so readers see either the previous set or the
            // new one, never a partly filled list.
            Calidad = salida;
            return salida;
        }
        finally { Interlocked.Exchange(ref _midiendoCalidad, 0); }
    }

    private static async Task<CalidadEnlace> MedirUnoAsync(
        Destino destino, int paquetes, CancellationToken token)
    {
        var tiempos = new List<double>(paquetes);
        int perdidos = 0;

        using var ping = new Ping();
        for (int i = 0; i < paquetes && !token.IsCancellationRequested; i++)
        {
            try
            {
                PingReply r = await ping.SendPingAsync(destino.Host, TimeSpan.FromSeconds(2),
                    cancellationToken: token);
                if (r.Status == IPStatus.Success) tiempos.Add(r.RoundtripTime);
                else perdidos++;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (ex is PingException or InvalidOperationException) { perdidos++; }

            // Entre paquetes dejamos respirar el enlace: si lo saturamos la medida no es
            // del enlace, es de nuestra propia prueba.
            if (i < paquetes - 1)
                try { await Task.Delay(200, token); }
                catch (OperationCanceledException) { break; }
        }

        // Todos caídos: el destino cuenta como caído, con toda la pérdida.
        if (tiempos.Count == 0) return new CalidadEnlace(destino.Titulo, destino.Host, 0, 0, 100, false);

        double latencia = tiempos.Average();
        // Jitter = separación media entre tiempos consecutivos (variación instantánea).
        double jitter = 0;
        // Example: times 10, 14, 12 give |14-10| + |12-14| = 6 over 2 gaps, so a jitter of 3 ms;
        // with one reply it stays 0.
        for (int i = 1; i < tiempos.Count; i++) jitter += Math.Abs(tiempos[i] - tiempos[i - 1]);
        if (tiempos.Count > 1) jitter /= tiempos.Count - 1;
        // Loss is taken over the packets asked for, so a run cut short by cancellation counts the
        // unsent packets as neither lost nor received.
        return new CalidadEnlace(destino.Titulo, destino.Host, latencia, jitter, (perdidos * 100.0) / paquetes, true);
    }

    /// <summary>
    /// Destinos sugeridos para evaluar el enlace: el router (la primera puerta de enlace de
    /// un adaptador activo), la frontera hacia Internet (ajuste RedReferencia, <c>1.1.1.1</c>) y el host de medida
    /// de velocidad.
    /// </summary>
    public static IReadOnlyList<Destino> DestinosSugeridos()
    {
        var lista = new List<Destino>();

        try
        {
            string? puerta = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                .Select(g => g.Address?.ToString())
                .FirstOrDefault(a => a is { Length: > 0 } && a != "0.0.0.0");

            if (puerta is { Length: > 0 }) lista.Add(new Destino("Tu router", puerta));
        }
        catch (NetworkInformationException) { }

        var ajustes = SettingsStore.Load();
        lista.Add(new Destino("Internet", ajustes.RedReferencia));
        lista.Add(new Destino("Punto de medida", new Uri(ajustes.RedPuntoMedida).Host));
        return lista;
    }

    private int _midiendoVelocidad;

    /// <summary>
    /// Mide enlace y velocidad con datos generados aquí: sin cuentas, sin claves y sin
    /// rastro persistente.
    /// </summary>
    public async Task<ResultadoVelocidad> MedirAsync(int megas = 5, CancellationToken token = default)
    {
        // Same single-run rule for the speed test; a concurrent call gets Ocupado and never
        // touches UltimaPrueba.
        if (Interlocked.Exchange(ref _midiendoVelocidad, 1) == 1) return ResultadoVelocidad.Ocupado;

        try
        {
            var ajustes = SettingsStore.Load();
            CalidadEnlace enlace = await MedirUnoAsync(new Destino("Internet", ajustes.RedReferencia), 5, token);
            double bajada = await MedirBajadaAsync(ajustes.RedPuntoMedida, megas, token);
            // Upload uses half the download size, never below 1 MB; integer division makes megas =
            // 5 send 2 MB.
            double subida = await MedirSubidaAsync(ajustes.RedPuntoMedida, Math.Max(1, megas / 2), token);

            var prueba = new PruebaVelocidad(
                DateTimeOffset.Now, bajada, subida, enlace.LatenciaMs, enlace.JitterMs, enlace.PerdidaPct);

            UltimaPrueba = prueba;
            UltimaMedida = DateTime.UtcNow;
            return ResultadoVelocidad.DeOk(prueba);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            // Network errors, timeouts and cancellation all collapse into Fallido; the previous
            // UltimaPrueba is kept as it was.
            return ResultadoVelocidad.Fallido;
        }
        finally { Interlocked.Exchange(ref _midiendoVelocidad, 0); }
    }

    /// <inheritdoc cref="MedirAsync"/> Devuelve la misma medida, sin el código de por qué
    /// no se tiene cuando no la hay: para quien no tiene nada que decirle al usuario.
    public async Task<PruebaVelocidad?> MedirVelocidadAsync(int megas = 5, CancellationToken token = default)
        => (await MedirAsync(megas, token)).Prueba;

    /// <summary>
    /// Descarga cronometrada: desde que el cuerpo está disponible hasta el último byte leído. El ancho
    /// de banda es lo descargado entre ese tiempo; la respuesta no se conserva en ningún sitio.
    /// </summary>
    private async Task<double> MedirBajadaAsync(string punto, int megas, CancellationToken token)
    {
        long bytes = megas * 1024L * 1024L;
        using HttpResponseMessage respuesta =
            await _http.GetAsync(punto + "/__down?bytes=" + bytes, HttpCompletionOption.ResponseHeadersRead, token);
        respuesta.EnsureSuccessStatusCode();

        using Stream flujo = await respuesta.Content.ReadAsStreamAsync(token);

        // The clock starts only once the headers are in and the body stream is open, so connection
        // setup and time to first byte are left out of the download rate.
        var reloj = Stopwatch.StartNew();
        byte[] buffer = new byte[80 * 1024];
        long leidos = 0;
        int n;
        while ((n = await flujo.ReadAsync(buffer, token)) > 0) leidos += n;

        // Example: 5 MB (5,242,880 bytes) in 2 s gives 5,242,880 * 8 / 2 / 1,000,000 ≈ 20.97
        // Mbit/s, in decimal megabits.
        return AMegabits(leidos, reloj.Elapsed);
    }

    /// <summary>
    /// Subida de datos aleatorios generados en memoria: el tiempo es lo que tarda el cuerpo
    /// en salir, o el de toda la petición si ese no llegó a anotarse.
    /// </summary>
    private async Task<double> MedirSubidaAsync(string punto, int megas, CancellationToken token)
    {
        int mb = Math.Clamp(megas, 1, 256);

        // Clamping to 256 MB keeps mb * 1 MB inside a single array length; the bytes are random so
        // nothing on the path can compress them.
        byte[] datos = new byte[mb * 1024L * 1024L];
        Random.Shared.NextBytes(datos);

        Stopwatch total = Stopwatch.StartNew();
        using var contenido = new ContenidoCronometrado(datos);
        using HttpResponseMessage respuesta = await _http.PostAsync(punto + "/__up", contenido, token);
        respuesta.EnsureSuccessStatusCode();

        // Si el cuerpo no reportara su tiempo se toma el de toda la petición, respuesta incluida.
        TimeSpan enviado = contenido.Transferencia;
        return AMegabits(datos.Length, enviado > TimeSpan.Zero ? enviado : total.Elapsed);
    }

    /// <summary>
    /// Cuerpo que anota cuándo empieza y termina de salir. El momento de inicio queda dentro de
    /// <see cref="SerializeToStreamAsync"/>: medirlo fuera incluiría el establecimiento
    /// de la conexión y, todavía más, la respuesta completa del host de medida.
    /// </summary>
    private sealed class ContenidoCronometrado(byte[] datos) : HttpContent
    {
        private long _inicio, _fin;

        /// <summary>Lo que ha tardado en salir por el cable, o cero si no llegó a empezar.</summary>
        public TimeSpan Transferencia => _fin > _inicio
            ? Stopwatch.GetElapsedTime(_inicio, _fin)
            : TimeSpan.Zero;

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            _inicio = Stopwatch.GetTimestamp();
            await stream.WriteAsync(datos);
            // Lo escrito puede quedarse en un búfer hasta el Flush de abajo: sin él no
            // habría salido del equipo todavía al parar el reloj.
            await stream.FlushAsync();
            _fin = Stopwatch.GetTimestamp();
        }

        protected override bool TryComputeLength(out long length)
        {
            // Declaring the length lets the request send a Content-Length instead of a chunked
            // body.
            length = datos.Length;
            return true;
        }
    }

    /// <summary>
    /// A zero or negative elapsed time yields 0 rather than dividing by zero.
    /// </summary>
    private static double AMegabits(long bytes, TimeSpan tiempo)
        => tiempo.TotalSeconds > 0 ? (bytes * 8.0 / tiempo.TotalSeconds) / 1_000_000 : 0;

    public void Dispose() => _http.Dispose();
}
