namespace Vigia.Agent.Sampling;

/// <summary>La CASTA del agresor: el agrupamiento semántico
/// estable con nombre español.</summary>
public enum Culpa
{
    /// <summary>
    /// Value zero, so default(Culpa) and any unset Causa read as Ninguna.
    /// </summary>
    Ninguna,
    Disco,
    Memoria,
    Interrupciones,
    Cpu,
    Termico,
    Red,
    Oscilador,
    Cable,
    Plan
}

/// <summary>La UNIDAD SEMÁNTICA de la boca del vigía: siempre un
/// Culpa + su frase, con el culpable, la evidencia y la acción.</summary>
public sealed record Veredicto(
    Culpa Causa,
    string Titulo,
    string Detalle,
    string Culpable,
    string Evidencia,
    string Accion);
