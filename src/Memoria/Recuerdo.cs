namespace Vigia.Agent.Memoria;

/// <summary>
/// Un recuerdo de la memoria del agente: una observación con su
/// momento, su origen y su relevancia.
/// </summary>
public sealed record Recuerdo(
    string Texto,
    string Origen,
    DateTimeOffset Cuando,
    double Relevancia);
