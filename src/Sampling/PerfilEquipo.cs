using System.Text.Json;
using Vigia.Agent.Storage;

namespace Vigia.Agent.Sampling;

/// <summary>Perfiles de uso relevantes del equipo YA actualizados, por franja
/// horaria. Es la fuente única para consumir el perfil.</summary>
public sealed class PerfilEquipo
{
    /// <summary>Días mínimos en una franja para que se note: por debajo puede ser
    /// un pico aislado y fijaría un "normal" falso.</summary>
    public const int DiasMinimos = 3;

    /// <summary>Volumen mínimo: con pocas muestras el percentil es ruido. 45 = ~15
    /// minutos en la franja a intervalo 20 s.</summary>
    public const int MuestrasMinimas = 45;

    public IReadOnlyList<PuntoPerfil> Cpu { get; }
    public IReadOnlyList<PuntoPerfil> Memoria { get; }
    public IReadOnlyList<PuntoPerfil> Disco { get; }
    public IReadOnlyList<PuntoPerfil> Red { get; }
    public DateTimeOffset Calculado { get; }

    public PerfilEquipo(IReadOnlyList<PuntoPerfil> cpu,
        IReadOnlyList<PuntoPerfil> memoria, IReadOnlyList<PuntoPerfil> disco,
        IReadOnlyList<PuntoPerfil> red, DateTimeOffset calculado)
    { Cpu = cpu; Memoria = memoria; Disco = disco; Red = red; Calculado = calculado; }

    /// <summary>Punto del perfil si es FIABLE para esa métrica y franja; si no, null.</summary>
    public PuntoPerfil? Fiable(Metrica metrica, int hora)
    {
        // Any metric not matched explicitly falls through to the network list.
        var (lista, _) = metrica switch
        {
            Metrica.Cpu => (Cpu, 0), Metrica.Memoria => (Memoria, 0),
            Metrica.Disco => (Disco, 0), _ => (Red, 0)
        };
        // Anything other than exactly 24 hourly points, or an hour outside 0-23, is treated as no
        // usable profile, so the empty profile never passes.
        if (lista.Count != 24 || hora < 0 || hora > 23) return null;
        var p = lista[hora];
        // Both gates must hold: at least 3 days and 45 samples in that hour slot.
        if (p.Dias < DiasMinimos || p.Muestras < MuestrasMinimas) return null;
        return p;
    }

    /// <summary>Techo del umbral dinámico con la regla definida: "muy por encima
    /// de lo habitual para esta hora". Se cruza al MENOS 1,5× el día típico normal
    /// (p90) y siempre al MENOS el margen (15 puntos / 1 en red).</summary>
    public static double Techo(PuntoPerfil punto, double margen)
        => Math.Max(punto.P90 * 1.5, punto.P90 + margen);

    /// <summary>
    /// Network gets a much smaller fixed margin than the other metrics. Example: P90 of 40 gives a
    /// ceiling of max(60, 55) = 60.
    /// </summary>
    public static double Margen(Metrica metrica) => metrica == Metrica.Red ? 1.0 : 15.0;

    /// <summary>
    /// All lists are empty, so every metric and hour reports null until a real profile is computed.
    /// </summary>
    public static readonly PerfilEquipo Vacio = new(
        Array.Empty<PuntoPerfil>(), Array.Empty<PuntoPerfil>(),
        Array.Empty<PuntoPerfil>(), Array.Empty<PuntoPerfil>(), DateTimeOffset.MinValue);
}
