namespace Vigia.Agent.Sampling;

/// <summary>Las señales objetivas que mide el vigía.</summary>
public sealed record Sintomas(
    double DiscoInactivoPct,
    double DiscoEsperaMs,
    double DiscoCola,
    double FallosDuros,
    double ColaCpu,
    double CpuPct,
    double RendimientoCpuPct)
{
    /// <summary>Sin medición todavía: todo bien.</summary>
    public static Sintomas Vacio => new(100, 0, 0, 0, 0, 0, 100);
}
