using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Vigia.Agent.Sampling;

/// <summary>
/// Los túneles VPN del equipo. NetworkInterface los ve: por el nombre o la
/// descripción del adaptador (WireGuard, Tailscale, ZeroTier, NordVPN,
/// Proton VPN, OpenVPN) o por su tipo NetworkInterfaceType.Ppp o Tunnel.
/// Sin servicio, sin dependencia: las interfaces existen o no.
/// "VPN de Windows" si es un WAN Miniport del propio Windows; "Túnel" si es
/// un túnel sin producto conocido. No se inventa un nombre.
/// </summary>
public sealed class AdaptadorSampler
{
  private const string VpnDeWindows = "VPN de Windows";

  public IReadOnlyList<Tunel>? Sample()
  {
    try
    {
      var encontrados = new List<Tunel>();
      foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
      {
        if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

        var descripcion = nic.Description ?? "";
        var nombre = nic.Name ?? "";
        // Product matching runs first, so a named product is kept even when Windows reports its
        // adapter as an ordinary Ethernet type.
        var producto = Producto(descripcion, nombre);
        if (producto is null
            && nic.NetworkInterfaceType is not (NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel))
          continue;      // Es un adaptador cualquiera, no un VPN.

        var arriba = nic.OperationalStatus == OperationalStatus.Up;
        // A known product shows up even while down, so an installed but disconnected VPN stays
        // visible; unnamed tunnels and the Windows WAN Miniports, which always exist, are listed
        // only when up.
        if (!arriba && producto is null or VpnDeWindows) continue;

        encontrados.Add(new Tunel(
          nombre.Length > 0 ? nombre : descripcion,
          producto ?? "Túnel",
          Direccion(nic),
          arriba));
      }

      // Live tunnels come first, then by product and name in the current culture.
      return encontrados
        .OrderByDescending(t => t.Arriba)
        .ThenBy(t => t.Producto, StringComparer.CurrentCulture)
        .ThenBy(t => t.Nombre, StringComparer.CurrentCulture)
        .ToList();
    }
    catch (Exception)
    {
      return null;     // Una lectura rota es un hueco, no un dato falso.
    }
  }

  /// El producto cuya marca aparece en la descripción o en el nombre del
  /// adaptador; null si no es ninguno conocido.
  private static string? Producto(string descripcion, string nombre)
  {
    // The first matching pair wins, so "wintun" and "tap-window" resolve to their product before
    // the generic "wan miniport" entry.
    foreach (var (marca, etiqueta) in Productos)
      if (descripcion.Contains(marca, StringComparison.OrdinalIgnoreCase)
        || nombre.Contains(marca, StringComparison.OrdinalIgnoreCase))
        return etiqueta;
    return null;
  }

  /// La IPv4 del adaptador; si no la hay, la IPv6 que no sea de enlace local.
  private static string Direccion(NetworkInterface nic)
  {
    try
    {
      var props = nic.GetIPProperties().UnicastAddresses;
      var v4 = props.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
      if (v4 is not null) return v4.Address.ToString();
      var v6 = props.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6
                                   && !a.Address.IsIPv6LinkLocal);
      // An adapter with only link-local IPv6 or no addresses shows the dash.
      return v6?.Address.ToString() ?? "—";
    }
    catch { return "—"; }
  }

  /// <summary>
  /// Keys are lowercase substrings matched ignoring case against both description and name.
  /// </summary>
  private static readonly (string, string)[] Productos =
  [
    ("wireguard", "WireGuard"), ("wintun", "WireGuard"),
    ("tailscale", "Tailscale"),
    ("zerotier", "ZeroTier"),
    ("nordlynx", "NordVPN"),
    ("proton", "Proton VPN"),
    ("openvpn", "OpenVPN"), ("tap-window", "OpenVPN"),
    ("wan miniport", VpnDeWindows),
  ];
}
