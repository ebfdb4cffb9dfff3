namespace Vigia.Agent.Memoria;

// Un acierto de una búsqueda: el texto hallado, su origen y cuánto se le parece la consulta.
internal sealed record Acierto(
    double Puntuacion,
    string Texto,
    string Origen,
    DateTimeOffset Cuando);
