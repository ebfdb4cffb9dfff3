namespace Vigia.Agent.Seguridad;

/// <summary>
/// Vulnerabilidades de software: compara la lista del equipo con el catálogo
/// local `catalogo-seguridad.json` y avisa de lo que tenga una versión
/// afectada.
///
/// No consulta nada en internet. Si el catálogo no se pudo cargar, el bloque
/// se declara como no disponible en `AuditorSeguridad` y no se da el equipo
/// por libre de nada.
/// </summary>
public sealed class AuditorSoftware
{
    private readonly CatalogoVulnerabilidades _catalogo;

    public AuditorSoftware(CatalogoVulnerabilidades catalogo)
    {
        _catalogo = catalogo;
    }

    /// <summary>Programas que coinciden con una regla pero cuya versión este agente no sabe comparar.</summary>
    public int NoEvaluables { get; private set; }

    /// <summary>Programas que había en el inventario cuando se revisó por última vez.</summary>
    public int Inventariados { get; private set; }

    /// <summary>
    /// Las comprobaciones se cuentan por programa inventariado: la cuenta crece
    /// al instalar o quitar programas y no por añadir reglas al catálogo.
    /// </summary>
    public (List<Hallazgo> Hallazgos, int Comprobaciones) Revisar(CancellationToken token = default)
    {
        var hallazgos = new List<Hallazgo>();
        var instalados = InventarioSoftware.Leer();
        Inventariados = instalados.Count;
        // Reset before the early return so an empty catalogue reports zero unevaluable programs
        // instead of the previous run's count.
        NoEvaluables = 0;

        if (_catalogo.Reglas.Count == 0)
            return (hallazgos, 0);

        foreach (var programa in instalados)
        {
            token.ThrowIfCancellationRequested();
            var resultado = _catalogo.Evaluar(programa);
            if (resultado is null) continue; // ninguna regla habla de este programa

            var (regla, afectada, comparable) = resultado.Value;
            // A version that cannot be compared is counted, not reported as affected or as clean.
            if (!comparable)
            {
                NoEvaluables++;
                continue;
            }
            if (!afectada) continue;

            // "AntesDe" a "0" significa que no hay corrección prevista: el programa ha
            // dejado de tener soporte de seguridad y conviene sustituirlo aunque esté
            // al día respecto de las versiones conocidas hoy.
            var sinCorreccion = regla.AntesDe == "0";
            var titulo = sinCorreccion
                ? regla.Producto + " está al final de su vida y sigue instalado"
                : regla.Producto + " " + programa.Version + " tiene una vulnerabilidad conocida";
            var detalle = regla.Resumen;
            hallazgos.Add(new Hallazgo(
                "sw:" + regla.Id,
                TraducirGravedad(regla.Gravedad),
                "Software",
                titulo,
                detalle,
                regla.Remedio,
                (programa.Nombre + " " + programa.Version).Trim() +
                (programa.Editor.Length > 0 ? " · " + programa.Editor : "") +
                " · instalado para " + programa.Origen +
                (sinCorreccion ? "" : " · corregido en " + regla.AntesDe),
                regla.Cve));
        }

        // Checks equal the number of installed programs, including those that matched no rule or
        // were unevaluable.
        return (hallazgos, instalados.Count);
    }

    /// <summary>El catálogo escribe la gravedad en castellano (`Critica`, `Alta`...).</summary>
    private static Gravedad TraducirGravedad(string texto) => texto.ToLowerInvariant() switch
    {
        "critica" or "crítica" => Gravedad.Critica,
        "alta" => Gravedad.Alta,
        "media" => Gravedad.Media,
        _ => Gravedad.Baja,
    };
}
