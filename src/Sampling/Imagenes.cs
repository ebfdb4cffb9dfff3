/*
 * Records describing locally stored Docker images, volumes and networks, each adding read-only
 * properties that turn raw counts, byte sizes and ids into display text.
 */
namespace Vigia.Agent.Sampling;

/// <summary>Una imagen de Docker almacenada localmente.</summary>
public sealed record Imagen(string Id, string Etiqueta, long Bytes, DateTimeOffset Creada, int Contenedores)
{
    public bool EnUso => Contenedores > 0;
    public string Tamano => Legible.Humano(Bytes);
    /// <summary>
    /// Zero reads as unused and one takes the singular, so 3 gives "3 contenedores".
    /// </summary>
    public string Uso => Contenedores switch
    {
        0 => "sin usar",
        1 => "1 contenedor",
        _ => $"{Contenedores} contenedores",
    };
}

/// <summary>Un volumen de Docker.</summary>
public sealed record Volumen(string Nombre, string Driver, long Bytes, int Referencias, DateTimeOffset? Creado, string Ruta)
{
    public bool Huerfano => Referencias == 0;
    /// <summary>
    /// A negative byte count means the size is unknown and is shown as a dash.
    /// </summary>
    public string Tamano => Bytes >= 0 ? Legible.Humano(Bytes) : "—";
    public string Uso => Referencias == 0 ? "ningún contenedor" : $"{Referencias} contenedor(es)";
}

/// <summary>Una red de Docker.</summary>
public sealed record Red(string Id, string Nombre, string Driver, string Alcance, IReadOnlyList<string> Contenedores)
{
    /// <summary>
    /// Ids of twelve characters or fewer are kept whole.
    /// </summary>
    public string IdCorto => Id.Length <= 12 ? Id : Id[..12];
    public string Miembros => Contenedores.Count == 0 ? "vacía" : string.Join(", ", Contenedores);
}
