using System.Diagnostics;
using System.IO;

namespace Vigia.Agent.Sampling;

/// <summary>
/// Mira cuánto queda libre en cada disco y cuánto se está usando ahora mismo.
/// </summary>
public sealed class DiskSampler : IDisposable
{
    /// <summary>
    /// Binary gigabytes: a 500,107,862,016-byte disk reports about 465.8 GB.
    /// </summary>
    private const double Gb = 1024.0 * 1024.0 * 1024.0;

    // La E/S se lee con el contador de rendimiento `LogicalDisk`. Si falla
    // varias veces seguidas, se deja de leer y se espera antes de reintentar.
    // Cada vez que se rinde, la espera se dobla —15 s, 30 s, 1 min…— hasta un
    // techo de diez minutos.
    private static readonly TimeSpan TopeReintento = TimeSpan.FromMinutes(10);
    private const int FallosParaRendirse = 5;

    private readonly Dictionary<string, PerformanceCounter> _io = new();
    private int _fallos;
    private TimeSpan _esperaReintento = TimeSpan.FromSeconds(15);
    private DateTime _reintento = DateTime.MinValue;

    /// <summary>
    /// Si el contador de E/S está sano. Se publica aparte del dato para que el
    /// panel distinga dos cosas que de otro modo saldrían igual: un disco
    /// tranquilo y un contador caído.
    /// </summary>
    public bool ContadoresDisponibles => _fallos < FallosParaRendirse;

    public IReadOnlyList<DiskSample> Sample()
    {
        var salida = new List<DiskSample>();

        foreach (var unidad in DriveInfo.GetDrives())
        {
            if (!unidad.IsReady) continue;
            if (unidad.DriveType is DriveType.CDRom or DriveType.Ram) continue;

            double totalGb, libreGb;
            string tipo;
            try
            {
                totalGb = unidad.TotalSize     / Gb;
                // TotalFreeSpace ignores per-user quotas, so UsedGb is the whole volume's usage.
                libreGb = unidad.TotalFreeSpace / Gb;
                tipo    = string.IsNullOrWhiteSpace(unidad.VolumeLabel)
                    ? DescribeType(unidad)
                    : $"{unidad.VolumeLabel} · {DescribeType(unidad)}";
            }
            catch
            {
                // Unidad que no responde: se salta, no detiene a las demás.
                continue;
            }

            // Las unidades que no miden nada no se listan.
            if (totalGb <= 0) continue;

            // "C:\" becomes "C:", which is the instance name the LogicalDisk counter expects.
            var letra = unidad.Name.TrimEnd('\\');
            salida.Add(new DiskSample(
                Letra:       letra,
                Etiqueta:    $"{tipo} · {Math.Round(totalGb)} GB",
                UsadoGb:     totalGb - libreGb,
                TotalGb:     totalGb,
                IoMbs:       ReadIo(letra),
                Tipo:        unidad.DriveType.ToString()));
        }

        return salida;
    }

    /// <summary>
    /// Lee el contador de rendimiento `LogicalDisk` de la unidad: los bytes
    /// por segundo que mueve, en MB/s.
    ///
    /// El primer `NextValue` de un contador es siempre 0 — no hay referencia con
    /// la que comparar —, así que se descarta y el contador se conserva.
    /// </summary>
    private double ReadIo(string letra)
    {
        // Rendido, devuelve 0 hasta que llega la hora del reintento.
        if (_fallos >= FallosParaRendirse)
        {
            // The 0 returned while giving up looks the same as an idle disk. ContadoresDisponibles
            // is what tells the two apart.
            if (DateTime.UtcNow < _reintento) return 0;
            // Once the wait is over, the count starts from zero, so giving up again takes five
            // fresh failures.
            _fallos = 0;
        }

        try
        {
            if (!_io.TryGetValue(letra, out var contador))
            {
                contador = new PerformanceCounter("LogicalDisk", "Disk Bytes/sec", letra, readOnly: true);
                _io[letra] = contador;         // guardado antes de leer: si la lectura falla, el catch lo suelta
                contador.NextValue();          // primera lectura: siempre 0, se descarta
            }

            // Bytes per second to MB/s, so 10,485,760 becomes 10.
            var mbps = contador.NextValue() / (1024.0 * 1024.0);
            // The failure count is shared by all drives: one drive reading correctly clears
            // failures from any other.
            _fallos = 0;                       // uno sano basta para empezar de nuevo
            return mbps;
        }
        catch (Exception)
        {
            // El contador es nativo: hay que soltarlo antes de olvidarlo de la
            // tabla. Si la unidad vuelve, se rehace solo al leerse.
            if (_io.Remove(letra, out var muerto)) muerto.Dispose();

            // The wait is stored after doubling and never exceeds ten minutes. Once it reaches the
            // cap, it stays there.
            if (++_fallos >= FallosParaRendirse)
            {
                // Cada rendición espera el doble, sin pasarse del techo.
                _esperaReintento = TimeSpan.FromTicks(Math.Min(_esperaReintento.Ticks * 2, TopeReintento.Ticks));
                _reintento = DateTime.UtcNow + _esperaReintento;
            }
            return 0;
        }
    }

    private static string DescribeType(DriveInfo d) => d.DriveType switch
    {
        DriveType.Fixed     => "Unidad local",
        DriveType.Network   => "Unidad de red",
        DriveType.Removable => "Unidad extraíble",
        _                   => d.DriveFormat
    };

    /// <summary>
    /// Suelta los contadores abiertos.
    /// </summary>
    public void Dispose()
    {
        // Counters are only disposed here or when a read fails. Dropping the sampler without
        // Dispose leaves them open.
        foreach (var c in _io.Values) c.Dispose();
        _io.Clear();
    }
}
