namespace Vigia.Agent.Sampling;

/// <summary>Catálogo: una categoría fila a fila (concepto, sus bytes) — con activos/totales.</summary>
public sealed record Ocupacion(string Concepto, int Total, int Activos, long Bytes, long Recuperables)
{
    public string Tamano => Legible.Humano(Bytes);
    /// <summary>
    /// Zero or negative reclaimable shows a dash, not a size.
    /// </summary>
    public string Recuperable => Recuperables > 0 ? Legible.Humano(Recuperables) : "—";
    /// <summary>
    /// Zero Bytes gives 0 instead of dividing by zero; 250 of 1000 gives 25, and midpoints round to
    /// even.
    /// </summary>
    public int PorcentajeRecuperable => Bytes > 0 ? (int)Math.Round(Recuperables * 100d / Bytes) : 0;
}

/// <summary>Por contenedor: CPU en % y la memoria en uso y su límite.</summary>
/// <param name="CpuPct">Vacío si el motor no informa el % de CPU — no se estima.</param>
public sealed record ConsumoContenedor(string Id, double? CpuPct, double MemoriaMb, double MemoriaLimiteMb);
