using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Vigia.Agent.Native;

namespace Vigia.Agent.Sampling;

/// <summary>
/// Builds the port view from the real TCP/UDP tables, enriched with process
/// identity and a security classification.
/// 
/// The interesting case is a listener: it tells the administrator "this program
/// is waiting for connections", and crucially it tells them <i>which interface</i>
/// - loopback, or every network card, which makes it reachable from the LAN.
/// </summary>
public sealed class PortSampler
{

    // Ports whose listening socket deserves a human warning. Keyed by port.
    private static readonly Dictionary<int, string> SensitivePorts = new()
    {
        [21] = "FTP", [22] = "SSH", [23] = "Telnet", [135] = "RPC de Windows",
        [137] = "NetBIOS", [138] = "NetBIOS", [139] = "NetBIOS",
        [445] = "Compartir archivos SMB", [1433] = "SQL Server", [1521] = "Oracle",
        [3306] = "MySQL", [3389] = "Escritorio remoto", [5432] = "PostgreSQL",
        [5900] = "VNC", [5985] = "WinRM", [5986] = "WinRM sobre TLS",
        [6379] = "Redis", [9200] = "Elasticsearch", [11211] = "Memcached", [27017] = "MongoDB",
    };

    // What well-known ports are for, so even normal traffic reads clearly.
    private static readonly Dictionary<int, string> CommonPorts = new()
    {
        [53] = "DNS", [67] = "DHCP", [80] = "HTTP", [123] = "NTP", [143] = "IMAP",
        [443] = "HTTPS", [587] = "SMTP", [993] = "IMAPS", [1900] = "SSDP", [3000] = "Servidor de desarrollo",
        [5353] = "mDNS", [5938] = "TeamViewer", [7070] = "AnyDesk", [8080] = "HTTP alternativo",
        [9100] = "Impresión RAW"
    };

    /// <summary>Service guess for a port, or null when it is unknown.</summary>
    public static string? ServiceName(int port) =>
        SensitivePorts.GetValueOrDefault(port) ?? CommonPorts.GetValueOrDefault(port);

    public IReadOnlyList<PortSample> Sample(IReadOnlyDictionary<int, ProcessSample> byPid)
    {
        var all = IpHlpApi.GetAllPorts();

        // A server sockets once per (port, address family) - so 0.0.0.0 and :: could
        // each produce a row. Collapse them to one entry per port.
        var listenersByPort = new Dictionary<(int Port, string Proto, uint Pid), List<PortRow>>();
        var others = new List<PortRow>();

        foreach (var r in all)
        {
            // Sockets in these states are winding down or already gone, so they never produce a
            // row; TimeWait alone can number in the thousands on a busy machine.
            if (r.State is TcpState.Closed or TcpState.TimeWait or TcpState.DeleteTcb)
            {
                continue;
            }
            // UDP has no connection state, so every UDP socket is treated as a listener alongside
            // TCP sockets in Listen.
            if (r.Protocol == "UDP" || r.State == TcpState.Listen)
            {
                // Rows sharing port, protocol and owning PID form one group. Two processes on the
                // same port stay separate entries.
                var key = (r.LocalPort, r.Protocol, r.OwningPid);
                if (!listenersByPort.TryGetValue(key, out var group))
                {
                    listenersByPort[key] = group = [];
                }
                group.Add(r);
            }
            else
            {
                others.Add(r);
            }
        }

        var result = new List<PortSample>(listenersByPort.Count + others.Count);

        // Each group holds at least one row, so group[0] is always present and supplies the port,
        // protocol and PID for the whole entry.
        foreach (var (_, group) in listenersByPort)
        {
            var rep = group[0];
            // A group counts as exposed if any one of its addresses is, so a loopback IPv6 row
            // cannot hide an IPv4 wildcard on the same port.
            var exposed = group.Any(g => IpHlpApi.IsExposed(g.LocalAddress));
            var (risk, reason) = ClassifyRisk(rep, escuchando: true, exposed);

            result.Add(Build(
                rep,
                byPid,
                estado: "Escuchando",
                direccionLocal: DescribeListenAddresses(group),
                destinoRemoto: "—",
                risk,
                reason,
                expuesto: exposed,
                instancias: group.Count));
        }

        foreach (var r in others)
        {
            var exposed = IpHlpApi.IsExposed(r.LocalAddress);
            var (risk, reason) = ClassifyRisk(r, escuchando: false, exposed);

            result.Add(Build(
                r,
                byPid,
                estado: DescribeState(r, escuchando: false),
                direccionLocal: Format(r.LocalAddress, r.LocalPort),
                destinoRemoto: r.RemoteAddress is null ? "—" : Format(r.RemoteAddress, r.RemotePort),
                risk,
                reason,
                expuesto: exposed,
                instancias: 1));
        }

        // Most exposed listeners first, then by port.
        return result
            .OrderByDescending(p => p.Riesgo == "alto")
            .ThenByDescending(p => p.Estado == "Escuchando")
            .ThenBy(p => p.Puerto)
            .ToList();
    }

    private static PortSample Build(
        PortRow r,
        IReadOnlyDictionary<int, ProcessSample> byPid,
        string estado,
        string direccionLocal,
        string destinoRemoto,
        string riesgo,
        string motivo,
        bool expuesto,
        int instancias)
    {
        // A missing PID (for example a process that exited after the snapshot) gives null here,
        // and the fallbacks below handle that case.
        var p = byPid.GetValueOrDefault((int)r.OwningPid);
        // PID 4 is the kernel - it owns the SMB and HTTP.sys listeners, yet usually has
        // no entry in the process snapshot. Naming it keeps PID consistent with the name.
        var exe = p?.Exe ?? (r.OwningPid == 4 ? "System" : "—");
        var app = p?.App ?? (r.OwningPid == 4 ? "Núcleo de Windows" : "Proceso no identificado");

        return new PortSample(
            Puerto: r.LocalPort,
            Protocolo: r.Protocol,
            Estado: estado,
            Exe: exe,
            App: app,
            Pid: (int)r.OwningPid,
            DireccionLocal: direccionLocal,
            DestinoRemoto: destinoRemoto,
            Riesgo: riesgo,
            RiesgoMotivo: motivo,
            Expuesto: expuesto,
            Servicio: ServiceName(r.LocalPort),
            Instancias: instancias);
    }

    /// <summary>Collapse all-zero / link-local / loopback families into plain words.</summary>
    private static string DescribeListenAddresses(List<PortRow> group)
    {
        // A wildcard in either family means every interface, whatever the other rows bind to.
        if (group.Any(g => g.LocalAddress.Equals(IPAddress.Any) || g.LocalAddress.Equals(IPAddress.IPv6Any)))
        {
            return "Todas las interfaces"; // wildcard beats everything
        }

        var addrs = group.Select(g => g.LocalAddress).Distinct().ToList();
        if (addrs.All(IPAddress.IsLoopback))
        {
            return $"Solo este equipo:{group[0].LocalPort}";
        }
        if (addrs.Count == 1)
        {
            return Format(addrs[0], group[0].LocalPort);
        }

        // A handful of specific addresses - show the first and count the rest.
        return $"{Format(addrs[0], group[0].LocalPort)} +{addrs.Count - 1} más";
    }

    /// <summary>
    /// Security read for a socket. "Exposed" means reachable from other machines -
    /// a service that only answers on 127.0.0.1 is not part of the attack surface.
    /// </summary>
    private static (string Risk, string Reason) ClassifyRisk(PortRow r, bool escuchando, bool expuesto)
    {
        // A listener is rated by what it offers, so the remote end is ignored. A sensitive port is
        // high only when exposed and medium when local. Any other listener is medium when exposed
        // and low when local.
        if (escuchando)
        {
            if (SensitivePorts.TryGetValue(r.LocalPort, out var servicio))
            {
                return expuesto
                    ? ("alto", $"{servicio} aceptando conexiones desde la red")
                    : ("medio", $"{servicio} escuchando solo en este equipo");
            }

            return expuesto
                ? ("medio", "Escuchando en todas las interfaces de red")
                : ("bajo", "Escuchando solo en el bucle local");
        }

        // Established connection.
        if (r.RemoteAddress is not null && !IsPrivate(r.RemoteAddress))
        {
            // Either side matching counts, so a local RDP server with an internet client and an
            // outgoing SSH session both rate high.
            if (SensitivePorts.ContainsKey(r.RemotePort) || SensitivePorts.ContainsKey(r.LocalPort))
            {
                return ("alto", "Conexión a internet sobre un puerto de administración remota");
            }
            return ("bajo", "Conexión saliente a internet");
        }

        // This also covers connections with no remote address and remotes inside private space.
        return ("bajo", "Conexión dentro de la red local");
    }

    private static string DescribeState(PortRow r, bool escuchando)
    {
        if (escuchando)
        {
            return "Escuchando";
        }

        // This runs only for non-listening rows. UDP rows never reach it because they are grouped
        // as listeners, so State here is a TCP state; the null branch is a fallback.
        return r.State switch
        {
            TcpState.Established => "Establecida",
            TcpState.SynSent or TcpState.SynReceived => "Conectando",
            TcpState.FinWait1 or TcpState.FinWait2 or TcpState.CloseWait or TcpState.LastAck or TcpState.Closing => "Cerrándose",
            _ => r.State?.ToString() ?? "—"
        };
    }

    private static string Format(IPAddress addr, int port) =>
        addr.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{addr}]:{port}" : $"{addr}:{port}";

    /// <summary>True for loopback and RFC 1918 / link-local space - i.e. not internet.</summary>
    private static bool IsPrivate(IPAddress addr)
    {
        if (IPAddress.IsLoopback(addr))
        {
            return true;
        }

        if (addr.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = addr.GetAddressBytes();
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254)
                || b[0] == 0;
        }

        // IPv6: link-local (fe80::/10), unique-local (fc00::/7) or site-local (fec0::/10).
        return addr.IsIPv6LinkLocal || addr.IsIPv6SiteLocal || (addr.GetAddressBytes()[0] & 0xFE) == 0xFC;
    }
}
