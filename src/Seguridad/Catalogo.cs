/*
 * Two immutable records: a catalog holding an integer schema, an update timestamp and a read-only
 * list of rule entries.
 */
using System;
using System.Collections.Generic;

namespace Vigia.Agent.Seguridad;

/// <summary>
/// Cve is the only optional field, and it defaults to null.
/// </summary>
public sealed record ReglaVulnerabilidad(
    string Id,
    string Producto,
    string Nombre,
    string Editor,
    string AntesDe,
    string Gravedad,
    string Resumen,
    string Remedio,
    string? Cve = null);

public sealed record CatalogoJson(
    int Esquema,
    DateTimeOffset Actualizado,
    IReadOnlyList<ReglaVulnerabilidad> Reglas);
