/*
 * Talks to the router over its word-based API. It connects over TCP, optionally inside TLS, logs
 * in, then sends print commands and gathers the reply rows into a snapshot of identity, resources,
 * interfaces, devices and wifi clients. LeerAsync keeps one connection across reads and drops it
 * after any failure, so the next read reconnects. ProbarAsync does a one-off test on a separate
 * instance. Certificate checks run in Validar during the handshake, and a rejected fingerprint is
 * kept in the static _ofrecida so that a later test can accept it. Interface rates come from the
 * counters that _anterior keeps from the previous snapshot.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Vigia.Agent.Avisos;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Router;

/// <summary>Cómo acabó una prueba de conexión con el router.</summary>
public enum EstadoConexion { Correcto, SinRespuesta, CertificadoNoVerificado, Rechazado, Fallo }

/// <summary>El certificado TLS que presentó el router y no se pudo verificar, con su huella SHA-256.</summary>
public sealed record HuellaCertificado(string Motivo, string Sujeto, string Emisor, DateTime Caduca, string Huella);

/// <summary>Lo que contesta <see cref="SondaRouter.ProbarAsync"/>.</summary>
public sealed record PruebaRouter(EstadoConexion Estado, string Mensaje, HuellaCertificado? Certificado);

/// <summary>
/// Lee un MikroTik por su API, solo con comandos «print». Conserva la conexión entre lecturas y
/// los contadores de bytes de la anterior, de los que salen las tasas.
/// </summary>
public sealed class SondaRouter
{
    /// <summary>
    /// One limit covers a whole read or test, connecting included. When it expires, the registered
    /// Desconectar disposes the stream, which ends any read still waiting.
    /// </summary>
    private static readonly TimeSpan Plazo = TimeSpan.FromSeconds(15);
    /// <summary>
    /// This field is shared by all instances. ProbarAsync sets it from a rejected certificate, and
    /// Validar accepts a certificate on request only if its hash equals this value.
    /// </summary>
    private static string? _ofrecida; // la huella que enseñó la última prueba: la única que se puede aceptar

    private readonly Settings _ajustes;
    private TcpClient? _tcp;
    private Stream? _flujo;
    /// <summary>
    /// Validar sets this when it refuses a certificate, and ConectarAsync clears it on each new
    /// connection.
    /// </summary>
    private HuellaCertificado? _rechazado;
    /// <summary>
    /// Lowercase hex SHA-256 of the last certificate seen. When _aceptada is true, ProbarAsync
    /// copies it into the settings.
    /// </summary>
    private string _huella = "";
    private bool _aceptada;
    /// <summary>
    /// Stopwatch timestamp and rx/tx byte counters per interface name from the previous successful
    /// snapshot. It is null before the first one.
    /// </summary>
    private (long Marca, Dictionary<string, (long Rx, long Tx)> Bytes)? _anterior;

    public SondaRouter(Settings ajustes)
    {
        _ajustes = ajustes;
    }

    /// <summary>
    /// Only a successful read replaces this, so a failure leaves the previous snapshot here.
    /// </summary>
    public FotoRouter? Ultima { get; private set; }

    /// <summary>Una foto del router, o null y lo que falló.</summary>
    public async Task<(FotoRouter?, string?)> LeerAsync(CancellationToken token)
    {
        // The linked source cancels either when the caller cancels or when Plazo runs out. The
        // registration below disconnects at that moment.
        using var plazo = CancellationTokenSource.CreateLinkedTokenSource(token);
        plazo.CancelAfter(Plazo);
        using var corte = plazo.Token.Register(Desconectar);
        try
        {
            // An open connection is reused. A new one never accepts an offered certificate,
            // because only ProbarAsync may do that.
            if (_flujo is null) await ConectarAsync(false, plazo.Token);
            Ultima = await FotoAsync(plazo.Token);
            return (Ultima, null);
        }
        catch (Exception ex)
        {
            Desconectar();
            // Cancellation by the caller is rethrown. A timeout, or any other error, becomes a
            // message.
            if (token.IsCancellationRequested) throw new OperationCanceledException(token);
            return (null, Explicar(ex, plazo.IsCancellationRequested));
        }
    }

    /// <summary>
    /// Conecta, entra y lee la identidad. Con <paramref name="aceptarCertificado"/> acepta el
    /// certificado que enseñó la prueba anterior y guarda su huella en los ajustes.
    /// </summary>
    public static async Task<PruebaRouter> ProbarAsync(Settings ajustes, bool aceptarCertificado)
    {
        var sonda = new SondaRouter(ajustes);
        // A fresh instance, so nothing is shared with the connection that a reader keeps.
        using var plazo = new CancellationTokenSource(Plazo);
        using var corte = plazo.Token.Register(sonda.Desconectar);
        try
        {
            await sonda.ConectarAsync(aceptarCertificado, plazo.Token);
            var id = await sonda.PedirAsync("/system/identity/print", plazo.Token);
            // The fingerprint is saved only after both the login and the identity request have
            // succeeded.
            if (sonda._aceptada) ajustes.RouterHuella = sonda._huella;
            return new(EstadoConexion.Correcto, $"Conectado a «{Campos.Texto(id.FirstOrDefault() ?? new(), "name")}» como «{ajustes.RouterUsuario}»"
                + (sonda._aceptada ? "; su certificado queda aceptado." : "."), null);
        }
        catch (Exception ex)
        {
            // Remembers the refused certificate, so that the next call with aceptarCertificado can
            // accept exactly this one.
            if (sonda._rechazado is { } cert) _ofrecida = cert.Huella;
            // A certificate rejection takes precedence over the exception type. A login refusal
            // comes from ConectarAsync as UnauthorizedAccessException, and a network failure comes
            // as SocketException.
            var estado = sonda._rechazado is not null ? EstadoConexion.CertificadoNoVerificado
                : ex is UnauthorizedAccessException ? EstadoConexion.Rechazado
                : ex is SocketException ? EstadoConexion.SinRespuesta : EstadoConexion.Fallo;
            return new(estado, sonda.Explicar(ex, plazo.IsCancellationRequested), sonda._rechazado);
        }
        finally { sonda.Desconectar(); }
    }

    /// <summary>Cierra la conexión; la siguiente lectura abre otra.</summary>
    public void Desconectar()
    {
        // Both fields are set to null, so a second call does nothing. The registered timeouts may
        // call this while another call is in progress.
        _flujo?.Dispose();
        _flujo = null;
        _tcp?.Dispose();
        _tcp = null;
    }

    /// <summary>
    /// A timeout message wins over everything else, then a certificate rejection, then a connection
    /// error with host and port.
    /// </summary>
    private string Explicar(Exception ex, bool agotado) =>
        agotado ? $"El router no contestó en {Plazo.TotalSeconds:0} s."
        : _rechazado is { } c ? $"El certificado del router no se pudo verificar: {c.Motivo}."
        : ex is SocketException ? $"No se pudo conectar con {_ajustes.RouterHost}:{_ajustes.RouterPuerto}: {ex.Message}"
        : ex.Message;

    private async Task ConectarAsync(bool aceptar, CancellationToken token)
    {
        // An empty host fails before any socket is opened.
        if (_ajustes.RouterHost.Length == 0) throw new RouterExcepcion("Falta la dirección del router en Ajustes.");
        // Cleared so that a rejection from an earlier connection is not reported again.
        _rechazado = null;
        _tcp = new TcpClient();
        await _tcp.ConnectAsync(_ajustes.RouterHost, _ajustes.RouterPuerto);
        Stream flujo = _tcp.GetStream();
        if (_ajustes.RouterTls)
        {
            // The TLS decision is handed to Validar, which also receives whether this connection
            // may accept the offered certificate.
            var ssl = new SslStream(flujo, false, (_, cert, _, errores) => Validar(cert, errores, aceptar));
            flujo = ssl;
            await ssl.AuthenticateAsClientAsync(_ajustes.RouterHost);
        }
        // Must be set before the login, because HablarAsync reads the stream from this field.
        _flujo = flujo;
        // Entrada de RouterOS 6.43 en adelante: usuario y contraseña en la propia orden.
        var (_, error) = await HablarAsync(["/login", "=name=" + _ajustes.RouterUsuario,
            "=password=" + (Secreto.Revelar(_ajustes.RouterClaveProtegida) ?? "")], token);
        // ProbarAsync turns this exception type into Rechazado.
        if (error is not null) throw new UnauthorizedAccessException("El router rechazó el acceso: " + error);
    }

    // Sin huella guardada vale el certificado que Windows verifica; con ella, solo el de esa huella.
    private bool Validar(X509Certificate? cert, SslPolicyErrors errores, bool aceptar)
    {
        if (cert is null) return false;
        var c = new X509Certificate2(cert);
        // The hash is over the DER bytes, for example "3fa1…" with 64 lowercase hex characters. It
        // is compared with the stored one ignoring case.
        _huella = Convert.ToHexString(SHA256.HashData(c.RawData)).ToLowerInvariant();
        _aceptada = aceptar && _huella == _ofrecida;
        // An accepted offer passes. If a fingerprint is stored, only a match passes, and Windows
        // chain errors are ignored. Without one, the certificate passes only with no policy
        // errors, and chain errors are reported as self-signed while other errors are reported as
        // a name mismatch.
        string? motivo = _aceptada ? null
            : _ajustes.RouterHuella.Length > 0
                ? string.Equals(_huella, _ajustes.RouterHuella, StringComparison.OrdinalIgnoreCase) ? null : "no es el certificado que se aceptó antes"
            : errores == SslPolicyErrors.None ? null
            : errores.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors) ? "no lo firma ninguna autoridad de confianza (autofirmado)"
            : "no está emitido para esta dirección";
        // Keeps the details of the refused certificate so ProbarAsync can show them and offer the
        // fingerprint.
        if (motivo is not null) _rechazado = new(motivo, c.Subject, c.Issuer, c.NotAfter, _huella);
        return motivo is null;
    }

    /// <summary>Manda una orden y junta las filas «!re» hasta «!done»; un «!trap» vuelve como error.</summary>
    private async Task<(List<Dictionary<string, string>> Filas, string? Error)> HablarAsync(IReadOnlyList<string> palabras, CancellationToken token)
    {
        var flujo = _flujo ?? throw new RouterExcepcion("Sin conexión con el router.");
        await Protocolo.EscribirFraseAsync(flujo, palabras, token);
        var filas = new List<Dictionary<string, string>>();
        string? error = null;
        while (true)
        {
            var frase = await Protocolo.LeerFraseAsync(flujo, token);
            // Each word after the reply type looks like "=key=value". The key runs up to the
            // second '=', so "=name=ether1" gives name → ether1. Words without a second '=' are
            // dropped.
            var campos = new Dictionary<string, string>();
            foreach (var p in frase.Skip(1))
                if (p.Length > 1 && p[0] == '=' && p.IndexOf('=', 1) is var i and > 0) campos[p.Substring(1, i - 1)] = p.Substring(i + 1);
            switch (frase.FirstOrDefault())
            {
                case "!re": filas.Add(campos); break;
                // Only the first trap message is kept, and reading continues until !done so the
                // stream stays in step for the next command.
                case "!trap": error ??= Campos.Texto(campos, "message", "error sin mensaje"); break;
                case "!done": return (filas, error);
                // Any other reply type is ignored, and the loop reads the next sentence.
                case "!fatal": throw new RouterExcepcion("El router cortó la sesión: " + string.Join(" ", frase.Skip(1)));
            }
        }
    }

    private async Task<List<Dictionary<string, string>>> PedirAsync(string orden, CancellationToken token)
    {
        var (filas, error) = await HablarAsync([orden], token);
        // The flag lets a caller tell a command that is absent on this router from other errors.
        return error is null ? filas : throw new RouterExcepcion($"{orden}: {error}") { ComandoInexistente = error.StartsWith("no such command") };
    }

    private async Task<FotoRouter> FotoAsync(CancellationToken token)
    {
        var noSePudo = new List<string>();
        // Optional queries do not abort the snapshot. Their error goes into noSePudo, and the rows
        // received are still used.
        async Task<List<Dictionary<string, string>>> Opcional(string orden, string que)
        {
            var (filas, error) = await HablarAsync([orden], token);
            if (error is not null) noSePudo.Add($"{que} ({error})");
            return filas;
        }

        // Identity and resources go through PedirAsync, so a trap there fails the whole read.
        var identidad = (await PedirAsync("/system/identity/print", token)).FirstOrDefault() ?? new();
        var r = (await PedirAsync("/system/resource/print", token)).FirstOrDefault() ?? new();
        // The CPU load is null when the field is missing. The other numbers become 0 when they are
        // absent.
        var estado = new EstadoRouter(Campos.Texto(identidad, "name"), Campos.Texto(r, "board-name"), Campos.Texto(r, "version"),
            Campos.Texto(r, "architecture-name"), TiempoRouter.Legible(Campos.Texto(r, "uptime")),
            r.ContainsKey("cpu-load") ? Campos.Entero(r, "cpu-load") : null,
            Campos.Entero(r, "free-memory"), Campos.Entero(r, "total-memory"),
            Campos.Entero(r, "free-hdd-space"), Campos.Entero(r, "total-hdd-space"), (int)Campos.Entero(r, "cpu-count"));

        // Las tasas: diferencia de contadores entre esta lectura y la anterior, por segundo.
        var filasInterfaz = await PedirAsync("/interface/print", token);
        // The timestamp is taken right after the interface counters arrive, so the time between
        // two reads matches the counters.
        long marca = Stopwatch.GetTimestamp();
        var bytes = filasInterfaz.ToDictionary(i => Campos.Texto(i, "name"), i => (Rx: Campos.Entero(i, "rx-byte"), Tx: Campos.Entero(i, "tx-byte")));
        // Captured before _anterior is overwritten, so Tasa compares against the previous read.
        var anterior = _anterior;
        double? Tasa(string nombre, bool rx)
        {
            if (anterior is not { } a || !a.Bytes.TryGetValue(nombre, out var antes)) return null;
            // For example, rx going from 1,000,000 to 3,000,000 over 2 s gives 1,000,000 B/s. An
            // interface missing from the previous read gets no rate.
            long dif = rx ? bytes[nombre].Rx - antes.Rx : bytes[nombre].Tx - antes.Tx;
            double segundos = (marca - a.Marca) / (double)Stopwatch.Frequency;
            return dif >= 0 && segundos > 0 ? dif / segundos : null; // un contador que baja: el router se reinició
        }
        _anterior = (marca, bytes);

        var direcciones = await Opcional("/ip/address/print", "las direcciones IP");
        // La salida a internet es la interfaz de la ruta por defecto activa (v7: «gw%interfaz»; v6: «gw reachable via interfaz»).
        var salidas = (await Opcional("/ip/route/print", "las rutas"))
            .Where(ruta => Campos.Texto(ruta, "dst-address") == "0.0.0.0/0" && Campos.Bandera(ruta, "active"))
            .SelectMany(ruta => (Campos.Texto(ruta, "immediate-gw") + " " + Campos.Texto(ruta, "gateway-status")).Split('%', ' '))
            .ToHashSet();
        var interfaces = filasInterfaz.Select(i =>
        {
            string nombre = Campos.Texto(i, "name");
            return new InterfazRouter(nombre, Campos.Texto(i, "type"), Campos.Bandera(i, "running"), Campos.Bandera(i, "disabled"),
                string.Join(", ", direcciones.Where(d => Campos.Texto(d, "interface") == nombre).Select(d => Campos.Texto(d, "address"))),
                bytes[nombre].Rx, bytes[nombre].Tx, Tasa(nombre, true), Tasa(nombre, false), salidas.Contains(nombre), Campos.Texto(i, "comment"));
        }).ToList();

        // Los equipos: las concesiones del DHCP cruzadas por MAC con la tabla ARP, y lo que solo está en el ARP.
        var arp = new Dictionary<string, Dictionary<string, string>>();
        // ARP entries are keyed by normalized MAC, and entries without a MAC are skipped. A later
        // entry with the same MAC replaces an earlier one.
        foreach (var a in await Opcional("/ip/arp/print", "la tabla ARP"))
            if (Campos.Texto(a, "mac-address").Length > 0) arp[Fabricantes.Normalizar(Campos.Texto(a, "mac-address"))] = a;
        // An entry with no "complete" field counts as complete. A status of failed or incomplete
        // makes it not alive.
        static bool Vivo(Dictionary<string, string> a) =>
            Campos.Bandera(a, "complete", true) && Campos.Texto(a, "status") is not ("failed" or "incomplete");
        var dispositivos = new List<DispositivoRed>();
        foreach (var l in await Opcional("/ip/dhcp-server/lease/print", "las concesiones del DHCP"))
        {
            string mac = Fabricantes.Normalizar(Campos.Texto(l, "mac-address")), vence = Campos.Texto(l, "expires-after");
            arp.TryGetValue(mac, out var a);
            // Matched entries are removed, so that what remains afterwards is the devices seen
            // only in ARP.
            arp.Remove(mac);
            // The IP prefers active-address over address. The name falls back from host-name to
            // comment to «sin nombre».
            dispositivos.Add(new(Campos.Texto(l, "active-address", Campos.Texto(l, "address")), mac,
                Campos.Texto(l, "host-name", Campos.Texto(l, "comment", "sin nombre")), Fabricantes.Deducir(mac),
                a is null ? "" : Campos.Texto(a, "interface"), a is not null && Vivo(a), a is null ? "DHCP" : "DHCP y ARP",
                (Campos.Bandera(l, "dynamic") ? "concesión dinámica" : "concesión fija") + (vence.Length > 0 ? ", vence en " + TiempoRouter.Legible(vence) : "")));
        }
        // The leftover ARP entries become devices with a fixed IP.
        foreach (var par in arp)
            dispositivos.Add(new(Campos.Texto(par.Value, "address"), par.Key, Campos.Texto(par.Value, "comment", "sin nombre"), Fabricantes.Deducir(par.Key),
                Campos.Texto(par.Value, "interface"), Vivo(par.Value), "ARP", "sin concesión del DHCP: IP fija"));
        dispositivos = dispositivos.OrderBy(d => Version.TryParse(d.Ip, out var v) ? v : null).ToList();

        // Wifi: el paquete «wireless» (v6 y v7) o el «wifi» de v7; sin ninguno de los dos, no hay radio.
        var (filasWifi, errorWifi) = await HablarAsync(["/interface/wireless/registration-table/print"], token);
        // If the first wireless command does not exist, the second package is tried. If both are
        // missing, there is no radio.
        if (errorWifi?.StartsWith("no such command") == true)
            (filasWifi, errorWifi) = await HablarAsync(["/interface/wifi/registration-table/print"], token);
        // The radio counts as absent only when the last attempt answered "no such command".
        bool hayRadio = errorWifi?.StartsWith("no such command") != true;
        if (hayRadio && errorWifi is not null) noSePudo.Add($"los clientes wifi ({errorWifi})");
        // A tx-rate like "54Mbps-20MHz" is shown as "54 Mb/s". Clients are sorted by signal, and a
        // missing signal counts as 0, so those come after all negative dBm values.
        var wifi = filasWifi.Select(w =>
        {
            string mac = Fabricantes.Normalizar(Campos.Texto(w, "mac-address"));
            // The name comes from the device with the same MAC, else from the comment, else it is
            // the MAC itself.
            return new ClienteWifi(mac, dispositivos.FirstOrDefault(d => d.Mac == mac)?.Nombre ?? Campos.Texto(w, "comment", mac),
                Campos.Texto(w, "interface"), Campos.PrimerEntero(Campos.Texto(w, "signal-strength", Campos.Texto(w, "signal"))),
                Campos.Texto(w, "tx-rate").Split('-')[0].Replace("Mbps", " Mb/s"), TiempoRouter.Legible(Campos.Texto(w, "uptime")));
        }).OrderBy(c => c.SenalDbm ?? 0).ToList(); // de peor a mejor señal

        // The warning appears only for TLS with a stored fingerprint, and it shows the first 16
        // hex characters.
        string? avisoTls = _ajustes.RouterTls && _ajustes.RouterHuella.Length > 0
            ? $"El certificado del router no lo verifica Windows: se confía en él por su huella SHA-256 ({_ajustes.RouterHuella[..16]}…), aceptada en Ajustes."
            : null;
        // Whether a previous read existed tells the snapshot if its rates could be computed.
        return new FotoRouter(DateTimeOffset.Now, estado, interfaces, dispositivos, wifi, hayRadio, anterior is not null, avisoTls, noSePudo);
    }
}
