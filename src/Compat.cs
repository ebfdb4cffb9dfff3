using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Vigia.Agent;

// Lo que .NET Framework 4.8 no trae y el código, escrito para .NET 8, usa; Polyfill pone el resto.

/// <summary>Un día del calendario, sin hora.</summary>
public readonly record struct DateOnly(int DayNumber)
{
    public static DateOnly FromDateTime(DateTime d) => new((int)(d.Date.Ticks / TimeSpan.TicksPerDay));
}

public static class Compat
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(ArgumentOutOfRangeException)
    {
        public static void ThrowIfNegative(int valor, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(valor))] string? nombre = null)
        {
            if (valor < 0) throw new ArgumentOutOfRangeException(nombre, valor, "Value must be non-negative.");
        }
    }

    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    /// <summary>4.8 no lee el destino de un enlace: basta con saber si lo es (null si no).</summary>
    extension(FileSystemInfo info)
    {
        public string? LinkTarget => (info.Attributes & FileAttributes.ReparsePoint) != 0 ? info.FullName : null;
    }

    extension(Environment)
    {
        // TickCount (32 bits) da la vuelta a los 24,9 días; el reloj de alta resolución cuenta desde el arranque.
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * 1000);
    }

    /// <summary>Split con TrimEntries, que 4.8 rechaza.</summary>
    public static string[] Split(this string texto, char separador, StringSplitOptions opciones)
    {
        var partes = texto.Split(separador).AsEnumerable();
        if (((int)opciones & 2) != 0) partes = partes.Select(p => p.Trim());
        if ((opciones & StringSplitOptions.RemoveEmptyEntries) != 0) partes = partes.Where(p => p.Length > 0);
        return partes.ToArray();
    }

    public static string Replace(this string texto, string viejo, string nuevo, StringComparison comparacion)
    {
        var sb = new StringBuilder();
        int desde = 0, i;
        while ((i = texto.IndexOf(viejo, desde, comparacion)) >= 0)
        {
            sb.Append(texto, desde, i - desde).Append(nuevo);
            desde = i + viejo.Length;
        }
        return sb.Append(texto, desde, texto.Length - desde).ToString();
    }

    /// <summary>Como en .NET 8, cualquier fallo (también un nombre que no resuelve) llega como PingException.</summary>
    public static async Task<PingReply> SendPingAsync(this Ping ping, string host, TimeSpan plazo, byte[]? buffer = null,
        PingOptions? opciones = null, CancellationToken cancellationToken = default)
    {
        using var registro = cancellationToken.Register(ping.SendAsyncCancel);
        try { return await ping.SendPingAsync(host, (int)plazo.TotalMilliseconds, buffer ?? new byte[32], opciones ?? new PingOptions()); }
        catch (Exception ex) when (ex is not PingException and not OperationCanceledException) { throw new PingException(ex.Message, ex); }
    }

    /// <summary>SendMailAsync con token: al cancelarse se aborta el envío en curso.</summary>
    public static async Task SendMailAsync(this SmtpClient cliente, MailMessage correo, CancellationToken token)
    {
        using (token.Register(cliente.SendAsyncCancel))
        {
            try { await cliente.SendMailAsync(correo); }
            catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
        }
    }

    public static Task ConnectAsync(this NamedPipeClientStream tuberia, TimeSpan plazo, CancellationToken token) =>
        tuberia.ConnectAsync((int)plazo.TotalMilliseconds, token);

    // SubjectPublicKeyInfo DER de una clave EC con curva con nombre (P-256, P-384, P-521).
    private static readonly (string Oid, byte[] Der)[] Curvas =
    [
        ("1.2.840.10045.3.1.7", [0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07]),
        ("1.3.132.0.34", [0x2B, 0x81, 0x04, 0x00, 0x22]),
        ("1.3.132.0.35", [0x2B, 0x81, 0x04, 0x00, 0x23]),
    ];
    private static readonly byte[] OidEc = [0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01];

    public static void ImportSubjectPublicKeyInfo(this ECDsa ecdsa, byte[] der, out int leidos)
    {
        int i = 0;
        var spki = Der(der, ref i, 0x30);
        leidos = i;
        int j = 0;
        var algoritmo = Der(spki, ref j, 0x30);
        var bits = Der(spki, ref j, 0x03);
        int k = 0;
        if (!Der(algoritmo, ref k, 0x06).SequenceEqual(OidEc)) throw new CryptographicException("No es una clave EC.");
        var curva = Der(algoritmo, ref k, 0x06);
        var oid = Curvas.FirstOrDefault(c => c.Der.SequenceEqual(curva)).Oid
                  ?? throw new CryptographicException("Curva no admitida.");
        // Bit string: 0 bits sobrantes, 0x04 (sin comprimir), X, Y.
        if (bits.Length < 4 || bits[0] != 0 || bits[1] != 4) throw new CryptographicException("Punto no admitido.");
        int n = (bits.Length - 2) / 2;
        ecdsa.ImportParameters(new ECParameters
        {
            Curve = ECCurve.CreateFromValue(oid),
            Q = new ECPoint { X = bits.Skip(2).Take(n).ToArray(), Y = bits.Skip(2 + n).ToArray() },
        });
    }

    public static byte[] ExportSubjectPublicKeyInfo(this ECDsa ecdsa)
    {
        var p = ecdsa.ExportParameters(false);
        var curva = Curvas.First(c => c.Oid == p.Curve.Oid.Value).Der;
        var algoritmo = Tlv(0x30, [.. Tlv(0x06, OidEc), .. Tlv(0x06, curva)]);
        return Tlv(0x30, [.. algoritmo, .. Tlv(0x03, [0, 4, .. p.Q.X!, .. p.Q.Y!])]);
    }

    private static byte[] Der(byte[] datos, ref int i, byte etiqueta)
    {
        if (datos[i++] != etiqueta) throw new CryptographicException("DER inesperado.");
        int largo = datos[i++];
        if (largo > 0x80)
        {
            int n = largo & 0x7F;
            largo = 0;
            while (n-- > 0) largo = largo << 8 | datos[i++];
        }
        var valor = datos.Skip(i).Take(largo).ToArray();
        i += largo;
        return valor;
    }

    private static byte[] Tlv(byte etiqueta, byte[] valor) =>
        valor.Length < 0x80 ? [etiqueta, (byte)valor.Length, .. valor]
                            : [etiqueta, 0x81, (byte)valor.Length, .. valor];
}

/// <summary>
/// El manejador de .NET 8 que deja poner el transporte: aquí, HTTP/1.1 sobre el flujo que
/// devuelve <see cref="ConnectCallback"/>, una conexión por petición.
/// </summary>
public sealed class SocketsHttpHandler : HttpMessageHandler
{
    public Func<HttpRequestMessage, CancellationToken, Task<Stream>>? ConnectCallback { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage peticion, CancellationToken token)
    {
        Stream flujo;
        // Como en .NET 8, un fallo al conectar llega como HttpRequestException.
        try { flujo = await ConnectCallback!(peticion, token).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { throw new HttpRequestException(ex.Message, ex); }
        try
        {
            var cuerpo = peticion.Content is null ? [] : await peticion.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var cabecera = new StringBuilder()
                .Append($"{peticion.Method} {peticion.RequestUri!.PathAndQuery} HTTP/1.1\r\n")
                .Append($"Host: {peticion.RequestUri.Host}\r\nConnection: close\r\n");
            foreach (var h in peticion.Headers.Concat(peticion.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()))
                if (!h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    cabecera.Append($"{h.Key}: {string.Join(", ", h.Value)}\r\n");
            if (peticion.Content is not null || peticion.Method != HttpMethod.Get)
                cabecera.Append($"Content-Length: {cuerpo.Length}\r\n");
            var salida = Encoding.ASCII.GetBytes(cabecera.Append("\r\n").ToString());
            await flujo.WriteAsync(salida, 0, salida.Length, token).ConfigureAwait(false);
            await flujo.WriteAsync(cuerpo, 0, cuerpo.Length, token).ConfigureAwait(false);
            await flujo.FlushAsync(token).ConfigureAwait(false);

            var estado = Linea(flujo).Split([' '], 3);
            var respuesta = new HttpResponseMessage((System.Net.HttpStatusCode)int.Parse(estado[1]))
            {
                ReasonPhrase = estado.Length > 2 ? estado[2] : "",
                RequestMessage = peticion,
            };
            var cabeceras = new List<(string, string)>();
            for (string l; (l = Linea(flujo)).Length > 0;)
            {
                int dos = l.IndexOf(':');
                if (dos > 0) cabeceras.Add((l[..dos].Trim(), l[(dos + 1)..].Trim()));
            }
            long? largo = cabeceras.Where(c => c.Item1.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                                   .Select(c => (long?)long.Parse(c.Item2)).FirstOrDefault();
            bool troceado = cabeceras.Any(c => c.Item1.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                                               && c.Item2.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0);
            respuesta.Content = new StreamContent(new CuerpoHttp(flujo, troceado ? null : largo, troceado));
            foreach (var (nombre, valor) in cabeceras)
                if (!respuesta.Headers.TryAddWithoutValidation(nombre, valor))
                    respuesta.Content.Headers.TryAddWithoutValidation(nombre, valor);
            return respuesta;
        }
        catch
        {
            flujo.Dispose();
            throw;
        }
    }

    /// <summary>Una línea de la cabecera, leída byte a byte para no comerse el cuerpo.</summary>
    internal static string Linea(Stream flujo)
    {
        var bytes = new List<byte>();
        for (int b; (b = flujo.ReadByte()) >= 0 && b != '\n';)
            if (b != '\r') bytes.Add((byte)b);
        return Encoding.ASCII.GetString(bytes.ToArray());
    }

    /// <summary>El cuerpo de la respuesta: por Content-Length, troceado, o hasta que se cierra la conexión.</summary>
    private sealed class CuerpoHttp(Stream flujo, long? largo, bool troceado) : Stream
    {
        private long _quedan = troceado ? 0 : largo ?? long.MaxValue;
        private bool _fin = largo == 0;

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_fin) return 0;
            if (troceado && _quedan == 0)
            {
                var tam = Linea(flujo);
                if (tam.Length == 0) tam = Linea(flujo);
                _quedan = Convert.ToInt64(tam.Split(';')[0].Trim(), 16);
                if (_quedan == 0) { _fin = true; return 0; }
            }
            int n = flujo.Read(buffer, offset, (int)Math.Min(count, _quedan));
            if (n == 0) _fin = true;
            _quedan -= n;
            if (!troceado && _quedan == 0) _fin = true;
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) flujo.Dispose();
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
