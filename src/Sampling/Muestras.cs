/*
 * Declares the immutable records that carry one reading each of the machine, CPU, memory, GPU,
 * sensors, disks, processes and ports, plus small enums for sensor kind and for measurement and
 * wireless state. The only computed member is EnUsoGb on MemorySample.
 */
namespace Vigia.Agent.Sampling;

// Las muestras que los samplers entregan al Collector y que viajan en el Snapshot.

public sealed record MachineInfo(
    string Nombre, string Usuario, string SistemaOperativo,
    string CpuModelo, string CpuGhz, int NucleosFisicos, int NucleosLogicos,
    double RamTotalGb, string GpuModelo, string Placa, bool Elevado);

/// <summary>Uso total y por núcleo, en %; procesos, hilos y handles del sistema.</summary>
public sealed record CpuSample(double Uso, double[] Nucleos, int Procesos, int Hilos, int Handles);

public sealed record MemorySample(
    double UsoPct, double TotalGb, double SistemaGb, double CacheGb, double DisponibleGb,
    double ConfirmadaGb, double LimiteConfirmadoGb, double PaginacionUsadaGb)
{
    /// <summary>
    /// Derived on every read rather than stored: TotalGb 16 and DisponibleGb 5.5 give 10.5 GB in
    /// use.
    /// </summary>
    public double EnUsoGb => TotalGb - DisponibleGb;
}

/// <summary>
/// Uso, MemoriaPct and MemoriaUsadaGb are each nullable, so a reading can lack any of them on its
/// own.
/// </summary>
public sealed record GpuSample(double? Uso, double? MemoriaPct, double? MemoriaUsadaGb, string? Nota, bool Soportado);

public enum SensorType { Temperature, Fan }

/// <summary>
/// Valor is nullable so a sensor can be listed without a reading. ThermalSampler does that when
/// access is denied and puts the reason in Nota.
/// </summary>
public sealed record SensorSample(string Etiqueta, SensorType Tipo, double? Valor, string Unidad, string? Nota = null);

public sealed record DiskSample(string Letra, string Etiqueta, double UsadoGb, double TotalGb, double IoMbs, string Tipo);

public sealed record ProcessSample(
    int Pid, int PidPadre, string Exe, string App, string Usuario,
    double CpuPct, double MemoriaMb, double DiscoMbs, double? RedMbs,
    string? Ruta, string Editor, DateTime? Arranque);

/// <summary>
/// Estado holds text such as "Escuchando" or "Establecida", and DestinoRemoto holds a host:port
/// string. RemotoSampler matches and parses these exact forms.
/// </summary>
public sealed record PortSample(
    int Puerto, string Protocolo, string Estado, string Exe, string App, int Pid,
    string DireccionLocal, string DestinoRemoto, string Riesgo, string RiesgoMotivo,
    bool Expuesto, string? Servicio, int Instancias);

public enum EstadoMedida { Ok, YaMidiendo, Fallo }

public enum EstadoInalambrico { SinAdaptador, Desconectado, NoLegible, Conectado }
