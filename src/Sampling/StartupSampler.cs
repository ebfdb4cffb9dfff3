using System.Diagnostics;
using Microsoft.Win32;

namespace Vigia.Agent.Sampling;

/// <summary>
/// Lo que arranca solo al iniciar sesión: las claves Run del registro y las carpetas de Inicio.
/// El impacto se estima con lo que el programa consume ahora, si está corriendo.
/// </summary>
public sealed class StartupSampler
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Aprobados = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    public IReadOnlyList<StartupSample> Sample(IReadOnlyList<ProcessSample> procesos)
    {
        var salida = new List<StartupSample>();
        foreach (var (raiz, ruta, origen) in new[]
        {
            (Registry.CurrentUser, Run, @"HKCU\Run"),
            (Registry.LocalMachine, Run, @"HKLM\Run"),
            (Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", @"HKLM\Run (32 bits)"),
        })
        {
            try
            {
                using var clave = raiz.OpenSubKey(ruta);
                foreach (var nombre in clave?.GetValueNames() ?? [])
                    if (clave!.GetValue(nombre)?.ToString() is { Length: > 0 } comando)
                        salida.Add(Muestra(nombre, comando, origen, Activo(raiz, "Run", nombre), procesos));
            }
            catch { /* clave ilegible: se sigue con las demás */ }
        }
        foreach (var (carpeta, raiz, origen) in new[]
        {
            (Environment.SpecialFolder.Startup, Registry.CurrentUser, "Carpeta Inicio"),
            (Environment.SpecialFolder.CommonStartup, Registry.LocalMachine, "Carpeta Inicio (todos)"),
        })
        {
            var dir = Environment.GetFolderPath(carpeta);
            if (dir.Length == 0 || !Directory.Exists(dir)) continue;
            foreach (var archivo in Directory.EnumerateFiles(dir).Where(f => !f.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                salida.Add(Muestra(Path.GetFileNameWithoutExtension(archivo), archivo, origen,
                    Activo(raiz, "StartupFolder", Path.GetFileName(archivo)), procesos));
        }
        return salida;
    }

    private static StartupSample Muestra(string nombre, string comando, string origen, bool activo, IReadOnlyList<ProcessSample> procesos)
    {
        var exe = Ejecutable(comando);
        string editor = "";
        try { if (File.Exists(exe)) editor = FileVersionInfo.GetVersionInfo(exe).CompanyName?.Trim() ?? ""; }
        catch { /* sin metadatos */ }
        var vivo = procesos.Where(p => p.Exe.Equals(Path.GetFileName(exe), StringComparison.OrdinalIgnoreCase)).ToList();
        var impacto = vivo.Count == 0 ? "Sin medir"
            : vivo.Sum(p => p.MemoriaMb) >= 200 ? "Alto"
            : vivo.Sum(p => p.MemoriaMb) >= 50 ? "Medio" : "Bajo";
        return new StartupSample(nombre, editor.Length > 0 ? editor : "—", impacto,
            activo ? "Habilitado" : "Deshabilitado", comando, origen);
    }

    /// <summary>La ruta del ejecutable de una orden: entre comillas, o hasta el «.exe».</summary>
    private static string Ejecutable(string comando)
    {
        comando = Environment.ExpandEnvironmentVariables(comando.Trim());
        if (comando.StartsWith("\"")) return comando.Split('"')[1];
        var i = comando.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return i > 0 ? comando[..(i + 4)] : comando.Split(' ')[0];
    }

    /// <summary>
    /// StartupApproved guarda un binario por entrada cuyo primer byte es par si está habilitada
    /// (02, 06) e impar si el usuario la desactivó (03, 07). Sin entrada, está habilitada.
    /// </summary>
    private static bool Activo(RegistryKey raiz, string lista, string nombre)
    {
        try
        {
            using var clave = raiz.OpenSubKey(Aprobados + lista);
            return clave?.GetValue(nombre) is not byte[] { Length: > 0 } b || (b[0] & 1) == 0;
        }
        catch { return true; }
    }
}
