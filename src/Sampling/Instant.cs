namespace Vigia.Agent.Sampling;

// Registro con el estado instantáneo del equipo en el momento de recogerse la
// muestra: red activa, pantallas, audio y alertas.
public sealed record Tunel(string Nombre, string Producto, string Ip, bool Arriba);

public sealed record Pantalla(string Nombre, string Resolucion);

public sealed record Sonido(string Nombre, string Estado)
{
    /// <summary>
    /// Case-insensitive, so "ok" and "Ok" count as working; a null or any other Estado reads as not
    /// working.
    /// </summary>
    public bool Correcto => string.Equals(Estado, "OK", StringComparison.OrdinalIgnoreCase);
}

public sealed record EquipoConectado(
    IReadOnlyList<Pantalla> Pantallas,
    IReadOnlyList<Sonido> Audio)
{
    /// <summary>
    /// One shared instance whose screen and audio lists are empty rather than null.
    /// </summary>
    public static readonly EquipoConectado Vacio = new(Array.Empty<Pantalla>(), Array.Empty<Sonido>());
}

public sealed record AlertSample(
    string Id, string Severidad, string Titulo, string Detalle,
    DateTimeOffset Desde, string Categoria,
    string Huella = "", bool Silenciable = false);

// Historial por muestra de CPU, RAM, red (bajada y subida) y GPU, con los
// picos de CPU y GPU.
public sealed record LiveHistory(
    double[] Cpu, double[] Ram, double[] Bajada, double[] Subida,
    double[] Gpu, double[] CpuPico, double[] GpuPico);
