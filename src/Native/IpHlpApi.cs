using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Vigia.Agent.Native;

/// <summary>Las tablas TCP y UDP del sistema, IPv4 e IPv6, con el proceso dueño de cada socket.</summary>
internal static class IpHlpApi
{
    private const int AfInet = 2, AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5, UdpTableOwnerPid = 1;
    private const uint ErrorInsufficientBuffer = 122;

    private delegate uint Tabla(IntPtr tabla, ref int tamano, bool ordenar, int familia, int clase, uint reservado);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(IntPtr tabla, ref int tamano, bool ordenar, int familia, int clase, uint reservado);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedUdpTable(IntPtr tabla, ref int tamano, bool ordenar, int familia, int clase, uint reservado);

    public static List<PortRow> GetAllPorts()
    {
        var filas = new List<PortRow>();
        // MIB_TCPROW_OWNER_PID: estado, dirección local, puerto, dirección remota, puerto, pid.
        foreach (var b in Filas(GetExtendedTcpTable, AfInet, TcpTableOwnerPidAll, 24))
            filas.Add(new("TCP", new IPAddress(b.Skip(4).Take(4).ToArray()), Puerto(b, 8),
                new IPAddress(b.Skip(12).Take(4).ToArray()), Puerto(b, 16), (TcpState)BitConverter.ToInt32(b, 0), BitConverter.ToUInt32(b, 20)));
        // MIB_TCP6ROW_OWNER_PID: local (16 + ámbito), puerto, remota (16 + ámbito), puerto, estado, pid.
        foreach (var b in Filas(GetExtendedTcpTable, AfInet6, TcpTableOwnerPidAll, 56))
            filas.Add(new("TCP", Ip6(b, 0), Puerto(b, 20), Ip6(b, 24), Puerto(b, 44),
                (TcpState)BitConverter.ToInt32(b, 48), BitConverter.ToUInt32(b, 52)));
        // MIB_UDPROW_OWNER_PID y MIB_UDP6ROW_OWNER_PID: sin extremo remoto ni estado.
        foreach (var b in Filas(GetExtendedUdpTable, AfInet, UdpTableOwnerPid, 12))
            filas.Add(new("UDP", new IPAddress(b.Take(4).ToArray()), Puerto(b, 4), IPAddress.Any, 0, null, BitConverter.ToUInt32(b, 8)));
        foreach (var b in Filas(GetExtendedUdpTable, AfInet6, UdpTableOwnerPid, 28))
            filas.Add(new("UDP", Ip6(b, 0), Puerto(b, 20), IPAddress.IPv6Any, 0, null, BitConverter.ToUInt32(b, 24)));
        return filas;
    }

    /// <summary>Alcanzable desde otra máquina: todo lo que no sea el bucle local.</summary>
    public static bool IsExposed(IPAddress ip) =>
        !IPAddress.IsLoopback(ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip);

    /// <summary>Las filas de una tabla, en bytes; ninguna si la llamada falla.</summary>
    private static List<byte[]> Filas(Tabla llamada, int familia, int clase, int ancho)
    {
        var tamano = 0;
        // La tabla puede crecer entre la pregunta por el tamaño y la lectura: se reintenta.
        for (var intento = 0; intento < 5; intento++)
        {
            var buffer = Marshal.AllocHGlobal(Math.Max(tamano, 4));
            try
            {
                var r = llamada(buffer, ref tamano, false, familia, clase, 0);
                if (r == ErrorInsufficientBuffer) continue;
                if (r != 0) return [];
                var filas = new List<byte[]>();
                for (int i = 0, n = Marshal.ReadInt32(buffer); i < n; i++)
                {
                    var fila = new byte[ancho];
                    Marshal.Copy(buffer + 4 + i * ancho, fila, 0, ancho);
                    filas.Add(fila);
                }
                return filas;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        return [];
    }

    // El puerto viene en orden de red en los dos bytes bajos del DWORD.
    private static int Puerto(byte[] b, int i) => b[i] << 8 | b[i + 1];

    private static IPAddress Ip6(byte[] b, int i) => new(b.Skip(i).Take(16).ToArray(), BitConverter.ToUInt32(b, i + 16));
}
