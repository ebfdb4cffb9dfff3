using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Vigia.Agent.Seguridad;

/// <summary>
/// Lo instalado, desde el registro de Windows.
///
/// No preguntes por programas: pregunta al registro, que es donde Windows
/// anota qué se instaló. "Conocer los activos críticos" empieza por saber qué
/// hay encima.
///
/// Cada programa con desinstalador crea una clave en
/// Microsoft\Windows\CurrentVersion\Uninstall, en el equipo (64 y 32 bits)
/// o en el usuario.</summary>
public static class InventarioSoftware
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Uninstall32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    public static IReadOnlyList<Instalado> Leer()
    {
        // Se desduplica por nombre y versión: el árbol del equipo y el del
        // usuario listan a veces lo mismo.
        var encontrados = new Dictionary<(string, string), Instalado>();

        Recorrer(RegistryHive.LocalMachine, RegistryView.Registry64, Uninstall, "equipo (64 bits)", encontrados);
        Recorrer(RegistryHive.LocalMachine, RegistryView.Registry32, Uninstall32, "equipo (32 bits)", encontrados);
        Recorrer(RegistryHive.CurrentUser, RegistryView.Default, Uninstall, "usuario", encontrados);

        // Entries merge across hives: the first tree to report a name and version wins, so the
        // 64-bit machine view takes precedence over 32-bit and over the user's own entries.
        return [.. encontrados.Values.OrderBy(i => i.Nombre, StringComparer.CurrentCultureIgnoreCase)]; }

    private static void Recorrer(
        RegistryHive colmena, RegistryView vista, string ruta, string origen,
        Dictionary<(string, string), Instalado> salida)
    {
        try
        {
            // OpenBaseKey with an explicit view reads the real 64-bit or 32-bit tree regardless of
            // whether this process runs as 32 or 64 bits.
            using var raiz = RegistryKey.OpenBaseKey(colmena, vista);
            using var desinstaladores = raiz.OpenSubKey(ruta);
            if (desinstaladores is null) return;

            foreach (var nombreFila in desinstaladores.GetSubKeyNames())
            {
                try
                {
                    using var fila = desinstaladores.OpenSubKey(nombreFila);
                    if (fila is null) continue;

                    // A value that is missing or not a string counts as empty, and entries without
                    // a visible name are skipped as uninstall leftovers.
                    var nombre = (fila.GetValue("DisplayName") as string ?? "").Trim();
                    if (nombre.Length == 0) continue;

                    // Los componentes del sistema y las actualizaciones no son
                    // "instalados" a estos efectos: son del propio Windows.
                    if (fila.GetValue("SystemComponent") is int sys && sys == 1) continue;
                    // Any ParentKeyName, even an empty one, marks the entry as a child of another
                    // product and drops it.
                    if (fila.GetValue("ParentKeyName") is not null) continue;
                    if (fila.GetValue("ReleaseType") is string tipo && tipo is "Security Update" or "Update Rollup" or "Hotfix") continue;

                    var version = (fila.GetValue("DisplayVersion") as string ?? "").Trim();
                    var editor = (fila.GetValue("Publisher") as string ?? "").Trim();

                    // TryAdd keeps the first hit; two entries that share a name but differ in
                    // version are both listed.
                    salida.TryAdd((nombre, version),
                        new Instalado(nombre, version, editor, origen));
                }
                catch { /* una fila defectuosa, y las otras siguen */ }
            }
        }
        catch { /* un árbol del registro inaccesible, y los otros siguen */ }
    }
}
