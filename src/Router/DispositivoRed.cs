namespace Vigia.Agent.Router;

/// <summary>Alguien conectado al router: nace del DHCP o de la tabla ARP.</summary>
public sealed record DispositivoRed(
    string Ip, string Mac, string Nombre, string Fabricante,
    string Interfaz, bool Activo, string Origen, string Detalle);
