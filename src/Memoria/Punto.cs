namespace Vigia.Agent.Memoria;

// Un punto en la memoria: su vector (la huella semántica) y su contenido.
internal sealed record Punto(
    string Id,
    float[] Vector,
    Apunte Contenido);
