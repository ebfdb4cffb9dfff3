using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Vigia.Agent.Storage;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Vigia.Tests;

/// <summary>Arranca Vigia.exe y los stand-ins como lo haría un usuario, con su HOME propio.</summary>
public static class Entorno
{
    public static string Raiz { get; } = BuscarRaiz();
    public static string Exe => Path.Combine(Raiz, "src", "bin", "Debug", "net48", "Vigia.exe");

    /// <summary>Las comprobaciones de enlace de RedSampler, hacia este equipo.</summary>
    private const string RedLocal = """{"redReferencia":"127.0.0.1","redPuntoMedida":"http://127.0.0.1:9"}""";

    /// <summary>El ajustes.json que lee Vigia.exe con ese HOME.</summary>
    public static string AjustesDe(string home) => Path.Combine(home, ".local", "share", "Vigia", "ajustes.json");

    public static void Ajustes(string ruta, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        File.WriteAllText(ruta, json);
    }

    /// <summary>
    /// Antes de cualquier prueba, los ajustes del HOME de la ejecución: lo lea el Collector que lo lea y en el
    /// orden que sea. Los Vigia.exe que se lanzan los reciben en el suyo desde Preparar.
    /// </summary>
    [ModuleInitializer]
    internal static void RedHaciaEsteEquipo() => Ajustes(SettingsStore.SettingsPath, RedLocal);

    public static string Temporal()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vigia-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int PuertoLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    /// <summary>
    /// Lo que ve el programa: HOME y datos en <paramref name="home"/>, el stand-in de Win32 y stubs/bin delante. HKLM
    /// (MONO_REGISTRY_PATH) es el de las pruebas, que lo siembran.
    /// </summary>
    public static void Preparar(ProcessStartInfo psi, string home)
    {
        // Salvo que la prueba haya puesto los suyos.
        if (!File.Exists(AjustesDe(home))) Ajustes(AjustesDe(home), RedLocal);
        psi.UseShellExecute = false;
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Raiz, "stubs", "win32");
        psi.EnvironmentVariables["PATH"] = Path.Combine(Raiz, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.EnvironmentVariables["DISPLAY"] = Pantalla.Value;
    }

    /// <summary>Corre <c>mono Vigia.exe args</c> hasta que acaba y devuelve el código y lo que escribió.</summary>
    public static (int Codigo, string Salida) Vigia(string home, params string[] args) =>
        Correr(home, TimeSpan.FromMinutes(2), "mono", [Exe, .. args]);

    public static (int Codigo, string Salida) Correr(string home, TimeSpan plazo, string programa, params string[] args)
    {
        var psi = new ProcessStartInfo(programa) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        Preparar(psi, home);
        using var p = Process.Start(psi)!;
        var salida = p.StandardOutput.ReadToEndAsync();
        var errores = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit((int)plazo.TotalMilliseconds))
        {
            p.Kill();
            throw new TimeoutException($"{programa} {string.Join(" ", args)} no acabó");
        }
        return (p.ExitCode, salida.Result + errores.Result);
    }

    /// <summary>
    /// Arranca <c>mono Vigia.exe args</c> en segundo plano (la pantalla Xvfb de Preparar)
    /// y espera a que publique panel.url; devuelve el proceso y la dirección del panel. Se para con Kill().
    /// </summary>
    public static (Process Vigia, string Panel) VigiaFondo(string home, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Exe);
        foreach (var a in args) psi.ArgumentList.Add(a);
        Preparar(psi, home);
        var p = Process.Start(psi)!;
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        var url = Path.Combine(home, ".local", "share", "Vigia", "panel.url");
        for (int i = 0; i < 600 && !p.HasExited; i++, Thread.Sleep(100))
            if (File.Exists(url) && File.ReadAllText(url).Length > 0) return (p, File.ReadAllText(url).Trim());
        if (!p.HasExited) p.Kill();
        throw new InvalidOperationException("Vigia.exe no publicó panel.url");
    }

    /// <summary>Una pantalla Xvfb para toda la ejecución de las pruebas; un vigilante la para cuando estas acaban.</summary>
    public static readonly Lazy<string> Pantalla = new(() =>
    {
        var numero = 50 + Environment.ProcessId % 400;
        var vigilante = $"Xvfb :{numero} -nolisten tcp -screen 0 1280x800x24 & x=$!; " +
                        $"while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 1; done; kill $x";
        Process.Start(new ProcessStartInfo("sh") { UseShellExecute = false, ArgumentList = { "-c", vigilante } });
        for (int i = 0; i < 100 && !File.Exists($"/tmp/.X11-unix/X{numero}"); i++) Thread.Sleep(100);
        return ":" + numero;
    });

    /// <summary>Arranca un stand-in de stubs/ y espera a que diga «listo». Se para con <c>Kill()</c>.</summary>
    public static Process Stub(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(Raiz, "stubs", "bin", "Debug", "net10.0", "Stubs.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        for (string? l; (l = p.StandardOutput.ReadLine()) != "listo";)
            if (l is null) throw new InvalidOperationException("el stand-in " + args[0] + " no arrancó");
        return p;
    }

    private static string BuscarRaiz()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Vigia.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
