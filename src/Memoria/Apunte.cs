namespace Vigia.Agent.Memoria;

/// <summary>
/// Una línea atómica de memoria que el Vigía quiere recordar entre sesiones.
/// Inmutable.
/// </summary>
public sealed record Apunte(
    string Texto,
    string Origen,
    DateTimeOffset Cuando,
    string Clave = "")
{
    /// <summary>Texto vacío o solo whitespace no se acepta como apunte válido.</summary>
    public bool Valido => !string.IsNullOrWhiteSpace(Texto);
}
