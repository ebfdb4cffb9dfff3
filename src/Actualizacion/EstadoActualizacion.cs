/*
 * Holds an immutable snapshot of update status, with current and available versions, state,
 * detail, notes, last check time and download progress, and a factory for the state before any
 * check.
 */
using System;
using System.Collections.Generic;

namespace Vigia.Agent.Actualizacion;

public sealed record EstadoActualizacion(
    string VersionActual,
    string? VersionDisponible,
    EstadoCanal Estado,
    string? Detalle,
    IReadOnlyList<string> Notas,
    DateTimeOffset? UltimaComprobacion,
    int ProgresoPct,
    long DescargadosBytes,
    long TotalBytes,
    double VelocidadMbs,
    string Canal)
{
    /// <summary>
    /// A non-empty canal gives Ok with no detail, while an empty one gives NoDisponible with a
    /// message. All progress counters start at zero.
    /// </summary>
    public static EstadoActualizacion Inicial(string versionActual, string canal) =>
        new(versionActual, null, canal.Length > 0 ? EstadoCanal.Ok : EstadoCanal.NoDisponible,
            canal.Length > 0 ? null : "No hay canal de actualizaciones configurado.",
            Array.Empty<string>(), null, 0, 0, 0, 0, canal);
}
