/*
 * Reports the throughput of one active adapter by turning its cumulative byte counters into rates.
 * Each Sample call picks an adapter, reads its counters and compares them with the previous call's
 * stored values, so the first reading, an adapter switch or a failed read yields zero rates.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Vigia.Agent.Sampling;

public sealed class NetworkSampler
{
    private DateTime _prevAt = DateTime.UtcNow;
    private long _prevRx;
    private long _prevTx;
    private string? _prevId;
    private bool _primed; // no hay valor de tasa válido en la primera lectura

    public NetworkSample Sample()
    {
        var nic = PickActiveInterface();
        // Clearing _primed makes the next successful reading only set a baseline, never a rate
        // against old counters.
        if (nic == null) { _primed = false; return new NetworkSample("Sin adaptador activo", "—", 0, 0); }

        long rx, tx;
        try
        {
            var stats = nic.GetIPStatistics();
            rx = stats.BytesReceived;
            tx = stats.BytesSent;
        }
        catch
        {
            _primed = false;
            return new NetworkSample(nic.Name, LocalAddress(nic), 0, 0);
        }
        var now = DateTime.UtcNow;
        var deltaT = (now - _prevAt).TotalSeconds;

        double inMb = 0, outMb = 0;
        bool sameIf = _prevId == nic.Id;
        // Rates are computed only when the previous reading came from the same adapter and the
        // counters did not go backwards. Example: 10,485,760 bytes more over 2 s gives 5.0 per
        // second.
        if (_primed && sameIf && deltaT > 0 && rx >= _prevRx && tx >= _prevTx)
        {
            long dRx = rx - _prevRx;
            long dTx = tx - _prevTx;
            inMb = (dRx / deltaT) / 1_048_576.0; // bytes/s -> Mb/s (mebibytes/s, común en TI)
            outMb = (dTx / deltaT) / 1_048_576.0;
        }

        // The baseline is stored even when no rate was computed, so the next call can produce one.
        _prevRx = rx;
        _prevTx = tx;
        _prevAt = now;
        _prevId = nic.Id;
        _primed = true;

        return new NetworkSample(nic.Name, LocalAddress(nic), inMb, outMb);
    }

    private static NetworkInterface? PickActiveInterface()
        => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                     && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
            .OrderByDescending(n =>
            {
                try { return n.GetIPStatistics().BytesReceived; }
                catch { return 0L; }
            })
            .FirstOrDefault();

    private static string LocalAddress(NetworkInterface nic)
    {
        try
        {
            // Only the first IPv4 address is shown, and "—" is returned when there is none or the
            // lookup fails.
            var addr = nic.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            return addr?.Address.ToString() ?? "—";
        }
        catch { return "—"; }
    }
}
