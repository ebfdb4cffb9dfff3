/*
 * Builds the whole agent in-process as a shared xUnit class fixture: settings, history store,
 * collector, security auditor, update service and web host. The tests then drive it over HTTP the
 * way the browser page does. The fixture puts the stub netsh first on PATH, starts the web host
 * before the collector, and makes one first visit to the panel URL, so the client's cookie carries
 * the credential for later API calls. The tests poll the sample endpoint, kill processes through
 * the API, block and unblock ports, download the incident report and change the theme.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Vigia.Agent.Actualizacion;
using Vigia.Agent.Sampling;
using Vigia.Agent.Seguridad;
using Vigia.Agent.Storage;
using Vigia.Agent.Web;
using Xunit;

namespace Vigia.Tests;

/// <summary>El motor y el panel montados como en Program.Ejecutar; netsh es stubs/bin/netsh.</summary>
public sealed class Panel : IDisposable
{
    public Settings Settings { get; } = SettingsStore.Load();
    public HistoryStore History { get; }
    public Collector Collector { get; }
    public ServicioActualizacion Actualizaciones { get; }
    public WebHost Web { get; }
    public HttpClient Http { get; } = new();
    public string Raiz { get; }

    public Panel()
    {
        // Prepending makes the stub netsh win over any other on PATH for this process and the
        // children it starts.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Entorno.Raiz, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        // NETSH_REGLAS gives the stub a rules file inside a fresh temp folder.
        Environment.SetEnvironmentVariable("NETSH_REGLAS", Path.Combine(Entorno.Temporal(), "reglas"));
        History = new HistoryStore(Path.Combine(Entorno.Temporal(), "historial.db"));
        Collector = new Collector(Settings, History);
        Actualizaciones = new ServicioActualizacion(Settings);
        var auditor = new AuditorSeguridad(Collector);
        // The auditor is built from the collector and then handed back to it, so the two refer to
        // each other; the web host receives the same auditor instance.
        Collector.Seguridad = auditor;
        Web = new WebHost(Collector) { Actualizaciones = Actualizaciones, Seguridad = auditor };
        Web.StartAsync(Path.Combine(AppContext.BaseDirectory, "wwwroot")).GetAwaiter().GetResult();
        Collector.Start();
        // Everything from '?' on is dropped, so API paths are appended to a bare base address.
        Raiz = Web.PanelUrl.Substring(0, Web.PanelUrl.IndexOf('?'));
        // La primera visita, como la del navegador: deja la credencial en su cookie.
        Http.GetStringAsync(Web.PanelUrl).GetAwaiter().GetResult();
    }

    public async Task<JsonElement> Api(string ruta, bool post = false)
    {
        // POST sends an empty body. Every call must answer 200, so a refused call fails here
        // instead of failing later in JSON parsing.
        var r = post ? await Http.PostAsync(Raiz + "api/" + ruta, new StringContent("")) : await Http.GetAsync(Raiz + "api/" + ruta);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        return JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;
    }

    public async Task<JsonElement> Muestra(Func<JsonElement, bool> vale)
    {
        // Polls every 300 ms for up to 30 s. A response that is not a JSON object, or one the
        // predicate rejects, is skipped.
        for (var plazo = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < plazo; await Task.Delay(300))
            if (await Api("muestra") is { ValueKind: JsonValueKind.Object } s && vale(s)) return s;
        throw new TimeoutException("el panel no dio la muestra esperada");
    }

    public void Dispose()
    {
        // Disposal goes from the web host that serves the collector down to the history the
        // collector writes to.
        Web.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Http.Dispose();
        Actualizaciones.Dispose();
        Collector.Dispose();
        History.Dispose();
    }
}

public class PanelTests(Panel panel) : IClassFixture<Panel>
{
    [Fact]
    public async Task LaDireccionDelPanelDaLaPaginaYSinCredencialNoSeResponde()
    {
        // A fresh client has no credential cookie, so the API must answer 401.
        using (var ajeno = new HttpClient())
            Assert.Equal(HttpStatusCode.Unauthorized, (await ajeno.GetAsync(panel.Raiz + "api/muestra")).StatusCode);

        var a = await panel.Muestra(_ => true);
        // Waits for a sample with a different Marca, then expects the CPU history to have grown
        // between the two samples.
        var b = await panel.Muestra(s => s.GetProperty("Marca").GetString() != a.GetProperty("Marca").GetString());
        Assert.True(b.GetProperty("Historia").GetProperty("Cpu").GetArrayLength() > a.GetProperty("Historia").GetProperty("Cpu").GetArrayLength());
        Assert.True(b.GetProperty("Memoria").GetProperty("TotalGb").GetDouble() > 0);
    }

    [Fact]
    public async Task FinalizaElProcesoQueSeVioYBloqueaYDesbloqueaPuertos()
    {
        // El ejecutable de la fila del proceso en el panel, como lo manda su botón.
        async Task<string> Exe(Process proceso) => Uri.EscapeDataString(
            (await panel.Muestra(s => s.GetProperty("Procesos").EnumerateArray().Any(p => p.GetProperty("Pid").GetInt32() == proceso.Id)))
            .GetProperty("Procesos").EnumerateArray().First(p => p.GetProperty("Pid").GetInt32() == proceso.Id).GetProperty("Exe").GetString()!);
        using var sleep = Process.Start("sleep", "60")!;
        // The exe comes from the panel's own row for that PID, URL-escaped. The call at 206 shows
        // the API refuses a mismatched name.
        var r = await panel.Api($"finalizar?pid={sleep.Id}&exe={await Exe(sleep)}", true);
        Assert.True(r.GetProperty("Ok").GetBoolean(), r.GetProperty("Mensaje").GetString());
        // sleep 60 would outlive this wait, so exiting within 5 s shows the API ended it.
        Assert.True(sleep.WaitForExit(5000));
        // PID 1 must be refused, with the same message Actions.KillProcess gives when called
        // directly.
        r = await panel.Api("finalizar?pid=1&exe=init", true);
        Assert.False(r.GetProperty("Ok").GetBoolean());
        Assert.Equal(Actions.KillProcess(1, "init").Mensaje, r.GetProperty("Mensaje").GetString());
        // Con el árbol, un PID que ya es de otro ejecutable no pierde ni uno de sus hijos.
        using var sh = Process.Start("sh", "-c \"sleep 60 & wait\"")!;
        int hijo = 0;
        // Polls up to 50 × 100 ms for the sleep that sh forked, looked up by parent PID.
        for (int i = 0; i < 50 && hijo == 0; i++, Thread.Sleep(100))
            hijo = Vigia.Agent.Native.Toolhelp.Padres().FirstOrDefault(p => p.Ppid == sh.Id).Pid;
        // With arbol=1 and a wrong exe name the call fails, and the child must still be alive
        // afterwards.
        Assert.False((await panel.Api($"finalizar?pid={sh.Id}&exe=otro&arbol=1", true)).GetProperty("Ok").GetBoolean());
        Assert.False(Process.GetProcessById(hijo).HasExited);
        Assert.True((await panel.Api($"finalizar?pid={sh.Id}&exe={await Exe(sh)}&arbol=1", true)).GetProperty("Ok").GetBoolean());
        Assert.True(sh.WaitForExit(5000));

        Assert.True((await panel.Api("bloquear?puerto=47001&protocolo=UDP", true)).GetProperty("Ok").GetBoolean());
        Assert.Contains("47001/UDP", (await panel.Api("bloqueados")).EnumerateArray().Select(e => e.GetString()));
        Assert.True((await panel.Api("desbloquear?puerto=47001&protocolo=UDP", true)).GetProperty("Ok").GetBoolean());
        Assert.DoesNotContain("47001/UDP", (await panel.Api("bloqueados")).EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public async Task ElInformeBajaComoLoGeneraYElTemaLlegaALosAjustes()
    {
        await panel.Muestra(_ => true);
        // Retries up to 20 more times while the latest sample or the link quality changed between
        // the download and the local generation. After that, the byte comparison runs anyway.
        for (var intento = 0; ; intento++)
        {
            // Misma muestra y misma calidad del enlace antes y después: el informe que se baja y el generado cuentan lo mismo.
            var (s, calidad) = (panel.Collector.Latest!, panel.Collector.Red.Calidad);
            var r = await panel.Http.GetAsync(panel.Raiz + "api/informe");
            var generado = InformeIncidente.Generar(panel.Collector);
            if ((panel.Collector.Latest != s || panel.Collector.Red.Calidad != calidad) && intento < 20) continue;
            Assert.Equal(generado, await r.Content.ReadAsByteArrayAsync());
            // The download's file name must match NombreSugerido for the same sample; surrounding
            // quotes are trimmed first.
            Assert.Equal(InformeIncidente.NombreSugerido(s), r.Content.Headers.ContentDisposition!.FileName.Trim('"'));
            break;
        }

        string? avisado = null;
        panel.Web.TemaCambiado += t => avisado = t;
        // The theme endpoint returns the stored value as a JSON string. The TemaCambiado handler
        // has already run by the time the response is read.
        Assert.Equal("claro", (await panel.Api("tema?valor=claro", true)).GetString());
        Assert.Equal("claro", avisado);
    }
}
