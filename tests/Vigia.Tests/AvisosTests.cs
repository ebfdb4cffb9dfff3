/*
 * Exercises alert notifications end to end against two local sinks: an SMTP stub shared by the
 * whole class and a webhook stub started for each test. SumideroSmtp starts the SMTP stub and
 * registers its certificate in the user store with cert-sync. Sumideros builds Settings that send
 * both channels to those sinks and counts the mails already in the shared directory, so each test
 * sees only its own. Llegados polls a directory until enough files exist, then returns their
 * contents ordered by file name.
 */
using System.Text.Json.Nodes;
using Vigia.Agent.Avisos;
using Vigia.Agent.Sampling;
using Vigia.Agent.Storage;
using Xunit;

namespace Vigia.Tests;

/// <summary>
/// Un solo sumidero SMTP para todas las pruebas de avisos, con su certificado en el almacén del usuario: el
/// SmtpClient de Mono no lo acepta de otro modo, y se queda con el primero que ve para 127.0.0.1.
/// </summary>
public sealed class SumideroSmtp : IDisposable
{
    public readonly string Dir = Entorno.Temporal();
    public readonly int Puerto = Entorno.PuertoLibre();
    private readonly System.Diagnostics.Process _stub;

    public SumideroSmtp()
    {
        _stub = Entorno.Stub("smtp", Puerto.ToString(), Dir);
        var home = Environment.GetEnvironmentVariable("HOME")!;
        // The registration must exit with code 0 within a minute; otherwise the fixture
        // constructor fails, and with it every test in the class.
        Assert.Equal(0, Entorno.Correr(home, TimeSpan.FromMinutes(1), "cert-sync", "--user", Path.Combine(Dir, "cert.pem")).Codigo);
    }

    public void Dispose() => _stub.Kill();
}

/// <summary>
/// The fixture comes in through the primary constructor, so both tests share one SMTP process and
/// one mail directory.
/// </summary>
public class AvisosTests(SumideroSmtp smtp) : IClassFixture<SumideroSmtp>
{
    /// <summary>El webhook en marcha, el SMTP de la clase y unos ajustes con las dos vías hacia ellos.</summary>
    private sealed class Sumideros : IDisposable
    {
        public readonly Settings Ajustes = new();
        /// <summary>
        /// _webhook is a new directory for each instance, while _correo is the SMTP directory that
        /// all tests share.
        /// </summary>
        private readonly string _webhook = Entorno.Temporal(), _correo;
        private readonly System.Diagnostics.Process _stub;
        /// <summary>
        /// Count of .eml files present when this instance was built. Correos adds it to the wanted
        /// count and skips that many, so with 2 earlier mails Correos(1) waits for 3 files and
        /// returns the third.
        /// </summary>
        private readonly int _previos;

        public Sumideros(SumideroSmtp smtp)
        {
            (_correo, _previos) = (smtp.Dir, Directory.GetFiles(smtp.Dir, "*.eml").Length);
            int puerto = Entorno.PuertoLibre();
            _stub = Entorno.Stub("webhook", puerto.ToString(), _webhook);
            var a = Ajustes;
            // One chained assignment turns on alerts, resolution notices and both delivery
            // channels.
            a.AvisosActivos = a.AvisoAlCesar = a.AvisoWebhookActivo = a.AvisoCorreoActivo = true;
            a.AvisoGravedad = "Media";
            a.AvisoWebhookUrl = $"http://127.0.0.1:{puerto}/avisos";
            a.AvisoWebhookFormato = "generico";
            a.AvisoSmtpServidor = "127.0.0.1";
            a.AvisoSmtpPuerto = smtp.Puerto;
            a.AvisoSmtpUsuario = "tecnico@example.com";
            a.AvisoSmtpClaveProtegida = Secreto.Proteger("clave")!;
            a.AvisoSmtpPara = "guardia@example.com";
        }

        /// <summary>Los cuerpos POST llegados, en orden, una vez hay <paramref name="n"/> (o pasado un minuto).</summary>
        public JsonNode[] Avisos(int n) => Llegados(_webhook, "*.json", n).Select(t => JsonNode.Parse(t)!).ToArray();

        /// <summary>Los correos llegados en esta prueba, igual.</summary>
        public string[] Correos(int n) => Llegados(_correo, "*.eml", _previos + n).Skip(_previos).ToArray();

        private static string[] Llegados(string dir, string patron, int n)
        {
            // Waits at most 600 × 100 ms, about a minute, then returns whatever is there. With n =
            // 0 it returns at once, which the tests use to read the current contents.
            for (int i = 0; i < 600 && Directory.GetFiles(dir, patron).Length < n; i++) Thread.Sleep(100);
            // Files are ordered by name, and the stubs' numbered names turn that order into
            // arrival order.
            return Directory.GetFiles(dir, patron).OrderBy(f => f).Select(File.ReadAllText).ToArray();
        }

        public void Dispose() => _stub.Kill();
    }

    /// <summary>
    /// Takes everything after the first CRLF CRLF as the body and decodes it from base64 as UTF-8.
    /// </summary>
    private static string Cuerpo(string eml) =>
        System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(eml[(eml.IndexOf("\r\n\r\n") + 4)..]));

    /// <summary>
    /// Ids are sorted so that the alert notice and the resolution notice can be compared as equal
    /// sequences.
    /// </summary>
    private static IEnumerable<string> Ids(JsonNode aviso) => aviso["alertas"]!.AsArray().Select(a => (string)a!["id"]!).OrderBy(i => i);

    [Fact]
    public void TrasLaGraciaSaleUnAvisoAgrupadoPorCadaViaYOtroAlResolverse()
    {
        using var s = new Sumideros(smtp);
        // Thresholds of 1 make the RAM and disk alerts fire at once; raising them to 101 further
        // down makes both resolve.
        s.Ajustes.UmbralRam = s.Ajustes.UmbralDisco = 1;
        // Started before the Collector, so the sleep below counts from about the moment the
        // Collector is created.
        var reloj = System.Diagnostics.Stopwatch.StartNew();
        using var history = new HistoryStore(Path.Combine(Entorno.Temporal(), "historial.db"));
        using var collector = new Collector(s.Ajustes, history);
        MotorTests.Foto(collector, f => f.Alertas.Any(a => a.Id == "ram") && f.Alertas.Any(a => a.Id.StartsWith("disco:")));
        // La gracia son 2 minutos desde que nace el Collector: a los 100 s aún no ha salido nada.
        Thread.Sleep(TimeSpan.FromSeconds(100) - reloj.Elapsed);
        // With n = 0 this reads without waiting, so it checks that nothing has arrived before the
        // grace period ends.
        Assert.Empty(s.Avisos(0));

        // Waits up to a minute past the 100 s mark for the single grouped alert notice.
        var nace = s.Avisos(1).Single();
        var ids = Ids(nace).ToList();
        Assert.Equal("alerta", (string)nace["evento"]!);
        Assert.Contains("ram", ids);
        Assert.Contains(ids, i => i.StartsWith("disco:"));
        Assert.EndsWith($"{ids.Count} alertas nuevas", (string)nace["titulo"]!);
        Assert.StartsWith("Alertas nuevas en ", Cuerpo(s.Correos(1).Single()));

        s.Ajustes.UmbralRam = s.Ajustes.UmbralDisco = 101;
        // Index 1 is the second file by name, the resolution notice that follows the first alert.
        var resuelta = s.Avisos(2)[1];
        Assert.Equal("resuelta", (string)resuelta["evento"]!);
        Assert.Equal(ids, Ids(resuelta));
        Assert.StartsWith("Alertas resueltas en ", Cuerpo(s.Correos(2)[1]));
        // After five more seconds the counts must still be 2 and 2, which shows no repeated notice
        // went out on either channel.
        Thread.Sleep(5000);
        Assert.Equal((2, 2), (s.Avisos(0).Length, s.Correos(0).Length));
    }

    [Fact]
    public void ProbarLlegaALasDosViasYUnPuertoMaloDejaSuError()
    {
        using var s = new Sumideros(smtp);
        using var history = new HistoryStore(Path.Combine(Entorno.Temporal(), "historial.db"));
        using var collector = new Collector(s.Ajustes, history);

        // .Result blocks on the task because this test method is synchronous.
        var r = collector.Notificador.ProbarAsync().Result;

        // Results come in webhook-then-mail order, and the [1] index below relies on that order.
        Assert.Equal(["Webhook", "Correo"], r.Select(x => x.Via));
        Assert.All(r, x => Assert.True(x.Ok, x.ToString()));
        Assert.EndsWith("aviso de prueba", (string)s.Avisos(1).Single()["titulo"]!);
        var correo = s.Correos(1).Single();
        Assert.Contains("To: guardia@example.com", correo);
        Assert.StartsWith("Aviso de prueba de Vigía.", Cuerpo(correo));

        // Sin remitente ni usuario, el remitente es el primero de los destinatarios.
        (s.Ajustes.AvisoSmtpUsuario, s.Ajustes.AvisoSmtpPara) = ("", "guardia@example.com; jefe@example.com");
        // The message argument makes a failed assertion show the notifier's last result text.
        Assert.True(collector.Notificador.ProbarAsync().Result[1].Ok, collector.Notificador.UltimoResultado);
        Assert.Contains("From: guardia@example.com", s.Correos(2)[1]);

        // A free port has no listener, so the mail fails while the webhook still succeeds.
        s.Ajustes.AvisoSmtpPuerto = Entorno.PuertoLibre();
        collector.Notificador.ProbarAsync().Wait();
        Assert.Matches("^Webhook: HTTP 200 .* · Correo: GeneralFailure: .+", collector.Notificador.UltimoResultado);
        // Still two mails, because the failed send left nothing in the sink.
        Assert.Equal(2, s.Correos(0).Length);
    }
}
