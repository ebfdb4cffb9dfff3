namespace Vigia.Agent.Memoria;

/// Resultado de vectorizar un lote de textos: los vectores o un fallo amable.
internal sealed record Vectorizacion(IReadOnlyList<float[]>? Vectores, string? Fallo)
{
	/// <summary>
	/// Success depends only on Vectores being non-null; Fallo is ignored.
	/// </summary>
	public bool Ok => Vectores is not null;

	public static Vectorizacion Falla(string motivo) => new(null, motivo);
}
