/*
 * Record of a path and value, with optional number, text and flags that default to false.
 */
namespace Vigia.Agent.Seguridad;

public sealed record CambioRegistro(
    string Ruta,
    string Valor,
    int? Numero = null,
    string? Texto = null,
    bool Expandible = false,
    bool Borrar = false,
    bool Sensible = false);
