/*
 * Defines immutable records that bundle one moment's sampled machine readings under one timestamp,
 * together with attached notices.
 */
using System;
using System.Collections.Generic;

namespace Vigia.Agent.Sampling;

/// <summary>
/// Accion defaults to null, so a notice may carry only text.
/// </summary>
public sealed record Aviso(string Texto, string? Accion = null);

/// <summary>
/// Only Lentitud is optional and defaults to null; every other member must be passed in order.
/// </summary>
public sealed record Snapshot(
    DateTimeOffset Marca,
    MachineInfo Maquina,
    CpuSample Cpu,
    MemorySample Memoria,
    GpuSample Gpu,
    IReadOnlyList<SensorSample> Termico,
    IReadOnlyList<ProcessSample> Procesos,
    IReadOnlyList<PortSample> Puertos,
    IReadOnlyList<DiskSample> Discos,
    NetworkSample Red,
    IReadOnlyList<ConnectionSample> Conexiones,
    AccesoRemoto Remoto,
    IReadOnlyList<AlertSample> Alertas,
    LiveHistory Historia,
    string TiempoEncendido,
    IReadOnlyList<Aviso> Avisos,
    Veredicto? Lentitud = null);
