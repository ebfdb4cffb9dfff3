using System.Management;

namespace Vigia.Agent.Sampling;

/// <summary>
/// Temperaturas de las zonas térmicas ACPI. Windows sólo las enseña a un administrador; sin
/// permisos se devuelve un sensor sin lectura que dice por qué.
/// </summary>
public sealed class ThermalSampler
{
    public IReadOnlyList<SensorSample> Sample(int umbralTemp)
    {
        try
        {
            using var q = new ManagementObjectSearcher(@"root\WMI", "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            return q.Get().Cast<ManagementObject>().Select(o =>
            {
                // Décimas de kelvin.
                var celsius = Math.Round(Convert.ToDouble(o["CurrentTemperature"]) / 10 - 273.15, 1);
                var nombre = o["InstanceName"]?.ToString() ?? "";
                return new SensorSample(
                    "Zona térmica " + nombre.Split('\\').Last().Replace("_0", ""),
                    SensorType.Temperature, celsius, "°C",
                    celsius >= umbralTemp ? $"por encima del umbral de {umbralTemp} °C" : null);
            }).ToList();
        }
        catch (ManagementException e) when (e.ErrorCode == ManagementStatus.AccessDenied)
        {
            return [new SensorSample("Temperatura", SensorType.Temperature, null, "°C",
                "Windows solo deja leer los sensores a un administrador.")];
        }
        // Sin la clase (o sin WMI, como en Mono) el equipo no expone sensores.
        catch { return []; }
    }
}
