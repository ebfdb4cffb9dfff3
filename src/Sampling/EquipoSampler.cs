using System.Management;
using System.Text;
using Vigia.Agent.Native;

namespace Vigia.Agent.Sampling;

// Pantallas y audio conectados, por WMI. El nombre y el fabricante de cada
// pantalla vienen de WmiMonitorID, y la resolución, de
// WmiMonitorListedSupportedSourceModes en el modo preferido, que casa con el
// instanceName.
public sealed class EquipoSampler {
    // ManufacturerName trae un código de 3 letras, nunca el fabricante
    // legible. Diccionario con los habituales; lo que no esté se queda como
    // viene.
    private static readonly Dictionary<string, string> Fabricantes =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            ["SAM"] = "Samsung", ["DEL"] = "Dell", ["GSM"] = "LG", ["LGD"] = "LG",
            ["AUS"] = "ASUS", ["ACI"] = "ASUS", ["ACR"] = "Acer", ["BNQ"] = "BenQ",
            ["HWP"] = "HP", ["HPN"] = "HP", ["HWV"] = "Huawei", ["LEN"] = "Lenovo",
            ["MSI"] = "MSI", ["AOC"] = "AOC", ["PHL"] = "Philips", ["VSC"] = "ViewSonic",
            ["GBT"] = "Gigabyte", ["APP"] = "Apple", ["NEC"] = "NEC", ["EIZ"] = "EIZO",
        };

    public EquipoConectado Sample() => new(Pantallas(), Audio());

    /// <summary>
    /// Resolutions are read first, in their own query, so a failure there leaves monitors listed
    /// without resolution instead of dropping the whole list.
    /// </summary>
    private static IReadOnlyList<Pantalla> Pantallas() {
        try {
            var resoluciones = Resoluciones();
            var lista = new List<Pantalla>();
            var scope = new ManagementScope(@"root\wmi");
            using var query = new ManagementObjectSearcher(scope,
                new ObjectQuery(
                    "SELECT InstanceName, ManufacturerName, UserFriendlyName FROM WmiMonitorID"));
            foreach (var m in query.Get().Cast<ManagementObject>()) {
                using (m) {
                    string fabricante = Fabricante(Texto(m["ManufacturerName"]));
                    string modelo = Texto(m["UserFriendlyName"]);
                    string instance = m["InstanceName"] as string ?? "";
                    string nombre = Juntar(fabricante, modelo);
                    // A monitor with neither maker nor model is skipped; one with a name but no
                    // matching instance gets an empty resolution.
                    if (nombre.Length == 0) continue;
                    lista.Add(new Pantalla(nombre,
                        resoluciones.GetValueOrDefault(instance, "")));
                }
            }
            return lista;
        } catch {
            return [];
        }
    }

    // Resolución del modo preferido de cada panel, por instancia.
    private static Dictionary<string, string> Resoluciones() {
        // Cada consulta cae por su lado: si esta falla, no se pierde también
        // el fabricante de arriba.
        var porInstancia = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try {
            var scope = new ManagementScope(@"root\wmi");
            using var query = new ManagementObjectSearcher(scope,
                new ObjectQuery(
                    "SELECT InstanceName, PreferredMonitorSourceModeIndex, " +
                    "MonitorSourceModes FROM WmiMonitorListedSupportedSourceModes"));
            foreach (var m in query.Get().Cast<ManagementObject>()) {
                using (m) {
                    // The inner try keeps one malformed entry from discarding the resolutions
                    // already collected for other instances.
                    try {
                        string instance = m["InstanceName"] as string ?? "";
                        if (instance.Length == 0) continue;
                        var modos = m["MonitorSourceModes"] as ManagementBaseObject[];
                        if (modos is null || modos.Length == 0) continue;
                        int i = Convert.ToInt32(m["PreferredMonitorSourceModeIndex"] ?? 0);
                        // An out-of-range preferred index falls back to the first listed mode
                        // instead of throwing.
                        if (i < 0 || i >= modos.Length) i = 0;
                        var modo = modos[i];
                        int ancho = Convert.ToInt32(modo["HorizontalActivePixels"] ?? 0);
                        int alto = Convert.ToInt32(modo["VerticalActivePixels"] ?? 0);
                        // Zero or missing dimensions leave the instance out, so the caller shows
                        // an empty resolution.
                        if (ancho > 0 && alto > 0) porInstancia[instance] = $"{ancho}×{alto}";
                    } catch {
                        // Un modo defectuoso no tira a los demás.
                    }
                }
            }
        } catch {
            // Sin la clase WMI: las pantallas quedan sin resolución.
        }
        return porInstancia;
    }

    // WmiMonitorID entrega los textos como ushort[] terminados en nulo.
    private static string Texto(object? crudo) {
        if (crudo is not ushort[] cs) return "";
        var sb = new StringBuilder(cs.Length);
        foreach (var c in cs) {
            // The array is padded with zeros after the text; everything from the first zero on is
            // ignored.
            if (c == 0) break;
            sb.Append((char)c);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// An unknown code is shown as the raw code, e.g. "XYZ" stays "XYZ".
    /// </summary>
    private static string Fabricante(string codigo) =>
        codigo.Length == 0 ? "" : Fabricantes.GetValueOrDefault(codigo, codigo);

    // UserFriendlyName a veces ya lleva el fabricante delante ("SAMSUNG S…");
    // no se repite.
    private static string Juntar(string fabricante, string modelo) {
        if (modelo.Length == 0) return fabricante;
        if (fabricante.Length == 0) return modelo;
        // With "SAM" mapped to "Samsung" and model "SAMSUNG S24", the case-insensitive prefix
        // match returns just the model.
        return modelo.StartsWith(fabricante, StringComparison.OrdinalIgnoreCase)
            ? modelo
            : fabricante + " " + modelo;
    }

    private static IReadOnlyList<Sonido> Audio() {
        try {
            // Win32_SoundDevice: nombre y estado de cada dispositivo de audio.
            var lista = new List<Sonido>();
            using var query = new ManagementObjectSearcher(
                "SELECT Name, Status FROM Win32_SoundDevice");
            foreach (var m in query.Get().Cast<ManagementObject>()) {
                using (m) {
                    string nombre = (m["Name"] as string ?? "").Trim();
                    if (nombre.Length == 0) continue;
                    lista.Add(new Sonido(nombre, (m["Status"] as string ?? "").Trim()));
                }
            }
            // Grouped by Correcto with false first, then by name in the current culture.
            return [.. lista.OrderBy(p => p.Correcto).ThenBy(p => p.Nombre, StringComparer.CurrentCulture)];
        } catch {
            return [];
        }
    }
}
