/*
 * Turns numbers and elapsed times into display strings in the fixed es-ES culture, so decimals use
 * a comma whatever the machine's locale.
 */
using System.Globalization;

namespace Vigia.Agent.Interfaz.Modelo;

/// <summary>
/// Formato numérico del reporte y de la interfaz: decimales con coma.
/// </summary>
internal static class Formato
{
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    public static string Pct(double v) => v.ToString("0", Es) + " %";
    public static string Pct1(double v) => v.ToString("0.0", Es) + " %";
    public static string N1(double v) => v.ToString("0.0", Es);
    public static string N2(double v) => v.ToString("0.00", Es);
    public static string Entero(double v) => v.ToString("#,##0", Es);
    public static string Gb(double v) => v.ToString("0.0", Es) + " GB";
    /// <summary>
    /// Below 1024 the value prints as whole MB. From 1024 up it is divided by 1024, so 1536 gives
    /// "1,5 GB". NaN fails the comparison and takes the MB branch.
    /// </summary>
    public static string Mb(double v) => !(v >= 1024) ? v.ToString("0", Es) + " MB" : (v / 1024).ToString("0.0", Es) + " GB";
    public static string Mbs(double v) => v.ToString("0.0", Es) + " MB/s";

    /// <summary>«hace N unidades» del reporte: ahora, min, h o d.</summary>
    public static string Hace(DateTimeOffset cuando)
    {
        // Clamped at zero so future timestamps read "ahora".
        double seg = Math.Max(0, (DateTimeOffset.Now - cuando).TotalSeconds);
        if (seg < 45) return "ahora";
        // Minutes up to 90, e.g. 3000 s → "hace 50 min".
        if (seg < 5400) return $"hace {Math.Round(seg / 60)} min";
        if (seg < 86400) return $"hace {Math.Round(seg / 3600)} h";
        return $"hace {Math.Round(seg / 86400)} d";
    }
}
