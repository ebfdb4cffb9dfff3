/*
 * Builds a MachineInfo once from HKLM registry keys, using Environment values where a key gives
 * nothing. It also reads video memory from the display adapter class key. Physical cores come from
 * a WMI query, with the logical count as the fallback, and elevation comes from the current
 * Windows identity. Leer and Texto turn a missing key or value into null or an empty string, so
 * Read falls back to placeholder text such as "—" instead of throwing.
 */
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;
using Vigia.Agent.Native;

namespace Vigia.Agent.Sampling;

/// <summary>
/// Lo que no cambia mientras el programa corre: nombre, sistema, procesador, memoria, gráfica y
/// placa. Se lee del registro, que es lo que Windows publica sin pedir permisos.
/// </summary>
public static class StaticInfo
{
    private const string ClaseGraficas = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public static MachineInfo Read()
    {
        var version = Leer(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var cpu = Leer(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        var bios = Leer(@"HARDWARE\DESCRIPTION\System\BIOS");
        // When ProductName is empty, OSVersion is used instead. Replace removes the double space
        // left when DisplayVersion is empty.
        var so = Texto(version, "ProductName") is { Length: > 0 } producto
            ? $"{producto} {Texto(version, "DisplayVersion")} (compilación {Texto(version, "CurrentBuild")})".Replace("  ", " ")
            : Environment.OSVersion.ToString();
        // Only an int value counts. For example, 3600 becomes 3600 / 1000.0 = 3.6, which the
        // "0.0#" format shows as "3.6 GHz". A missing value gives 0 and the text "—".
        var mhz = cpu?.GetValue("~MHz") is int m ? m : 0;
        return new MachineInfo(
            Environment.MachineName,
            Environment.UserName,
            so,
            Texto(cpu, "ProcessorNameString").Trim() is { Length: > 0 } modelo ? modelo : "Procesador desconocido",
            mhz > 0 ? $"{mhz / 1000.0:0.0#} GHz" : "—",
            NucleosFisicos(),
            Environment.ProcessorCount,
            Kernel32.GlobalMemoryStatus().TotalPhys / 1_073_741_824.0,
            Graficas().Select(g => Texto(g, "DriverDesc")).FirstOrDefault(n => n.Length > 0) ?? "—",
            $"{Texto(bios, "BaseBoardManufacturer")} {Texto(bios, "BaseBoardProduct")}".Trim() is { Length: > 0 } placa ? placa : "—",
            IsElevated());
    }

    /// <summary>Memoria de vídeo de la tarjeta más grande, en GB; 0 si no se sabe.</summary>
    public static double ReadGpuMemoryGb() =>
        Graficas().Select(g => g.GetValue("HardwareInformation.qwMemorySize") switch
        {
            long l => l,
            byte[] b when b.Length >= 8 => BitConverter.ToInt64(b, 0),
            byte[] b when b.Length >= 4 => BitConverter.ToUInt32(b, 0),
            int i => (uint)i,
            _ => 0L,
        }).DefaultIfEmpty(0).Max() / 1_073_741_824.0;

    public static bool IsElevated()
    {
        try
        {
            using var yo = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(yo).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    private static int NucleosFisicos()
    {
        try
        {
            using var q = new ManagementObjectSearcher("SELECT NumberOfCores FROM Win32_Processor");
            // NumberOfCores is summed over every processor object, so two sockets of 8 cores
            // report 16. A total of 0 falls through to the logical count.
            var total = q.Get().Cast<ManagementObject>().Sum(o => Convert.ToInt32(o["NumberOfCores"]));
            if (total > 0) return total;
        }
        catch { /* sin WMI: se cuentan los lógicos */ }
        return Environment.ProcessorCount;
    }

    /// <summary>
    /// This is a lazy iterator: the class key opens when enumeration starts and closes when it
    /// ends. Subkeys that fail to open are skipped.
    /// </summary>
    private static IEnumerable<RegistryKey> Graficas()
    {
        using var clase = Registry.LocalMachine.OpenSubKey(ClaseGraficas);
        foreach (var nombre in clase?.GetSubKeyNames() ?? [])
            if (clase!.OpenSubKey(nombre) is { } k) yield return k;
    }

    private static RegistryKey? Leer(string ruta)
    {
        try { return Registry.LocalMachine.OpenSubKey(ruta); }
        catch { return null; }
    }

    private static string Texto(RegistryKey? clave, string valor) => clave?.GetValue(valor)?.ToString() ?? "";
}
