/*
 * Derives SSH and remote desktop status from port and process samples already collected. It checks
 * for a TCP listener on each service and records one session per established connection. No state
 * is kept between calls.
 */
namespace Vigia.Agent.Sampling;

/// <summary>SSH y escritorio remoto: si escuchan y qué sesiones hay abiertas, en ambos sentidos.</summary>
public static class RemotoSampler
{
    private const int Ssh = 22, Rdp = 3389;

    public static AccesoRemoto Leer(IReadOnlyList<PortSample> puertos, IReadOnlyList<ProcessSample> procesos)
    {
        bool Escucha(int puerto) => puertos.Any(p => p.Puerto == puerto && p.Estado == "Escuchando" && p.Protocolo == "TCP");
        var arranques = procesos.GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.First().Arranque);
        var sesiones = new List<SesionRemota>();
        foreach (var p in puertos.Where(p => p.Estado == "Establecida"))
        {
            var remoto = PuertoDe(p.DestinoRemoto);
            bool entrante = p.Puerto is Ssh or Rdp;
            if (!entrante && remoto is not (Ssh or Rdp)) continue;
            var servicio = (entrante ? p.Puerto : remoto) == Ssh ? "SSH" : "RDP";
            var desde = arranques.GetValueOrDefault(p.Pid) is { } d ? new DateTimeOffset(d) : (DateTimeOffset?)null;
            sesiones.Add(new SesionRemota(servicio, entrante, HostDe(p.DestinoRemoto), p.App, p.Pid, desde));
        }
        return new AccesoRemoto(Escucha(Ssh), Escucha(Rdp), sesiones);
    }

    private static int? PuertoDe(string destino) =>
        int.TryParse(destino[(destino.LastIndexOf(':') + 1)..], out var n) ? n : null;

    /// <summary>
    /// The text is cut at the last colon and the brackets are trimmed, so "[::1]:3389" gives "::1".
    /// With no colon past index 0, the whole string comes back.
    /// </summary>
    private static string HostDe(string destino) =>
        destino.LastIndexOf(':') is > 0 and var i ? destino[..i].Trim('[', ']') : destino;
}
