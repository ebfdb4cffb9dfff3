/*
 * Runs the built program as a separate process for each terminal command, each with a throwaway
 * home folder, and checks exit codes, printed text and the files it leaves. Entorno starts the
 * program, seeds its settings and starts local stub servers. Lanzar starts other tools with a
 * working folder and redirected input, and Valor reads registry values back. Several tests first
 * seed the registry or open listening sockets, then compare the output against them. Sockets and
 * child processes are released in finally blocks, so a failed assert still cleans up.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Xunit;

namespace Vigia.Tests;

/// <summary>Cada orden de terminal tal como la lanza un usuario: <c>mono Vigia.exe …</c>, con lo que se le prepara.</summary>
public class ProgramaTests
{
    private static Process Lanzar(string programa, string carpeta, params string[] args)
    {
        // Redirecting standard input makes a tool that reads it block until the process is killed.
        var psi = new ProcessStartInfo(programa) { UseShellExecute = false, WorkingDirectory = carpeta, RedirectStandardInput = true };
        // ArgumentList passes each argument as is, with no quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    [Fact]
    public void ProyectosVeLaHerramientaQueTrabajaEnUnRepositorio()
    {
        var home = Entorno.Temporal();
        var repo = Path.Combine(home, "tienda", "backend");
        Directory.CreateDirectory(repo);
        // Waiting for init ensures the repository exists before the long-lived git process starts
        // inside it.
        Lanzar("git", repo, "init", "-q").WaitForExit();
        // git cat-file --batch espera en la entrada estándar: vive mientras la prueba no la cierre.
        using var git = Lanzar("git", repo, "cat-file", "--batch");
        try
        {
            // The output must show the project both relative to home and as its full path.
            var (codigo, salida) = Entorno.Vigia(home, "--proyectos");
            Assert.Equal(0, codigo);
            Assert.Contains("tienda/backend", salida);
            Assert.Contains(repo, salida);
        }
        finally { git.Kill(); }
    }

    [Fact]
    public void DiscoEncuentraLasDependenciasConYSinRuta()
    {
        var home = Entorno.Temporal();
        var proyecto = Path.Combine(home, "web");
        Directory.CreateDirectory(Path.Combine(proyecto, "node_modules", "x"));
        File.WriteAllText(Path.Combine(proyecto, "package.json"), "{}");
        // SetLength makes a 60 MiB file (60 << 20 bytes) without writing data. The program reports
        // it as 60,0 MB, with a comma as the decimal mark.
        using (var f = File.Create(Path.Combine(proyecto, "node_modules", "x", "a.bin"))) f.SetLength(60L << 20);

        var (codigo, salida) = Entorno.Vigia(home, "--disco", proyecto);
        Assert.Equal(0, codigo);
        Assert.Contains("60,0 MB  dependencias    " + Path.Combine(proyecto, "node_modules"), salida);
        // Without a folder argument the scan starts from home and must still reach the same
        // node_modules.
        Assert.Contains(Path.Combine(proyecto, "node_modules"), Entorno.Vigia(home, "--disco").Salida);
    }

    [Fact]
    public void LentoDaSuVeredictoYElCodigoDeLaCausa()
    {
        var (codigo, salida) = Entorno.Vigia(Entorno.Temporal(), "--lento");
        // Mono no tiene los contadores de disco: el diagnóstico lo dice en vez de inventarse una causa.
        Assert.Contains("No se puede diagnosticar", salida);
        Assert.Contains("medido   : contadores de rendimiento no disponibles", salida);
        Assert.Equal(0, codigo);
    }

    [Fact]
    public void CambiosTomaLaPrimeraFotoYLuegoVeElPuertoNuevo()
    {
        var home = Entorno.Temporal();
        // This port is listening before the first run, so it belongs to the baseline. The listener
        // on 4321 is created now but only started between the two runs.
        var fija = new TcpListener(IPAddress.Any, Entorno.PuertoLibre());
        fija.Start();
        var nueva = new TcpListener(IPAddress.Any, 4321);
        try
        {
            var primera = Entorno.Vigia(home, "--cambios");
            Assert.Equal(0, primera.Codigo);
            Assert.Contains("Primera foto tomada", primera.Salida);
            nueva.Start();
            var (codigo, salida) = Entorno.Vigia(home, "--cambios");
            // Exit code 1 on the second run signals that a change was found; the first run only
            // records the baseline and returns 0.
            Assert.Equal(1, codigo);
            Assert.Contains("[apareció    ] puerto    4321/TCP", salida);
        }
        finally { fija.Stop(); nueva.Stop(); }
    }

    [Fact]
    public void SeguridadCorregirYDeshacerSobreElRegistroSembrado()
    {
        var home = Entorno.Temporal();
        const string Lsa = @"SYSTEM\CurrentControlSet\Control\Lsa";
        using (var k = Registry.LocalMachine.CreateSubKey(Lsa)) { k.SetValue("RunAsPPL", 0, RegistryValueKind.DWord); }

        var (codigo, salida) = Entorno.Vigia(home, "--seguridad");
        Assert.Contains("LSASS no está protegido contra volcados de memoria", salida);
        Assert.Contains("· RunAsPPL = 0", salida);
        // The exit code is 2 when any finding is Critical or High, and 1 otherwise.
        Assert.Equal(salida.Contains("[Crítica ]") || salida.Contains("[Alta    ]") ? 2 : 1, codigo);

        // An unknown finding id fails with code 1, and the output lists the known ids, including
        // win:lsapp.
        var desconocido = Entorno.Vigia(home, "--corregir", "win:nada");
        Assert.Equal(1, desconocido.Codigo);
        Assert.Contains("win:lsapp", desconocido.Salida);

        // Without --si the correction is only simulated, so the registry keeps 0.
        var simulacion = Entorno.Vigia(home, "--corregir", "win:lsapp");
        Assert.Equal(0, simulacion.Codigo);
        Assert.Contains("SIMULACION: no se ha tocado nada", simulacion.Salida);
        Assert.Equal(0, Valor(Lsa, "RunAsPPL"));

        Assert.Equal(0, Entorno.Vigia(home, "--corregir", "win:lsapp", "--si").Codigo);
        Assert.Equal(1, Valor(Lsa, "RunAsPPL"));

        // Undo without --si only shows what it would restore, including the previous value and
        // kind; the value stays 1.
        var deshacer = Entorno.Vigia(home, "--deshacer");
        Assert.Contains("antes: 0  [DWord]", deshacer.Salida);
        Assert.Equal(1, Valor(Lsa, "RunAsPPL"));
        // Un cambio posterior del mismo valor (1 → 2): deshacer los dos deja el de antes del primero.
        var diario = Path.Combine(home, ".local", "share", "Vigia", "correcciones.json");
        var entradas = JsonNode.Parse(File.ReadAllText(diario))!.AsArray();
        // Clones the log's first entry with another finding id, a previous value of 1 and a time
        // one minute later. This stands for a second correction of the same registry value.
        var segundo = JsonNode.Parse(entradas[0]!.ToJsonString())!;
        (segundo["hallazgoId"], segundo["anterior"], segundo["cuando"]) = ("win:otro", "1", DateTimeOffset.Now.AddMinutes(1));
        entradas.Add(segundo);
        File.WriteAllText(diario, entradas.ToJsonString());
        // Sets the registry to 2, as that second change would leave it. Undoing both must give
        // back 0, the value before the first change.
        using (var k = Registry.LocalMachine.CreateSubKey(Lsa)) { k.SetValue("RunAsPPL", 2, RegistryValueKind.DWord); }
        Assert.Equal(0, Entorno.Vigia(home, "--deshacer", "--si").Codigo);
        Assert.Equal(0, Valor(Lsa, "RunAsPPL"));
        // With both changes undone, the program reports there is nothing of its own left to undo.
        Assert.Contains("Vigia no ha cambiado nada", Entorno.Vigia(home, "--deshacer").Salida);
    }

    private static object? Valor(string clave, string nombre)
    {
        // A missing key gives null instead of throwing.
        using var k = Registry.LocalMachine.OpenSubKey(clave);
        return k?.GetValue(nombre);
    }

    [Fact]
    public void InformeEscribeElHtmlConEquipoPuertosYHallazgos()
    {
        var home = Entorno.Temporal();
        var destino = Path.Combine(home, "informes");
        Directory.CreateDirectory(destino);
        // RunAsPPL 0 seeds an LSASS finding and the listener on 4322 seeds a port, so both must
        // appear in the HTML.
        using (var k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa")) k.SetValue("RunAsPPL", 0, RegistryValueKind.DWord);
        var escucha = new TcpListener(IPAddress.Any, 4322);
        escucha.Start();
        try
        {
            var (codigo, salida) = Entorno.Vigia(home, "--informe", destino);
            Assert.Equal(0, codigo);
            var html = File.ReadAllText(Assert.Single(Directory.GetFiles(destino, "*.html")));
            Assert.Contains(Environment.MachineName, html);
            Assert.Contains("4322", html);
            Assert.Contains("LSASS", html);
            Assert.Contains("Informe guardado en " + destino, salida);
        }
        finally { escucha.Stop(); }
    }

    [Fact]
    public void BloqueadoDiceQuienTieneAbiertoElArchivo()
    {
        var home = Entorno.Temporal();
        var archivo = Path.Combine(home, "datos.txt");
        File.WriteAllText(archivo, "hola");
        // Exit code 0 while nothing holds the file, 1 with the holder named while tail follows it,
        // and 2 for a missing file.
        Assert.Equal(0, Entorno.Vigia(home, "--bloqueado", archivo).Codigo);
        using var tail = Lanzar("tail", home, "-f", archivo);
        try
        {
            // Gives tail time to open the file before the check.
            Thread.Sleep(300);
            var (codigo, salida) = Entorno.Vigia(home, "--bloqueado", archivo);
            Assert.Equal(1, codigo);
            // The PID is left-aligned in seven columns, followed by the process name with .exe
            // appended.
            Assert.Contains($"PID {tail.Id,-7} tail.exe", salida);
        }
        finally { tail.Kill(); }
        Assert.Equal(2, Entorno.Vigia(home, "--bloqueado", Path.Combine(home, "no-existe")).Codigo);
    }

    [Fact]
    public void VelocidadMideContraElPuntoDeMedidaDeLosAjustes()
    {
        var home = Entorno.Temporal();
        var puerto = Entorno.PuertoLibre();
        // Settings point both the reference host and the speed endpoint at loopback, with a stub
        // server on a free port.
        Entorno.Ajustes(Entorno.AjustesDe(home), $$"""{"redReferencia":"127.0.0.1","redPuntoMedida":"http://127.0.0.1:{{puerto}}"}""");
        var punto = Entorno.Stub("velocidad", puerto.ToString());
        (int Codigo, string Salida) r;
        // The stub is killed right after this run whatever happens, so the second run below finds
        // nothing listening.
        try { r = Entorno.Vigia(home, "--velocidad"); }
        finally { punto.Kill(); }
        Assert.Equal(0, r.Codigo);
        Assert.Matches(@"127\.0\.0\.1\s+\d+ ms · jitter", r.Salida);
        // 5 MB de bajada y 2 de subida por el bucle local: bastante más de 10 Mb/s.
        foreach (var sentido in new[] { "bajada", "subida" })
            Assert.True(double.Parse(System.Text.RegularExpressions.Regex.Match(r.Salida, sentido + @"\s+([\d.]+) Mb/s").Groups[1].Value,
                System.Globalization.CultureInfo.InvariantCulture) > 10, sentido);

        // Con el punto de medida parado y una referencia que no resuelve: se dice, no se cae.
        Entorno.Ajustes(Entorno.AjustesDe(home), $$"""{"redReferencia":"nohay.invalid","redPuntoMedida":"http://127.0.0.1:{{puerto}}"}""");
        // The endpoint is gone and .invalid names never resolve, so neither step can succeed. The
        // run must exit 2 and report both failures.
        var sinPunto = Entorno.Vigia(home, "--velocidad");
        Assert.Equal(2, sinPunto.Codigo);
        Assert.Matches(@"nohay\.invalid\s+sin respuesta", sinPunto.Salida);
        Assert.Contains("No se pudo medir", sinPunto.Salida);
    }

    [Fact]
    public void ElServicioSeInstalaArrancaConPanelYSeQuita()
    {
        var home = Entorno.Temporal();
        var (codigo, salida) = Entorno.Vigia(home, "--instalar-servicio");
        Assert.Equal(0, codigo);
        Assert.Contains("instalado y en marcha", salida);
        // The service registration is read from the file the stub service tool leaves under
        // .sc-servicios, named after the service.
        var alta = File.ReadAllText(Path.Combine(home, ".sc-servicios", "Vigia"));
        Assert.Contains($"binPath=\"{Entorno.Exe}\" --servicio", alta);
        Assert.Contains("actions=restart/60000", alta);

        var url = Path.Combine(home, ".local", "share", "Vigia", "panel.url");
        // Waits up to 30 s for the running service to write its panel address.
        for (int i = 0; i < 300 && !File.Exists(url); i++) Thread.Sleep(100);
        using (var http = new HttpClient())
            Assert.Equal(HttpStatusCode.OK, http.GetAsync(File.ReadAllText(url).Trim()).Result.StatusCode);

        Assert.Equal(0, Entorno.Vigia(home, "--desinstalar-servicio").Codigo);
        // Uninstalling must remove both the panel address file and the service registration.
        Assert.False(File.Exists(url));
        Assert.False(File.Exists(Path.Combine(home, ".sc-servicios", "Vigia")));
    }

    [Theory]
    [InlineData("--no-window")]
    [InlineData("--web")]
    [InlineData("--navegador")]
    public void LasVentanasSirvenElPanel(string modo)
    {
        var home = Entorno.Temporal();
        // Each window mode runs in the background and yields the panel address. The process must
        // still be running after the page answers.
        var (vigia, panel) = Entorno.VigiaFondo(home, modo);
        try
        {
            using var http = new HttpClient();
            Assert.Equal(HttpStatusCode.OK, http.GetAsync(panel).Result.StatusCode);
            Assert.StartsWith("http://127.0.0.1:", panel);
            Assert.False(vigia.HasExited);
        }
        finally { vigia.Kill(); }
    }

    [Fact]
    public void SinOpcionesMonoSeParaEnWpfYLoDemasSeCierraBien()
    {
        var home = Entorno.Temporal();
        // With no options the program gets two minutes. It must exit non-zero, log a
        // PresentationFramework error and write no panel address.
        var (codigo, _) = Entorno.Correr(home, TimeSpan.FromMinutes(2), "mono", Entorno.Exe);
        var datos = Path.Combine(home, ".local", "share", "Vigia");
        Assert.NotEqual(0, codigo);
        Assert.Contains("PresentationFramework", File.ReadAllText(Path.Combine(datos, "errores.log")));
        Assert.False(File.Exists(Path.Combine(datos, "panel.url")));
        // Preparar dejó solo los de la red: al cerrarse, el programa los guardó enteros.
        Assert.Contains("\"tema\"", File.ReadAllText(Path.Combine(datos, "ajustes.json")));
    }
}
