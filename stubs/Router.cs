// Stands in for a MikroTik router's RouterOS API (length-prefixed words over TCP, or TLS with --tls and a fresh self-signed certificate), the calls SondaRouter makes.
// router PORT STATE.json [--tls] — STATE.json: {"user":"admin","password":"…","/system/identity":[{"name":"casa"}],"/interface":[{"name":"ether1","rx-byte":0,"+rx-byte":125000}],…}:
//   "/path/print" answers one !re per row of "/path" (other paths: !trap "no such command prefix"); a field "+X": N makes X grow by N per second.
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Stubs;

static class Router
{
    public static async Task<int> Run(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("uso: router PUERTO ESTADO.json [--tls]"); return 2; }
        var estado = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(args[1]))!;
        X509Certificate2? cert = null;
        if (args.Contains("--tls"))
        {
            using var clave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            cert = new CertificateRequest("CN=router", clave, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        }
        var reloj = Stopwatch.StartNew();
        var l = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        l.Start();
        Console.WriteLine("listo");
        while (true) _ = Sesion(await l.AcceptTcpClientAsync(), estado, cert, reloj);
    }

    static async Task Sesion(TcpClient c, Dictionary<string, JsonElement> estado, X509Certificate2? cert, Stopwatch reloj)
    {
        using var _ = c;
        try
        {
            Stream s = c.GetStream();
            if (cert is not null) { var ssl = new SslStream(s); await ssl.AuthenticateAsServerAsync(cert); s = ssl; }
            bool dentro = false;
            while (true)
            {
                var frase = new List<string>();
                while (await Palabra(s) is { } p) frase.Add(p);
                if (frase.Count == 0) continue;
                var atr = frase.Skip(1).Where(p => p.StartsWith('=')).Select(p => p[1..].Split('=', 2)).ToDictionary(p => p[0], p => p.ElementAtOrDefault(1) ?? "");
                if (frase[0] == "/login")
                {
                    dentro = atr.GetValueOrDefault("name") == Texto(estado["user"]) && atr.GetValueOrDefault("password") == Texto(estado["password"]);
                    if (!dentro) await Frase(s, "!trap", "=message=invalid user name or password (6)");
                    await Frase(s, "!done");
                    if (!dentro) return;
                }
                else if (!dentro) { await Frase(s, "!fatal", "not logged in"); return; }
                else if (frase[0].EndsWith("/print") && estado.TryGetValue(frase[0][..^6], out var tabla))
                {
                    // Query words starting with "?" and a =.proplist= attribute are ignored, so
                    // every row and every field of the table is sent, while RouterOS filters rows
                    // by the queries and trims fields to the property list.
                    double segundos = reloj.Elapsed.TotalSeconds;
                    int id = 0;
                    foreach (var fila in tabla.EnumerateArray().Select(f => f.EnumerateObject().ToDictionary(p => p.Name, p => p.Value)))
                        await Frase(s, ["!re", $"=.id=*{++id:X}", .. fila.Where(p => !p.Key.StartsWith('+')).Select(p => $"={p.Key}=" + (fila.TryGetValue("+" + p.Key, out var ritmo)
                            ? (p.Value.GetInt64() + (long)(ritmo.GetDouble() * segundos)).ToString() : Texto(p.Value)))]);
                    await Frase(s, "!done");
                }
                else { await Frase(s, "!trap", "=message=no such command prefix"); await Frase(s, "!done"); }
            }
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or AuthenticationException) { }
    }

    static string Texto(JsonElement v) => v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText();

    // Una palabra: longitud en 1 a 5 bytes (el prefijo de bits dice cuántos) y el texto; longitud 0 cierra la frase (null).
    static async Task<string?> Palabra(Stream s)
    {
        var b = new byte[4];
        await s.ReadExactlyAsync(b.AsMemory(0, 1));
        int primero = b[0], extra = primero < 0x80 ? 0 : primero < 0xC0 ? 1 : primero < 0xE0 ? 2 : primero < 0xF0 ? 3 : 4;
        long n = extra == 4 ? 0 : primero & (0x7F >> extra);
        await s.ReadExactlyAsync(b.AsMemory(0, extra));
        for (int i = 0; i < extra; i++) n = n << 8 | b[i];
        if (n == 0) return null;
        var texto = new byte[n];
        await s.ReadExactlyAsync(texto);
        return Encoding.UTF8.GetString(texto);
    }

    static async Task Frase(Stream s, params string[] palabras)
    {
        var m = new MemoryStream();
        foreach (var p in palabras)
        {
            var t = Encoding.UTF8.GetBytes(p);
            int n = t.Length;
            m.Write(n < 0x80 ? [(byte)n] : n < 0x4000 ? [(byte)(n >> 8 | 0x80), (byte)n]
                : n < 0x200000 ? [(byte)(n >> 16 | 0xC0), (byte)(n >> 8), (byte)n] : [(byte)(n >> 24 | 0xE0), (byte)(n >> 16), (byte)(n >> 8), (byte)n]);
            m.Write(t);
        }
        m.WriteByte(0);
        await s.WriteAsync(m.ToArray());
    }
}
