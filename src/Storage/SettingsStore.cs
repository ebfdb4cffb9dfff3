/*
 * Stores the agent's settings as indented camelCase JSON in a per-user local data folder, next to
 * the two database files. Defaults are used whenever the file is missing or unreadable. An empty
 * update channel is filled from a machine-wide registry value, and Save writes back whatever the
 * object holds.
 */
using System.IO;
using System.Text.Json;
using Vigia.Agent.Sampling;

namespace Vigia.Agent.Storage;

public static class SettingsStore
{
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vigia");

    public static string SettingsPath => Path.Combine(DataDirectory, "ajustes.json");
    public static string HistoryPath => Path.Combine(DataDirectory, "historial.db");
    public static string InventarioPath => Path.Combine(DataDirectory, "inventario.db");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static Settings Load()
    {
        Settings settings;
        try
        {
            // A file containing JSON null also falls back to defaults, while invalid JSON or a
            // read error lands in the catch.
            settings = File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath), Json) ?? new()
                : new Settings();
        }
        catch
        {
            settings = new Settings();
        }

        // Si no hay canal de actualizaciones guardado, se toma el que fijó el
        // instalador en la clave de equipo, si lo hay.
        if (string.IsNullOrWhiteSpace(settings.CanalActualizaciones))
            settings.CanalActualizaciones = LeerCanalDelEquipo() ?? "";
        return settings;
    }

    private const string ClaveEquipo = @"SOFTWARE\valrevo-it\Vigia";

    private static string? LeerCanalDelEquipo()
    {
        try
        {
            // Opens the 64-bit registry view explicitly, so a 32-bit process reads the same HKLM
            // key. A missing key yields null, and the value lookup is skipped.
            using var clave = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(ClaveEquipo);
            var canal = clave?.GetValue("Canal") as string;
            // Blank values count as absent, and a non-string value also gives null through the as
            // cast.
            return string.IsNullOrWhiteSpace(canal) ? null : canal.Trim();
        }
        catch
        {
            return null;
        }
    }

    public static void Save(Settings settings)
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, Json));
        }
        catch { /* sin permisos de escritura; se conservan en memoria */ }
    }
}
