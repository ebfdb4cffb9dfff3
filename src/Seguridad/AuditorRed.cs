using Vigia.Agent.Sampling;

namespace Vigia.Agent.Seguridad;

/// <summary>
/// Puertos que escuchan y se alcanzan desde la red, leídos de la última muestra del motor. Un
/// servicio de riesgo alto expuesto es un hallazgo, salvo los que Windows abre de fábrica: la
/// misma idea que la alerta de puerto expuesto.
/// </summary>
public sealed class AuditorRed
{
    private readonly Collector _collector;

    public AuditorRed(Collector collector)
    {
        _collector = collector;
    }

    /// <summary>Las comprobaciones son los puertos expuestos que había en la muestra.</summary>
    public (List<Hallazgo> Hallazgos, int Comprobaciones) Revisar(CancellationToken token = default)
    {
        var hallazgos = new List<Hallazgo>();
        var expuestos = (_collector.Latest?.Puertos ?? []).Where(p => p.Estado == "Escuchando" && p.Expuesto).ToList();
        foreach (var p in expuestos.Where(p => p.Riesgo == "alto" && !AlertEngine.EsDeFabrica(p)))
        {
            token.ThrowIfCancellationRequested();
            hallazgos.Add(new Hallazgo(
                $"red:{p.Puerto}/{p.Protocolo}", Gravedad.Alta, "Red",
                $"{p.Servicio ?? "El puerto " + p.Puerto} se alcanza desde la red ({p.Puerto}/{p.Protocolo})",
                $"{p.RiesgoMotivo}. Lo mantiene abierto {p.App} ({p.Exe}, PID {p.Pid}).",
                "Si solo se usa desde este equipo, haz que escuche en 127.0.0.1; si no, ciérralo en el " +
                "cortafuegos salvo para la red o la VPN que lo necesita.",
                p.DireccionLocal,
                // FTP y Telnet, además, mandan la contraseña sin cifrar.
                p.Puerto is 21 or 23 ? "CWE-319" : "CWE-668",
                "Cualquiera que llegue a este equipo por la red —la misma wifi, la oficina, una VPN— puede " +
                "probar contraseñas o fallos conocidos contra ese servicio."));
        }
        return (hallazgos, expuestos.Count);
    }
}
