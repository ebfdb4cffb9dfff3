// Stands in for a mail server: the SMTP that System.Net.Mail.SmtpClient speaks (EHLO, STARTTLS, AUTH LOGIN/PLAIN
// taking anything, MAIL, RCPT, DATA); each mail as DIR/NNNN.eml. The self-signed certificate is DIR/cert.pem
// (Mono trusts it after `cert-sync --user DIR/cert.pem`).
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Stubs;

static class Smtp
{
    public static async Task<int> Run(string[] args)
    {
        var dir = Directory.CreateDirectory(args[1]).FullName;
        // Mono's SmtpClient speaks TLS 1.0 only, which OpenSSL 3 refuses below security level 0:
        // this process's OpenSSL reads a config allowing it (set before its first use).
        var conf = Path.Combine(dir, "openssl.cnf");
        File.WriteAllText(conf, "openssl_conf = c\n[c]\nssl_conf = s\n[s]\nsystem_default = d\n[d]\nMinProtocol = TLSv1\nCipherString = DEFAULT@SECLEVEL=0\n");
        setenv("OPENSSL_CONF", conf, 1);
        var peticion = new CertificateRequest("CN=127.0.0.1", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var nombres = new SubjectAlternativeNameBuilder();
        nombres.AddIpAddress(IPAddress.Loopback);
        nombres.AddDnsName("localhost");
        nombres.AddDnsName("127.0.0.1"); // Mono matches an IP host against DNS names only
        peticion.CertificateExtensions.Add(nombres.Build());
        var cert = peticion.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        File.WriteAllText(Path.Combine(dir, "cert.pem"), cert.ExportCertificatePem());

        var l = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        l.Start();
        Console.WriteLine("listo");
        while (true)
        {
            var cliente = await l.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                try { await Atender(cliente, dir, cert); }
                catch (Exception e) { Console.Error.WriteLine("smtp: " + e.GetBaseException().Message); }
                finally { cliente.Dispose(); }
            });
        }
    }

    static async Task Atender(TcpClient cliente, string dir, X509Certificate2 cert)
    {
        Stream flujo = cliente.GetStream();
        var (r, w) = Texto(flujo);
        await w.WriteLineAsync("220 127.0.0.1 ESMTP");
        var tls = false;
        while (await r.ReadLineAsync() is { } linea)
        {
            var partes = linea.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (partes.FirstOrDefault()?.ToUpperInvariant())
            {
                case "EHLO":
                    await w.WriteLineAsync("250-127.0.0.1\r\n250-AUTH LOGIN PLAIN\r\n" + (tls ? "" : "250-STARTTLS\r\n") + "250 8BITMIME");
                    break;
                case "STARTTLS" when !tls:
                    await w.WriteLineAsync("220 2.0.0 TLS");
                    var ssl = new SslStream(flujo);
                    #pragma warning disable SYSLIB0039 // Mono's SmtpClient asks for TLS 1.0
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = cert, EnabledSslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13 });
#pragma warning restore SYSLIB0039
                    (r, w) = Texto(flujo = ssl);
                    tls = true;
                    break;
                case "AUTH":
                    // LOGIN asks user and password unless the user came on the line; PLAIN asks once if nothing came.
                    var login = partes.Length > 1 && partes[1].Equals("LOGIN", StringComparison.OrdinalIgnoreCase);
                    if (login && partes.Length < 3) { await w.WriteLineAsync("334 VXNlcm5hbWU6"); await r.ReadLineAsync(); }
                    if (login) { await w.WriteLineAsync("334 UGFzc3dvcmQ6"); await r.ReadLineAsync(); }
                    else if (partes.Length < 3) { await w.WriteLineAsync("334 "); await r.ReadLineAsync(); }
                    // Whatever credentials arrive are read and discarded, and 235 follows for all
                    // of them, while a real server checks them and answers 535 when they fail.
                    await w.WriteLineAsync("235 2.7.0 OK");
                    break;
                // DATA is taken even when no MAIL and RCPT came before it, whereas a real server
                // answers 503 for that order.
                case "DATA":
                    await w.WriteLineAsync("354 Fin con <CRLF>.<CRLF>");
                    var correo = new StringBuilder();
                    while (await r.ReadLineAsync() is { } l && l != ".")
                        correo.Append(l.StartsWith('.') ? l[1..] : l).Append("\r\n");
                    Escucha.Guardar(dir, "eml", Encoding.Latin1.GetBytes(correo.ToString()));
                    await w.WriteLineAsync("250 2.0.0 OK");
                    break;
                // Envelope addresses are neither checked nor kept: the saved file holds only the
                // DATA text, so a recipient appears only where its headers name one.
                case "HELO" or "MAIL" or "RCPT" or "RSET" or "NOOP":
                    await w.WriteLineAsync("250 OK");
                    break;
                case "QUIT":
                    await w.WriteLineAsync("221 Adios");
                    return;
                default:
                    await w.WriteLineAsync("502 5.5.2 ?");
                    break;
            }
        }
    }

    [DllImport("libc")] static extern int setenv(string nombre, string valor, int sobrescribir);

    // Latin-1 keeps every byte as it came.
    static (StreamReader, StreamWriter) Texto(Stream s)
        => (new StreamReader(s, Encoding.Latin1, false), new StreamWriter(s, Encoding.Latin1) { AutoFlush = true, NewLine = "\r\n" });
}
