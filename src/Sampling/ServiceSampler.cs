using System.Management;

namespace Vigia.Agent.Sampling;

/// <summary>Los servicios de Windows con su estado, su modo de inicio y el proceso que los aloja.</summary>
public sealed class ServiceSampler
{
    public IReadOnlyList<ServiceSample> Sample()
    {
        try
        {
            using var q = new ManagementObjectSearcher("SELECT Name, DisplayName, State, StartMode, ProcessId FROM Win32_Service");
            return q.Get().Cast<ManagementObject>()
                .Select(o => new ServiceSample(
                    o["Name"]?.ToString() ?? "",
                    o["DisplayName"]?.ToString() ?? "",
                    o["State"]?.ToString() switch
                    {
                        "Running" => "En ejecución",
                        "Stopped" => "Detenido",
                        "Paused" => "En pausa",
                        var otro => otro ?? "—",
                    },
                    o["StartMode"]?.ToString() switch
                    {
                        "Auto" => "Automático",
                        "Manual" => "Manual",
                        "Disabled" => "Deshabilitado",
                        var otro => otro ?? "—",
                    },
                    Convert.ToInt32(o["ProcessId"] ?? 0)))
                .OrderBy(s => s.Descripcion, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        // Sin WMI (Mono lanza NotImplementedException) no se pueden leer: lista vacía.
        catch { return []; }
    }
}
