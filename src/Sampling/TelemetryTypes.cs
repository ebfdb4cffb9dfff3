using static Vigia.Agent.Native.WlanApi;

namespace Vigia.Agent.Sampling;

/// <summary>Calidad del enlace hacia una referencia (qué "calidad de red" percibe el usuario).</summary>
public sealed record CalidadEnlace(string Titulo, string Destino, double LatenciaMs, double JitterMs, double PerdidaPct, bool Alcanzable)
{
    /// <summary>
    /// Values round to whole numbers, so 12.6 ms latency and 3.2 ms jitter read "13 ms · jitter 3
    /// ms". Loss appears only above zero, and an unreachable target shows none of its measurements.
    /// </summary>
    public string Texto =>
        Alcanzable ? $"{LatenciaMs:0} ms · jitter {JitterMs:0} ms" + (PerdidaPct > 0 ? $" · {PerdidaPct:0} % perdido" : "")
                   : "sin respuesta";
}

public sealed record ResultadoVelocidad(EstadoMedida Estado, PruebaVelocidad? Prueba)
{
    /// <summary>
    /// Only the Ok state carries a test. The shared busy and failed results always have a null
    /// Prueba.
    /// </summary>
    public static ResultadoVelocidad DeOk(PruebaVelocidad prueba) => new(EstadoMedida.Ok, prueba);

    /// <summary>Instancias precalculadas: para el consumidor que corre cada 2 s no merece la pena construirlas a propósito.</summary>
    public static ResultadoVelocidad Ocupado { get; } = new(EstadoMedida.YaMidiendo, null);
    public static ResultadoVelocidad Fallido { get; } = new(EstadoMedida.Fallo, null);
}

/// <summary>El Wi‑Fi del equipo visto a través de la caché de 2 s; Datos aquí si y solo si el estado es Conectado.</summary>
public sealed record LecturaWifi(EstadoInalambrico Estado, EstadoWifi? Datos)
{
    public static LecturaWifi SinAdaptador { get; } = new(EstadoInalambrico.SinAdaptador, null);
    public static LecturaWifi Desconectado { get; } = new(EstadoInalambrico.Desconectado, null);
    public static LecturaWifi NoLegible { get; } = new(EstadoInalambrico.NoLegible, null);
}
