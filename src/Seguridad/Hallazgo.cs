namespace Vigia.Agent.Seguridad;

/// <summary>
/// Un hallazgo de seguridad: una comprobación del equipo con su gravedad, una explicación legible y la
/// recomendación para corregirlo.
/// </summary>
public sealed record Hallazgo(
    string Id,
    Gravedad Gravedad,
    string Area,
    string Titulo,
    string Detalle,
    string Remedio,
    string? Evidencia = null,
    string? Referencia = null,
    string? Riesgo = null,
    Correccion? Correccion = null)
{
    /// <summary>
    /// Every value other than Critica, Alta or Media falls to "Baja", including values outside the
    /// enum.
    /// </summary>
    public string GravedadTexto => Gravedad switch
    {
        Gravedad.Critica => "Crítica",
        Gravedad.Alta => "Alta",
        Gravedad.Media => "Media",
        _ => "Baja",
    };
}

/// <summary>
/// Resultado de una auditoría: los hallazgos, las comprobaciones hechas y una marca de tiempo.
/// </summary>
public sealed record Auditoria(
    DateTimeOffset Marca,
    IReadOnlyList<Hallazgo> Hallazgos,
    int Comprobaciones,
    IReadOnlyList<string>? NoAplicables,
    bool Elevado)
{
    /// <summary>
    /// Each read builds a new instance stamped with the current time.
    /// </summary>
    public static Auditoria Vacia =>
        new(DateTimeOffset.Now, Array.Empty<Hallazgo>(), 0, Array.Empty<string>(), false);

    public int Criticas => Hallazgos.Count(h => h.Gravedad == Gravedad.Critica);
    public int Altas => Hallazgos.Count(h => h.Gravedad == Gravedad.Alta);

    /// <summary>
    /// Three findings with one critical and one high over 12 checks read "3 hallazgos (1 críticos,
    /// 1 altos) · 12 comprobaciones".
    /// </summary>
    public string Resumen => Hallazgos.Count == 0
        ? $"Sin hallazgos · {Comprobaciones} comprobaciones"
        : $"{Hallazgos.Count} hallazgos ({Criticas} críticos, {Altas} altos) · {Comprobaciones} comprobaciones";
}
