namespace Vigia.Agent.Router;

/// <summary>Estado del router.</summary>
public sealed record EstadoRouter(
    string Identidad, string Modelo, string Version, string Arquitectura,
    string Encendido, double? CpuPct, long MemoriaLibre, long MemoriaTotal,
    long DiscoLibre, long DiscoTotal, int Cpus);
