namespace Vigia.Agent.Sampling;

/// <summary>Un puerto que el contenedor publica en la máquina.</summary>
public sealed record PuertoPublicado(int PuertoEquipo, int PuertoContenedor, string Protocolo, string Ip);

/// <summary>Un contenedor de Docker corriendo o parado.</summary>
public sealed record Contenedor(
    string Id,
    string Nombre,
    string Imagen,
    string Estado,
    string Situacion,
    IReadOnlyList<PuertoPublicado> Puertos)
{
    public bool Corriendo => Situacion == "running";
    public bool EnPausa => Situacion == "paused";

    /// <summary>
    /// Longer ids keep only their first 12 characters.
    /// </summary>
    public string IdCorto => Id.Length <= 12 ? Id : Id[..12];

    /// <summary>
    /// Protocol and IP are omitted, so a pair published for two protocols appears twice.
    /// </summary>
    public string PuertosTexto => Puertos.Count == 0
        ? "—"
        : string.Join(", ", Puertos.Select(p => $"{p.PuertoEquipo}→{p.PuertoContenedor}"));
}
