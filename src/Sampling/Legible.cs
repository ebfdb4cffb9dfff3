using System.Globalization;
namespace Vigia.Agent.Sampling;

// Tamaños en bytes en forma legible: entero en KB, un decimal en las demás
// unidades.
internal static class Legible {
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    internal static string Humano(long bytes) {
        // Negative sizes show a dash instead of a number.
        if (bytes < 0) return "—";
        if (bytes < 1024) return $"{bytes} B";
        string[] unidades = ["KB", "MB", "GB", "TB"];
        double valor = bytes;
        int i = -1;
        do {
            valor /= 1024;
            i++;
        } while (valor >= 1024 && i < unidades.Length - 1);
        // KB without decimals, the rest with one and a comma: 1536 KB is "1,5 MB".
        return valor.ToString(i == 0 ? "0" : "0.0", Es) + " " + unidades[i];
    }
}
