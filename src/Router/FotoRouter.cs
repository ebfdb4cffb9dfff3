using System;
using System.Collections.Generic;

namespace Vigia.Agent.Router;

/// <summary>
/// Un cliente enganchado a una radio Wifi del router.
/// </summary>
public sealed record ClienteWifi(
    string Mac,
    string Nombre,
    string Interfaz,
    int? SenalDbm,          // en dBm; null si el panel no la da
    string? Velocidad,      // p. ej. "867 Mb/s"
    string? Conectado);     // tiempo conectado

/// <summary>
/// Lo que el programa ha podido recoger del router en un turno.
///
/// Cada lista puede llegar vacía o null. Lo que no se ha entendido va a
/// <see cref="NoSePudo"/>.
///
/// <see cref="AvisoTls"/> lleva el aviso relacionado con el certificado TLS
/// del router, si lo hay.
///
/// <see cref="HayRadio"/> y <see cref="HayTasas"/> indican si la foto trae
/// datos de Wifi y de tasas.
/// </summary>
public sealed record FotoRouter(
    DateTimeOffset Momento,
    EstadoRouter Estado,
    IReadOnlyList<InterfazRouter>? Interfaces,
    IReadOnlyList<DispositivoRed>? Dispositivos,
    IReadOnlyList<ClienteWifi>? Wifi,
    bool HayRadio,
    bool HayTasas,
    string? AvisoTls,
    IReadOnlyList<string> NoSePudo);
