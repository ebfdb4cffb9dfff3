using System.Net;
using System.Net.NetworkInformation;

namespace Vigia.Agent.Native;

/// <summary>
/// One row from a Windows port/connection enumeration. Addresses are
/// IPAddress (not strings) because IPv6 has zone-id semantics that string
/// formatting can hide.
///
/// State is null for protocols without one (UDP).
/// </summary>
internal sealed record PortRow(
    string Protocol,
    IPAddress LocalAddress,
    int LocalPort,
    IPAddress RemoteAddress,
    int RemotePort,
    TcpState? State,
    uint OwningPid);
