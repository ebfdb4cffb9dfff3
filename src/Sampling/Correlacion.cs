using System.Globalization;
using Vigia;

namespace Vigia.Agent.Sampling;

/// Un proyecto que se está desarrollando ahora mismo: el programa que pisa el
/// disco, las herramientas que lo rodean y lo que cuesta tenerlo en marcha.
public sealed record Proyecto(string Nombre, string Ruta, string Herramientas,
                              int Procesos, double CpuPct, double MemoriaMb)
{
    /// <summary>
    /// Megabytes become bytes by 1024 squared, and the cast drops any fraction: 1.5 gives 1572864.
    /// </summary>
    public string MemoriaTexto => Legible.Humano((long)(MemoriaMb * 1024 * 1024));
    /// <summary>
    /// A fixed es-ES culture gives a decimal comma whatever the machine culture, so 12.5 shows as
    /// "12,5 %".
    /// </summary>
    public string CpuTexto     => $"{CpuPct.ToString("0.0", CultureInfo.GetCultureInfo("es-ES"))} %";
}

/// Datos de un proceso arrancado desde una carpeta de desarrollo.
public sealed record ProcesoUbicado(int Pid, string Exe, string Directorio,
                                    string Proyecto, string LineaComandos);

/// Una muestra de la prueba de velocidad.
public sealed record PruebaVelocidad(DateTimeOffset Marca, double BajadaMbps,
                                     double SubidaMbps, double LatenciaMs,
                                     double JitterMs, double PerdidaPct)
{
    /// <summary>
    /// This uses the current culture, unlike the CPU text.
    /// </summary>
    public string Bajada  => $"{BajadaMbps:0.0} Mb/s";
    public string Subida  => $"{SubidaMbps:0.0} Mb/s";
    /// <summary>
    /// Zero or negative latency shows a dash. NaN fails the comparison and is still formatted.
    /// </summary>
    public string Latencia => !(LatenciaMs <= 0) ? $"{LatenciaMs:0} ms" : "—";
}

/// Un objetivo contra el que se mide el tiempo de respuesta.
public sealed record Destino(string Titulo, string Host);
