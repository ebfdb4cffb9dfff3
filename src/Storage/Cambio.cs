namespace Vigia.Agent.Storage;

/// <summary>Un cambio registrado, inmutable. Antes es el valor como estaba antes del cambio.</summary>
public sealed record Cambio(
    DateTimeOffset Cuando,
    string Categoria,
    string Clase,
    string Clave,
    string Descripcion,
    string? Antes);
